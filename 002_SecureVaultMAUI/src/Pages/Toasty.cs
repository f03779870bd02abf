namespace SecureVault.MAUI.Pages;

/// <summary>
/// Lightweight toast for SecureVault MAUI pages.
/// Uses the CommunityToolkit toast.
/// </summary>
internal static class Toasty
{
    /// <summary>Display a short message.</summary>
    public static Task Show(string msg)
    {
        // The 14 is the message font size; the short duration keeps the notice brief and
        // non-blocking.
        return CommunityToolkit.Maui.Alerts.Toast
            .Make(msg, CommunityToolkit.Maui.Core.ToastDuration.Short, 14)
            .Show();
    }
}
