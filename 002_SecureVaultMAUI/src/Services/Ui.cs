/*
 * Builds the shared rounded input frame, labels, headers, cards and progress tracks from the
 * current Theme colours. Inputs are created transparent and wrapped by Field in a Border that
 * draws the background and outline. TrackFocus then searches the wrapped view for its first
 * focusable control and switches the border colour when that control gains or loses focus. Colours
 * are copied from Theme when each control is built, so existing controls keep those values after a
 * palette swap, although focus changes read Theme again at the moment they happen.
 */
using Microsoft.Maui.Controls.Shapes;
using SecureVault.MAUI.Themes;

namespace SecureVault.MAUI.Services;

/// <summary>
/// Factory for the control style shared by every page - a rounded field whose
/// background and border come from the theme, where the entry text control itself
/// is transparent so no native fill shows through the corners.
/// </summary>
public static class Ui
{
    public const double FieldRadius = 12;
    public const double FieldGap = 12;

    public static Entry Entry(string? placeholder = null, bool password = false) => new()
    {
        Placeholder       = placeholder,
        IsPassword        = password,
        BackgroundColor   = Colors.Transparent,
        TextColor         = Theme.TextPri,
        PlaceholderColor  = Theme.TextMuted,
        HeightRequest     = 48
    };

    public static Editor Editor(string? placeholder = null, double minHeight = 96) => new()
    {
        Placeholder          = placeholder,
        AutoSize             = EditorAutoSizeOption.TextChanges,
        MinimumHeightRequest = minHeight,
        BackgroundColor      = Colors.Transparent,
        TextColor            = Theme.TextPri,
        PlaceholderColor     = Theme.TextMuted
    };

    /// <summary>Wraps a transparent input in the themed, rounded, focus-aware frame.</summary>
    public static Border Field(View inner, double bottomMargin = FieldGap)
    {
        // The Border draws the fill and outline, and the transparent inner control sits inside the
        // 12-unit horizontal padding.
        var wrap = new Border
        {
            StrokeShape     = new RoundRectangle { CornerRadius = FieldRadius },
            StrokeThickness = 1.5,
            Stroke          = Theme.InputBorder,
            BackgroundColor = Theme.InputBg,
            Padding         = new Microsoft.Maui.Thickness(12, 2),
            Margin          = new Microsoft.Maui.Thickness(0, 0, 0, bottomMargin),
            Content         = inner
        };
        // Without this step the outline stays InputBorder colour while the field has focus.
        TrackFocus(wrap, inner);
        return wrap;
    }

    public static void TrackFocus(Border border, View inner)
    {
        var target = FirstFocusable(inner);
        // A view with no focusable control, such as a plain Label, gets a frame whose colour never
        // changes.
        if (target == null) return;
        // The handlers look up Theme when they fire, so they use the palette that is active at
        // that time.
        target.Focused   += (_, _) => border.Stroke = Theme.InputBorderFocus;
        target.Unfocused += (_, _) => border.Stroke = Theme.InputBorder;
    }

    /// <summary>
    /// Depth-first search: layouts check their children in order and return the first match,
    /// content views and borders look at their content, and any other view yields null.
    /// </summary>
    static VisualElement? FirstFocusable(View v) => v switch
    {
        InputView or Picker or DatePicker or TimePicker => v,
        Layout l   => l.Children.OfType<View>().Select(FirstFocusable).FirstOrDefault(x => x != null),
        ContentView cv => cv.Content is View cvc ? FirstFocusable(cvc) : null,
        Border b   => b.Content is View bc ? FirstFocusable(bc) : null,
        _ => null
    };

    public static BoxView Gap(double height) => new() { HeightRequest = height, Color = Colors.Transparent };

    public static Label FieldLabel(string text) => new()
    {
        Text       = text,
        FontSize   = 11,
        FontFamily = "InterSemiBold",
        TextColor  = Theme.TextMuted,
        Margin     = new Microsoft.Maui.Thickness(2, 10, 0, 5)
    };

    public static Label SectionHeader(string text) => new()
    {
        Text         = text,
        FontSize     = 12,
        FontFamily   = "InterSemiBold",
        TextColor    = Theme.TextSec,
        CharacterSpacing = 0.8,
        Margin       = new Microsoft.Maui.Thickness(2, 20, 0, 2)
    };

    public static Border SearchField(Entry entry)
    {
        entry.BackgroundColor = Colors.Transparent;
        entry.Margin          = new Microsoft.Maui.Thickness(0);
        // The field is built with no bottom margin and then gets its own margin of 16 on each
        // side, 12 above and 8 below.
        var wrap = Field(entry, 0);
        wrap.Margin = new Microsoft.Maui.Thickness(16, 12, 16, 8);
        return wrap;
    }

    public static Border Card(View content, Microsoft.Maui.Thickness? padding = null) => new()
    {
        StrokeShape     = new RoundRectangle { CornerRadius = 12 },
        StrokeThickness = 1,
        Stroke          = Theme.BorderCol,
        BackgroundColor = Theme.BgCard,
        Padding         = padding ?? new Microsoft.Maui.Thickness(14),
        Margin          = new Microsoft.Maui.Thickness(0, 0, 0, 10),
        Shadow          = Theme.CardShadow,
        Content         = content
    };

    /// <summary>
    /// The corner radius is half the height, so the track has fully rounded ends: a height of 6
    /// gives a radius of 3. The fill BoxView becomes the content, and its width is left to the
    /// caller.
    /// </summary>
    public static Border Track(BoxView fill, double height = 6) => new()
    {
        StrokeShape     = new RoundRectangle { CornerRadius = height / 2 },
        StrokeThickness = 0,
        BackgroundColor = Theme.BgElevated,
        HeightRequest   = height,
        Padding         = new Microsoft.Maui.Thickness(0),
        Content         = fill
    };
}
