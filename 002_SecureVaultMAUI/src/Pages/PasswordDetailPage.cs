/*
 * Lets the user create a password entry, edit one, or delete an existing one in the vault, and
 * shows a live TOTP code while the page is open. The constructor builds the controls, then fills
 * them from the given entry, then starts a background loop that refreshes the code every second.
 * The page cancels that loop's token when it disappears and after a save or delete. Saving and
 * deleting each reload the vault, change the stored list, log the action and write the vault
 * before popping the page. Every copy button goes through ClipboardGuard, with the clear delay
 * read from the vault settings at click time.
 */
using SecureVault.MAUI.Services;
using SecureVault.Shared.Models;
using SecureVault.Shared.Services;

namespace SecureVault.MAUI.Pages;

public class PasswordDetailPage : ContentPage
{
    /// <summary>
    /// Null means the page creates a new entry. For an existing entry only its Id and Title are
    /// used after filling, because saves look up the stored copy by Id.
    /// </summary>
    private readonly PasswordEntry? _entry;
    private Entry _title=null!,_user=null!,_url=null!,_totp=null!;
    private Editor _notes=null!;
    private Entry _pwdEntry=null!;
    private bool _showPwd;
    private Label _strengthLbl=null!;
    private BoxView _strengthBar=null!;
    private Label _totpLive=null!;
    /// <summary>
    /// Cancelling this token ends the refresh loop. Nothing on the page restarts it afterwards.
    /// </summary>
    private CancellationTokenSource? _totpCts;

    // Configurable clipboard auto-clear window from the vault settings
    private static int ClipboardClearSec() => App.Vault.Load().Settings.ClipboardClearSec;

    public PasswordDetailPage(PasswordEntry? entry)
    {
        _entry = entry;
        Title = entry == null ? Loc.T("Nové heslo") : entry.Title;
        BackgroundColor = Theme.BgDark;
        ToolbarItems.Add(new ToolbarItem(Loc.T("Uložiť"),null,OnSave,ToolbarItemOrder.Primary,0));
        if(entry!=null) ToolbarItems.Add(new ToolbarItem("\U0001F5D1",null,OnDelete,ToolbarItemOrder.Primary,0));
        Build();
        // Fill must come after Build because it writes into the controls Build creates. Setting
        // the TOTP text fires its TextChanged handler, so the live code appears at once.
        if(entry!=null) Fill(entry);
        StartTotp();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // After this the live code changes only when the TOTP field is edited.
        _totpCts?.Cancel();
    }

    private void Build()
    {
        _title=MkE(Loc.T("Názov / Služba"));_user=MkE(Loc.T("Používateľ / Email"));_url=MkE("URL (https://...)");_totp=MkE(Loc.T("TOTP Base32 kľúč"));
        _totp.FontFamily="Monospace";
        // This handler updates the code immediately on each edit instead of waiting up to a second
        // for the loop. An empty field shows dashes and 0s. The _totpLive check covers edits made
        // before that label exists later in Build.
        _totp.TextChanged+=(_,_)=>{
            var (c,s)=string.IsNullOrEmpty(_totp.Text)?("——",0):TotpService.GetCode(_totp.Text);
            if(_totpLive!=null)_totpLive.Text=$"🔢  {c}  ({s}s)";
        };
        _notes=new Editor{Placeholder=Loc.T("Poznámky…"),AutoSize=EditorAutoSizeOption.TextChanges,MinimumHeightRequest=80,BackgroundColor=Colors.Transparent,TextColor=Theme.TextPri,PlaceholderColor=Theme.TextMuted};
        _pwdEntry=new Entry{IsPassword=true,Placeholder="••••••••",BackgroundColor=Colors.Transparent,TextColor=Theme.TextPri,PlaceholderColor=Theme.TextMuted,HeightRequest=48};
        _pwdEntry.TextChanged+=(_,e)=>UpdateStrength(e.NewTextValue);
        _strengthBar=new BoxView{HeightRequest=4,CornerRadius=2,Color=Theme.Green,HorizontalOptions=LayoutOptions.Fill};
        _strengthLbl=new Label{FontSize=11,TextColor=Theme.TextSec};
        var breachBtn=new Button{Text=Loc.T("🔍 Skontrolovať prelomenie"),FontSize=10,BackgroundColor=Theme.BgElevated,TextColor=Theme.TextSec,CornerRadius=8,HeightRequest=28,Padding=new Thickness(8,0)};
        breachBtn.Clicked+=OnCheckBreach;
        var strRow=new Grid{ColumnDefinitions=new ColumnDefinitionCollection{new ColumnDefinition(GridLength.Star),new ColumnDefinition(GridLength.Auto)}};
        strRow.Add(_strengthLbl,0,0);strRow.Add(breachBtn,1,0);
        _totpLive=new Label{FontSize=18,FontAttributes=FontAttributes.Bold,TextColor=Theme.Blue,HorizontalOptions=LayoutOptions.Center,Margin=new Thickness(0,4,0,4)};
        var eyeBtn=IcoBtn("👁",Loc.T("Zobraziť heslo"));eyeBtn.Clicked+=(_,_)=>{_showPwd=!_showPwd;_pwdEntry.IsPassword=!_showPwd;eyeBtn.Text=_showPwd?"🙈":"👁";SemanticProperties.SetDescription(eyeBtn,_showPwd?Loc.T("Skryť heslo"):Loc.T("Zobraziť heslo"));};
        // Assigning the generated password to the entry raises TextChanged, so the strength bar
        // updates as well as the clipboard.
        var genBtn=IcoBtn("🎲",Loc.T("Vygenerovať heslo"));genBtn.Clicked+=async(_,_)=>{var g=CryptoService.GeneratePassword(20,true,true,true);_pwdEntry.Text=g;await ClipboardGuard.CopyAsync(g, ClipboardClearSec());await DisplayAlert("",Loc.T("Vygenerované + skopírované"),"OK");};
        // An empty field copies nothing and shows no alert. The username button below follows the
        // same rule.
        var copyPwd=IcoBtn("📋",Loc.T("Kopírovať heslo"));copyPwd.Clicked+=async(_,_)=>{if(!string.IsNullOrEmpty(_pwdEntry.Text)){await ClipboardGuard.CopyAsync(_pwdEntry.Text, ClipboardClearSec());await DisplayAlert("",Loc.T("Heslo skopírované"),"OK");}};
        var copyUser=IcoBtn("📋",Loc.T("Kopírovať používateľské meno"));copyUser.Clicked+=async(_,_)=>{if(!string.IsNullOrEmpty(_user.Text)){await ClipboardGuard.CopyAsync(_user.Text, ClipboardClearSec());await DisplayAlert("",Loc.T("Skopírované"),"OK");}};
        // A fresh code is computed at click time rather than read from the live label, so the
        // copied code and its seconds are current.
        var copyTotp=IcoBtn("📋",Loc.T("Kopírovať TOTP kód"));copyTotp.Clicked+=async(_,_)=>{if(string.IsNullOrEmpty(_totp.Text))return;var(c,s)=TotpService.GetCode(_totp.Text);await ClipboardGuard.CopyAsync(c, ClipboardClearSec());await DisplayAlert("TOTP",Loc.T("{0} (platný {1}s)",c,s),"OK");};
        var pwdRow=new Grid{ColumnDefinitions=new ColumnDefinitionCollection{new ColumnDefinition(GridLength.Star),new ColumnDefinition(GridLength.Auto),new ColumnDefinition(GridLength.Auto),new ColumnDefinition(GridLength.Auto)},ColumnSpacing=6};
        pwdRow.Add(_pwdEntry,0,0);pwdRow.Add(eyeBtn,1,0);pwdRow.Add(genBtn,2,0);pwdRow.Add(copyPwd,3,0);
        var userRow=new Grid{ColumnDefinitions=new ColumnDefinitionCollection{new ColumnDefinition(GridLength.Star),new ColumnDefinition(GridLength.Auto)},ColumnSpacing=6};
        userRow.Add(_user,0,0);userRow.Add(copyUser,1,0);
        Content=new ScrollView{Content=new VerticalStackLayout{Padding=new Thickness(16,12),Spacing=0,
            Children={
                Lbl(Loc.T("NÁZOV / SLUŽBA")),Wrap(_title),
                Lbl(Loc.T("POUŽÍVATEĽ / EMAIL")),Wrap(userRow),
                Lbl(Loc.T("HESLO")),Wrap(pwdRow),
                new VerticalStackLayout{Margin=new Thickness(0,2,0,0),Children={Ui.Track(_strengthBar, 6)}},
                strRow,Ui.Gap(10),
                Lbl("URL"),Wrap(_url),
                Lbl(Loc.T("TOTP 2FA (BASE32)")),Wrap(_totp),_totpLive,copyTotp,Ui.Gap(10),
                Lbl(Loc.T("POZNÁMKY")),Wrap(_notes)
            }}};
    }

    /// <summary>
    /// Assigning the password text may raise no TextChanged, for example when it equals the current
    /// text. The explicit UpdateStrength call makes sure the label and colour are still set.
    /// </summary>
    private void Fill(PasswordEntry p){_title.Text=p.Title;_user.Text=p.Username;_pwdEntry.Text=p.Password;_url.Text=p.Url;_notes.Text=p.Notes;_totp.Text=p.TotpSecret;UpdateStrength(p.Password);}

    private void UpdateStrength(string pwd)
    {
        // Only the strength level and the label text are used. The label goes through Loc.T for
        // translation.
        var (s,_,l)=CryptoService.AnalyzePassword(pwd);
        _strengthLbl.Text=Loc.T(l);
        // Each strength level gets its own colour, from red for VeryWeak to green for VeryStrong. Any
        // other value falls back to a neutral grey.
        var c=s switch{PasswordStrength.VeryWeak=>"#F87171",PasswordStrength.Weak=>"#FB923C",PasswordStrength.Fair=>"#FBBF24",PasswordStrength.Strong=>"#34D399",PasswordStrength.VeryStrong=>"#10B981",_=>"#3D4860"};
        // The bar and the label share one colour, so both always show the same level.
        _strengthLbl.TextColor=_strengthBar.Color=Color.FromArgb(c);
    }

    private async void OnCheckBreach(object? s,EventArgs e)
    {
        var pwd=_pwdEntry.Text??"";
        if(string.IsNullOrEmpty(pwd))
        {
            await DisplayAlert("",Loc.T("Najprv zadaj heslo."),"OK");
            return;
        }
        // The user must confirm before any network request is made. Choosing cancel returns
        // without sending anything.
        if(!await DisplayAlert(Loc.T("Kontrola prelomenia"),Loc.T("Odošle sa len bezpečnostný odtlačok hesla (prvých 5 znakov SHA1 hashu, nie samotné heslo) na haveibeenpwned.com. Pokračovať?"),Loc.T("Áno"),Loc.T("Zrušiť")))
            return;
        try
        {
            // Any count above zero is reported as found, formatted with thousands separators.
            // Exceptions from the check are caught below and shown as an alert, because an
            // exception escaping this async void handler would not be caught.
            var count=await BreachCheckService.CheckAsync(pwd);
            await DisplayAlert(Loc.T("Kontrola prelomenia"),
                count>0
                ? Loc.T("⚠ Toto heslo sa našlo {0:N0}-krát v známych únikoch dát. Odporúčame ho zmeniť.",count)
                : Loc.T("✓ Heslo sa nenašlo v žiadnom známom úniku dát."),
                "OK");
        }
        catch(Exception ex)
        {
            await DisplayAlert(Loc.T("Chyba"),Loc.T("Kontrola zlyhala: ")+ex.Message,"OK");
        }
    }

    private void StartTotp()
    {
        _totpCts=new CancellationTokenSource();
        var token=_totpCts.Token;
        // The loop runs on the thread pool and only reads the TOTP text there. Label writes are
        // marshalled to the main thread. Cancelling during the delay ends the task with a
        // cancellation exception that nothing awaits.
        Task.Run(async()=>{
            while(!token.IsCancellationRequested)
            {
                if(!string.IsNullOrEmpty(_totp?.Text))
                {
                    var(c,s)=TotpService.GetCode(_totp.Text);
                    MainThread.BeginInvokeOnMainThread(()=>{if(_totpLive!=null)_totpLive.Text=$"🔢  {c}  ({s}s)";});
                }
                await Task.Delay(1000, token);
            }
        },token);
    }

    private async void OnSave()
    {
        // A title that is empty or only whitespace stops the save before the vault is loaded.
        var title=_title.Text?.Trim()??"";
        if(string.IsNullOrWhiteSpace(title)){await DisplayAlert("",Loc.T("Zadaj názov."),"OK");return;}
        var pwd=_pwdEntry.Text??"";
        // The freshly loaded copy is edited and saved as a whole, not the _entry instance passed
        // to the constructor.
        var db=App.Vault.Load();
        if(_entry==null)
        {
            // Strength is computed once at save time and stored with the entry.
            db.Passwords.Add(new PasswordEntry{Title=title,Username=_user.Text?.Trim()??"",Password=pwd,Url=_url.Text?.Trim()??"",Notes=_notes.Text?.Trim()??"",TotpSecret=_totp.Text?.Trim()??"",Strength=CryptoService.AnalyzePassword(pwd).Strength});
            App.Vault.Log(db, "PasswordCreated", title);
        }
        else
        {
            // If no stored entry has this Id, nothing is changed and no log entry is written, but
            // the vault is still saved and the page closes.
            var p=db.Passwords.FirstOrDefault(x=>x.Id==_entry.Id);
            if(p!=null)
            {
                // The old password goes to history only when it changed. For example, changing
                // "a1" to "b2" adds "a1", while saving "a1" again adds nothing.
                if(p.Password!=pwd)p.History.Add(new PasswordHistoryEntry{Password=p.Password});
                p.Title=title;p.Username=_user.Text?.Trim()??"";p.Password=pwd;p.Url=_url.Text?.Trim()??"";p.Notes=_notes.Text?.Trim()??"";
                p.TotpSecret=_totp.Text?.Trim()??"";p.UpdatedAt=DateTime.UtcNow;p.Strength=CryptoService.AnalyzePassword(pwd).Strength;
                App.Vault.Log(db, "PasswordUpdated", title);
            }
        }
        await App.Vault.SaveAsync(db);
        // The refresh loop is stopped before the page is popped.
        _totpCts?.Cancel();
        await Toasty.Show(Loc.T("Uložené"));
        await Navigation.PopAsync();
    }

    private async void OnDelete()
    {
        if(_entry==null)return;
        if(!await DisplayAlert(Loc.T("Zmazať?"),Loc.T("Zmazať '{0}'?",_entry.Title),Loc.T("Zmazať"),Loc.T("Zrušiť")))return;
        // RemoveAll removes every entry with this Id. The DeletionRecord keeps the Id after the
        // entry itself is gone.
        var db=App.Vault.Load();db.Passwords.RemoveAll(p=>p.Id==_entry.Id);
        db.Deletions.Add(new DeletionRecord{EntryId=_entry.Id});
        App.Vault.Log(db, "PasswordDeleted", _entry.Title);
        await App.Vault.SaveAsync(db);_totpCts?.Cancel();await Toasty.Show(Loc.T("Zmazané"));await Navigation.PopAsync();
    }

    private static Entry MkE(string ph)=>new(){Placeholder=ph,BackgroundColor=Colors.Transparent,TextColor=Theme.TextPri,PlaceholderColor=Theme.TextMuted,HeightRequest=48};
    private static Button IcoBtn(string ic, string? semantic=null)
    {
        // A fixed 44×44 size with zero padding keeps the icon buttons the same width in the Auto
        // columns of the rows.
        var b=new Button{Text=ic,BackgroundColor=Colors.Transparent,TextColor=Theme.TextSec,FontSize=18,WidthRequest=44,HeightRequest=44,Padding=new Thickness(0)};
        if(semantic!=null)SemanticProperties.SetDescription(b,semantic);
        return b;
    }
    private static Label Lbl(string t) => Ui.FieldLabel(t);
    private static Border Wrap(View v)=>Ui.Field(v, 6);
}
