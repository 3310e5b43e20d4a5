namespace Melredex.Client;

public sealed class MelredexOptions
{
    public string SiteId { get; set; } = "";

    // base URL of the Edge, e.g. "http://localhost:7180" for local testing or
    // "https://your-edge.example.com".
    public string EdgeUrl { get; set; } = "";

    /// <summary>
    /// Passed to PeriodicTimer, which throws at startup for zero or negative values.
    /// </summary>
    public TimeSpan RefreshInterval { get; set; } = TimeSpan.FromMinutes(5);

    // Snapshot used at startup if the Edge is not available.
    public string? FallbackFile { get; set; }

    // Lets MelredexCsp.Extend add a report-uri that sends CSP violations to the Edge.
    public bool ReportCspViolations { get; set; } = true;

    internal string ConfigUrl => $"{EdgeUrl.TrimEnd('/')}/v1/sites/{SiteId}/config";
    internal string CspReportUrl => $"{EdgeUrl.TrimEnd('/')}/v1/csp-reports?site={Uri.EscapeDataString(SiteId)}";
}
