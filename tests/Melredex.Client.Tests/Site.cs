/*
 * Gives the tests one shared demo config and one way to register services. The Edge's answers come
 * from a test function and never from the network. AddSite sets SiteId and EdgeUrl before applying
 * the test's own options, so those options can override them, such as FallbackFile. Answer turns
 * JSON into a 200, or a null into a 404.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;

namespace Melredex.Client.Tests;

// The services as a site registers them; only the primary handler of the provider's HttpClient is
// swapped for one that answers with the test's own function.
internal static class Site
{
    /// <summary>
    /// Tests derive variants with string Replace on "\"version\":3" and "\"needsConsent\":true", so
    /// these must keep this exact spelling.
    /// </summary>
    public const string Config = """
        {"siteId":"demo","version":3,"revision":2,"siteName":"Demo <b>","needsConsent":true,
         "categories":[
          {"id":"necessary","services":[{"name":"Banner","items":[{"name":"melredex_consent","kind":"cookie","lifetime":"session"}]}]},
          {"id":"statistics","services":[{"name":"Matomo","controller":"InnoCraft","purpose":"Counts visits","purposeDe":"Zählt Besuche",
            "country":"USA","transferBasis":"DPF","items":[
             {"name":"_pk_id","kind":"cookie","lifetime":"13 months","lifetimeSeconds":34128000},
             {"name":"pk_seen","kind":"localStorage","lifetime":""}]}]},
          {"id":"marketing","services":[]}],
         "origins":[{"origin":"https://stats.example","directives":["script-src","img-src"]}]}
        """;

    public static IServiceCollection AddSite(
        this IServiceCollection services, Func<HttpRequestMessage, HttpResponseMessage> answer,
        Action<MelredexOptions>? configure = null)
    {
        services.AddLogging().AddMelredex(o =>
        {
            o.SiteId = "demo";
            o.EdgeUrl = "http://localhost:7180";
            configure?.Invoke(o);
        });
        // The client name has to match the provider's HttpClient, or the fake handler would not be
        // used.
        services.AddHttpClient("MelredexConfigProvider")
            .ConfigurePrimaryHttpMessageHandler(() => new Handler(answer));
        return services;
    }

    // A site whose Edge serves the given config, or none at all.
    public static ServiceProvider Build(string? config) =>
        new ServiceCollection().AddSite(_ => Answer(config)).BuildServiceProvider();

    public static HttpResponseMessage Answer(string? json, string? etag = null)
    {
        // A null config stands for an Edge that has none for the site.
        if (json is null)
            return new HttpResponseMessage(HttpStatusCode.NotFound);
        var response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json) };
        if (etag is not null)
            response.Headers.ETag = new(etag);
        return response;
    }

    /// <summary>
    /// Answers synchronously with the test function's response and ignores cancellation.
    /// </summary>
    private sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(answer(request));
    }
}
