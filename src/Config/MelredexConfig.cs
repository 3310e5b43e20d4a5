/*
 * Data classes for the site's banner configuration as read from JSON: the root holds site
 * identity, links and consent settings, a tree of categories, services and items, and a list of
 * origins with their CSP directives. MelredexConfigProvider.Parse deserializes it with JsonOptions
 * and keeps it only if SiteId is non-empty and Version is positive. MelredexCsp reads NeedsConsent
 * and Origins to build policy sources. Every property is init-only, so a parsed instance is not
 * changed afterwards through these setters.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Melredex.Client.Config;

// the banner configuration is exactly the JSON of the Edge endpoint.
public sealed class MelredexConfig
{
    /// <summary>
    /// Must be greater than zero for Parse to accept the config; the provider also compares it to
    /// log when a new version arrives.
    /// </summary>
    public int Version { get; init; }
    public string SiteId { get; init; } = "";
    public string? PrivacyUrl { get; init; }
    public string? ImprintUrl { get; init; }
    public string SiteName { get; init; } = "";
    public string SiteOrigin { get; init; } = "";

    /// <summary>
    /// 365 applies when the JSON omits the field.
    /// </summary>
    public int ConsentLifetimeDays { get; init; } = 365;

    /// <summary>
    /// Decides whether MelredexCsp allows the Edge's origin for connect-src.
    /// </summary>
    public bool NeedsConsent { get; init; }

    // The Edge's consent-log endpoint; absent if the site does not log the consent.
    public string? ConsentLogUrl { get; init; }

    /// <summary>
    /// Empty lists apply when the JSON omits the key, so loops over them need no null check in that
    /// case.
    /// </summary>
    public List<MelredexCategory> Categories { get; init; } = [];
    public List<MelredexOrigin> Origins { get; init; } = [];
    public int Revision { get; init; }
    public DateTimeOffset PublishedAt { get; init; }

    /// <summary>
    /// Web defaults mean camelCase names, case-insensitive property matching and numbers accepted
    /// as strings; WhenWritingNull affects only serialization.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}

public sealed class MelredexCategory
{
    public string Id { get; init; } = "";
    public List<MelredexService> Services { get; init; } = [];
}

public sealed class MelredexService
{
    public string Name { get; init; } = "";
    public List<MelredexItem> Items { get; init; } = [];
    public string? Controller { get; init; }
    public string? Purpose { get; init; }
    public string? PurposeDe { get; init; }
    public string? PrivacyUrl { get; init; }
    public string? Country { get; init; }
    public string? TransferBasis { get; init; }
}

public sealed class MelredexItem
{
    public string Name { get; init; } = "";
    public string Kind { get; init; } = "";
    public string Lifetime { get; init; } = "";
    public long? LifetimeSeconds { get; init; }
    public string? Purpose { get; init; }
    public string? PurposeDe { get; init; }
}

public sealed class MelredexOrigin
{
    /// <summary>
    /// Appended as a source to each directive listed in Directives by MelredexCsp.Sources.
    /// </summary>
    public string Origin { get; init; } = "";
    public List<string> Directives { get; init; } = [];

    public bool WithoutConsent { get; init; }
}
