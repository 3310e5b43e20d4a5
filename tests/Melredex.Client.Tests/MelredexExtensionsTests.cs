/*
 * Checks that AddMelredex throws InvalidOperationException while registering when SiteId is empty,
 * or when EdgeUrl is a bare host name or a path and not an absolute URL.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Melredex.Client.Tests;

public class MelredexExtensionsTests
{
    [Theory]
    [InlineData("", "http://localhost:7180")]
    [InlineData("demo", "edge.example.com")]
    [InlineData("demo", "/edge")]
    public void AddMelredex_refuses_a_missing_SiteId_or_a_relative_EdgeUrl(string siteId, string edgeUrl) =>
        Assert.Throws<InvalidOperationException>(() => new ServiceCollection().AddMelredex(o =>
        {
            o.SiteId = siteId;
            o.EdgeUrl = edgeUrl;
        }));
}
