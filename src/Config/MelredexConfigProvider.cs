/*
 * Background service that keeps the latest valid configuration in a snapshot that MelredexCsp
 * reads on each response. It first loads an optional fallback file, then fetches from the Edge at
 * once and again every RefreshInterval, sending the stored ETag so an unchanged config comes back
 * as 304. A failed or invalid fetch is logged and leaves the previous snapshot in place.
 */
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Melredex.Client.Config;

// Fetches the banner configuration of the site from the Edge and keeps it up to date.
// The middleware consults it before each response.
public sealed class MelredexConfigProvider : BackgroundService
{
    private readonly MelredexOptions _options;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<MelredexConfigProvider> _logger;
    /// <summary>
    /// Volatile so a snapshot written by the background loop is seen by request threads; it is
    /// replaced whole, never modified, so config, JSON and ETag always come from one response.
    /// </summary>
    private volatile Snapshot? _current;

    public MelredexConfigProvider(
        MelredexOptions options, IHttpClientFactory httpClientFactory, ILogger<MelredexConfigProvider> logger)
    {
        _options = options;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public Snapshot? Current => _current;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Runs before the first fetch, so a successful fetch replaces it; it has no ETag, so that
        // first request is unconditional.
        ReadFallback();
        using var timer = new PeriodicTimer(_options.RefreshInterval);
        // do-while makes the first refresh run immediately instead of after one interval; the loop
        // ends when stoppingToken is cancelled.
        do
        {
            await RefreshAsync(stoppingToken);
        } while (await timer.WaitForNextTickAsync(stoppingToken));
    }

    internal async Task RefreshAsync(CancellationToken cancellationToken)
    {
        // Network errors, timeouts of the 10-second client and bad JSON are logged and swallowed,
        // but only while not shutting down; during shutdown cancellation propagates.
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, _options.ConfigUrl);
            if (_current?.ETag is { } etag)
                request.Headers.IfNoneMatch.Add(
                    System.Net.Http.Headers.EntityTagHeaderValue.Parse(etag));

            var client = _httpClientFactory.CreateClient("MelredexConfigProvider");
            using var response = await client.SendAsync(request, cancellationToken);
            // 304 keeps the current snapshot untouched.
            if (response.StatusCode == System.Net.HttpStatusCode.NotModified)
                return;
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            // Parse returns null for unreadable or incomplete JSON; throwing JsonException routes
            // that into the same catch so the old snapshot stays.
            var config = Parse(json)
                ?? throw new JsonException("The Edge sent something that is not a config.");
            if (_current is null || config.Version != _current.Config.Version)
                _logger.LogInformation("melredex: version {Version} of the config", config.Version);

            // A null ETag here makes the next request unconditional.
            _current = new Snapshot(config, json, response.Headers.ETag?.ToString());
        }
        catch (Exception exception) when (
            exception is HttpRequestException or TaskCanceledException or JsonException
            && !cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(
                "melredex: the config could not be loaded from {Url}, {Fallback}: {Message}",
                _options.ConfigUrl,
                _current is null ? "the banner loads it in the browser"
                    : $"version {_current.Config.Version} stays",
                exception.Message);
        }
    }

    private void ReadFallback()
    {
        var file = _options.FallbackFile;
        // A missing file, an unreadable file or invalid contents all leave no snapshot, with
        // nothing logged.
        if (file is null || !File.Exists(file))
            return;
        string json;
        try
        {
            json = File.ReadAllText(file);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return;
        }
        if (Parse(json) is { } config)
            _current = new Snapshot(config, json, null);
    }

    internal static MelredexConfig? Parse(string json)
    {
        try
        {
            var config = JsonSerializer.Deserialize<MelredexConfig>(json, MelredexConfig.JsonOptions);
            // The literal JSON null deserializes to null and also fails this pattern; e.g. Version
            // 0 or SiteId "" rejects the whole config.
            return config is { SiteId.Length: > 0, Version: > 0 } ? config : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public sealed record Snapshot(MelredexConfig Config, string Json, string? ETag);
}
