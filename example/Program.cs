// The shortest site that uses Melredex.Client: one statically rendered page, App.razor.
using Melredex.Client;
using Example;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddRazorComponents();
builder.Services.AddMelredex(options => builder.Configuration.GetSection("Melredex").Bind(options));

var app = builder.Build();
// The site's own Content-Security-Policy, which UseMelredexCsp extends from the config.
app.Use((context, next) =>
{
    context.Response.Headers.ContentSecurityPolicy = "default-src 'self'; img-src 'self' data:";
    return next();
});
app.UseMelredexCsp();
app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<App>();
app.Run();
