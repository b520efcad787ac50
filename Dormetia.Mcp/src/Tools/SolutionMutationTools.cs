/*
 * Exposes MCP tools that create, remove and rename registered solutions by handing checked
 * arguments to SolutionService. Each tool rejects blank required strings, consults the
 * SolutionScope before the service call, logs the request and then delegates. SolutionService and
 * SolutionScope are supplied through the constructor. Any exception, including a validation
 * failure or one raised by the scope check, is logged and rethrown unchanged to the MCP caller.
 */
using System.ComponentModel;
using ModelContextProtocol.Server;
using Dormetia.Core.Services;
using Dormetia.Core.Models;
using Microsoft.Extensions.Logging;

namespace Dormetia.Mcp.Tools;

[McpServerToolType]
public class SolutionMutationTools
{
    private readonly SolutionService _solutionService;
    private readonly SolutionScope _scope;
    private readonly ILogger<SolutionMutationTools> _logger;

    public SolutionMutationTools(SolutionService solutionService, SolutionScope scope, ILogger<SolutionMutationTools> logger)
    {
        _solutionService = solutionService;
        _scope = scope;
        _logger = logger;
    }

    [McpServerTool]
    [Description("Creates a new solution and registers it.")]
    public SolutionInfo SolutionAdd(
        [Description("Name of the new solution")] string solutionName,
        [Description("Base path")] string basePath)
    {
        try
        {
            // Whitespace-only values also raise ArgumentNullException, not just null, so a name
            // like "  " is rejected before the scope is consulted.
            if (string.IsNullOrWhiteSpace(solutionName)) throw new ArgumentNullException(nameof(solutionName));
            if (string.IsNullOrWhiteSpace(basePath)) throw new ArgumentNullException(nameof(basePath));
            // The solution does not exist yet, so the scope is asked about the named operation
            // rather than a solution name.
            _scope.AssertGlobalAllowed("solution_add");
            _logger.LogInformation("Tool: SolutionAdd - {Name}", solutionName);
            return _solutionService.AddSolution(solutionName, basePath);
        }
        catch (Exception ex)
        {
            // The bare throw keeps the original exception and stack trace for the caller after
            // logging.
            _logger.LogError(ex, null);
            throw;
        }
    }

    [McpServerTool]
    [Description("Removes a solution, optionally deleting its directory.")]
    public void SolutionDelete(
        [Description("Solution name")] string solutionName,
        [Description("true = delete directory from disk (pass boolean true, not string)")] string physicalDeletion = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(solutionName)) throw new ArgumentNullException(nameof(solutionName));
            // Only "true" in any letter case or the exact string "1" enables disk deletion; for
            // example "TRUE" gives true, while "yes", "0", an empty string or an omitted argument
            // give false.
            bool deleteOnDisk = physicalDeletion != null && (physicalDeletion.Equals("true", StringComparison.OrdinalIgnoreCase) || physicalDeletion == "1");
            // The scope is consulted with the existing name before DeleteSolution is reached.
            _scope.AssertAllowed(solutionName);
            _logger.LogInformation("Tool: SolutionDelete - {Name}", solutionName);
            _solutionService.DeleteSolution(solutionName, deleteOnDisk);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, null);
            throw;
        }
    }

    [McpServerTool]
    [Description("Renames a solution.")]
    public SolutionInfo SolutionRename(
        [Description("Current Solution name")] string oldName,
        [Description("New Solution name")] string newName,
        [Description("New base path (optional)")] string newBasePath = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(oldName)) throw new ArgumentNullException(nameof(oldName));
            if (string.IsNullOrWhiteSpace(newName)) throw new ArgumentNullException(nameof(newName));
            // Only the current name is passed to the scope check; newBasePath may stay null and is
            // forwarded as is.
            _scope.AssertAllowed(oldName);
            _logger.LogInformation("Tool: SolutionRename - {Old} -> {New}", oldName, newName);
            return _solutionService.RenameSolution(oldName, newName, newBasePath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, null);
            throw;
        }
    }
}
