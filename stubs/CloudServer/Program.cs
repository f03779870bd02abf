// Stand-in for the cloud API behind LicenseService and the breach-range API behind
// BreachCheckService: neither server can be had here. Start it with --urls on a loopback address.
using CloudServer;

CloudServerApp.Create(args).Run();
