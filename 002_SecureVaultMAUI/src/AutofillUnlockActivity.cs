using Android.App;
using Android.Content;
using Android.Service.Autofill;
using Android.Text;
using Android.Views;
using Android.Views.Autofill;
using Android.Views.InputMethods;
using Android.Widget;
using AndroidX.AppCompat.App;
using SecureVault.Shared.Models;
using SecureVault.Shared.Services;
using View = Android.Views.View;
using Button = Android.Widget.Button;
using ListView = Android.Widget.ListView;

namespace SecureVault.MAUI;

/// <summary>
/// The form that appears over the activity's own fields. Shows either an unlock prompt, or a
/// pick-list of saved logins when the vault is already unlocked. On success, returns a built
/// autofill FillResponse to the framework, which fills the target fields directly.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("android26.0")]
[Activity(Exported = false, Theme = "@style/Autofill.Theme")]
public class AutofillUnlockActivity : AppCompatActivity
{
    private EditText _pwd = null!;
    private TextView _err = null!;
    private bool _bioRunning;

    /// <summary>
    /// The target fields and their site or app come from the intent extras, which are read again on
    /// each access.
    /// </summary>
    private AutofillId? UserField => Intent?.GetParcelableExtra("userFieldId") as AutofillId;
    private AutofillId? PwdField  => Intent?.GetParcelableExtra("pwdFieldId") as AutofillId;
    private string TargetPackage  => Intent?.GetStringExtra("packageName") ?? "";
    private string? WebDomain     => Intent?.GetStringExtra("webDomain");

    protected override void OnCreate(Android.OS.Bundle? savedInstanceState)
    {
        base.OnCreate(savedInstanceState);
        Window?.AddFlags(Android.Views.WindowManagerFlags.Secure);
        SetContentView(Resource.Layout.activity_autofill_unlock);

        var title      = FindViewById<TextView>(Resource.Id.title)!;
        var unlockPane = FindViewById<View>(Resource.Id.unlock_pane)!;
        var pickPane   = FindViewById<View>(Resource.Id.pick_pane)!;

        // Picker mode needs both the "picker" extra and an unlocked vault; otherwise the unlock
        // pane is shown.
        bool pickerMode = Intent?.GetStringExtra("mode") == "picker" && App.Vault.IsUnlocked;
        unlockPane.Visibility = pickerMode ? ViewStates.Gone : ViewStates.Visible;
        pickPane.Visibility   = pickerMode ? ViewStates.Visible : ViewStates.Gone;

        if (pickerMode)
        {
            title.Text = Loc.T("Vyber prihlásenie na vyplnenie");
            SetUpPicker();
        }
        else
        {
            title.Text = Loc.T("Odomkni pre automatické vyplnenie");
            SetUpUnlock();
        }
    }

    private void SetUpUnlock()
    {
        _pwd = FindViewById<EditText>(Resource.Id.pwd)!;
        _err = FindViewById<TextView>(Resource.Id.error)!;
        _pwd.Hint = Loc.T("Hlavné heslo");
        var btn = FindViewById<Button>(Resource.Id.unlock)!;
        btn.Text = Loc.T("Odomknúť");
        btn.Click += async (_, _) => await TryUnlock(btn);
        _pwd.EditorAction += async (_, e) =>
        {
            if (e.ActionId == ImeAction.Go || e.ActionId == ImeAction.Done) { e.Handled = true; await TryUnlock(btn); }
            else e.Handled = false;
        };

        var bio = FindViewById<TextView>(Resource.Id.bio)!;
        if (AutofillBiometrics.Available)
        {
            bio.Text = Loc.T("Odomknúť odtlačkom");
            bio.Visibility = ViewStates.Visible;
            bio.Click += async (_, _) => await TryBiometric(bio);
            // Auto-trigger on open: being here means the user just tried to fill a login,
            // so the biometric prompt is shown right away.
            _ = TryBiometric(bio);
        }
        else
        {
            _pwd.RequestFocus();
        }
    }

    /// <summary>Same shared flow as <c>AutofillSaveActivity</c> — see AutofillBiometrics.
    /// A successful fingerprint unlock proceeds straight to building the fill response,
    /// exactly the same as a typed master password would.</summary>
    private async Task TryBiometric(TextView bio)
    {
        // Returns early when the vault is already open, so a second call cannot start another
        // prompt or build a second response.
        if (_bioRunning || App.Vault.IsUnlocked) return;
        _bioRunning = true;
        bio.Enabled = false;
        try
        {
            if (await AutofillBiometrics.TryUnlockAsync())
            {
                await FinishWithFillResponse();
                return;
            }
        }
        finally
        {
            _bioRunning = false;
            bio.Enabled = true;
        }
        // After a failed attempt the button is hidden if the stored credential was removed, and
        // focus moves to the typed password.
        if (!AutofillBiometrics.Available) bio.Visibility = ViewStates.Gone;
        _pwd.RequestFocus();
    }

    // ----- Failsafe: unlock with the master password -----
    private async Task TryUnlock(Button btn)
    {
        _err.Visibility = ViewStates.Gone;
        btn.Enabled = false;
        // A null field is passed on as an empty string; a wrong password raises
        // CryptographicException.
        try { App.Vault.Unlock(_pwd.Text ?? ""); }
        catch (System.Security.Cryptography.CryptographicException)
        {
            _err.Text = Loc.T("Nesprávne heslo."); _err.Visibility = ViewStates.Visible;
            _pwd.Text = "";
            btn.Enabled = true;
            return;
        }
        catch (Exception ex)
        {
            // Other failures show their message but keep the typed text so it can be retried.
            _err.Text = ex.Message; _err.Visibility = ViewStates.Visible;
            btn.Enabled = true;
            return;
        }

        await FinishWithFillResponse();
    }

    private async Task FinishWithFillResponse()
    {
        // Builds the response for the original field IDs so the framework fills the fields behind
        // this overlay.
        ReturnResponse(await SecureVaultAutofillService.BuildFillResponseForAsync(this, UserField, PwdField, TargetPackage, WebDomain));
    }

    // ----- Failsafe: pick-from-list when already unlocked -----
    private void SetUpPicker()
    {
        // The full list is sorted once; filtered results are taken from it, so they keep the same
        // order.
        var all = App.Vault.Load().Passwords.OrderBy(p => p.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
        var search = FindViewById<EditText>(Resource.Id.search)!;
        var empty  = FindViewById<TextView>(Resource.Id.empty)!;
        var list   = FindViewById<ListView>(Resource.Id.list)!;

        search.Hint = Loc.T("Hľadať vo EvneviaVault…");
        // The empty-state text depends on whether the vault has no entries at all or the search
        // found nothing.
        empty.Text = all.Count == 0 ? Loc.T("Zatiaľ nemáš uložené žiadne heslá.") : Loc.T("Nič sa nenašlo.");

        var adapter = new EntryAdapter(this);
        list.Adapter = adapter;
        // Height = min(n, 7 visible rows) so the pick pane never grows past the card; more rows scroll.
        int rowH = (int)(52 * Resources!.DisplayMetrics!.Density);
        void Apply(List<PasswordEntry> items)
        {
            adapter.SetItems(items);
            empty.Visibility = items.Count == 0 ? ViewStates.Visible : ViewStates.Gone;
            int visible = Math.Min(items.Count, 7);
            list.LayoutParameters!.Height = visible * rowH;
            list.RequestLayout();
        }
        Apply(all);

        search.TextChanged += (_, _) =>
        {
            var q = search.Text ?? "";
            Apply(string.IsNullOrWhiteSpace(q) ? all : all.Where(p =>
                p.Title.Contains(q, StringComparison.CurrentCultureIgnoreCase) ||
                p.Username.Contains(q, StringComparison.CurrentCultureIgnoreCase) ||
                p.Url.Contains(q, StringComparison.CurrentCultureIgnoreCase)).ToList());
        };
        list.ItemClick += (_, e) =>
        {
            // ItemAt returns null for an out-of-range position, so a click during a list change is
            // ignored.
            var entry = adapter.ItemAt(e.Position);
            if (entry is null) return;
            ReturnResponse(SecureVaultAutofillService.BuildSingleEntryResponse(this, UserField, PwdField, entry));
        };
    }

    /// <summary>
    /// Returns the built FillResponse to the calling app's autofill framework. The framework then
    /// applies it to the form field(s) it was supplied with — which, in the authentication flow,
    /// are the fields behind this Activity — filling username + password in one shot.
    /// </summary>
    private void ReturnResponse(FillResponse response)
    {
        var data = new Intent();
        // The framework reads the FillResponse from this extra; without RESULT_OK it is ignored.
        data.PutExtra(AutofillManager.ExtraAuthenticationResult, response);
        SetResult(Result.Ok, data);
        Finish();
    }

    /// <summary>
    /// Adapter built on BaseAdapter so each row shows the entry name plus a second line —
    /// its URL, or its username when no URL is set.
    /// </summary>
    private sealed class EntryAdapter : BaseAdapter
    {
        private List<PasswordEntry> _items;
        private readonly LayoutInflater _inflater;

        public EntryAdapter(Context ctx)
        {
            _items = new List<PasswordEntry>();
            _inflater = LayoutInflater.From(ctx)!;
        }
        public void SetItems(List<PasswordEntry> items) { _items = items; NotifyDataSetChanged(); }
        public PasswordEntry? ItemAt(int i) => i >= 0 && i < _items.Count ? _items[i] : null;

        public override int Count => _items.Count;
        /// <summary>
        /// GetItem returns null because rows are read through ItemAt instead.
        /// </summary>
        public override Java.Lang.Object? GetItem(int position) => null;
        public override long GetItemId(int position) => position;

        public override View GetView(int position, View? convertView, ViewGroup? parent)
        {
            // Recycled row views are reused and both text fields are overwritten, so no stale text
            // remains.
            var view = convertView ?? _inflater.Inflate(Resource.Layout.list_item_entry, parent, false)!;
            var entry = _items[position];
            view.FindViewById<TextView>(Resource.Id.entry_title)!.Text = entry.Title;
            view.FindViewById<TextView>(Resource.Id.entry_subtitle)!.Text =
                !string.IsNullOrEmpty(entry.Url) ? entry.Url : entry.Username;
            return view;
        }
    }
}
