/*
 * Runs a test-server site that has UseMelredexCsp in front of a terminal handler, which writes the
 * given CSP values under the given header. The config is fetched after StartAsync and before the
 * one request, so the middleware works with the answered config or with none. The tests compare
 * the header that results.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Melredex.Client.Config;

namespace Melredex.Client.Tests;

public class MelredexCspTests
{
    // A site that sends the given policies itself, behind UseMelredexCsp, with its Edge serving
    // the config or none.
    private static async Task<HttpResponseMessage> Get(string? config, string header, params string[] policies)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        builder.Services.AddSite(_ => Site.Answer(config));
        await using var app = builder.Build();
        app.UseMelredexCsp();
        app.Run(context =>
        {
            // With no policies, no header is written, and this is the site without a policy.
            if (policies.Length > 0)
                context.Response.Headers[header] = policies;
            return Task.CompletedTask;
        });
        await app.StartAsync();
        await app.Services.GetRequiredService<MelredexConfigProvider>().RefreshAsync(default);
        return await app.GetTestClient().GetAsync("/");
    }

    [Fact]
    public async Task The_site_policy_gets_the_Edge_the_config_origins_and_the_report_uri()
    {
        using var response = await Get(Site.Config, "Content-Security-Policy", "default-src 'self'; img-src 'self'");

        Assert.Equal(
            "default-src 'self'; img-src 'self' https://stats.example; connect-src 'self' http://localhost:7180; " +
            "script-src 'self' https://stats.example; report-uri http://localhost:7180/v1/csp-reports?site=demo",
            Assert.Single(response.Headers.GetValues("Content-Security-Policy")));
    }

    [Fact]
    public async Task Without_config_each_policy_is_extended_on_its_own()
    {
        // A comma separates policies within one value, so the two given values come back as three
        // policies, and each is extended with connect-src and report-uri but no config origins.
        using var response = await Get(null, "Content-Security-Policy-Report-Only", "default-src 'self'", "img-src *, font-src *");

        Assert.Equal([
            "default-src 'self'; connect-src 'self' http://localhost:7180; report-uri http://localhost:7180/v1/csp-reports?site=demo",
            "img-src *; connect-src 'self' http://localhost:7180; report-uri http://localhost:7180/v1/csp-reports?site=demo",
            "font-src *; connect-src 'self' http://localhost:7180; report-uri http://localhost:7180/v1/csp-reports?site=demo",
        ], response.Headers.GetValues("Content-Security-Policy-Report-Only"));
    }

    [Fact]
    public async Task None_is_not_copied_the_site_report_uri_stays_and_no_policy_stays_none()
    {
        var config = Site.Config.Replace("\"needsConsent\":true", "\"needsConsent\":false");
        using var response = await Get(config, "Content-Security-Policy", "default-src 'none'; img-src 'none'; report-uri /own");
        using var without = await Get(config, "Content-Security-Policy");

        // With needsConsent false, no Edge connect-src or report-uri is added, the site's /own
        // stays, 'none' is dropped where an origin is added, and it isn't copied into the new
        // script-src.
        Assert.Equal(
            "default-src 'none'; img-src https://stats.example; report-uri /own; script-src https://stats.example",
            Assert.Single(response.Headers.GetValues("Content-Security-Policy")));
        Assert.False(without.Headers.Contains("Content-Security-Policy"));
    }
}
