using System.Reflection;

namespace renronix.Services;

/// <summary>Public Suffix List lookup. `GetPublicSuffix("www.foo.com.au")` == "com.au".</summary>
public sealed class PublicSuffixList
{
    private readonly HashSet<string> _rules = new(StringComparer.Ordinal);
    /// <summary>
    /// Rules are stored lowercase and compared ordinally, so hosts are lowercased before lookup.
    /// </summary>
    private readonly HashSet<string> _wildcards = new(StringComparer.Ordinal); // stored without the leading "*."
    private readonly HashSet<string> _exceptions = new(StringComparer.Ordinal);

    public PublicSuffixList(IEnumerable<string> rules)
    {
        foreach (var raw in rules)
        {
            var r = raw.Trim();
            if (r.Length == 0 || r.StartsWith("//", StringComparison.Ordinal)) continue;
            r = r.ToLowerInvariant();
            // A leading "!" marks an exception rule, which overrides a wildcard for that exact
            // name.
            if (r[0] == '!') _exceptions.Add(r.Substring(1));
            else if (r.StartsWith("*.", StringComparison.Ordinal)) _wildcards.Add(r.Substring(2));
            else _rules.Add(r);
        }
    }

    /// <summary>Longest matching public suffix for host (e.g. "com.au"), or null if none match.</summary>
    public string? GetPublicSuffix(string host)
    {
        if (string.IsNullOrEmpty(host)) return null;
        var labels = host.ToLowerInvariant().Split('.');

        // Exception rules win: if host matches an exception, PSL = host minus leftmost label.
        for (int i = 0; i < labels.Length; i++)
        {
            // Checks the whole host first, then each shorter suffix; "a.b.c" tries "a.b.c", "b.c",
            // "c".
            var candidate = string.Join('.', labels.Skip(i));
            if (_exceptions.Contains(candidate))
                return string.Join('.', labels.Skip(i + 1));
        }

        // Prefer the longest (most specific) suffix: scan from i=0 (whole host as suffix) downward.
        for (int i = 0; i < labels.Length; i++)
        {
            var candidate = string.Join('.', labels.Skip(i));
            if (_rules.Contains(candidate)) return candidate;
            // wildcard rule "*.foo": suffix "x.foo" where "foo" is in _wildcards
            var parent = string.Join('.', labels.Skip(i + 1));
            // For a rule "*.ck", candidate "x.ck" matches because its parent "ck" is in the
            // wildcard set.
            if (parent.Length > 0 && _wildcards.Contains(parent)) return candidate;
        }
        // With no rule matching, including when the resource list is empty, there is no suffix and
        // the registrable domain is null too.
        return null;
    }

    /// <summary>eTLD+1 — e.g. "foo.com.au" for host "www.foo.com.au". `null` if host==suffix or insufficient labels.</summary>
    public string? GetRegistrableDomain(string host)
    {
        var ps = GetPublicSuffix(host);
        if (ps is null || string.Equals(host, ps, StringComparison.OrdinalIgnoreCase)) return null;
        var dotted = host.ToLowerInvariant();
        var psLabelCount = ps.Split('.').Length;
        var hostLabels = dotted.Split('.');
        if (hostLabels.Length <= psLabelCount) return null;
        return string.Join('.', hostLabels.Skip(hostLabels.Length - psLabelCount - 1));
    }

    public static PublicSuffixList Default => _default.Value;

    /// <summary>
    /// The embedded list is read once on first use and shared.
    /// </summary>
    private static readonly Lazy<PublicSuffixList> _default = new(Load);

    private static PublicSuffixList Load()
    {
        using var stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("renronix.Assets.public_suffix_list.dat");
        if (stream is null) return new PublicSuffixList(Array.Empty<string>()); // graceful fallback
        using var reader = new StreamReader(stream);
        var lines = new List<string>();
        string? line;
        while ((line = reader.ReadLine()) is not null) lines.Add(line);
        return new PublicSuffixList(lines);
    }
}
