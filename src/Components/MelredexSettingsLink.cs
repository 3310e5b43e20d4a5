using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Melredex.Client.Config;

namespace Melredex.Client.Components;

/// <summary>
/// A link that opens the banner's settings dialog again. It is rendered only where consent
/// is needed, or where no configuration is known yet, unless <see cref="Always"/> is set.
/// </summary>
public class MelredexSettingsLink : ComponentBase
{
    [Inject] private MelredexConfigProvider Provider { get; set; } = default!;

    /// <summary>
    /// The language of the link's own text: <c>en</c> for English, German otherwise.
    /// Applies only where <see cref="ChildContent"/> is not given, because the operator's own text is as they wrote it.
    /// </summary>
    [Parameter] public string Language { get; set; } = "de";

    /// <summary>Extra classes, so the link can be styled like the rest of the page's navigation.</summary>
    [Parameter] public string? Class { get; set; }

    /// <summary>Render the link even where no consent is needed (for a page that should list its cookies anyway).</summary>
    [Parameter] public bool Always { get; set; }

    /// <summary>The link's text, in place of the default one.</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Unknown config counts as needing consent, so the link is shown rather than hidden until
        // the script knows better.
        if (Always || (Provider.Current?.Config.NeedsConsent ?? true))
        {
            builder.OpenElement(0, "a");
            // The "#" href keeps the element focusable and styled as a link. The data-melredex-open
            // attribute is the hook that reopens the dialog.
            builder.AddAttribute(1, "href", "#");
            builder.AddAttribute(2, "data-melredex-open");
            // A null class makes Blazor omit the attribute.
            builder.AddAttribute(3, "class", Class);
            builder.AddContent(4, ChildContent ?? new RenderFragment(inner =>
            {
                // Exact match only, so "en-GB" gets the German text here, unlike PolicyTexts.For,
                // which matches by prefix.
                inner.AddContent(0, Language == "en" ? "Cookie settings" : "Cookie-Einstellungen");
            }));
            builder.CloseElement();
        }
    }
}
