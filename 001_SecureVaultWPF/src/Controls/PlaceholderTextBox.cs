/*
 * Draws hint text over an empty text box by attaching an adorner once the box is loaded, then
 * asking it to repaint whenever the text, focus, visibility or placeholder value changes. The
 * adorner decides at render time whether to draw anything, reading all of its state from the
 * owning box.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Media;

namespace SecureVault.WPF.Controls;

public class PlaceholderTextBox : TextBox {
    private PlaceholderAdorner? _adorner;
    public static readonly DependencyProperty PlaceholderTextProperty = DependencyProperty.Register(nameof(PlaceholderText), typeof(string), typeof(PlaceholderTextBox), new PropertyMetadata(string.Empty, OnPlaceholderChanged));
    public string PlaceholderText { get => (string)GetValue(PlaceholderTextProperty); set => SetValue(PlaceholderTextProperty, value); }

    public PlaceholderTextBox() {
        // The adorner layer only exists once the box is in a visual tree, so creation waits for
        // Loaded; until then the null-conditional repaint calls below do nothing.
        Loaded += (_, _) => EnsureAdorner();
        TextChanged += (_, _) => _adorner?.InvalidateVisual();
        GotKeyboardFocus += (_, _) => _adorner?.InvalidateVisual();
        LostKeyboardFocus += (_, _) => _adorner?.InvalidateVisual();
        IsVisibleChanged += (_, _) => _adorner?.InvalidateVisual();
    }

    private static void OnPlaceholderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
        if (d is PlaceholderTextBox box) box._adorner?.InvalidateVisual();
    }

    private void EnsureAdorner() {
        if (_adorner is not null) return;
        var layer = AdornerLayer.GetAdornerLayer(this);
        // With no adorner layer above the box, no placeholder is shown and no adorner is kept, so
        // a later Loaded event tries again.
        if (layer is null) return;
        _adorner = new PlaceholderAdorner(this);
        layer.Add(_adorner);
    }

    private sealed class PlaceholderAdorner : Adorner {
        private readonly PlaceholderTextBox _owner;
        /// <summary>
        /// Hit testing is off so that clicks reach the text box underneath the hint.
        /// </summary>
        public PlaceholderAdorner(PlaceholderTextBox owner) : base(owner) { _owner = owner; IsHitTestVisible = false; }
        protected override void OnRender(DrawingContext dc) {
            if (!_owner.IsVisible || !string.IsNullOrEmpty(_owner.Text) || string.IsNullOrEmpty(_owner.PlaceholderText)) return;
            var typeface = new Typeface(_owner.FontFamily, _owner.FontStyle, _owner.FontWeight, _owner.FontStretch);
            var text = new FormattedText(
                _owner.PlaceholderText,
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                typeface,
                _owner.FontSize,
                (Brush)Application.Current.FindResource("TextMuted"),
                VisualTreeHelper.GetDpi(_owner).PixelsPerDip)
            {
                MaxTextWidth = Math.Max(10, _owner.ActualWidth - _owner.Padding.Left - _owner.Padding.Right - 4)
            };
            // Multi-line boxes put the hint near the top, while single-line ones centre it
            // vertically: for example, a height of 30 and a text height of 16 give y = 7.
            double y = (_owner.TextWrapping == TextWrapping.Wrap || _owner.AcceptsReturn) ? _owner.Padding.Top + 3 : Math.Max(0, (_owner.ActualHeight - text.Height) / 2);
            dc.DrawText(text, new Point(_owner.Padding.Left + 1, y));
        }
    }
}
