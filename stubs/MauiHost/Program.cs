// Stand-in for the Android host, which is not here: it does the host's part and no more. It gives
// MAUI a dispatcher and the Essentials services the app calls (installed through Essentials'
// internal setters, as the Android build of Essentials supplies them), points the cloud client at
// an optional server, then starts the app as MainApplication would and reports the page it shows.
//
//   dotnet run --project stubs/MauiHost -- <data-folder> [--server <url>] [--pick <file>]
using MauiHost;
using Microsoft.Maui.Dispatching;

if (args.Length == 0 || args[0].StartsWith("--"))
{
    Console.Error.WriteLine("usage: MauiHost <data-folder> [--server <url>] [--pick <file>]");
    return 2;
}
string? Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

var window = Host.Start(Path.GetFullPath(args[0]), Option("--server"), Option("--pick"));
Console.WriteLine($"Page: {Host.Describe(window.Page)}");
return 0;

namespace MauiHost
{
    public static class Host
    {
        /// <summary>Installs the host services, builds the app and creates its window.</summary>
        public static Window Start(string dataFolder, string? serverUrl = null, string? pickPath = null)
        {
            DispatcherProvider.SetCurrent(new InlineDispatcherProvider());
            Essentials.Install(dataFolder, pickPath);
            if (serverUrl != null) SecureVault.MAUI.App.License.ServerBaseUrl = serverUrl;

            var mauiApp = SecureVault.MAUI.MauiProgram.CreateMauiApp();
            var app = (IApplication)mauiApp.Services.GetRequiredService<IApplication>();
            return (Window)app.CreateWindow(null);
        }

        /// <summary>The page's type, and for the login page whether it creates or unlocks the vault.</summary>
        public static string Describe(Page? page) => page switch
        {
            null => "none",
            SecureVault.MAUI.Pages.LoginPage login => login.FindByName<View>("ConfBorder").IsVisible
                ? "LoginPage (create a new vault)" : "LoginPage (unlock the vault)",
            _ => page.GetType().Name,
        };
    }

    /// <summary>Runs dispatched work at once on the calling thread; timers tick on the thread pool.</summary>
    public sealed class InlineDispatcherProvider : IDispatcherProvider
    {
        private static readonly InlineDispatcher Dispatcher = new();
        public IDispatcher? GetForCurrentThread() => Dispatcher;
    }

    public sealed class InlineDispatcher : IDispatcher
    {
        public bool IsDispatchRequired => false;
        public bool Dispatch(Action action) { action(); return true; }
        public bool DispatchDelayed(TimeSpan delay, Action action) { _ = Task.Delay(delay).ContinueWith(_ => action()); return true; }
        public IDispatcherTimer CreateTimer() => new Timer();

        private sealed class Timer : IDispatcherTimer
        {
            private System.Threading.Timer? _timer;
            public TimeSpan Interval { get; set; }
            public bool IsRepeating { get; set; } = true;
            public bool IsRunning => _timer != null;
            public event EventHandler? Tick;

            public void Start()
            {
                Stop();
                _timer = new System.Threading.Timer(_ =>
                {
                    if (!IsRepeating) Stop();
                    Tick?.Invoke(this, EventArgs.Empty);
                }, null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
            }

            public void Stop() { _timer?.Dispose(); _timer = null; }
        }
    }
}
