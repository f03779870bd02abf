using Android.App;
using Android.App.Assist;
using Android.Content;
using Android.Service.Autofill;
using Android.Views.Autofill;
using Droid = Android.Widget;
using AndroidX.Biometric;
using MauiHost;
using SecureVault.MAUI;
using SecureVault.MAUI.Pages;
using SecureVault.MAUI.Services;
using SecureVault.Shared.Models;
using SecureVault.Shared.Services;
using MauiApp = SecureVault.MAUI.App;

namespace SecureVault.Tests;

/// <summary>The phone app started as stubs/MauiHost starts it, with its Android parts on stubs/Android.</summary>
[Collection(ProcessWide.Name)]
public class MauiAppTests
{
    private const string Master = "master-pass-1";

    private static VaultStorageService StartUnlocked(TempDir dir, params PasswordEntry[] entries)
    {
        Host.Start(dir.Path);
        var vault = MauiApp.Vault!;
        vault.Unlock(Master);
        var data = vault.Load();
        data.Passwords.AddRange(entries);
        vault.Save(data);
        return vault;
    }

    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(25);
        Assert.True(done());
    }

    [Fact]
    public void Start_ShowsLoginPage_CreateThenUnlock()
    {
        using var dir = new TempDir();
        var window = Host.Start(dir.Path);
        var login = Assert.IsType<LoginPage>(window.Page);
        Assert.Equal("LoginPage (create a new vault)", Host.Describe(login));

        login.FindByName<Entry>("PwdEntry").Text = Master;
        login.FindByName<Entry>("ConfEntry").Text = "different-1";
        login.FindByName<Microsoft.Maui.Controls.Button>("UnlockBtn").SendClicked();
        Assert.True(login.FindByName<Label>("ErrLabel").IsVisible);
        login.FindByName<Entry>("ConfEntry").Text = Master;
        login.FindByName<Microsoft.Maui.Controls.Button>("UnlockBtn").SendClicked();
        Assert.IsType<MainShell>(window.Page);
        Assert.True(File.Exists(Path.Combine(dir.Path, "appdata", "vault.svp")));

        window = Host.Start(dir.Path);
        login = Assert.IsType<LoginPage>(window.Page);
        Assert.Equal("LoginPage (unlock the vault)", Host.Describe(login));
        login.FindByName<Entry>("PwdEntry").Text = "wrong-password";
        login.FindByName<Microsoft.Maui.Controls.Button>("UnlockBtn").SendClicked();
        Assert.Equal(Loc.T("Nesprávne heslo."), login.FindByName<Label>("ErrLabel").Text);
        login.FindByName<Entry>("PwdEntry").Text = Master;
        login.FindByName<Microsoft.Maui.Controls.Button>("UnlockBtn").SendClicked();
        Assert.IsType<MainShell>(window.Page);
    }

    private static MainShell CreateVaultToShell(TempDir dir)
    {
        var window = Host.Start(dir.Path);
        var login = (LoginPage)window.Page!;
        login.FindByName<Entry>("PwdEntry").Text = login.FindByName<Entry>("ConfEntry").Text = Master;
        login.FindByName<Microsoft.Maui.Controls.Button>("UnlockBtn").SendClicked();
        return Assert.IsType<MainShell>(window.Page);
    }

    /// <summary>As the flyout does: the item becomes current and its page appears.</summary>
    private static Page OpenFromFlyout(MainShell shell, int item)
    {
        shell.CurrentItem = shell.Items[item];
        var page = ((IShellContentController)shell.CurrentItem.CurrentItem.CurrentItem).GetOrCreateContent();
        ((IPageController)page).SendAppearing();
        return page;
    }

    [Fact]
    public void FlyoutHealthAndAuditPages_ShowWhatWasAddedAfterUnlock()
    {
        using var dir = new TempDir();
        var shell = CreateVaultToShell(dir);
        var data = MauiApp.Vault!.Load();
        data.Passwords.Add(new PasswordEntry { Title = "Weak one", Password = "abc", Strength = PasswordStrength.Weak });
        MauiApp.Vault.Log(data, "PasswordAdded", "Weak one");
        MauiApp.Vault.Save(data);

        Assert.Contains(OpenFromFlyout(shell, 2).GetVisualTreeDescendants().OfType<Label>(), l => l.Text == "•  Weak one");
        var log = (IEnumerable<AuditLogEntry>)((CollectionView)((ContentPage)OpenFromFlyout(shell, 6)).Content).ItemsSource;
        Assert.Equal("PasswordAdded", log.First().Action);
    }

    [Fact]
    public async Task SavingANewSection_OpensItsList()
    {
        using var dir = new TempDir();
        var hub = OpenFromFlyout(CreateVaultToShell(dir), 5);
        hub.GetVisualTreeDescendants().OfType<Microsoft.Maui.Controls.Button>().Single(b => b.Text == "+").SendClicked();
        var editor = Assert.IsType<SectionEditorPage>(hub.Navigation.NavigationStack[^1]);
        editor.GetVisualTreeDescendants().OfType<Entry>().First().Text = "Servers";
        ((IMenuItemController)editor.ToolbarItems[0]).Activate();
        await Until(() => hub.Navigation.NavigationStack[^1] is CustomSectionListPage);
        Assert.Equal(2, hub.Navigation.NavigationStack.Count);
        Assert.Equal("Servers", hub.Navigation.NavigationStack[^1].Title);
    }

    [Fact]
    public async Task CustomItemDetail_TotpTicksAgainOnReturn_AndACancelledReplaceKeepsTheFile()
    {
        using var dir = new TempDir();
        var shell = CreateVaultToShell(dir);
        var vault = MauiApp.Vault!;
        var data = vault.Load();
        var section = new CustomSection { Name = "Servers", Fields = [new() { Label = "2FA", Type = CustomFieldType.Totp }, new() { Label = "Key", Type = CustomFieldType.Attachment }] };
        var stored = Path.Combine(vault.FilesDirectory, "key.svenc");
        File.WriteAllText(stored, "blob");
        var file = new FileEntry { OriginalName = "key.pem", StoredName = "key.svenc" };
        var item = new CustomItem { SectionId = section.Id, Title = "db1", Values = { [section.Fields[0].Id.ToString("N")] = "JBSWY3DPEHPK3PXP", [section.Fields[1].Id.ToString("N")] = file.Id.ToString("N") } };
        data.CustomSections.Add(section);
        data.CustomItems.Add(item);
        data.Files.Add(file);
        vault.Save(data);

        var page = new CustomItemDetailPage(section.Id, item);
        await shell.Navigation.PushAsync(page);
        ((IPageController)page).SendAppearing();
        ((IPageController)page).SendDisappearing();   // e.g. the attachment preview opens
        ((IPageController)page).SendAppearing();
        var live = page.GetVisualTreeDescendants().OfType<Label>().Single(l => l.Text?.StartsWith("🔢") == true);
        live.Text = "";
        await Until(() => live.Text != "");

        // The host's picker has no file to give, as when the user cancels it.
        page.GetVisualTreeDescendants().OfType<Microsoft.Maui.Controls.Button>().Single(b => b.Text == Loc.T("Vymeniť")).SendClicked();
        Assert.True(File.Exists(stored));
        Assert.Contains(vault.Load().Files, f => f.Id == file.Id);
        ((IPageController)page).SendDisappearing();
    }

    private static FillRequest Request(string? webDomain, string package, AutofillId user, AutofillId pwd) =>
        new() { FillContexts = Contexts(webDomain, package, user, pwd, null, null) };

    private static List<FillContext> Contexts(string? webDomain, string package, AutofillId user, AutofillId pwd, string? typedUser, string? typedPwd) =>
        [new FillContext { Structure = new AssistStructure
        {
            ActivityComponent = new ComponentName(package),
            Windows = [new AssistStructure.WindowNode { RootViewNode = new AssistStructure.ViewNode
            {
                WebDomain = webDomain, WebScheme = webDomain is null ? null : "https",
                Children =
                [
                    // A web form's e-mail box: text class, web e-mail variation (0xd0).
                    new AssistStructure.ViewNode { AutofillId = user, AutofillType = AutofillType.Text, Hints = ["username"], Text = typedUser,
                        InputType = Android.Text.InputTypes.ClassText | (Android.Text.InputTypes)0xd0 },
                    new AssistStructure.ViewNode { AutofillId = pwd, AutofillType = AutofillType.Text, Text = typedPwd,
                        InputType = Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextVariationPassword },
                ],
            } }],
        } }];

    [Fact]
    public async Task AutofillService_FillsMatchingLogins_OrAsksToUnlock()
    {
        using var dir = new TempDir();
        var vault = StartUnlocked(dir,
            new PasswordEntry { Title = "Google", Username = "ann", Password = "pw-g", Url = "https://google.com" },
            new PasswordEntry { Title = "Other", Username = "bob", Password = "pw-o", Url = "https://other.org" });
        AutofillId user = new(), pwd = new();
        var service = new SecureVaultAutofillService();

        var cb = new FillCallback();
        service.OnFillRequest(Request("accounts.google.com", "com.android.chrome", user, pwd), null, cb);
        await Until(() => cb.Answered);
        var ds = Assert.Single(cb.Response!.Datasets);
        Assert.Equal(("ann", "pw-g"), (ds.Values[user]!.TextValue, ds.Values[pwd]!.TextValue));
        Assert.Equal(new[] { user, pwd }, cb.Response.SaveInfo!.RequiredIds);

        // No match: one dataset that opens the picker.
        cb = new FillCallback();
        service.OnFillRequest(Request("unknown.net", "com.android.chrome", user, pwd), null, cb);
        await Until(() => cb.Answered);
        Assert.Equal("picker", Assert.Single(cb.Response!.Datasets).Authentication!.Intent.GetStringExtra("mode"));

        vault.Lock();
        cb = new FillCallback();
        service.OnFillRequest(Request("accounts.google.com", "com.android.chrome", user, pwd), null, cb);
        await Until(() => cb.Answered);
        Assert.Empty(cb.Response!.Datasets);
        Assert.Equal(typeof(AutofillUnlockActivity), cb.Response.Authentication!.Intent.Component);
    }

    [Fact]
    public async Task AutofillSave_HandsTheLoginToTheSaveActivity_WhichStoresIt()
    {
        using var dir = new TempDir();
        var vault = StartUnlocked(dir);
        var cb = new SaveCallback();
        var service = new SecureVaultAutofillService();
        service.OnSaveRequest(new SaveRequest { FillContexts = Contexts("login.shop.example.co.uk", "com.android.chrome", new(), new(), "ann", "s3cret-pw") }, cb);
        // OperatingSystem reports no Android version here, so the service starts the activity itself.
        Assert.True(cb.Answered);
        var intent = cb.IntentSender?.Intent ?? Assert.Single(service.StartedActivities);
        Assert.Equal(typeof(AutofillSaveActivity), intent.Component);

        var activity = new AutofillSaveActivity { Intent = intent };
        activity.Create();
        Assert.Equal("example.co.uk", activity.FindViewById<Droid.TextView>(SecureVault.MAUI.Resource.Id.site)!.Text);
        activity.FindViewById<Droid.Button>(SecureVault.MAUI.Resource.Id.save)!.PerformClick();
        await Until(() => activity.IsFinishing);
        Assert.Equal(Result.Ok, activity.ResultCode);
        var saved = Assert.Single(vault.Load().Passwords);
        Assert.Equal(("example.co.uk", "ann", "s3cret-pw", "https://example.co.uk"), (saved.Title, saved.Username, saved.Password, saved.Url));

        // The same login again with a new password updates it and keeps the old one.
        intent.PutExtra("password", "n3w-pw");
        activity = new AutofillSaveActivity { Intent = intent };
        activity.Create();
        activity.FindViewById<Droid.Button>(SecureVault.MAUI.Resource.Id.save)!.PerformClick();
        await Until(() => activity.IsFinishing);
        saved = Assert.Single(vault.Load().Passwords);
        Assert.Equal(("n3w-pw", "s3cret-pw"), (saved.Password, saved.History[0].Password));
    }

    [Fact]
    public async Task AutofillUnlock_PicksAnEntry_OrUnlocksWithTheMasterPassword()
    {
        using var dir = new TempDir();
        var vault = StartUnlocked(dir, new PasswordEntry { Title = "Mail", Username = "ann", Password = "pw-m" });
        AutofillId user = new(), pwd = new();

        var picker = new AutofillUnlockActivity { Intent = new Intent().PutExtra("mode", "picker").PutExtra("userFieldId", user).PutExtra("pwdFieldId", pwd) };
        picker.Create();
        picker.FindViewById<Droid.ListView>(SecureVault.MAUI.Resource.Id.list)!.PerformItemClick(0);
        var response = (FillResponse)picker.ResultData!.GetParcelableExtra(AutofillManager.ExtraAuthenticationResult)!;
        Assert.Equal("pw-m", Assert.Single(response.Datasets).Values[pwd]!.TextValue);

        vault.Lock();
        var unlock = new AutofillUnlockActivity { Intent = new Intent().PutExtra("packageName", "com.mail").PutExtra("pwdFieldId", pwd) };
        unlock.Create();
        var box = unlock.FindViewById<Droid.EditText>(SecureVault.MAUI.Resource.Id.pwd)!;
        box.Text = "wrong-password";
        unlock.FindViewById<Droid.Button>(SecureVault.MAUI.Resource.Id.unlock)!.PerformClick();
        await Until(() => unlock.FindViewById<Droid.TextView>(SecureVault.MAUI.Resource.Id.error)!.Visibility == Android.Views.ViewStates.Visible);
        Assert.False(vault.IsUnlocked);
        box.Text = Master;
        box.OnEditorAction(Android.Views.InputMethods.ImeAction.Go);
        await Until(() => unlock.IsFinishing);
        Assert.Equal(Result.Ok, unlock.ResultCode);
        Assert.True(vault.IsUnlocked);
    }

    [Fact]
    public async Task Biometric_StoredPasswordUnlocksTheAutofillOverlay()
    {
        using var dir = new TempDir();
        var vault = StartUnlocked(dir);
        BiometricManager.Enrolled = true;
        try
        {
            new MainActivity().Create();
            await BiometricVault.SetAsync(Master);
            Assert.True(BiometricVault.HasStoredCredential());
            vault.Lock();

            // Opening the overlay asks for the fingerprint at once and unlocks with the stored password.
            var unlock = new AutofillUnlockActivity { Intent = new Intent().PutExtra("packageName", "com.mail") };
            unlock.Create();
            await Until(() => unlock.IsFinishing);
            Assert.True(vault.IsUnlocked);

            // A stored password that no longer opens the vault is dropped.
            vault.ChangeMasterPassword(Master, "new-master-2");
            vault.Lock();
            Assert.False(await AutofillBiometrics.TryUnlockAsync());
            Assert.False(BiometricVault.HasStoredCredential());
        }
        finally { BiometricManager.Enrolled = false; }
    }
}
