// Stand-in for the Zaldelin web API and sign-in service, on 127.0.0.1 only (default
// http://127.0.0.1:5180, or --urls / ASPNETCORE_URLS). The sign-in part (Oidc.cs) is a plain OpenID
// Connect provider for the desktop (ZALDELIN_AUTH_URL = this address). The API part (Api.cs) answers
// the routes the daemon stand-in calls (ZALDELIN_API_URL = this address + "/api").
using ZaldelinServer;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrWhiteSpace(builder.Configuration["urls"]))
    builder.WebHost.UseUrls("http://127.0.0.1:5180");

var app = builder.Build();
Oidc.Map(app);
Api.Map(app.MapGroup("/api"));
app.Run();
