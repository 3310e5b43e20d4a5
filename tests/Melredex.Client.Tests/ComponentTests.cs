/*
 * Renders each Melredex component to an HTML string and checks its markup, using services that
 * Site.Build wires to an Edge that answers with the demo config or with a 404. Render fetches the
 * config once and only then renders, so each component sees either the answered config or none.
 * The tests cover the head's inlined config and script tag, the policy's texts in English and
 * German, the script tag held back as plain text, and when the settings link is left out.
 */
using System.Net;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Melredex.Client.Components;
using Melredex.Client.Config;

namespace Melredex.Client.Tests;

public class ComponentTests
{
    // Renders a component as a page would, with the config that the Edge served, or none.
    private static async Task<string> Render<T>(string? config, Dictionary<string, object?>? parameters = null)
        where T : IComponent
    {
        await using var services = Site.Build(config);
        // The one fetch runs before rendering, so the provider already holds the answered config,
        // or holds none after the 404 that a null config gives.
        await services.GetRequiredService<MelredexConfigProvider>().RefreshAsync(default);
        await using var renderer = new HtmlRenderer(services, services.GetRequiredService<ILoggerFactory>());
        // HtmlRenderer renders only on its own Dispatcher, so both the render and ToHtmlString run
        // inside InvokeAsync.
        return await renderer.Dispatcher.InvokeAsync(async () =>
            (await renderer.RenderComponentAsync<T>(ParameterView.FromDictionary(parameters ?? []))).ToHtmlString());
    }

    [Fact]
    public async Task Head_inlines_the_config_before_the_banner_script()
    {
        var html = await Render<MelredexHead>(Site.Config, new() { ["Language"] = "en" });
        const string script = "<script src=\"_content/Melredex.Client/melredex.js\" data-site=\"demo\" " +
            "data-config=\"http://localhost:7180/v1/sites/demo/config\"";

        Assert.StartsWith("<script type=\"application/json\" id=\"melredex-config\">{\"siteId\":\"demo\"", html);
        Assert.Contains("Demo \\u003cb>", html);
        Assert.DoesNotContain("<b>", html);
        Assert.EndsWith(script + " data-lang=\"en\"></script>", html);
        // With no config, there is no inline JSON and no data-lang, but data-site and data-config
        // are still rendered from the options.
        Assert.Equal(script + "></script>", await Render<MelredexHead>(null));
    }

    /// <summary>
    /// The expected texts pair with Site.Config: "1 year" for the _pk_id cookie (34128000 seconds,
    /// which is 395 days) and not its raw "13 months", "until deleted" for pk_seen with its empty
    /// lifetime, "session" for melredex_consent, and "None" for marketing with no services.
    /// </summary>
    [Theory]
    [InlineData("en", "<h3>Statistics</h3>", "operator of the website", "Counts visits", "USA (Basis of the transfer: DPF)",
        "<td>1 year</td>", "until deleted", "<td>session</td>", "<p>None</p>", "Change cookie settings")]
    [InlineData("de-AT", "<h3>Statistik</h3>", "Betreiber der Website", "Zählt Besuche", "USA (Grundlage der Übermittlung: DPF)",
        "<td>1 Jahr</td>", "bis zur Löschung", "<td>Sitzung</td>", "<p>Keine</p>", "Cookie-Einstellungen ändern")]
    public async Task Policy_lists_the_config_in_the_page_language(string language, params string[] expected)
    {
        // The expectations are plain text such as "Zählt Besuche", so the markup is decoded before
        // it is matched.
        var html = WebUtility.HtmlDecode(await Render<MelredexPolicy>(Site.Config, new() { ["Language"] = language }));

        Assert.Contains("<dd>InnoCraft</dd>", html);
        Assert.Contains("<code>_pk_id</code></td><td>Cookie</td>", html);
        Assert.All(expected, text => Assert.Contains(text, html));
        // Without config, only the empty container with its data-melredex-policy marker is
        // rendered.
        Assert.Equal("<div class=\"melredex-policy\" data-melredex-policy></div>", await Render<MelredexPolicy>(null));
    }

    [Fact]
    public async Task Script_is_held_as_text_until_its_category_is_accepted()
    {
        // type="text/plain" keeps the browser from running the script, and the real type moves to
        // data-melredex-type, while the unmatched "async" parameter is passed through as an
        // attribute.
        Assert.Equal(
            "<script async type=\"text/plain\" data-melredex-category=\"statistics\" data-melredex-type=\"module\" src=\"/stats.js\">go()</script>",
            await Render<MelredexScript>(null, new()
            {
                ["Category"] = "statistics", ["Type"] = "module", ["Src"] = "/stats.js", ["Code"] = "go()",
                ["async"] = true,
            }));
        // Without Type or Code there is no data-melredex-type and the body stays empty.
        Assert.Equal(
            "<script type=\"text/plain\" data-melredex-category=\"marketing\" src=\"/ads.js\"></script>",
            await Render<MelredexScript>(null, new() { ["Category"] = "marketing", ["Src"] = "/ads.js" }));
    }

    [Fact]
    public async Task SettingsLink_is_left_out_where_no_consent_is_needed_unless_Always()
    {
        var config = Site.Config.Replace("\"needsConsent\":true", "\"needsConsent\":false");

        // A null config still renders the link.
        Assert.Equal("<a href=\"#\" data-melredex-open>Cookie settings</a>",
            await Render<MelredexSettingsLink>(null, new() { ["Language"] = "en" }));
        // needsConsent false leaves nothing at all.
        Assert.Equal("", await Render<MelredexSettingsLink>(config));
        // Always brings the link back, and with no Language given, the text comes out in German.
        Assert.Equal("<a href=\"#\" data-melredex-open class=\"nav\">Cookie-Einstellungen</a>",
            await Render<MelredexSettingsLink>(config, new() { ["Always"] = true, ["Class"] = "nav" }));
    }
}
