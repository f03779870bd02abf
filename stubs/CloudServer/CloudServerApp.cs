// Stand-in for the cloud API and the breach-range API: the routes, bodies and status codes that
// LicenseService and BreachCheckService use, doing the work in memory.
using System.Security.Cryptography;
using System.Text;

namespace CloudServer;

public static class CloudServerApp
{
    /// <summary>
    /// Builds the server. Mail that a real server would send (the password-reset token) is written to
    /// <paramref name="mail"/>, the console unless given.
    /// </summary>
    public static WebApplication Create(string[] args, TextWriter? mail = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.ClearProviders();
        builder.Services.AddSingleton(new CloudStore(mail ?? Console.Out));
        builder.Services.AddSingleton(BreachRange.Load(Path.Combine(AppContext.BaseDirectory, "breached-passwords.txt")));
        var app = builder.Build();

        app.MapPost("/api/auth/register", (Credentials c, CloudStore s) =>
            s.Register(c) is { } session ? Results.Ok(session) : Results.Conflict());
        app.MapPost("/api/auth/login", (Credentials c, CloudStore s) =>
            s.Login(c.Email, c.Password) is { } session ? Results.Ok(session) : Results.Unauthorized());
        app.MapPost("/api/auth/forgot-password", (EmailBody b, CloudStore s) => { s.Forgot(b.Email); return Results.Ok(); });
        app.MapPost("/api/auth/reset-password", (ResetBody b, CloudStore s) =>
            s.Reset(b.Token, b.NewPassword) ? Results.Ok() : Results.BadRequest());

        app.MapGet("/api/account", (HttpRequest r, CloudStore s) =>
            s.Authorize(r) is { } a ? Results.Ok(s.Session(a, BearerToken(r)!)) : Results.Unauthorized());
        // Billing stand-in: no payment can be taken here, so the link only says so and the tier
        // stays Free.
        app.MapPost("/api/billing/checkout", (HttpRequest r, CloudStore s) =>
            s.Authorize(r) is null ? Results.Unauthorized()
                : Results.Ok(new { checkoutUrl = $"{r.Scheme}://{r.Host}/checkout/unpaid" }));
        app.MapGet("/checkout/unpaid", () => Results.Text("No payment can be taken here; the plan stays Free."));

        app.MapGet("/api/vault", (HttpRequest r, CloudStore s) =>
        {
            if (s.Authorize(r) is not { } a) return Results.Unauthorized();
            lock (a) return a.VaultCipher is null ? Results.NotFound() : Results.Ok(new { version = a.VaultVersion, cipherText = a.VaultCipher });
        });
        app.MapPut("/api/vault", (HttpRequest r, VaultPush p, CloudStore s) =>
        {
            if (s.Authorize(r) is not { } a) return Results.Unauthorized();
            lock (a)
            {
                if (p.ExpectedVersion is { } expected && expected != a.VaultVersion)
                    return Results.Conflict(new { version = a.VaultVersion, cipherText = a.VaultCipher });
                a.VaultCipher = p.CipherText;
                a.VaultVersion++;
                return Results.Ok(new { version = a.VaultVersion });
            }
        });

        // Remote helper files are Business-only.
        app.MapGet("/api/files", (HttpRequest r, CloudStore s) =>
        {
            if (s.Authorize(r) is not { } a) return Results.Unauthorized();
            if (a.Tier != "Business") return Results.StatusCode(403);
            lock (a) return Results.Ok(a.Files.Select(f => new { fileId = f.Key }).ToList());
        });
        app.MapGet("/api/files/{fileId}", (string fileId, HttpRequest r, CloudStore s) =>
        {
            if (s.Authorize(r) is not { } a) return Results.Unauthorized();
            if (a.Tier != "Business") return Results.StatusCode(403);
            lock (a) return a.Files.TryGetValue(fileId, out var b) ? Results.Ok(new { encryptedBytes = Convert.ToBase64String(b) }) : Results.NotFound();
        });
        app.MapPut("/api/files/{fileId}", (string fileId, HttpRequest r, FileBody f, CloudStore s) =>
        {
            if (s.Authorize(r) is not { } a) return Results.Unauthorized();
            if (a.Tier != "Business") return Results.StatusCode(403);
            lock (a) a.Files[fileId] = Convert.FromBase64String(f.EncryptedBytes);
            return Results.Ok();
        });
        app.MapDelete("/api/files/{fileId}", (string fileId, HttpRequest r, CloudStore s) =>
        {
            if (s.Authorize(r) is not { } a) return Results.Unauthorized();
            if (a.Tier != "Business") return Results.StatusCode(403);
            lock (a) return a.Files.Remove(fileId) ? Results.Ok() : Results.NotFound();
        });

        app.MapGet("/range/{prefix}", (string prefix, BreachRange range) =>
            prefix.Length == 5 && prefix.All(Uri.IsHexDigit) ? Results.Text(range.Lines(prefix)) : Results.BadRequest());
        return app;
    }

    internal static string? BearerToken(HttpRequest r)
    {
        var h = r.Headers.Authorization.ToString();
        return h.StartsWith("Bearer ", StringComparison.Ordinal) ? h[7..] : null;
    }
}

public sealed record Credentials(string Email, string Password);
public sealed record EmailBody(string Email);
public sealed record ResetBody(string Token, string NewPassword);
public sealed record VaultPush(string CipherText, long? ExpectedVersion);
public sealed record FileBody(string EncryptedBytes);

public sealed class Account
{
    public string Id { get; } = Guid.NewGuid().ToString("N");
    public required string Email { get; init; }
    public byte[] Salt { get; set; } = [];
    public byte[] Hash { get; set; } = [];
    public string Tier { get; set; } = "Free";
    public long VaultVersion { get; set; }
    public string? VaultCipher { get; set; }
    public Dictionary<string, byte[]> Files { get; } = new();
}

/// <summary>Accounts, bearer tokens and reset tokens, kept in memory.</summary>
public sealed class CloudStore(TextWriter mail)
{
    private readonly object _gate = new();
    private readonly Dictionary<string, Account> _byEmail = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Account> _byToken = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Account> _resets = new(StringComparer.Ordinal);

    public object? Register(Credentials c)
    {
        if (string.IsNullOrWhiteSpace(c.Email) || string.IsNullOrEmpty(c.Password)) return null;
        var a = new Account { Email = c.Email.Trim() };
        SetPassword(a, c.Password);
        lock (_gate)
        {
            if (!_byEmail.TryAdd(a.Email, a)) return null;
            return Session(a, NewToken(a));
        }
    }

    public object? Login(string email, string password)
    {
        lock (_gate)
        {
            if (!_byEmail.TryGetValue(email?.Trim() ?? "", out var a)) return null;
            var hash = Rfc2898DeriveBytes.Pbkdf2(password ?? "", a.Salt, 100_000, HashAlgorithmName.SHA256, 32);
            return CryptographicOperations.FixedTimeEquals(hash, a.Hash) ? Session(a, NewToken(a)) : null;
        }
    }

    public Account? Authorize(HttpRequest r)
    {
        var token = CloudServerApp.BearerToken(r);
        lock (_gate) return token is not null && _byToken.TryGetValue(token, out var a) ? a : null;
    }

    public object Session(Account a, string token) => new { accessToken = token, userId = a.Id, licenseTier = a.Tier, email = a.Email };

    /// <summary>Makes a one-time reset token and "mails" it; an unknown address gets nothing.</summary>
    public void Forgot(string email)
    {
        lock (_gate)
        {
            if (!_byEmail.TryGetValue(email?.Trim() ?? "", out var a)) return;
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            _resets[token] = a;
            mail.WriteLine($"Password reset for {a.Email}: token {token}");
        }
    }

    public bool Reset(string token, string newPassword)
    {
        if (string.IsNullOrEmpty(newPassword)) return false;
        lock (_gate)
        {
            if (token is null || !_resets.Remove(token, out var a)) return false;
            SetPassword(a, newPassword);
            return true;
        }
    }

    /// <summary>For tests only: what a paid checkout would do. No route reaches it.</summary>
    public void SetTier(string email, string tier)
    {
        lock (_gate) _byEmail[email].Tier = tier;
    }

    private string NewToken(Account a)
    {
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        _byToken[token] = a;
        return token;
    }

    private static void SetPassword(Account a, string password)
    {
        a.Salt = RandomNumberGenerator.GetBytes(16);
        a.Hash = Rfc2898DeriveBytes.Pbkdf2(password, a.Salt, 100_000, HashAlgorithmName.SHA256, 32);
    }
}

/// <summary>The k-anonymity range data: SHA-1 of each listed password and its count.</summary>
public sealed class BreachRange(Dictionary<string, int> countsByHash)
{
    public static BreachRange Load(string path)
    {
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var line in File.ReadLines(path))
        {
            var colon = line.LastIndexOf(':');
            if (line.StartsWith('#') || colon <= 0) continue;
            counts[Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(line[..colon])))] = int.Parse(line[(colon + 1)..]);
        }
        return new BreachRange(counts);
    }

    public string Lines(string prefix)
    {
        prefix = prefix.ToUpperInvariant();
        return string.Join("\r\n", countsByHash.Where(kv => kv.Key.StartsWith(prefix, StringComparison.Ordinal))
            .Select(kv => $"{kv.Key[5..]}:{kv.Value}"));
    }
}
