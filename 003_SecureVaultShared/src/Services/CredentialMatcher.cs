/*
 * Decides which saved password entries to offer for an autofill request by comparing each entry's
 * URL with the host or Android package that is asking. Match is the entry point: it reduces the
 * request's web and iOS identifiers to registrable domains and keeps entries whose URL shares one.
 * Only when none of those identifiers resolves does it fall back to the Android package, first
 * through AndroidPackageMatchesDomain against each URL and then through title words. A shared set
 * of entry ids makes sure that an entry found by one tier is never added again by a later tier.
 */
namespace SecureVault.Shared.Services;

/// <summary>
/// Pure host-matching logic for picking saved logins to offer
/// during autofill. Lives in shared so the same rules drive every
/// platform's popup, and so unit tests can pin the matching
/// behaviour without going through a platform-specific activity
/// surface.
///
/// Two request shapes:
/// <list type="bullet">
/// <item><b>Web hostname</b> — Android WebView AssistStructure
///       or iOS ASCredentialServiceIdentifier; expected as a bare
///       host like <c>example.com</c>.</item>
/// <item><b>Android package name</b> — e.g. <c>com.whatsapp</c>;
///       used when the requesting surface is a non-browser app.
///       Compared label by label against the entry's domain; see
///       <see cref="Match"/> for the rules.</item>
/// </list>
/// </summary>
public static partial class CredentialMatcher
{
    /// <summary>Inputs to a match. Either or both of Web/Android
    /// can be set depending on the requesting surface.</summary>
    public sealed class Request
    {
        /// <summary>Bare host the autofill framework reported as
        /// the page origin (e.g. <c>example.com</c>,
        /// <c>https://www.bbc.co.uk</c>).</summary>
        public string? WebDomain { get; init; }

        /// <summary>Android app package id (e.g. <c>com.whatsapp</c>).</summary>
        public string? AndroidPackage { get; init; }

        /// <summary>Service identifiers iOS reported for the page;
        /// usually a single domain string.</summary>
        public IReadOnlyList<string>? IosServiceIdentifiers { get; init; }
    }

    /// <summary>Multi-part public suffixes where the registrable
    /// portion sits one label further left. Covers the common
    /// ccTLD-second-level-registry shapes; not exhaustive (the
    /// full Public Suffix List has ~12 k entries) but enough that
    /// <c>evil.co.uk</c> doesn't masquerade as a bank at
    /// <c>secure-evil.co.uk</c>.</summary>
    private static readonly HashSet<string> MultiPartSuffixes = new(StringComparer.Ordinal)
    {
        "co.uk", "org.uk", "gov.uk", "ac.uk", "me.uk",
        "com.au", "net.au", "org.au", "gov.au", "edu.au",
        "co.nz", "co.za", "co.jp", "co.kr", "co.in", "co.il",
        "com.br", "com.mx", "com.tr", "com.cn", "com.hk",
        "com.sg", "com.tw", "com.ua", "com.pl", "com.ru",
        "com.ar", "com.co", "com.pe", "com.ph", "com.my", "com.vn",
    };

    /// <summary>True when <paramref name="candidateHost"/> and
    /// <paramref name="requestHost"/> share the same registrable
    /// domain. Used for website-origin matching against URL
    /// hosts — e.g. <c>accounts.google.com</c> matches a saved
    /// <c>https://google.com/...</c> entry, and vice versa.</summary>
    public static bool HostMatchesDomain(string? candidateHost, string? requestHost)
    {
        // A null from either side means no match, so two hosts that both fail to reduce are never
        // treated as equal.
        var candidate = RegistrableDomain(candidateHost);
        var request = RegistrableDomain(requestHost);
        return candidate is not null && request is not null && candidate == request;
    }

    /// <summary>True when an Android package name maps to the
    /// given web host. The mapping is label-based: every label of
    /// the registrable domain (minus its public suffix) must be at
    /// least two characters long and appear among the package's
    /// reverse-DNS labels. So <c>com.whatsapp</c> ↔ whatsapp.net
    /// is a match (label <c>whatsapp</c> appears), while a package
    /// that doesn't spell out the domain's brand label is not.
    /// Used as the second tier after the website-origin path
    /// through <see cref="HostMatchesDomain"/>.</summary>
    public static bool AndroidPackageMatchesDomain(string? package, string? requestHost)
    {
        // Package labels are lowercased, and empty labels from doubled or trailing dots are
        // dropped. For example, "com.WhatsApp." becomes {com, whatsapp}.
        if (string.IsNullOrWhiteSpace(package)) return false;
        var registrable = RegistrableDomain(requestHost);
        if (registrable is null) return false;

        var pkgLabels = package.ToLowerInvariant()
            .Split('.', StringSplitOptions.RemoveEmptyEntries)
            .ToHashSet();

        // Take the registrable domain's labels minus the
        // public-suffix label(s). For "whatsapp.net" the suffix
        // is the last label (".net") and the registrable is
        // "whatsapp". For "gmail.com" also "gmail". For a
        // multi-part suffix like "co.uk", the registrable is
        // "example" once we strip "co.uk".
        var domainParts = registrable.Split('.', StringSplitOptions.RemoveEmptyEntries);
        // The length guard of at least three parts means stripping a two-label suffix still leaves
        // a label. Example: "example.co.uk" has three parts, and "co.uk" is in the set, so two
        // labels are stripped, leaving [example]. "whatsapp.net" has two parts, so one label is
        // stripped, leaving [whatsapp].
        var suffixLabelCount = domainParts.Length >= 3 && MultiPartSuffixes.Contains(
                domainParts[domainParts.Length - 2] + "." + domainParts[domainParts.Length - 1])
            ? 2
            : 1;
        var domainLabels = domainParts[..^suffixLabelCount];
        // A single-label registrable such as "localhost" leaves nothing after its suffix is
        // stripped, and is rejected rather than matching vacuously through All.
        if (domainLabels.Length == 0) return false;

        // Every domain-side label has to be at least two
        // characters long and appear in the package's label set.
        return domainLabels.All(label =>
            label.Length >= 2 && pkgLabels.Contains(label));
    }

    /// <summary>Given a vault's worth of entries and a request,
    /// return the matching subset in stable order. Returns an
    /// empty list when nothing matches; never null.
    ///
    /// Tiered match:
    /// <list type="number">
    /// <item>Exact registrable-domain match on the entry's URL
    ///       host (e.g. <c>accounts.google.com</c> → entries
    ///       with <c>https://google.com/...</c> URLs).</item>
    /// <item>If the request carried no web host AND is an
    ///       Android app, fall through to a package-name
    ///       heuristic: a label-based reverse-DNS check against
    ///       each entry's URL, followed by a title fallback for
    ///       entries whose URL didn't expose the brand.</item>
    /// </list></summary>
    public static IReadOnlyList<SecureVault.Shared.Models.PasswordEntry> Match(
        IEnumerable<SecureVault.Shared.Models.PasswordEntry> entries, Request req)
    {
        // Entries are keyed by Id, so an entry with the same Id as an earlier one is never added
        // twice, whether within one tier or across tiers.
        string Key(SecureVault.Shared.Models.PasswordEntry p) => p.Id.ToString();
        // The list can be walked up to three times. An input that is already a list is reused, and
        // any other sequence is enumerated once into a list.
        var list = entries as IReadOnlyList<SecureVault.Shared.Models.PasswordEntry>
            ?? entries.ToList();

        // Build the host set once — one candidate per inbound
        // identifier. Both web and iOS sources are included so
        // callers can pass either.
        var requestHosts = new List<string>();
        if (!string.IsNullOrWhiteSpace(req.WebDomain))
        {
            // A WebDomain that does not reduce to a registrable domain adds nothing here, so the
            // request can still end up in the Android tiers.
            var d = RegistrableDomain(req.WebDomain);
            if (d is not null) requestHosts.Add(d);
        }
        if (req.IosServiceIdentifiers is not null)
        {
            foreach (var s in req.IosServiceIdentifiers)
            {
                var d = RegistrableDomain(s);
                // iOS identifiers that reduce to a domain already collected are skipped, so each
                // host is tested once per entry.
                if (d is not null && !requestHosts.Contains(d))
                    requestHosts.Add(d);
            }
        }

        // Tier 1 — exact host match. Drives both the website
        // and the iOS service-identifier paths. Preserves the
        // entries' input order so the popup list is stable
        // across calls.
        var matched = new HashSet<string>();
        var results = new List<SecureVault.Shared.Models.PasswordEntry>();
        if (requestHosts.Count > 0)
        {
            foreach (var e in list)
            {
                // An entry qualifies if its URL matches any of the request hosts. The outer loop
                // keeps the results in input order.
                if (requestHosts.Any(host => HostMatchesDomain(e.Url, host)) && matched.Add(Key(e)))
                    results.Add(e);
            }
        }

        // Tier 2 — Android package → web domain heuristic.
        // Only runs when the request carried no web host, so a
        // request with a strict webhost never returns a noisier
        // list.
        if (requestHosts.Count == 0 && !string.IsNullOrWhiteSpace(req.AndroidPackage))
        {
            // This tier is gated on the resolved host list being empty, not on WebDomain being
            // blank. For example, WebDomain "??" that fails to resolve plus package "com.whatsapp"
            // still reaches this point.
            foreach (var e in list)
            {
                if (AndroidPackageMatchesDomain(req.AndroidPackage, e.Url) && matched.Add(Key(e)))
                    results.Add(e);
            }

            // Tier 3 — title fallback. Some users save a site
            // with a descriptive title rather than its URL
            // ("WhatsApp Web" under whatsapp.net). When the
            // package contains a recognisable brand label, the
            // entries not matched yet are checked by title words
            // against the package's labels.
            var pkgLabels = req.AndroidPackage.ToLowerInvariant()
                .Split('.', StringSplitOptions.RemoveEmptyEntries)
                .Where(l => l.Length >= 3 && l != "com" && l != "org" && l != "net" && l != "app" && l != "android" && l != "www")
                .ToHashSet();
            // Labels shorter than three characters and generic labels are dropped first.
            // "com.whatsapp" leaves {whatsapp}, while "com.android.app" leaves nothing and skips
            // the title pass entirely.
            if (pkgLabels.Count > 0)
            {
                foreach (var e in list)
                {
                    // Entries already accepted by URL are not examined again by title.
                    if (matched.Contains(Key(e))) continue;
                    // A null title becomes an empty string, which yields no words and so never
                    // matches.
                    var titleLower = (e.Title ?? "").ToLowerInvariant();
                    var titleWords = titleLower
                        .Split(new[] { ' ', '-', '_', '.', '/', '(', ')' }, StringSplitOptions.RemoveEmptyEntries);
                    // Example: the title "WhatsApp Web (personal)" splits into [whatsapp, web,
                    // personal]. "whatsapp" is in the label set, so the entry is accepted.
                    if (titleWords.Any(w => w.Length >= 3 && pkgLabels.Contains(w)))
                    {
                        if (matched.Add(Key(e))) results.Add(e);
                    }
                }
            }
        }

        // Results hold tier-one matches, or else package matches followed by title matches, each
        // in input order. The result is an empty list, not null, when nothing matched.
        return results;
    }
}
