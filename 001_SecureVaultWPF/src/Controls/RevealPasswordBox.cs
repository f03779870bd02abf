/*
 * Pairs a masked password box with a plain text box and swaps which one is visible on each toggle,
 * copying the value across so that the shown control holds the current text. Pressing Enter in the
 * key handler raises a bubbling EnterPressed event.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SecureVault.WPF.Controls;

public partial class RevealPasswordBox : UserControl {
    private bool _revealed;

    public static readonly RoutedEvent EnterPressedEvent =
        EventManager.RegisterRoutedEvent(nameof(EnterPressed), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(RevealPasswordBox));
    public event RoutedEventHandler EnterPressed {
        add    => AddHandler(EnterPressedEvent, value);
        remove => RemoveHandler(EnterPressedEvent, value);
    }

    public RevealPasswordBox() { InitializeComponent(); }

    public string Password {
        // Reads from whichever control is visible, since only that one is updated while the user
        // types.
        get => _revealed ? Show.Text : Pwd.Password;
        // Writes both controls so that a later toggle shows the same value.
        set { Pwd.Password = value; Show.Text = value; }
    }

    public void  Clear()  { Pwd.Clear(); Show.Clear();              }
    public bool  Focus()  => (_revealed ? (Control)Show : Pwd).Focus();

    private void OnToggle(object s, RoutedEventArgs e) {
        _revealed = !_revealed;
        if (_revealed) {
            Show.Text                 = Pwd.Password;
            Pwd.Visibility            = Visibility.Collapsed;
            Show.Visibility           = Visibility.Visible;
            EyeBtn.Content            = "🙈";
            Show.Focus(); Show.CaretIndex = Show.Text.Length;
        } else {
            // Copying the text back before hiding the plain box keeps edits made while the
            // password was revealed.
            Pwd.Password              = Show.Text;
            Show.Visibility           = Visibility.Collapsed;
            Pwd.Visibility            = Visibility.Visible;
            EyeBtn.Content            = "👁";
            Pwd.Focus();
        }
    }

    private void OnKeyDown(object s, KeyEventArgs e) {
        if (e.Key == Key.Enter) RaiseEvent(new RoutedEventArgs(EnterPressedEvent));
    }
}
