using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Melredex.Client.Config;

namespace Melredex.Client.Components;

/// <summary>
/// Puts the banner on a Blazor page: the current configuration, inlined, and the
/// script that reads it. Unlike the other customisation points this can't be
/// expressed as a <c>data-</c> attribute, because it's a whole document, and an
/// attribute can't hold that.
/// <para>
/// Place it inside <c>&lt;head&gt;</c>. Where no configuration is at hand only the
/// script is rendered, and it reads <see cref="MelredexOptions.ConfigUrl"/> instead.
/// </para>
/// </summary>
public sealed class MelredexHead : ComponentBase
{
    /// <summary>
    /// Both are resolved from the container, so a page only needs the parameter below and never
    /// passes configuration in itself.
    /// </summary>
    [Inject] private MelredexConfigProvider Provider { get; set; } = default!;
    [Inject] private MelredexOptions Options { get; set; } = default!;

    /// <summary>The language for the internal texts. Optional; rendered as <c>data-lang</c> only when given.</summary>
    [Parameter] public string? Language { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Read once so the inline config and the script tag in the same render come from one
        // snapshot.
        var snapshot = Provider.Current;

        if (snapshot is not null)
        {
            // The inline document must come before the script tag so that it is already in the
            // page when the script looks for the id.
            builder.OpenElement(0, "script");
            builder.AddAttribute(1, "type", "application/json");
            builder.AddAttribute(2, "id", "melredex-config");
            builder.AddMarkupContent(3, snapshot.Json.Replace("<", @"\u003c"));
            builder.CloseElement();
        }

        builder.OpenElement(4, "script");
        builder.AddAttribute(5, "src", "_content/Melredex.Client/melredex.js");
        builder.AddAttribute(6, "data-site", Options.SiteId);
        // Rendered even with inline config, so the script still has a URL to read when the inline
        // element is absent.
        builder.AddAttribute(7, "data-config", Options.ConfigUrl);
        if (!string.IsNullOrWhiteSpace(Language))
        {
            builder.AddAttribute(8, "data-lang", Language);
        }

        builder.CloseElement();
    }
}
