using System.IO;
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
    { "FlowDocument", "Paragraph", "Run", "Span", "Bold", "Italic", "Underline", "List", "ListItem", "LineBreak", "TextDecoration", "TextDecorationCollection" };

    private const string PresentationNamespace = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";

    private static bool IsSafeFlowDocumentXaml(string xaml)
    {
        // The XML is parsed, so each element and attribute is judged by the namespace, name and
        // decoded value that the XAML reader will see.
        try
        {
            using var xr = XmlReader.Create(new StringReader(xaml));
            while (xr.Read())
            {
                if (xr.NodeType == XmlNodeType.ProcessingInstruction) return false;
                if (xr.NodeType != XmlNodeType.Element) continue;
                // Every element is a whitelisted WPF type; the only property element is the text
                // decorations (underline) of one.
                var name = xr.LocalName;
                var dot = name.IndexOf('.');
                if (xr.NamespaceURI != PresentationNamespace
                    || !(dot < 0 ? AllowedElements.Contains(name) : AllowedElements.Contains(name[..dot]) && name[(dot + 1)..] == "TextDecorations"))
                    return false;
                // Namespace declarations and xml:space/xml:lang pass; any other attribute in a
                // namespace, or whose value starts with "{" (a markup extension), is rejected.
                while (xr.MoveToNextAttribute())
                {
                    if (xr.NamespaceURI is "http://www.w3.org/2000/xmlns/" or "http://www.w3.org/XML/1998/namespace") continue;
                    if (xr.NamespaceURI.Length != 0 || xr.Value.TrimStart().StartsWith('{')) return false;
                }
            }
            return true;
        }
        catch (XmlException) { return false; }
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
