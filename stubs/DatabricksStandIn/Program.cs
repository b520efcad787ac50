// Stand-in for a Databricks workspace's Unity Catalog REST API (api/2.1/unity-catalog), which
// cannot be reached here. It answers the calls DBXConnector makes from a folder it is given:
// <data>/<catalog>/<schema>/<table>.json, each file a table description as the API returns it
// (name, table_type, columns, table_constraints). Requests need "Authorization: Bearer <token>".
// Start: dotnet run --project stubs/DatabricksStandIn -- --data <folder> --token <pat> --urls http://127.0.0.1:<port>
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var data = builder.Configuration["data"] ?? throw new ArgumentException("--data <folder> is required");
var token = builder.Configuration["token"] ?? throw new ArgumentException("--token <pat> is required");

app.Use(async (context, next) =>
{
    if (context.Request.Headers.Authorization.ToString() != "Bearer " + token)
    {
        context.Response.StatusCode = 401;
        await context.Response.WriteAsJsonAsync(new { error_code = "UNAUTHENTICATED", message = "Invalid access token." });
        return;
    }
    await next();
});

IResult NotFound(string what) => Results.Json(new { error_code = "NOT_FOUND", message = what + " does not exist." }, statusCode: 404);

app.MapGet("/api/2.1/unity-catalog/catalogs", () =>
    Results.Json(new { catalogs = Directory.GetDirectories(data).Order().Select(d => new { name = Path.GetFileName(d) }) }));

app.MapGet("/api/2.1/unity-catalog/schemas", (string catalog_name) =>
{
    var folder = Path.Combine(data, catalog_name);
    return Directory.Exists(folder)
        ? Results.Json(new { schemas = Directory.GetDirectories(folder).Order().Select(d => new { name = Path.GetFileName(d) }) })
        : NotFound("Catalog '" + catalog_name + "'");
});

app.MapGet("/api/2.1/unity-catalog/tables", (string catalog_name, string schema_name) =>
{
    var folder = Path.Combine(data, catalog_name, schema_name);
    if (!Directory.Exists(folder)) return NotFound("Schema '" + catalog_name + "." + schema_name + "'");
    var tables = new JsonArray();
    foreach (var file in Directory.GetFiles(folder, "*.json").Order())
    {
        var table = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
        table["name"] ??= Path.GetFileNameWithoutExtension(file);
        tables.Add(table);
    }
    return Results.Json(new JsonObject { ["tables"] = tables });
});

app.Run();
