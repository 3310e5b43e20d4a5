/*
 * Drives MelredexConfigProvider through the swapped HttpClient handler. One test starts the hosted
 * service and checks that it loads the fallback file before it fetches, or skips a locked file.
 * The other calls RefreshAsync repeatedly and checks that the snapshot is kept on every answer
 * that isn't a full, valid config, while its ETag is still sent.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Melredex.Client.Config;

namespace Melredex.Client.Tests;

public class MelredexConfigProviderTests
{
    // A fallback file held locked is skipped, and the fetch still runs.
    [Theory]
    [InlineData(false, 1)]
    [InlineData(true, null)]
    public async Task The_hosted_service_reads_the_fallback_then_fetches_from_the_Edge(bool locked, int? fallbackVersion)
    {
        var file = Path.GetTempFileName();
        // The fallback is written as version 1, so a version seen during the fetch tells whether
        // the file was read first.
        File.WriteAllText(file, Site.Config.Replace("\"version\":3", "\"version\":1"));
        // FileShare.None makes the provider's read fail, so no fallback is loaded and
        // versionAtFetch stays null.
        using var lockHolder = locked ? new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None) : null;
        MelredexConfigProvider provider = null!;
        int? versionAtFetch = null;
        Uri? fetched = null;
        using var services = new ServiceCollection().AddSite(request =>
        {
            (versionAtFetch, fetched) = (provider.Current?.Config.Version, request.RequestUri);
            return Site.Answer(Site.Config);
        }, o => o.FallbackFile = file).BuildServiceProvider();
        provider = services.GetRequiredService<MelredexConfigProvider>();

        var hosted = Assert.Single(services.GetServices<IHostedService>());
        await hosted.StartAsync(default);
        // The fetch may end after StartAsync returns, so this polls up to 100 × 50 ms, which is 5
        // seconds, for version 3.
        for (var i = 0; i < 100 && provider.Current?.Config.Version != 3; i++)
            await Task.Delay(50);
        await hosted.StopAsync(default);

        Assert.Equal(fallbackVersion, versionAtFetch);
        Assert.Equal("http://localhost:7180/v1/sites/demo/config", fetched?.ToString());
        Assert.Equal(3, provider.Current?.Config.Version);
    }

    [Fact]
    public async Task The_snapshot_stays_on_304_an_HTTP_error_and_a_config_without_siteId_or_version()
    {
        // One good answer with ETag "v3", followed by a 304, a 500, a config without version and a
        // config without siteId.
        var answers = new Queue<HttpResponseMessage>([
            Site.Answer(Site.Config, "\"v3\""),
            new HttpResponseMessage(HttpStatusCode.NotModified),
            new HttpResponseMessage(HttpStatusCode.InternalServerError),
            Site.Answer("""{"siteId":"demo"}"""),
            Site.Answer("""{"version":4}"""),
        ]);
        var ifNoneMatch = new List<string>();
        using var services = new ServiceCollection().AddSite(request =>
        {
            ifNoneMatch.Add(request.Headers.IfNoneMatch.ToString());
            return answers.Dequeue();
        }).BuildServiceProvider();
        var provider = services.GetRequiredService<MelredexConfigProvider>();

        await provider.RefreshAsync(default);
        var first = provider.Current;
        while (answers.Count > 0)
            await provider.RefreshAsync(default);

        // Only the first request has no If-None-Match; the later ones send "v3", because no later
        // answer replaced the snapshot.
        Assert.Equal(["", "\"v3\"", "\"v3\"", "\"v3\"", "\"v3\""], ifNoneMatch);
        Assert.Equal(3, first?.Config.Version);
        // Same, not just the same version: the very object from the first fetch is kept.
        Assert.Same(first, provider.Current);
    }
}
