/*
 * Shows modal, borderless dialogs styled from application resources instead of system message
 * boxes. Confirm and Info each pass Build a callback that creates their buttons and wires their
 * closing and key handling to the window Build has just made. Build lays out the icon, title,
 * message and button row, focuses the last button once it loads, and blocks in ShowDialog unless
 * show is false, which is how BuildForPreview gets back an unshown window. Setting TestResponder
 * makes Confirm return its answer and Info return at once, with no window created.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SecureVault.Shared.Services;

namespace SecureVault.WPF.Services;

/// <summary>
/// Vlastný modálny dialóg v našej tmavej štýle — bez systémových bielych MessageBoxov.
/// </summary>
public static class ThemedDialog
{
    /// <summary>Test-only: keď nastavený, Confirm nezobrazí okno, ale vráti túto odpoveď
    /// (nechá testy bežať bez human interakcie).</summary>
    internal static Func<bool>? TestResponder;

    public static bool Confirm(Window? owner, string message, string confirmText, string? title = null, bool danger = true)
    {
        // In test mode the responder's return value is the answer and no window is built.
        if (TestResponder is { } r) return r();
        // Captured by the handlers below; it stays false unless OK or Enter sets it before the
        // dialog closes.
        bool result = false;
        Build(owner, title, message, dialog =>
        {
            var cancel = MkButton(Loc.T("Zrušiť"), "BtnGhost");
            cancel.Click += (_, __) => dialog.Close();
            var ok = MkButton(confirmText, danger ? "BtnDanger" : "BtnPrimary");
            ok.Click += (_, __) => { result = true; dialog.Close(); };
            // Escape cancels and Enter confirms at window level, whichever button has focus.
            dialog.KeyDown += (_, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Escape) dialog.Close();
                if (e.Key == System.Windows.Input.Key.Enter) { result = true; dialog.Close(); }
            };
            // Order matters: Build focuses the last button, so the confirm button gets initial
            // focus.
            return new[] { cancel, ok };
        }, danger);
        // Read only after Build returns, which happens when ShowDialog ends with the dialog
        // closed.
        return result;
    }

    public static void Info(Window? owner, string message, string? title = null, bool warn = false)
    {
        // Info has no answer to return, so in test mode it simply shows nothing.
        if (TestResponder != null) return;
        Build(owner, title, message, dialog =>
        {
            var ok = MkButton("OK", "BtnPrimary");
            ok.Click += (_, __) => dialog.Close();
            // Both keys just close the dialog, because Info reports no result.
            dialog.KeyDown += (_, e) => { if (e.Key is System.Windows.Input.Key.Escape or System.Windows.Input.Key.Enter) dialog.Close(); };
            return new[] { ok };
        }, warn);
    }

    /// <summary>Dev-preview: rovnaký dialóg ako Confirm, ale bez ShowDialog a bez vlastníka.</summary>
    internal static Window BuildForPreview(string? title, string message, string confirmText, bool danger)
    {
        // The buttons get no click handlers, so the preview window has identical layout but cannot
        // close itself through them.
        return Build(owner: null, title, message, dialog =>
        {
            var cancel = MkButton(Loc.T("Zrušiť"), "BtnGhost");
            var ok = MkButton(confirmText, danger ? "BtnDanger" : "BtnPrimary");
            return new[] { cancel, ok };
        }, danger, show: false);
    }

    /// <param name="show">False = iba zostavený dialóg (preview bez blokujúceho ShowDialog).</param>
    private static Window Build(Window? owner, string? title, string message, Func<Window, Button[]> buttons, bool warnIcon, bool show = true)
    {
        // The window itself is transparent and chromeless, 460 wide with its height sized to
        // content; the visible frame is the inner Border.
        var dialog = new Window
        {
            WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
            SizeToContent = SizeToContent.Height, Width = 460, ShowInTaskbar = false, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            // owner len ak je načítaný
            Owner = owner != null && owner.IsLoaded ? owner : null,
            SnapsToDevicePixels = true
        };
        // The Border draws its own rounded corners, so system rounding is turned off.
        WindowCorners.DisableSystemRounding(dialog);
        // Lets the chromeless window be dragged; DragMove throws if the left button is not down at
        // the call, and that exception is swallowed.
        dialog.MouseLeftButtonDown += (_, e) => { if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) { try { dialog.DragMove(); } catch { } } };

        // The 12px margin leaves room inside the transparent window for the drop shadow to render.
        var panel = new Border
        {
            Margin = new Thickness(12),
            CornerRadius = new CornerRadius(16),
            BorderThickness = new Thickness(1),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 26, ShadowDepth = 0, Opacity = .38, Color = Colors.Black }
        };
        // Resource references rather than fixed brushes, so colors follow a theme change while the
        // dialog is open.
        panel.SetResourceReference(Border.BackgroundProperty, "BgPanel");
        panel.SetResourceReference(Border.BorderBrushProperty, "Border");

        var stack = new StackPanel { Margin = new Thickness(24) };

        var titleRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        // warnIcon picks both the glyph and the color resource, Orange for warning and Blue for
        // info.
        var icon = new TextBlock { Text = warnIcon ? "⚠" : "ℹ", FontSize = 18, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        icon.SetResourceReference(TextBlock.ForegroundProperty, warnIcon ? "Orange" : "Blue");
        var titleTb = new TextBlock { Text = title ?? "BraroNor", FontSize = 15, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center };
        titleTb.SetResourceReference(TextBlock.ForegroundProperty, "TextPri");
        titleRow.Children.Add(icon);
        titleRow.Children.Add(titleTb);
        stack.Children.Add(titleRow);

        var body = new TextBlock { Text = message, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 20), LineHeight = 18 };
        body.SetResourceReference(TextBlock.ForegroundProperty, "TextSec");
        stack.Children.Add(body);

        // Runs before showing so the callback can attach handlers to the dialog while it still
        // exists.
        var btns = buttons(dialog);
        var btnRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        foreach (var b in btns)
        {
            // Uniform size for every button; the 8px left margin spaces them in the right-aligned
            // row.
            b.Height = 38; b.MinWidth = 96; b.Padding = new Thickness(18, 0, 18, 0); b.Margin = new Thickness(8, 0, 0, 0);
            btnRow.Children.Add(b);
        }
        stack.Children.Add(btnRow);

        panel.Child = stack;
        dialog.Content = panel;
        // Focus is deferred to Loaded because the button is not yet in a shown visual tree at this
        // point.
        if (btns.Length > 0) btns[^1].Loaded += (_, __) => btns[^1].Focus();
        // With show false the window is returned without ever being displayed.
        if (show) dialog.ShowDialog();
        return dialog;
    }

    /// <summary>
    /// The style is looked up by resource key, e.g. "BtnDanger" for a destructive confirm.
    /// </summary>
    private static Button MkButton(string content, string styleKey)
    {
        var b = new Button { Content = content };
        b.SetResourceReference(FrameworkElement.StyleProperty, styleKey);
        return b;
    }
}
