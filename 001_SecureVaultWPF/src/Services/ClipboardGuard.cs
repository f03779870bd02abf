using System;
using System.Windows;
using System.Windows.Threading;

namespace SecureVault.WPF.Services;

/// Copies a sensitive value to the clipboard and schedules its automatic clearing. Clears only if the
/// clipboard still contains the value → doesn't wipe the user's fresh copy.
public static class ClipboardGuard
{
    private static DispatcherTimer? _timer;
    private static string? _pending;

    public static void Copy(string value, int clearAfterSeconds)
    {
        // The copy always happens first; the auto-clear is scheduled only after the text is
        // placed.
        Clipboard.SetText(value);
        // A single shared timer: a new copy cancels the pending clear of the previous value, so
        // only the latest value is ever cleared.
        _timer?.Stop();
        _pending = null;
        if (clearAfterSeconds <= 0) return;   // 0 = automatic clearing disabled
        _pending = value;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(clearAfterSeconds) };
        _timer.Tick += (_, _) =>
        {
            _timer!.Stop();
            try
            {
                // The clear happens only if the clipboard still holds exactly the copied text, so
                // something the user copied later survives. Clipboard access can throw when
                // another process holds it, and that attempt is dropped.
                if (Clipboard.ContainsText() && Clipboard.GetText() == _pending)
                    Clipboard.Clear();
            }
            catch { }
            _pending = null;
        };
        _timer.Start();
    }
}
