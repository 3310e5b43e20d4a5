// Stands in for the Edge, the server that this product runs and that can't be had here. It serves
// only what Melredex.Client and its banner script call: a site's config from sites/{siteId}.json,
// read on each request, and the CSP reports and consent records, which it writes to the console.
// It listens on http://localhost:7180 unless --urls says otherwise.
using System.Security.Cryptography;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://localhost:7180");
builder.Services.AddCors();
var app = builder.Build();
// The banner script fetches the config and posts the consent from the site's own origin.
app.UseCors(cors => cors.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod());

app.MapGet("/v1/sites/{siteId}/config", (string siteId, HttpContext context) =>
{
    var file = Path.Combine(app.Environment.ContentRootPath, "sites", Path.GetFileName(siteId) + ".json");
    if (!File.Exists(file))
        return Results.NotFound();
    var json = File.ReadAllBytes(file);
    var etag = $"\"{Convert.ToHexString(SHA256.HashData(json))[..16]}\"";
    context.Response.Headers.ETag = etag;
    return context.Request.Headers.IfNoneMatch == etag
        ? Results.StatusCode(StatusCodes.Status304NotModified)
        : Results.Bytes(json, "application/json");
});

app.MapPost("/v1/csp-reports", (string? site, HttpRequest request) => Log("CSP report", site, request));
app.MapPost("/v1/sites/{siteId}/consents", (string siteId, HttpRequest request) => Log("consent", siteId, request));

app.Run();

async Task<IResult> Log(string what, string? site, HttpRequest request)
{
    using var reader = new StreamReader(request.Body);
    app.Logger.LogInformation("{What} of site {Site}: {Body}", what, site, await reader.ReadToEndAsync());
    return Results.NoContent();
}
