/*
 * Computes CSP sources per directive from the provider's current snapshot and merges them into an
 * existing policy string. Extend calls Sources each time, so a refreshed config takes effect on
 * the next response. It parses the policy into token lists, creates missing directives seeded from
 * default-src, and appends only sources not already present.
 */
using Melredex.Client.Config;

namespace Melredex.Client.Csp;

// Determines, from the banner configuration, the sources the site needs and
// appends them to the policy string.
public sealed class MelredexCsp
{
    private readonly MelredexConfigProvider _provider;
    private readonly MelredexOptions _options;

    public MelredexCsp(MelredexConfigProvider provider, MelredexOptions options)
    {
        _provider = provider;
        _options = options;
    }

    public IReadOnlyDictionary<string, List<string>> Sources()
    {
        // Directive names match case-insensitively, so origins listing "Script-Src" and
        // "script-src" share one list.
        var sources = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        var config = _provider.Current?.Config;

        // Until someone has consented, the banner needs the site's own connection to the Edge for the consent log, so the Edge goes into connect-src.
        if (config is null || config.NeedsConsent)
        {
            // GetLeftPart(Authority) keeps scheme, host and any non-default port and drops the
            // path; an unparsable EdgeUrl just adds nothing.
            if (Uri.TryCreate(_options.EdgeUrl, UriKind.Absolute, out var edge))
                Add("connect-src", edge.GetLeftPart(UriPartial.Authority));
        }

        foreach (var origin in config?.Origins ?? [])
        {
            foreach (var directive in origin.Directives)
                Add(directive, origin.Origin);
        }

        void Add(string directive, string source)
        {
            if (!sources.TryGetValue(directive, out var list))
                sources[directive] = list = [];
            if (!list.Contains(source, StringComparer.OrdinalIgnoreCase))
                list.Add(source);
        }
        return sources;
    }

    // Extends a CSP header value with the sources above.
    public string Extend(string policy)
    {
        // "default-src 'self'; img-src 'none'" becomes [default-src, 'self'] and [img-src,
        // 'none'].
        var directives = policy.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(d => d.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList())
            .Where(d => d.Count > 0).ToList();
        // If a directive appears twice, only the first is extended; the later copy stays in the
        // output unchanged.
        var byName = directives.GroupBy(d => d[0].ToLowerInvariant())
            .ToDictionary(g => g.Key, g => g.First());

        // A new directive would stop falling back to default-src, so it starts with default-src's
        // sources to keep allowing them; without default-src it starts with 'self'.
        var fallback = byName.GetValueOrDefault("default-src")?.Skip(1).ToList() ?? ["'self'"];

        foreach (var (directive, wanted) in Sources())
        {
            if (!byName.TryGetValue(directive, out var existing))
            {
                existing = [directive, .. fallback.Where(s => s != "'none'")];
                directives.Add(existing);
                byName[directive] = existing;
            }
            // 'none' must be removed, otherwise the directive would not allow the sources added
            // here; e.g. "img-src 'none'" plus an origin becomes "img-src" with just that origin.
            existing.RemoveAll(s => s == "'none'");
            foreach (var source in wanted.Where(s => !existing.Contains(s, StringComparer.OrdinalIgnoreCase)))
                existing.Add(source);
        }

        if (_options.ReportCspViolations && !byName.ContainsKey("report-uri"))
            directives.Add(["report-uri", _options.CspReportUrl]);

        // Original directives keep their order; new ones follow at the end.
        return string.Join("; ", directives.Select(d => string.Join(' ', d)));
    }
}
