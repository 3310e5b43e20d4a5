using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Melredex.Client.Config;
using Melredex.Client.Csp;

namespace Melredex.Client;

public static class MelredexExtensions
{
    public static IServiceCollection AddMelredex(
        this IServiceCollection services, Action<MelredexOptions> configure)
    {
        var options = new MelredexOptions();
        configure(options);
        // Options are validated at registration, so a missing SiteId or a relative or unparsable
        // EdgeUrl fails at startup rather than on the first fetch. On Unix a path such as "/edge"
        // parses as an absolute file URI, so that counts as relative too.
        if (string.IsNullOrWhiteSpace(options.SiteId) ||
            !Uri.TryCreate(options.EdgeUrl, UriKind.Absolute, out var edge) || edge.IsFile)
            throw new InvalidOperationException(
                "melredex: SiteId and the address of the Edge (EdgeUrl) are required.");

        services.AddSingleton(options);
        // The client name must match the one the provider passes to CreateClient.
        services.AddHttpClient("MelredexConfigProvider",
            client => client.Timeout = TimeSpan.FromSeconds(10));
        services.AddSingleton<MelredexConfigProvider>();
        // The hosted service resolves the same singleton, so the instance that refreshes in the
        // background is the one MelredexCsp reads.
        services.AddHostedService(provider => provider.GetRequiredService<MelredexConfigProvider>());
        services.AddSingleton<MelredexCsp>();
        return services;
    }

    public static IApplicationBuilder UseMelredexCsp(this IApplicationBuilder app) =>
        app.UseMiddleware<MelredexCspMiddleware>();
}
