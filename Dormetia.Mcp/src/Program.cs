using Dormetia.Core.Services;
using Dormetia.DocumentStore;
using Dormetia.KnowledgeStore;
using Dormetia.KnowledgeStore.Extensions;
using Dormetia.Mcp;
using Microsoft.AspNetCore.Authentication;
using ModelContextProtocol;

// The MCP server: solution, repository, document and knowledge tools over HTTP, behind the API key
// of the configuration (ApiKey or Dormetia:ApiKey). Started with --urls http://127.0.0.1:<port>.
var builder = WebApplication.CreateBuilder(args);

builder.Services.AddAuthentication(ApiKeyAuthHandler.SchemeName)
    .AddScheme<AuthenticationSchemeOptions, ApiKeyAuthHandler>(ApiKeyAuthHandler.SchemeName, null);
builder.Services.AddAuthorization();

// Dormetia:SolutionsConfig names the configuration file holding the solutions registry; without
// it the program's own configuration file holds it.
builder.Services.AddSingleton(new SolutionService(builder.Configuration["Dormetia:SolutionsConfig"]));
builder.Services.AddSingleton<SolutionScope>();
builder.Services.AddSingleton(_ => DocumentStoreFactory.Create(
    builder.Configuration.GetSection("DocumentStore").Get<DocumentStoreOptions>() ?? new DocumentStoreOptions()));
builder.Services.AddDormetiaKnowledgeStore(
    builder.Configuration.GetSection("KnowledgeStore").Get<KnowledgeStoreOptions>() ?? new KnowledgeStoreOptions());

builder.Services.AddMcpServer()
    .WithHttpTransport()
    .WithToolsFromAssembly(typeof(Dormetia.Mcp.Tools.RepositoryTools).Assembly)
    .WithToolsFromAssembly(typeof(Dormetia.DocumentStore.Mcp.Tools.UploadDocumentTool).Assembly)
    .WithToolsFromAssembly(typeof(Dormetia.KnowledgeStore.Mcp.Tools.KnowledgeSearchTool).Assembly)
    // The SDK shows the client only the messages of McpExceptions; a tool's own refusal (an
    // empty or repeated name, an unknown solution or node) reaches it as one.
    .WithRequestFilters(filters => filters.AddCallToolFilter(next => async (context, cancellationToken) =>
    {
        try
        {
            return await next(context, cancellationToken);
        }
        catch (Exception ex) when (ex is not McpException and not OperationCanceledException)
        {
            throw new McpException(ex.Message, ex);
        }
    }));

var app = builder.Build();
app.UseAuthentication();
app.UseAuthorization();
app.MapMcp().RequireAuthorization();
app.Run();
