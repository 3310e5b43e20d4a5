using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace Melredex.Client.Csp;

// Extends the Content-Security-Policy headers just before the response starts.
public sealed class MelredexCspMiddleware
{
    private readonly RequestDelegate _next;
    private readonly MelredexCsp _csp;

    public MelredexCspMiddleware(RequestDelegate next, MelredexCsp csp)
    {
        _next = next;
        _csp = csp;
    }

    public Task InvokeAsync(HttpContext context)
    {
        // OnStarting callbacks run in reverse order of registration, so this one runs after those of later middleware.
        context.Response.OnStarting(() =>
        {
            var headers = context.Response.Headers;
            foreach (var name in new[] { "Content-Security-Policy", "Content-Security-Policy-Report-Only" })
            {
                // Only existing policies are extended; a response without CSP stays without one,
                // and each header value, like each comma-separated policy within one, is a policy of
                // its own, so each is extended on its own.
                if (headers.TryGetValue(name, out StringValues value) && value.Count > 0)
                    headers[name] = new StringValues(value
                        .SelectMany(header => header!.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                        .Select(policy => _csp.Extend(policy)).ToArray());
            }
            return Task.CompletedTask;
        });
        return _next(context);
    }
}
