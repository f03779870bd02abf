// Stand-in for CommunityToolkit.Maui (not served here): the toast and snackbar the app shows, and
// the builder hook. A host shows them over the app; here the message goes to the console.
namespace CommunityToolkit.Maui
{
    public static class AppBuilderExtensions
    {
        /// <summary>The real toolkit registers its handlers here; the stand-in needs none.</summary>
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
    }
}

namespace CommunityToolkit.Maui.Core
{
    public enum ToastDuration { Short, Long }

    public interface IToast
    {
        Task Show(CancellationToken token = default);
    }

    public interface ISnackbar
    {
        Task Show(CancellationToken token = default);
    }
}

namespace CommunityToolkit.Maui.Alerts
{
    using CommunityToolkit.Maui.Core;

    public sealed class Toast : IToast
    {
        public string Text { get; private init; } = "";

        public static IToast Make(string message, ToastDuration duration = ToastDuration.Short, double textSize = 14)
            => new Toast { Text = message };

        public Task Show(CancellationToken token = default)
        {
            Console.WriteLine($"[toast] {Text}");
            return Task.CompletedTask;
        }
    }

    public sealed class Snackbar : ISnackbar
    {
        public string Text { get; private init; } = "";
        public string ActionButtonText { get; private init; } = "";

        public static ISnackbar Make(string message, Action? action = null, string actionButtonText = "OK", TimeSpan? duration = null)
            => new Snackbar { Text = message, ActionButtonText = actionButtonText };

        /// <summary>Shows the message and its action's label; nobody taps the action here.</summary>
        public Task Show(CancellationToken token = default)
        {
            Console.WriteLine($"[snackbar] {Text} [{ActionButtonText}]");
            return Task.CompletedTask;
        }
    }
}
