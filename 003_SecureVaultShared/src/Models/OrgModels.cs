/*
 * Lists organization member roles and license tiers; each value numbers from zero in declared
 * order.
 */
namespace SecureVault.Shared.Models;

public enum OrgRole { Owner, Admin, Member }
public enum LicenseTier { Free, Business }
