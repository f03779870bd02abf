/*
 * Serves Android autofill requests for the vault. OnFillRequest walks the latest fill context's
 * first window with CollectFields to find password, username and fallback text fields, plus an
 * http(s) web domain. When App.Vault is locked it answers with an unlock-gated response, and
 * otherwise it answers with credentials from BuildFillResponseForAsync. For native apps, and for
 * packages outside Browsers, those matches are narrowed by Digital Asset Links using the caller's
 * SHA-256 signing-cert fingerprints. OnSaveRequest walks the tree again with
 * ExtractSubmittedValues and hands the captured values to AutofillSaveActivity. Fill responses
 * carry SaveInfo so that Android later raises that save request.
 */
using Android.App;
using Android.App.Assist;
using Android.Content;
using Android.OS;
using Android.Service.Autofill;
using Android.Text;
using Android.Views;
using Android.Views.Autofill;
using Android.Widget;
using SecureVault.Shared.Models;
using SecureVault.Shared.Services;

namespace SecureVault.MAUI;

[Service(Permission = "android.permission.BIND_AUTOFILL_SERVICE",
         Exported = true)]
[IntentFilter(new[] { "android.service.autofill.AutofillService" })]
[System.Runtime.Versioning.SupportedOSPlatform("android26.0")]

public class SecureVaultAutofillService : AutofillService
{

    // Runs as async void because the override returns void, so everything sits inside try and
    // every path ends by calling callback.OnSuccess, with null when there is nothing to offer.
    public override async void OnFillRequest(FillRequest? request, CancellationSignal? cancellationSignal,
        FillCallback? callback)
    {
        try
        {
            // Only the latest fill context and its window 0 are examined, and any null link in the
            // chain leaves root null.
            var structure = request?.FillContexts?.LastOrDefault()?.Structure;
            var root = structure?.GetWindowNodeAt(0)?.RootViewNode;
            if (root == null)
            {
                callback!.OnSuccess(null);
                return;
            }

            AutofillId? userField = null, pwdField = null, textField = null;
            string? webDomain = null;
            CollectFields(root, ref userField, ref pwdField, ref textField, ref webDomain);

            // With no username-hinted field, the last plain text field in tree order stands in.
            // For example, an unhinted text input followed by a password input gives that text
            // input as userField.
            if (userField == null)
                userField = textField;
            if (pwdField == null && userField == null)
            {
                callback!.OnSuccess(null);
                return;
            }

            // The requesting activity's package, falling back to this service's own package name
            // and then to an empty string.
            var pkg = structure?.ActivityComponent?.PackageName
                      ?? PackageName ?? "";

            // Locked vault: the whole response requires unlocking first.
            if (!App.Vault.IsUnlocked)
            {
                callback!.OnSuccess(BuildAuthRequiredResponse(userField, pwdField, pkg, webDomain));
                return;
            }

            // ConfigureAwait(false) means the callback may be invoked from a thread-pool thread.
            var response = await BuildFillResponseForAsync(
                this, userField, pwdField, pkg, webDomain).ConfigureAwait(false);
            callback!.OnSuccess(response);
        }
        catch
        {
            // OnSuccess itself may throw, so that failure is swallowed as well.
            try { callback!.OnSuccess(null!); } catch { }
        }
    }

    public override void OnSaveRequest(SaveRequest? request, SaveCallback? callback)
    {
        try
        {
            var structure = request?.FillContexts?.LastOrDefault()?.Structure;
            var root = structure?.GetWindowNodeAt(0)?.RootViewNode;
            if (root == null) { callback!.OnSuccess(); return; }

            string? username = null, password = null, lastText = null;
            string? webDomain = null;
            ExtractSubmittedValues(root, ref username, ref password, ref webDomain, ref lastText);
            // Same fallback as filling: the last filled text input counts as the username.
            username ??= lastText;

            // A save needs a password, and whitespace-only input counts as none.
            if (string.IsNullOrWhiteSpace(password)) { callback!.OnSuccess(); return; }

            var pkg = structure?.ActivityComponent?.PackageName
                      ?? PackageName ?? "";

        // Hand the capture off to AutofillSaveActivity; on Android 9+ through the save callback's IntentSender
        var intent = new Intent(this, typeof(AutofillSaveActivity));
        intent.PutExtra("username", username ?? "");
        intent.PutExtra("password", password);
        intent.PutExtra("webDomain", webDomain ?? "");
        intent.PutExtra("packageName", pkg);

        if (OperatingSystem.IsAndroidVersionAtLeast(28))
        {
            // With a fixed request code and CancelCurrent, each save cancels the previous pending
            // intent, so only the latest captured extras are delivered.
            var pending = PendingIntent.GetActivity(this, 0x5A7E, intent,
                PendingIntentFlags.CancelCurrent | PendingIntentFlags.Mutable);
            callback!.OnSuccess(pending!.IntentSender);
        }
        else
        {
            // Before API 28 the activity is started directly, and NewTask is needed because a
            // Service has no task of its own.
            intent.AddFlags(ActivityFlags.NewTask);
            StartActivity(intent);
            callback!.OnSuccess();
        }
    }
    catch { try { callback!.OnSuccess(); } catch { } }
}

// The node's autofill text value if it has one, otherwise its text.
internal static string? CurrentText(AssistStructure.ViewNode n)
{
    // Text may be null when the node has neither a text autofill value nor text.
    var av = n.AutofillValue;
    return (av != null && av.IsText) ? av.TextValue : n.Text;
}

// Walk the view tree to harvest submitted credentials at save time. We take
// the first password-like value and the first username-hinted value, and
// fall back to the last filled text input if no username-hinted field exists.
// The browser also reports the page's own host per node (WebDomain) —
// kept when its scheme is http, https or absent.
private static void ExtractSubmittedValues(AssistStructure.ViewNode node,
                                            ref string? username, ref string? password,
                                            ref string? webDomain, ref string? lastText)
{
    // If the first non-empty WebDomain has another scheme, webDomain stays null, so a later node
    // can still supply one.
    if (webDomain == null && !string.IsNullOrEmpty(node.WebDomain))
    {
        var scheme = node.WebScheme;
        webDomain = (scheme == null || scheme == "http" || scheme == "https")
            ? node.WebDomain
            : null;
    }

    var hints = node.GetAutofillHints();
    // Hint matching is exact and case-sensitive.
    var isPassword = hints?.Any(h => h == "password") == true;
    var isUsername = hints?.Any(h => h == "username" || h == "emailAddress") == true;
    // The variation is compared whole (mask 0xff0): password 0x80, visible password 0x90, web
    // password 0xe0; web e-mail (0xd0) and other variations merely share the 0x80 bit.
    var variation = node.InputType & InputTypes.MaskVariation;
    var isMarkedInput = node.InputType != InputTypes.Null
        && (variation == InputTypes.TextVariationPassword || variation == InputTypes.TextVariationVisiblePassword || variation == InputTypes.TextVariationWebPassword);
    var sp = CurrentText(node);
    if (!string.IsNullOrEmpty(sp))
    {
        // A password classification wins over a username hint. The ??= keeps the first value found
        // in pre-order, while lastText is overwritten and ends as the last one.
        if (isPassword || isMarkedInput)
            password ??= sp;
        else if (isUsername)
            username ??= sp;
        else if (node.AutofillType == AutofillType.Text)
            lastText = sp;
    }

    // Recursion depth equals the depth of the view tree.
    for (var i = 0; i < node.ChildCount; i++)
    {
        var child = node.GetChildAt(i);
        if (child != null) ExtractSubmittedValues(child, ref username, ref password, ref webDomain, ref lastText);
    }
}

// Ask Android to offer saving the password (and username, when known) once the form goes away.
private static void AddSaveInfo(FillResponse.Builder builder, AutofillId? userField, AutofillId? pwdField)
{
    // Without a password field no SaveInfo is added, so username-only forms never trigger a save
    // request.
    if (pwdField == null) return;

    var ids = userField != null ? new[] { userField, pwdField } : new[] { pwdField };
    var saveType = userField != null
        ? SaveDataType.Username | SaveDataType.Password
        : SaveDataType.Password;

    var info = new SaveInfo.Builder(saveType, ids)
        .SetFlags(SaveFlags.SaveOnAllViewsInvisible)  // save when all declared views become invisible
        .Build();
    builder.SetSaveInfo(info);
}

// Walk the view tree and pick the first password-like and username-hinted fields,
// plus the last text field, and record the page's http(s) WebDomain if present.
private static void CollectFields(AssistStructure.ViewNode node, ref AutofillId? userField, ref AutofillId? pwdField, ref AutofillId? textField, ref string? webDomain)
{
    if (webDomain == null && !string.IsNullOrEmpty(node.WebDomain))
    {
        var scheme = node.WebScheme;
        webDomain = (scheme == null || scheme == "http" || scheme == "https")
            ? node.WebDomain
            : null;
    }

    var hints = node.GetAutofillHints();
    var isPassword = hints?.Any(h => h == "password") == true;
    var isUsername = hints?.Any(h => h == "username" || h == "emailAddress") == true;
    // The whole variation is compared, as in ExtractSubmittedValues.
    var variation = node.InputType & InputTypes.MaskVariation;
    var isMarkedInput = node.InputType != InputTypes.Null
        && (variation == InputTypes.TextVariationPassword || variation == InputTypes.TextVariationVisiblePassword || variation == InputTypes.TextVariationWebPassword);
    var isText = node.AutofillType == AutofillType.Text;

    // Nodes without an AutofillId contribute nothing, but their children are still visited.
    if (node.AutofillId != null)
    {
        if (isPassword || isMarkedInput)
        {
            pwdField ??= node.AutofillId;
        }
        else if (isUsername)
        {
            userField ??= node.AutofillId;
        }
        else if (isText)
        {
            // Overwritten on every match, so it ends as the last unhinted text field in pre-order.
            textField = node.AutofillId;
        }
    }

    for (var i = 0; i < node.ChildCount; i++)
    {
        var child = node.GetChildAt(i);
        if (child != null) CollectFields(child, ref userField, ref pwdField, ref textField, ref webDomain);
    }
}

// Browsers, whose reported web domain is the page's own.
private static readonly HashSet<string> Browsers = new(StringComparer.Ordinal)
{
    "com.android.chrome", "com.chrome.beta", "com.chrome.dev", "org.mozilla.firefox", "org.mozilla.firefox_beta",
    "org.mozilla.focus", "com.microsoft.emmx", "com.brave.browser", "com.opera.browser",
    "com.sec.android.app.sbrowser", "com.duckduckgo.mobile.android", "com.vivaldi.browser",
};

internal static async Task<FillResponse?> BuildFillResponseForAsync(
    Context ctx, AutofillId? userField, AutofillId? pwdField,
    string packageName, string? webDomain)
{
    var builder = new FillResponse.Builder();

    // Browsers are matched by the page's web domain, native apps by package name. A web domain
    // that any other app reports is no origin, so its matches take the asset-link check below.
    var vault = App.Vault.Load();
    // With a web domain, AndroidPackage is null, so only the domain is matched. For an app
    // reporting no domain, its package name is matched instead.
    var matches = CredentialMatcher.Match(vault.Passwords, new CredentialMatcher.Request
    {
        WebDomain = webDomain,
        AndroidPackage = string.IsNullOrEmpty(webDomain) ? packageName : null
    });

    // A package match alone is not an origin check: for native apps, keep only
    // entries whose site's Digital Asset Links name this package and signer.
    if ((string.IsNullOrEmpty(webDomain) || !Browsers.Contains(packageName)) && matches.Count > 0)
        matches = await FilterByAssetLinksAsync(ctx, matches, packageName).ConfigureAwait(false);

    // Also reached when asset-link filtering rejected every checked entry.
    if (matches.Count == 0)
    {
        // No credentials for this package: one dataset that opens the vault
        // so the user can pick an entry.
        builder.AddDataset(BuildPickerDataset(ctx, userField, pwdField, packageName, webDomain));
    }
    else
    {
        // At most 15 datasets are offered, in the order CredentialMatcher returned them.
        foreach (var m in matches.Take(15))
        {
            // The subtitle is the entry URL when present, otherwise the username.
            var presentation = Pres(ctx, m.Title,
                !string.IsNullOrEmpty(m.Url) ? m.Url : m.Username);
            var dataset = new Dataset.Builder(presentation);
            if (userField != null) dataset.SetValue(userField, AutofillValue.ForText(m.Username));
            if (pwdField  != null) dataset.SetValue(pwdField,  AutofillValue.ForText(m.Password));
            builder.AddDataset(dataset.Build()!);
        }
    }

    // SaveInfo is attached whether entries matched or only the picker was offered.
    AddSaveInfo(builder, userField, pwdField);
    return builder.Build();
}

// Credential row: title on top, username/URL subtitle below (hidden when empty).
private static RemoteViews Pres(Context ctx, string title, string? subtitle)
{
    var rv = new RemoteViews(ctx.PackageName, Resource.Layout.autofill_row_item);
    rv.SetTextViewText(Resource.Id.autofill_title, title);
    if (string.IsNullOrEmpty(subtitle))
        rv.SetViewVisibility(Resource.Id.autofill_subtitle, ViewStates.Gone);
    else
        rv.SetTextViewText(Resource.Id.autofill_subtitle, subtitle);
    return rv;
}

// Keep only candidates whose Digital Asset Links grant this package + signer.
// Entries without a URL, or whose lookup failed or was inconclusive, are kept.
// If every checked entry was rejected, nothing is returned.
private static async Task<IReadOnlyList<SecureVault.Shared.Models.PasswordEntry>> FilterByAssetLinksAsync(
    Context ctx, IReadOnlyList<SecureVault.Shared.Models.PasswordEntry> heuristicMatches, string packageName)
{
    var fingerprints = GetSigningCertSha256(ctx, packageName);
    // No fingerprints means the package is unknown or the lookup failed, and then the matches pass
    // through unfiltered.
    if (fingerprints.Count == 0) return heuristicMatches;

    var kept = new List<SecureVault.Shared.Models.PasswordEntry>();
    var anyRejected = false;
    // A single 4-second budget covers all lookups together, and any exception from VerifyAsync,
    // including one from cancellation, is treated as Inconclusive.
    using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(4));
    foreach (var m in heuristicMatches)
    {
        var host = CredentialMatcher.RegistrableDomain(m.Url);
        if (host == null) { kept.Add(m); continue; }  // no URL → no origin claim

        SecureVault.Shared.Services.DigitalAssetLinksVerifier.Result r;
        try
        {
            r = await SecureVault.Shared.Services.DigitalAssetLinksVerifier.VerifyAsync(
                host, packageName, fingerprints, cts.Token).ConfigureAwait(false);
        }
        catch
        {
            r = SecureVault.Shared.Services.DigitalAssetLinksVerifier.Result.Inconclusive;
        }

        if (r == SecureVault.Shared.Services.DigitalAssetLinksVerifier.Result.Rejected)
            anyRejected = true;  // the site's asset links do not grant this app
        else
            kept.Add(m);
    }
    // Example: for A rejected and B with no URL, [B] is returned. For A and C both rejected, an
    // empty result is returned. If every lookup is inconclusive, all entries are kept.
    return (kept.Count == 0 && anyRejected)
        ? Array.Empty<SecureVault.Shared.Models.PasswordEntry>()
        : kept;
}

// SHA-256 signing-cert fingerprints ("AB:CD:..." uppercase hex with colons).
private static List<string> GetSigningCertSha256(Context ctx, string packageName)
{
    var result = new List<string>();
    try
    {
        var pm = ctx.PackageManager!;

        Android.Content.PM.Signature[]? signatures;
        // On API 28+, multiple signers yield the current APK signers, while a single signer yields
        // its certificate history, including rotated past certificates.
        if ((int)Build.VERSION.SdkInt >= 28)  // Android P / API 28
        {
            var info = pm.GetPackageInfo(   // Android P / API 28+
                packageName, Android.Content.PM.PackageInfoFlags.SigningCertificates)?.SigningInfo;
            signatures = info == null ? null
                : info.HasMultipleSigners ? info.GetApkContentsSigners()
                : info.GetSigningCertificateHistory();
        }
        else
        {
            signatures = pm.GetPackageInfo(
                packageName, Android.Content.PM.PackageInfoFlags.Signatures)?.Signatures?.ToArray();
        }

        if (signatures == null) return result;
        using var sha = System.Security.Cryptography.SHA256.Create();
        foreach (var cert in signatures)
        {
            var raw = cert.ToByteArray();
            if (raw == null) continue;
            // Each byte becomes two uppercase hex digits joined by colons, so bytes AB CD give
            // "AB:CD". A 32-byte hash gives 95 characters.
            result.Add(string.Join(":", sha.ComputeHash(raw).Select(b => b.ToString("X2"))));
        }
    }
    catch { }
    return result;
}

// No matching entry: one dataset whose tap opens AutofillUnlockActivity in
// picker mode so the user can choose an entry from the vault.
private static Dataset BuildPickerDataset(Context ctx, AutofillId? userField, AutofillId? pwdField,
    string packageName, string? webDomain)
{
    var unlockIntent = new Intent(ctx, typeof(AutofillUnlockActivity))
        .PutExtra("mode", "picker")
        .PutExtra("packageName", packageName);
    if (webDomain != null) unlockIntent.PutExtra("webDomain", webDomain);
    if (userField != null) unlockIntent.PutExtra("userFieldId", userField);
    if (pwdField != null)  unlockIntent.PutExtra("pwdFieldId", pwdField);
    // The request code is a string hash, which .NET randomizes per process. It stays stable within
    // one run, so CancelCurrent replaces the earlier picker intent for the same package.
    var pending = PendingIntent.GetActivity(
        ctx, ("picker" + packageName).GetHashCode(), unlockIntent,
        PendingIntentFlags.CancelCurrent | PendingIntentFlags.Mutable);
    var presentation = Pres(ctx, Loc.T("Hľadať vo EvneviaVault"), Loc.T("Otvoriť trezor a vybrať heslo"));
    var dataset = new Dataset.Builder(presentation);
    // Null values with a presentation show the row on each detected field without filling it, and
    // tapping launches the pending intent set below.
    if (userField != null) dataset.SetValue(userField, null, presentation);
    if (pwdField  != null) dataset.SetValue(pwdField,  null, presentation);
    dataset.SetAuthentication(pending!.IntentSender);
    return dataset.Build()!;
}

// One dataset filled directly from the given entry.
internal static FillResponse? BuildSingleEntryResponse(Context ctx, AutofillId? userField,
    AutofillId? pwdField, PasswordEntry entry)
{
    var presentation = Pres(ctx, entry.Title,
        !string.IsNullOrEmpty(entry.Url) ? entry.Url : entry.Username);
    var dataset = new Dataset.Builder(presentation);
    if (userField != null) dataset.SetValue(userField, AutofillValue.ForText(entry.Username));
    if (pwdField  != null) dataset.SetValue(pwdField,  AutofillValue.ForText(entry.Password));
    return new FillResponse.Builder().AddDataset(dataset.Build()!).Build();
}

// Vault-locked state: the response itself requires authentication through
// AutofillUnlockActivity, so nothing is offered on any field until the user
// unlocks the vault.
private FillResponse? BuildAuthRequiredResponse(AutofillId? userField, AutofillId? pwdField,
    string packageName, string? webDomain)
{
    // OnFillRequest only calls this when at least one of the two fields is non-null, so authIds is
    // never empty.
    var authIds = new List<AutofillId>();
    if (userField != null) authIds.Add(userField);
    if (pwdField != null)  authIds.Add(pwdField);

    var intent = new Intent(this, typeof(AutofillUnlockActivity));
    intent.PutExtra("packageName", packageName);
    if (webDomain != null) intent.PutExtra("webDomain", webDomain);
    if (userField != null) intent.PutExtra("userFieldId", userField);
    if (pwdField != null)  intent.PutExtra("pwdFieldId", pwdField);
    // Keyed by the package hash alone. The picker's code prefixes "picker", so the two intents
    // normally do not replace each other.
    var pending = PendingIntent.GetActivity(
        this, packageName.GetHashCode(), intent,
        PendingIntentFlags.CancelCurrent | PendingIntentFlags.Mutable);

    var presentation = Pres(this, "EvneviaVault", Loc.T("Ťuknutím odomkneš a vyplníš"));
    // The whole response is gated: no field shows data until the unlock activity completes.
    var builder = new FillResponse.Builder()
        .SetAuthentication(authIds.ToArray()!, pending!.IntentSender!, presentation);

    // Saving stays possible while locked, because SaveInfo is attached to the gated response too.
    AddSaveInfo(builder, userField, pwdField);
    return builder.Build();
}
}
