using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Xml;

namespace SecureVault.WPF.Controls;

/// <summary>
/// Jednoduchý formátovací editor nad WPF <see cref="RichTextBox"/>-om (FlowDocument/XAML):
/// tučné, kurzíva, podčiarknuté, bullet list. Výstup do poznámky sa ukladá ako XAML
/// FlowDocument — formátovaný `Text` existujúcich poznámok zostáva neporušený.
/// </summary>
public partial class RichNoteEditor : UserControl
{
    public event EventHandler? ContentChanged;

    public RichNoteEditor()
    {
        InitializeComponent();
        // Every edit refreshes the placeholder and then notifies listeners.
        Rtb.TextChanged += (_, _) => { UpdatePlaceholder(); ContentChanged?.Invoke(this, EventArgs.Empty); };
        UpdatePlaceholder();
    }

    public string PlaceholderText { get => Placeholder.Text; set => Placeholder.Text = value; }

    public void Clear()
    {
        // A fresh empty paragraph leaves the caret a valid place to type.
        Rtb.Document = new FlowDocument(new Paragraph());
        UpdatePlaceholder();
    }

    // Whitelist obsahu načítaného z vaultu (údaj, ktorý vie zneužiť len útočník s kópiou zašifrovanej databázy — tá je už aj tak uzamknutá masterom). Akýkoľvek iný element (content XAML aj <Bold x="{...}" />) = neznáme správanie/bindingy → radšej pokles na prosté textové prečítanie.
    private static readonly HashSet<string> AllowedElements = new(StringComparer.Ordinal)
    { "FlowDocument", "Paragraph", "Run", "Span", "Bold", "Italic", "Underline", "List", "ListItem", "LineBreak" };

    private static bool IsSafeFlowDocumentXaml(string xaml)
    {
        // Any attribute value starting with "{" is rejected, which blocks markup extensions such
        // as bindings.
        if (xaml.Contains("=\"{") || xaml.Contains("='{")) return false;
        // Only opening tag names are checked. Closing tags and "<?" do not match the pattern.
        foreach (Match m in Regex.Matches(xaml, @"<\s*([A-Za-z_][\w.:]*)"))
        {
            var raw = m.Groups[1].Value;
            // Any namespace prefix is dropped so "x:Bold" is judged as "Bold".
            var name = raw.Contains(':') ? raw[(raw.IndexOf(':') + 1)..] : raw;
            if (!AllowedElements.Contains(name)) return false;
        }
        return true;
    }

    /// <summary>
    /// Načíta obsah poznámky. Ak je uložený ako FlowDocument XAML, načíta ho recht; inak (pôvodná prosto-textová poznámka, alebo neschválený/chybný XAML) zostane jeden odstavec s prostým textom.
    /// </summary>
    public void SetContent(string? stored)
    {
        if (string.IsNullOrEmpty(stored)) { Clear(); return; }
        // Text that does not start with '<', or fails the whitelist, is loaded as plain text.
        if (stored.TrimStart().StartsWith('<') && IsSafeFlowDocumentXaml(stored))
        {
            try
            {
                using var sr = new StringReader(stored);
                using var xr = XmlReader.Create(sr);
                if (XamlReader.Load(xr) is FlowDocument loaded)
                {
                    Rtb.Document = loaded;
                    UpdatePlaceholder();
                    return;
                }
            }
            catch { /* fall through to plaintext */ }
        }
        Rtb.Document = new FlowDocument(new Paragraph(new Run(stored)));
        UpdatePlaceholder();
    }

    /// <summary>XAML reprezentácia aktuálneho obsahu na uloženie do poznámky.</summary>
    public string GetContentXaml()
    {
        return XamlWriter.Save(Rtb.Document);
    }

    /// <summary>Prostý text dokumentu (na vyhľadávanie).</summary>
    public string PlainText => new TextRange(Rtb.Document.ContentStart, Rtb.Document.ContentEnd).Text.TrimEnd('\r', '\n');

    /// <summary>
    /// Whitespace-only content still counts as empty and shows the placeholder.
    /// </summary>
    private void UpdatePlaceholder() => Placeholder.Visibility = string.IsNullOrWhiteSpace(PlainText) ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Focus returns to the editor after a toolbar click so the selection and caret stay active.
    /// </summary>
    private void OnBold(object s, RoutedEventArgs e)      { EditingCommands.ToggleBold.Execute(null, Rtb); Rtb.Focus(); }
    private void OnItalic(object s, RoutedEventArgs e)    { EditingCommands.ToggleItalic.Execute(null, Rtb); Rtb.Focus(); }
    private void OnUnderline(object s, RoutedEventArgs e) { EditingCommands.ToggleUnderline.Execute(null, Rtb); Rtb.Focus(); }
    private void OnBullets(object s, RoutedEventArgs e)   { EditingCommands.ToggleBullets.Execute(null, Rtb); Rtb.Focus(); }
}
