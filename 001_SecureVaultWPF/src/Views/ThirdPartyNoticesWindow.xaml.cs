using System.Windows;
using System.Windows.Input;
using SecureVault.Shared.Services;

namespace SecureVault.WPF.Views;

/// Third-party open-source licence notices. Plain window: title bar + close; the text comes from the
/// program itself, no network.
public partial class ThirdPartyNoticesWindow : Window
{
    public ThirdPartyNoticesWindow()
    {
        InitializeComponent();
        // The borderless window keeps square corners instead of the system rounding.
        SecureVault.WPF.Services.WindowCorners.DisableSystemRounding(this);  // Win11 rounding off
        NoticesText.Text = ThirdPartyNotices.GetText();
    }

    /// <summary>
    /// Here DragMove is not guarded; it throws if the button is already up when it runs.
    /// </summary>
    private void OnDrag(object s, MouseButtonEventArgs e) => DragMove();
    private void OnClose(object s, RoutedEventArgs e) => Close();
}
