using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Melredex.Client.Components;

/// <summary>
/// An ordinary <c>&lt;script&gt;</c> that the browser does not run until its category is accepted.
/// <para>
/// It is the same declaration that on an MPA site sits in the page as
/// <c>&lt;script type="text/plain" data-melredex-category="marketing"&gt;</c> and is
/// switched on later, when that category is accepted. Here the element is written as a
/// component instead, so it takes attributes the way any other element does.
/// </para>
/// <example><code>
/// &lt;MelredexScript Category="marketing"
///             Src="https://www.googletagmanager.com/gtag/js?id=G-XXXX" /&gt;
/// </code></example>
/// </summary>
public sealed class MelredexScript : ComponentBase
{
    /// <summary>The category the script waits for. The same one the configuration names, because that is where its cookies are declared.</summary>
    [Parameter, EditorRequired] public string Category { get; set; } = "";

    /// <summary>An external script. Rendered as <c>src</c>.</summary>
    [Parameter] public string? Src { get; set; }

    /// <summary>An inline script. Rendered between the tags.</summary>
    [Parameter] public string? Code { get; set; }

    /// <summary>The script's type once it is accepted. Leave unset for a classic script; give it <c>"module"</c> for an ES module.</summary>
    [Parameter] public string? Type { get; set; }

    /// <summary>
    /// Every other attribute applies as is.
    /// </summary>
    [Parameter(CaptureUnmatchedValues = true)] public IReadOnlyDictionary<string, object?>? Attributes { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "script");
        // The captured attributes go first. Blazor keeps the last value written for a name, so the
        // type and category below always replace any the caller passed.
        builder.AddMultipleAttributes(1, Attributes);
        // "text/plain" keeps the browser from running the script. The real type is kept aside in
        // data-melredex-type until the category is accepted.
        builder.AddAttribute(2, "type", "text/plain");
        builder.AddAttribute(3, "data-melredex-category", Category);
        if (Type is not null)
        {
            // Only written when given, so an accepted script without it becomes a classic script.
            builder.AddAttribute(4, "data-melredex-type", Type);
        }

        if (Src is not null)
        {
            // Src and Code are independent, and both are rendered when both are given.
            builder.AddAttribute(5, "src", Src);
        }

        if (Code is not null)
        {
            // Inserted as raw markup rather than text, so the script body reaches the page without
            // HTML encoding.
            builder.AddMarkupContent(6, Code);
        }

        builder.CloseElement();
    }
}
