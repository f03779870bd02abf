/*
 * Keeps a client's cloud account session and uses it for HTTP calls. Register, login and refresh
 * fill AccessToken, UserId and Current from the server's JSON reply, and the vault, file and
 * checkout calls send that token as a Bearer header. Init should run first with a profile
 * directory: it loads the cached session from license.json, and each later change to the session
 * or sync version is written back through Save. LastSyncedVaultVersion links pulls and pushes,
 * because each successful one records the server's version for the next push to send as the
 * expected version. Most calls turn network or parse errors into null or false; register, login
 * and checkout let them propagate.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using App.Localization;
using SecureVault.Shared.Models;

namespace SecureVault.Shared.Services;

/// <summary>
/// Talks to the cloud server: register / login / token caching / vault sync and
/// (with a Business license) server-hosted helper file storage.
/// Most network calls degrade gracefully — if the server's unreachable the app keeps
/// its last-known state.
/// The access token is passed through <see cref="ProtectToken"/>/<see cref="UnprotectToken"/> when persisted.
/// </summary>
public class LicenseService
{
    /// <summary>
    /// Shared by every request. When the constructor gets none, a new client is created and kept
    /// for the service's lifetime.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Null until Init runs. While it is null, Save does nothing and all state lives only in
    /// memory.
    /// </summary>
    private string? _cachePath;

    /// <summary>
    /// The cloud API origin to talk to; SECUREVAULT_SERVER, when set, gives its starting value.
    /// </summary>
    public string ServerBaseUrl { get; set; } = Environment.GetEnvironmentVariable("SECUREVAULT_SERVER") is { Length: > 0 } s ? s : "https://license-server.example";

    /// <summary>
    /// Optional token protect/unprotect hooks the app shell wires up for platforms that have a
    /// protected storage primitive. Falls back to plaintext when not set.
    /// </summary>
    public static Func<string, string>? ProtectToken { get; set; }
    /// <summary>
    /// Init passes whatever token string was stored to UnprotectToken. The same hook pair should
    /// therefore be in place before Init as when the token was saved, or a plaintext token would go
    /// through the unprotect hook.
    /// </summary>
    public static Func<string, string>? UnprotectToken { get; set; }

    /// <summary>
    /// Always replaced as a whole, never edited in place: a fresh License on sign-out, or one built
    /// from the server reply after register, login or refresh.
    /// </summary>
    public License Current { get; private set; } = new();
    /// <summary>
    /// Null means signed out. Each authenticated call checks it first and returns its failure value
    /// without touching the network.
    /// </summary>
    public string? AccessToken { get; private set; }
    public string? UserId { get; private set; }

    /// <summary>The server-side vault version this client last pushed/pulled successfully.</summary>
    public long LastSyncedVaultVersion { get; private set; }

    public LicenseService(HttpClient? http = null)
    {
        _http = http ?? new HttpClient();
    }

    /// <summary>
    /// Loads the cached session from license.json under profileDir; a missing file keeps the
    /// defaults. Any read, parse or unprotect error is swallowed and stops loading at that step, so
    /// fields assigned before it keep their new values.
    /// </summary>
    public void Init(string profileDir)
    {
        _cachePath = Path.Combine(profileDir, "license.json");
        try
        {
            if (File.Exists(_cachePath))
            {
                var cache = JsonSerializer.Deserialize<LicenseFileState>(File.ReadAllText(_cachePath));
                if (cache != null)
                {
                    // A cache without a License entry still yields a default License rather than
                    // null.
                    Current = cache.License ?? new License();
                    var rawToken = cache.AccessToken2;
                    AccessToken = rawToken == null ? null : UnprotectToken is { } unprotect ? unprotect(rawToken) : rawToken;
                    UserId = cache.UserId2;
                    LastSyncedVaultVersion = cache.LastSyncedVaultVersion2;
                }
            }
        }
        catch { }
    }

    // ── account endpoints ──────────────────────────────────────────

    /// <summary>
    /// <paramref name="publicKeyBase64"/> / <paramref name="encryptedPrivateKeyBlob"/> are sent
    /// to the server along with the credentials.
    /// </summary>
    public async Task<bool> RegisterAsync(string email, string password, string? publicKeyBase64 = null, string? encryptedPrivateKeyBlob = null)
    {
        // The endpoint path comes from the string table and is appended to ServerBaseUrl. The key
        // fields are sent as JSON nulls when not given.
        var resp = await _http.PostAsJsonAsync(ServerBaseUrl + StringTable.GetCachedText4744(),
            new { email, password, publicKeyBase64, encryptedPrivateKeyBlob });
        // A non-success status returns false and leaves the existing session untouched. Transport
        // errors are not caught here and reach the caller.
        if (!resp.IsSuccessStatusCode) return false;
        await ApplySessionFromResponse(resp);
        return true;
    }

    public async Task<bool> LoginAsync(string email, string password)
    {
        var resp = await _http.PostAsJsonAsync(ServerBaseUrl + StringTable.GetCachedText4738(),
            new { email, password });
        if (!resp.IsSuccessStatusCode) return false;
        await ApplySessionFromResponse(resp);
        return true;
    }

    /// <summary>
    /// Clears the session locally and persists the cleared state. No request goes to the server.
    /// </summary>
    public void SignOut()
    {
        AccessToken = null;
        UserId = null;
        Current = new License();
        LastSyncedVaultVersion = 0;
        Save();
    }

    public async Task<string?> StartBusinessCheckoutAsync()
    {
        // Returns the checkoutUrl string from the reply. It returns null when signed out, on a
        // non-success status, or when the property is absent; exceptions from sending or parsing
        // are not caught.
        if (AccessToken == null) return null;
        using var req = new HttpRequestMessage(HttpMethod.Post, ServerBaseUrl + StringTable.GetCachedText4746());
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
        var resp = await _http.SendAsync(req);
        if (!resp.IsSuccessStatusCode) return null;
        var body = await resp.Content.ReadFromJsonAsync<JsonElement>();
        return body.TryGetProperty("checkoutUrl", out var u) ? u.GetString() : null;
    }

    /// <summary>Re-pulls the account so Current reflects server-side truth (e.g. right after returning from checkout).</summary>
    public async Task RefreshFromServerAsync()
    {
        if (AccessToken == null) return;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, ServerBaseUrl + StringTable.GetCachedText4743());
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
            var resp = await _http.SendAsync(req);
            // A 401 clears and saves the whole local session. Any other failure, including an
            // exception, keeps the last-known state.
            if (resp.StatusCode == HttpStatusCode.Unauthorized) { SignOut(); return; }
            if (resp.IsSuccessStatusCode) await ApplySessionFromResponse(resp);
        }
        catch { }
    }

    /// <summary>
    /// GetProperty throws when accessToken, userId or licenseTier is missing; during register or
    /// login that reaches the caller, while during refresh it is swallowed. Assignments happen in
    /// order, so a throw part-way leaves the earlier fields updated but unsaved.
    /// </summary>
    private async Task ApplySessionFromResponse(HttpResponseMessage resp)
    {
        var body = await resp.Content.ReadFromJsonAsync<JsonElement>();
        AccessToken = body.GetProperty("accessToken").GetString();
        UserId = body.GetProperty("userId").GetString();
        var tierStr = body.GetProperty("licenseTier").GetString();
        // Enum.TryParse here is case-sensitive and also accepts numeric strings. A null tier, or
        // one naming no LicenseTier member, falls back to Free. Fields other than Tier and
        // AccountEmail take License defaults, because a new object replaces the old one.
        Current = new License
        {
            Tier = Enum.TryParse<LicenseTier>(tierStr, out var t) ? t : LicenseTier.Free,
            AccountEmail = body.TryGetProperty("email", out var e) ? e.GetString() : null,
        };
        Save();
    }

    // ── vault sync ──────────────────────────────────────────────

    /// <summary>Downloads this account's wrapped .vcs blob if one exists remotely (the fresh-device-login restore).</summary>
    public async Task<PullVaultResult?> PullVaultAsync()
    {
        if (AccessToken == null) return null;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, ServerBaseUrl + StringTable.GetCachedText4740());
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
            var resp = await _http.SendAsync(req);
            // A 404 means no vault exists remotely: the recorded version resets to 0 and is saved,
            // and the result has ExistsRemotely false. Callers can tell this apart from the null
            // returned for other failures.
            if (resp.StatusCode == HttpStatusCode.NotFound) { LastSyncedVaultVersion = 0; Save(); return new PullVaultResult { ExistsRemotely = false }; }
            if (!resp.IsSuccessStatusCode) return null;
            var body = await resp.Content.ReadFromJsonAsync<JsonElement>();
            var version = body.GetProperty("version").GetInt64();
            // Example: a reply with version 7 sets LastSyncedVaultVersion to 7 and persists it, so
            // the next PushVaultAsync can send 7 as expectedVersion.
            LastSyncedVaultVersion = version;
            Save();
            return new PullVaultResult
            {
                ExistsRemotely = true,
                CipherTextBase64 = body.GetProperty("cipherText").GetString(),
                Version = version,
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// <paramref name="expectedVersion"/> is the optimistic-concurrency check — see
    /// <see cref="LastSyncedVaultVersion"/>. A 409 comes back as <see cref="PushVaultResult.Conflict"/>
    /// true with the server's current version/blob, never silently overwriting anything.
    /// </summary>
    public async Task<PushVaultResult> PushVaultAsync(string vaultFileContentBase64, long? expectedVersion = null)
    {
        if (AccessToken == null) return new PushVaultResult { Success = false };
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Put, ServerBaseUrl + StringTable.GetCachedText4740());
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
            // expectedVersion is serialized even when null, as a JSON null.
            req.Content = JsonContent.Create(new { cipherText = vaultFileContentBase64, expectedVersion });
            var resp = await _http.SendAsync(req);
            // On a 409, LastSyncedVaultVersion is left unchanged, and the server's version and
            // blob are handed back for the caller to reconcile. A conflict body missing either
            // property throws and ends up as a plain failure with Conflict false.
            if (resp.StatusCode == HttpStatusCode.Conflict)
            {
                var conflict = await resp.Content.ReadFromJsonAsync<JsonElement>();
                return new PushVaultResult
                {
                    Success = false,
                    Conflict = true,
                    Version = conflict.GetProperty("version").GetInt64(),
                    RemoteCipherTextBase64 = conflict.GetProperty("cipherText").GetString(),
                };
            }
            if (!resp.IsSuccessStatusCode) return new PushVaultResult { Success = false };
            var body = await resp.Content.ReadFromJsonAsync<JsonElement>();
            var version = body.GetProperty("version").GetInt64();
            // Only a successful push moves LastSyncedVaultVersion forward.
            LastSyncedVaultVersion = version;
            Save();
            return new PushVaultResult { Success = true, Version = version };
        }
        catch { return new PushVaultResult { Success = false }; }
    }

    // ── helper file storage ─────────────────────────────────────

    /// <summary>List the files this account has stored on the server (null on failure).</summary>
    public async Task<List<RemoteFileMeta>?> ListRemoteFilesAsync()
    {
        if (AccessToken == null) return null;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, ServerBaseUrl + StringTable.GetCachedText4737());
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
            var resp = await _http.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return null;
            // Deserializes straight into RemoteFileMeta objects. A body that is JSON null yields
            // null, the same as a failure.
            return await resp.Content.ReadFromJsonAsync<List<RemoteFileMeta>>();
        }
        catch { return null; }
    }

    /// <summary>Gets one file's still-encrypted blob bytes.</summary>
    public async Task<byte[]?> PullFileAsync(string fileId)
    {
        if (AccessToken == null) return null;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, ServerBaseUrl + StringTable.GetCachedText4734() + fileId);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
            var resp = await _http.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return null;
            var body = await resp.Content.ReadFromJsonAsync<JsonElement>();
            // A missing or null encryptedBytes property, or text that isn't valid Base64, throws
            // and becomes null through the catch.
            return Convert.FromBase64String(body.GetProperty("encryptedBytes").GetString()!);
        }
        catch { return null; }
    }

    /// <summary>Uploads already-locally-encrypted helper bytes to the server under the given fileId.</summary>
    public async Task<bool> PushFileAsync(string fileId, byte[] encryptedBytes)
    {
        if (AccessToken == null) return false;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Put, ServerBaseUrl + StringTable.GetCachedText4734() + fileId);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
            // The bytes travel Base64-encoded inside JSON, in the same encryptedBytes field that
            // PullFileAsync decodes.
            req.Content = JsonContent.Create(new { encryptedBytes = Convert.ToBase64String(encryptedBytes) });
            var resp = await _http.SendAsync(req);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    // ── password reset ─────────────────────────────────────────

    /// <summary>
    /// Asks the server to email a one-time reset link. Returns whether the server accepted the request.
    /// </summary>
    public async Task<bool> ForgotPasswordAsync(string email)
    {
        try
        {
            // Needs no session token. Transport errors become false, so callers can't tell them
            // apart from a rejected request.
            var resp = await _http.PostAsJsonAsync(ServerBaseUrl + StringTable.GetCachedText4736(), new { email });
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>
    /// Unauthenticated like ForgotPasswordAsync. It sends the given reset token with the new
    /// password and reports only whether the server accepted them.
    /// </summary>
    public async Task<bool> ResetPasswordAsync(string token, string newPassword)
    {
        try
        {
            var resp = await _http.PostAsJsonAsync(ServerBaseUrl + StringTable.GetCachedText4745(), new { token, newPassword });
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>Deletes a remote helper file (Business). Ignores already-gone files.</summary>
    public async Task<bool> DeleteRemoteFileAsync(string fileId)
    {
        if (AccessToken == null) return false;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Delete, ServerBaseUrl + StringTable.GetCachedText4734() + fileId);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
            var resp = await _http.SendAsync(req);
            // A 404 counts as success, so deleting a file that is already gone still returns true.
            return resp.IsSuccessStatusCode || resp.StatusCode == HttpStatusCode.NotFound;
        }
        catch { return false; }
    }

    // ── cache ───────────────────────────────────────────────────

    private void Save()
    {
        if (_cachePath == null) return;
        try
        {
            var rawToken = AccessToken;
            // Stored through ProtectToken when that hook is set, otherwise as plaintext; a null
            // token stays null in the file.
            var persistedToken = rawToken == null ? null : (ProtectToken?.Invoke(rawToken) ?? rawToken);
            var cache = new LicenseFileState
            {
                License = Current,
                AccessToken2 = persistedToken,
                UserId2 = UserId,
                LastSyncedVaultVersion2 = LastSyncedVaultVersion,
            };
            // atomic write
            AtomicFile.WriteAllText(_cachePath, JsonSerializer.Serialize(cache));
        }
        catch { }
    }

    /// <summary>
    /// Shape of license.json. The attributes fix the JSON keys as License, AccessToken, UserId and
    /// LastSyncedVaultVersion, so the file format does not follow the C# property names here.
    /// </summary>
    private sealed class LicenseFileState
    {
        [JsonPropertyName("License")]
        public License? License { get; set; }
        [JsonPropertyName("AccessToken")]
        public string? AccessToken2 { get; set; }
        [JsonPropertyName("UserId")]
        public string? UserId2 { get; set; }
        [JsonPropertyName("LastSyncedVaultVersion")]
        public long LastSyncedVaultVersion2 { get; set; }
    }
}
