// Stand-in for a SuccessFactors OData API, which cannot be reached here. It serves $metadata from
// the EDMX file it is given and checks the caller as the service does: the "APIKey" header
// against --apikey, or basic authentication against --user/--password.
// Start: dotnet run --project stubs/SuccessFactorsStandIn -- --edmx <file> --apikey <key> --user <u> --password <p> --urls http://127.0.0.1:<port>
using System.Text;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var edmx = builder.Configuration["edmx"] ?? throw new ArgumentException("--edmx <file> is required");
var apiKey = builder.Configuration["apikey"];
var user = builder.Configuration["user"];
var password = builder.Configuration["password"];

bool Authorized(HttpRequest request)
{
    if (!string.IsNullOrEmpty(apiKey) && request.Headers["APIKey"].ToString() == apiKey)
        return true;
    var header = request.Headers.Authorization.ToString();
    if (string.IsNullOrEmpty(user) || !header.StartsWith("Basic ", StringComparison.Ordinal))
        return false;
    try
    {
        return Encoding.UTF8.GetString(Convert.FromBase64String(header[6..])) == user + ":" + password;
    }
    catch (FormatException)
    {
        return false;
    }
}

app.MapGet("/{**path}", (HttpRequest request, string? path) =>
{
    if (!Authorized(request))
        return Results.Text("<error><code>UNAUTHORIZED</code><message>Authentication failed.</message></error>", "application/xml", statusCode: 401);
    return (path ?? "").EndsWith("$metadata", StringComparison.Ordinal)
        ? Results.Text(File.ReadAllText(edmx), "application/xml")
        : Results.Text("<error><code>NOT_FOUND</code></error>", "application/xml", statusCode: 404);
});

app.Run();
