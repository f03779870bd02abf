/*
 * Builds the add-or-edit form for a single card entry, with a live styled preview of the card
 * above the input fields. The constructor builds the controls, fills them from the given card when
 * there is one, and then draws the preview. Text and type-selection changes redraw the preview
 * through UpdatePrev. Saving and deleting load the vault from App.Vault, change its Cards list,
 * log the action and save asynchronously. Afterwards they hand control back to the owning
 * CardsPage through OnDetailSaved or OnDetailDeleted, or through ShowEmpty on cancel.
 */
using System; using System.Linq; using System.Windows; using System.Windows.Controls; using System.Windows.Media;
using SecureVault.Shared.Models; using SecureVault.Shared.Services;
using SecureVault.WPF.Services;
namespace SecureVault.WPF.Pages;

public class CardDetailView : UserControl
{
    /// <summary>
    /// A null _card means the form creates a new entry. Otherwise it edits the entry with the same
    /// Id in the vault.
    /// </summary>
    private readonly CardEntry? _card; private readonly CardsPage _host;
    private TextBox _name=null!,_num=null!,_month=null!,_year=null!,_notes=null!;
    private PasswordBox _cvv=null!; private ComboBox _type=null!;
    private TextBlock _prevNum=null!,_prevName=null!,_prevExpiry=null!,_prevType=null!;
    private Border _preview=null!;

    public CardDetailView(CardEntry? card, CardsPage host)
    {
        _card=card;_host=host;
        Background=System.Windows.Media.Brushes.Transparent;
        // BuildUI must run first because Fill sets text that fires the TextChanged handlers, and
        // those handlers write to the preview TextBlocks that BuildUI creates.
        BuildUI(); if(card!=null)Fill(card); UpdatePrev();
    }

    private void BuildUI()
    {
        _name=MkTb(Loc.T("Meno držiteľa"));_num=MkTb("1234 5678 9012 3456");
        _month=MkTb("MM");_month.MaxLength=2;_year=MkTb(Loc.T("RRRR"));_year.MaxLength=4;
        _notes=MkTb(Loc.T("Poznámky"));_cvv=new PasswordBox{Height=40,MaxLength=4};
        _type=new ComboBox{Height=40};
        foreach(var t in new[]{"Visa","Mastercard","Amex","Iná"}){ComboBoxItem i=new() { Tag=t,Content=Loc.T(t)};_type.Items.Add(i);}
        // The first item is selected before the SelectionChanged handler is attached, because the
        // preview TextBlocks do not exist yet at this point.
        _type.SelectedIndex=0;
        foreach(var t in new TextBox[]{_name,_num,_month,_year})t.TextChanged+=(_,_)=>UpdatePrev();
        _type.SelectionChanged+=(_,_)=>UpdatePrev();

        // preview card
        _preview=new Border{Height=160,CornerRadius=new CornerRadius(14),Margin=new Thickness(0,0,0,16)};
        var g=new Grid{Margin=new Thickness(22,18,22,18)};
        _prevType=new TextBlock{FontSize=20,FontWeight=FontWeights.Bold,Foreground=Brushes.White,HorizontalAlignment=HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Top};
        _prevNum=new TextBlock{FontSize=18,FontFamily=(System.Windows.Media.FontFamily)Application.Current.FindResource("FontMono"),Foreground=Brushes.White,VerticalAlignment=VerticalAlignment.Center,Text="•••• •••• •••• ••••"};
        _prevName=new TextBlock{FontSize=13,FontWeight=FontWeights.SemiBold,Foreground=Brushes.White,VerticalAlignment=VerticalAlignment.Bottom};
        _prevExpiry=new TextBlock{FontSize=13,FontFamily=(System.Windows.Media.FontFamily)Application.Current.FindResource("FontMono"),Foreground=Brushes.White,VerticalAlignment=VerticalAlignment.Bottom,HorizontalAlignment=HorizontalAlignment.Right};
        // chip
        var chip=new Border{Width=38,Height=28,CornerRadius=new CornerRadius(5),VerticalAlignment=VerticalAlignment.Top,HorizontalAlignment=HorizontalAlignment.Left,
            Background=new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xC9,0xA8,0x42))};
        g.Children.Add(chip);g.Children.Add(_prevType);g.Children.Add(_prevNum);g.Children.Add(_prevName);g.Children.Add(_prevExpiry);
        _preview.Child=g;

        var btnSave=new Button{Content=Loc.T("💾  Uložiť"),Height=36};btnSave.SetResourceReference(Button.StyleProperty,"BtnPrimary");btnSave.Click+=OnSave;
        // A new card has nothing to delete, so the button is collapsed; OnDelete also returns
        // early for that case.
        var btnDel=new Button{Content=Loc.T("Zmazať"),Height=36,Margin=new Thickness(0,0,8,0),Visibility=_card==null?Visibility.Collapsed:Visibility.Visible};
        btnDel.SetResourceReference(Button.StyleProperty,"BtnDanger");btnDel.Click+=OnDelete;
        var btnClip=new Button{Content=Loc.T("📋 Číslo"),Height=36,Margin=new Thickness(0,0,8,0)};
        btnClip.SetResourceReference(Button.StyleProperty,"BtnGhost");
        // Spaces are stripped before copying, so "1234 5678" goes out as "12345678"; an empty
        // number copies nothing and shows no toast. The vault is loaded again to read the
        // ClipboardClearSec setting.
        btnClip.Click+=(_,_)=>{if(!string.IsNullOrEmpty(_num.Text)){ClipboardGuard.Copy(_num.Text.Replace(" ",""),App.Vault.Load().Settings.ClipboardClearSec);Toast(Loc.T("Číslo skopírované"));}};
        var btnCancel=new Button{Content=_card==null?Loc.T("Zrušiť"):Loc.T("Zavrieť"),Height=36,Margin=new Thickness(0,0,8,0)};
        btnCancel.SetResourceReference(Button.StyleProperty,"BtnGhost");
        btnCancel.Click+=(_,_)=>_host.ShowEmpty();
        var btns=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,16,0,0)};
        btns.Children.Add(btnDel);btns.Children.Add(btnClip);btns.Children.Add(btnCancel);btns.Children.Add(btnSave);

        var sp = new StackPanel{Margin=new Thickness(4,4,4,4)};
        sp.Children.Add(_preview);
        // Adds a muted caption, the field, and a 10-unit spacer to the panel, in that order.
        void L(string l,UIElement el){sp.Children.Add(Lbl(l));sp.Children.Add(el);sp.Children.Add(new Border{Height=10});}
        L(Loc.T("MENO DRŽITEĽA"),_name);
        L(Loc.T("TYP KARTY"),_type);
        L(Loc.T("ČÍSLO KARTY"),_num);
        // CVV row
        var cvvRow=new StackPanel{Orientation=Orientation.Horizontal};
        cvvRow.Children.Add(InlineLbl("MM"));cvvRow.Children.Add(_month);
        cvvRow.Children.Add(new TextBlock{Text="/",VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(8,0,8,0)});
        cvvRow.Children.Add(_year);
        cvvRow.Children.Add(new Border{Width=16});
        cvvRow.Children.Add(InlineLbl("CVV"));cvvRow.Children.Add(_cvv);
        _cvv.Width=80;
        L(Loc.T("PLATNOSŤ / CVV"),cvvRow);
        L(Loc.T("POZNÁMKY"),_notes);
        sp.Children.Add(btns);
        var sv=new ScrollViewer{VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Padding=new Thickness(16,14,10,14)};
        sv.Content=sp;Content=sv;
    }

    private void Fill(CardEntry c)
    {
        _name.Text=c.CardholderName;_num.Text=c.CardNumber;
        _month.Text=c.ExpiryMonth;_year.Text=c.ExpiryYear;
        _cvv.Password=c.Cvv;_notes.Text=c.Notes;
        // Items are matched on their Tag, not their displayed text. If no tag equals the stored
        // CardType, the selection stays on the first item.
        var sel=_type.Items.OfType<ComboBoxItem>().FirstOrDefault(i=>i.Tag?.ToString()==c.CardType);
        if(sel!=null)_type.SelectedItem=sel;
    }

    private void UpdatePrev()
    {
        var sel=_type.SelectedItem as ComboBoxItem;
        // With no selection, the type falls back to "Visa", which also selects the default colour
        // pair below.
        var type=sel?.Tag?.ToString()??"Visa";
        _prevType.Text=Loc.T(type).ToUpperInvariant();
        _prevName.Text=string.IsNullOrWhiteSpace(_name.Text)?Loc.T("VAŠE MENO"):_name.Text.ToUpperInvariant();
        // A one-digit month is padded on the left, so "3" shows as "•3". A year shows only its
        // last two characters, so "2027" shows as "27"; anything shorter shows "••".
        _prevExpiry.Text=_month.Text.PadLeft(2,'•')+"/"+(_year.Text.Length>=2?_year.Text[^2..]:"••");
        var raw=_num.Text.Replace(" ","");
        // Only a number with exactly 16 characters after removing spaces is shown, regrouped into
        // four blocks of four. Every other length, including 15, shows the masked placeholder.
        _prevNum.Text=raw.Length==16?string.Join(" ",Enumerable.Range(0,4).Select(i=>raw.Substring(i*4,4))):"•••• •••• •••• ••••";

        (Color a,Color b)= type switch {
            "Mastercard"=>(Color.FromRgb(0xC0,0x20,0x20),Color.FromRgb(0x6A,0x10,0x10)),
            "Amex"      =>(Color.FromRgb(0x00,0x6A,0xBF),Color.FromRgb(0x00,0x38,0x70)),
            "Iná"       =>(Color.FromRgb(0x2A,0x32,0x50),Color.FromRgb(0x14,0x18,0x28)),
            _           =>(Color.FromRgb(0x17,0x1E,0x62),Color.FromRgb(0x0A,0x10,0x38)),
        };
        // The gradient runs diagonally from the top-left corner (colour a) to the bottom-right
        // corner (colour b).
        _preview.Background=new LinearGradientBrush(a,b,new System.Windows.Point(0,0),new System.Windows.Point(1,1));
    }

    private async void OnSave(object s,RoutedEventArgs e)
    {
        // A blank holder name is the only check; number, expiry and CVV are saved as typed. Name,
        // number and notes are trimmed, but month, year and CVV are not.
        if(string.IsNullOrWhiteSpace(_name.Text)){Toast(Loc.T("Zadaj meno."),true);return;}
        var vault=App.Vault.Load();
        var type=(_type.SelectedItem as ComboBoxItem)?.Tag?.ToString()??"Visa";
        Guid savedId;
        if(_card==null)
        {
            var card=new CardEntry{CardholderName=_name.Text.Trim(),CardNumber=_num.Text.Trim(),
                ExpiryMonth=_month.Text,ExpiryYear=_year.Text,Cvv=_cvv.Password,CardType=type,Notes=_notes.Text.Trim()};
            vault.Cards.Add(card);savedId=card.Id;App.Vault.Log(vault,"CardAdded",_name.Text);
        }
        else
        {
            savedId=_card.Id;
            var u = vault.Cards.FirstOrDefault(c => c.Id == _card.Id);
            // When no entry with that Id is in the freshly loaded vault, no field changes and
            // nothing is logged, but the save and the host callback below still run.
            if(u!=null)
            {
                u.CardholderName=_name.Text.Trim();u.CardNumber=_num.Text.Trim();
                u.ExpiryMonth=_month.Text;u.ExpiryYear=_year.Text;u.Cvv=_cvv.Password;u.CardType=type;u.Notes=_notes.Text.Trim();u.UpdatedAt=DateTime.UtcNow;
                App.Vault.Log(vault,"CardUpdated",u.CardholderName);
            }
        }
        await App.Vault.SaveAsync(vault);
        _host.OnDetailSaved(savedId);
    }

    private async void OnDelete(object s,RoutedEventArgs e)
    {
        if(_card==null)return;
        // Declining the confirmation leaves the vault untouched.
        if(!ThemedDialog.Confirm(Window.GetWindow(this),Loc.T("Zmazať kartu „{0}“? Nedá sa vrátiť späť.", _card.CardholderName),Loc.T("Zmazať"),null,true))return;
        var vault=App.Vault.Load();
        // Every card with the matching Id is removed. A DeletionRecord with that Id is added to
        // vault.Deletions before the save.
        vault.Cards.RemoveAll(c=>c.Id==_card.Id);
        vault.Deletions.Add(new DeletionRecord { EntryId=_card.Id });
        App.Vault.Log(vault,"CardDeleted",_card.CardholderName);
        await App.Vault.SaveAsync(vault);_host.OnDetailDeleted();
    }

    /// <summary>
    /// Returns the placeholder text box typed as that control, which the TextBox fields accept.
    /// </summary>
    private static Controls.PlaceholderTextBox MkTb(string ph) => new(){Height=40,PlaceholderText=ph};
    /// <summary>
    /// SetResourceReference keeps the caption colour bound to the "TextMuted" resource, so it
    /// follows later changes to that resource.
    /// </summary>
    private static TextBlock Lbl(string t) { var x = new TextBlock { Text = t, FontSize = 10, FontWeight = FontWeights.SemiBold }; x.Margin = new Thickness(0, 0, 0, 5); x.SetResourceReference(TextBlock.ForegroundProperty, "TextMuted"); return x; }
    private static TextBlock InlineLbl(string t)
    {
        var x = new TextBlock { Text = t };
        x.VerticalAlignment = VerticalAlignment.Center;
        x.FontSize = 11;
        // FindResource reads the brush once at creation, unlike Lbl, and throws if the "TextMuted"
        // key is missing.
        x.Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("TextMuted");
        x.Margin = new Thickness(0, 0, 6, 0);
        return x;
    }
    /// <summary>
    /// The message is shown only when the hosting window is MainWindow; in any other window it is
    /// dropped.
    /// </summary>
    private void Toast(string m,bool err=false) { if (Window.GetWindow(this) is Views.MainWindow mw) mw.Toast(m, err); }
}
