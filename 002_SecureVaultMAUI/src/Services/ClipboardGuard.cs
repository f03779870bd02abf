using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace SecureVault.MAUI.Services;

/// <summary>Copies sensitive values and wipes them from the clipboard after a delay (only if the clipboard still holds the copied value).</summary>
public static class ClipboardGuard
{
    static CancellationTokenSource? _cts;

    public static async Task CopyAsync(string value, int clearAfterSeconds)
    {
        await Clipboard.Default.SetTextAsync(value);
        // Any pending wipe from an earlier copy is cancelled, so it cannot clear this newer value
        // early.
        _cts?.Cancel();
        if (clearAfterSeconds <= 0) return;

        var cts = new CancellationTokenSource();
        _cts = cts;
        // The wipe follows on its own after the delay; the caller goes on as soon as the value is
        // on the clipboard.
        _ = ClearLaterAsync(value, clearAfterSeconds, cts);
    }

    static async Task ClearLaterAsync(string value, int clearAfterSeconds, CancellationTokenSource cts)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(clearAfterSeconds), cts.Token);
            // Clears only if the clipboard still holds this value, leaving anything the user
            // copied since untouched.
            if (await Clipboard.Default.GetTextAsync() == value)
                await Clipboard.Default.SetTextAsync(string.Empty);
        }
        catch (TaskCanceledException) { }
    }
}
