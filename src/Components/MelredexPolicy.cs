/*
 * Renders the site's cookie list as an HTML policy from the same configuration snapshot the banner
 * uses, with headings, labels and lifetimes taken from PolicyTexts for the requested language.
 * With a configuration, the output nests one section per category, each service's provider,
 * purpose, location and privacy link, and a table of the items it stores; without one, only a
 * marker div is emitted. A link to reopen the banner's settings ends the policy when the
 * configuration says consent is needed. Operator-written values go in through AddContent, so they
 * are rendered as text, not markup.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Melredex.Client.Config;

namespace Melredex.Client.Components;

/// <summary>
/// An ordinary privacy policy, but always up to date: it is the same list the banner
/// asks about consent for and releases scripts under, so there is no second list to
/// forget a cookie in.
/// </summary>
/// <remarks>
/// Where no configuration is at hand, only an empty marker is rendered for the script to fill in.
/// </remarks>
public class MelredexPolicy : ComponentBase
{
    [Inject] private MelredexConfigProvider Provider { get; set; } = default!;

    /// <summary>
    /// The language of the internal texts: <c>de</c> by default, <c>en</c> for a page in English.
    /// The names of services and cookies and the texts the operator of the website wrote
    /// stay as they are.
    /// </summary>
    [Parameter] public string Language { get; set; } = "de";

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Provider.Current may be null; the null-conditional then leaves config null and sends the
        // render to the marker branch instead of throwing.
        var config = Provider.Current?.Config;

        if (config is null)
        {
            // No configuration to list anything from in this render, so leave a marker for the script to fill in.
            __builder.AddMarkupContent(62, "<div class=\"melredex-policy\" data-melredex-policy></div>");
            return;
        }

        // For falls back to German for any language not starting with "en", null included, so
        // texts is never null here.
        var texts = PolicyTexts.For(Language);
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "melredex-policy");
        __builder.OpenElement(2, "p");
        __builder.AddContent(3, texts.Intro);
        __builder.CloseElement();
        // Sites where nothing needs consent get this extra sentence, and the settings link at the
        // end is left out for them.
        if (!config.NeedsConsent)
        {
            __builder.OpenElement(4, "p");
            __builder.AddContent(5, texts.NoConsent);
            __builder.CloseElement();
        }

        // A category id without an entry in texts.Categories gets its raw id as the heading and an
        // empty description, so categories outside the four known ids still appear.
        foreach (var category in config.Categories)
        {
            (string name, string description) = texts.Categories.GetValueOrDefault(category.Id, (category.Id, ""));
            // Sequence numbers are fixed per position in the code, not per loop pass, which is how
            // Blazor's diff matches the repeated sections, headings and rows between renders.
            __builder.OpenElement(6, "section");
            __builder.OpenElement(7, "h3");
            __builder.AddContent(8, name);
            __builder.CloseElement();
            __builder.AddMarkupContent(9, "\n                ");
            __builder.OpenElement(10, "p");
            __builder.AddContent(11, description);
            __builder.CloseElement();
            // An empty category still gets its section, with a "None" line in place of services.
            if (category.Services.Count == 0)
            {
                __builder.OpenElement(12, "p");
                __builder.AddContent(13, texts.None);
                __builder.CloseElement();
            }

            foreach (var service in category.Services)
            {
                __builder.OpenElement(14, "h4");
                __builder.AddContent(15, service.Name);
                __builder.CloseElement();
                __builder.AddMarkupContent(16, "\n                    ");
                __builder.OpenElement(17, "dl");
                __builder.OpenElement(18, "dt");
                __builder.AddContent(19, texts.Provider);
                __builder.CloseElement();
                __builder.OpenElement(20, "dd");
                // A service without a Controller is listed as provided by the website's operator.
                __builder.AddContent(21, service.Controller ?? texts.Operator);
                __builder.CloseElement();
                // The purpose, location and privacy-policy rows are each optional: a null result
                // drops both the dt term and its dd value, so no label appears without a value.
                string? purpose = texts.PurposeOf(service);
                if (purpose is not null)
                {
                    __builder.OpenElement(22, "dt");
                    __builder.AddContent(23, texts.Purpose);
                    __builder.CloseElement();
                    __builder.OpenElement(24, "dd");
                    __builder.AddContent(25, purpose);
                    __builder.CloseElement();
                }

                string? location = texts.LocationOf(service);
                if (location is not null)
                {
                    __builder.OpenElement(26, "dt");
                    __builder.AddContent(27, texts.Location);
                    __builder.CloseElement();
                    __builder.OpenElement(28, "dd");
                    __builder.AddContent(29, location);
                    __builder.CloseElement();
                }

                if (service.PrivacyUrl is not null)
                {
                    __builder.OpenElement(30, "dt");
                    __builder.AddContent(31, texts.PrivacyPolicy);
                    __builder.CloseElement();
                    __builder.OpenElement(32, "dd");
                    __builder.OpenElement(33, "a");
                    __builder.AddAttribute(34, "href", service.PrivacyUrl);
                    // noreferrer keeps the browser from sending this page's address to the linked
                    // policy, and noopener gives that page no handle on this window.
                    __builder.AddAttribute(35, "rel", "noopener noreferrer");
                    __builder.AddContent(36, service.PrivacyUrl);
                    __builder.CloseElement();
                    __builder.CloseElement();
                }

                __builder.CloseElement();
                __builder.AddMarkupContent(37, "\n                    ");
                __builder.OpenElement(38, "table");
                __builder.OpenElement(39, "thead");
                __builder.OpenElement(40, "tr");
                __builder.OpenElement(41, "th");
                __builder.AddContent(42, texts.Name);
                __builder.CloseElement();
                __builder.OpenElement(43, "th");
                __builder.AddContent(44, texts.Type);
                __builder.CloseElement();
                __builder.OpenElement(45, "th");
                __builder.AddContent(46, texts.Lifetime);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(47, "\n                        ");
                __builder.OpenElement(48, "tbody");
                // Each item becomes one row with its name as code, its untranslated kind and its
                // lifetime; for example, 7,776,000 seconds reads "3 Monate" on a German page and
                // "3 months" on an English one.
                foreach (var item in service.Items)
                {
                    __builder.OpenElement(49, "tr");
                    __builder.OpenElement(50, "td");
                    __builder.OpenElement(51, "code");
                    __builder.AddContent(52, item.Name);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.OpenElement(53, "td");
                    __builder.AddContent(54, PolicyTexts.KindOf(item));
                    __builder.CloseElement();
                    __builder.OpenElement(55, "td");
                    __builder.AddContent(56, texts.LifetimeOf(item));
                    __builder.CloseElement();
                    __builder.CloseElement();
                }

                __builder.CloseElement();
                __builder.CloseElement();
            }

            __builder.CloseElement();
        }

        if (config.NeedsConsent)
        {
            __builder.OpenElement(57, "p");
            __builder.OpenComponent<MelredexSettingsLink>(58);
            __builder.AddComponentParameter(59, "Language", Language ?? "de");
            // The link's text comes from texts.Change, so it follows the policy's language,
            // including a value such as "en-GB" that the link's own default text would treat as
            // German.
            __builder.AddAttribute(60, "ChildContent", (RenderFragment)(__builder2 =>
            {
                __builder2.AddContent(61, texts.Change);
            }));
            __builder.CloseComponent();
            __builder.CloseElement();
        }

        __builder.CloseElement();
    }
}
