/*
 * Lists registered solutions as an MCP tool, passing the full list from SolutionService through
 * the shared SolutionScope so the scope decides which entries the caller receives.
 */
using System.ComponentModel;
using ModelContextProtocol.Server;
using Dormetia.Core.Services;
using Dormetia.Core.Models;
using Microsoft.Extensions.Logging;

namespace Dormetia.Mcp.Tools;

[McpServerToolType]
public class SolutionTools
{
    private readonly SolutionService _solutionService;
    private readonly SolutionScope _scope;
    private readonly ILogger<SolutionTools> _logger;

    public SolutionTools(SolutionService solutionService, SolutionScope scope, ILogger<SolutionTools> logger)
    {
        _solutionService = solutionService;
        _scope = scope;
        _logger = logger;
    }

    [McpServerTool]
    [Description("Returns all registered Dormetia solutions. When the MCP server is scoped to a specific solution, only that solution is returned.")]
    public IReadOnlyList<SolutionInfo> SolutionsList()
    {
        // A null PinnedName, meaning no pinned solution, is logged as "none".
        _logger.LogInformation("Tool: SolutionsList (pinned={Pinned})", _scope.PinnedName ?? "none");
        var all = _solutionService.GetAllSolutions();
        // Filter receives each entry's Name as the key to match against the scope.
        return _scope.Filter(all, s => s.Name);
    }
}
