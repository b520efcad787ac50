/*
 * Runs this agent as an MCP server over stdio. RunAsync takes one snapshot of the downstream
 * tools, advertises three built-in tools plus each downstream tool under its own name, and starts
 * a generic host whose call handler routes by tool name. "ask" runs the ToolUseLoop with optional
 * context placed before the question; "list_tools" and "get_capabilities" render Markdown from the
 * snapshot and the configuration; any other name is forwarded to the registry as a ToolCall.
 * Exceptions from ask and from forwarded calls come back as error results. The host keeps serving
 * until it stops or the token is cancelled.
 */
using System.Text.Json;
using Dormetia.Agent.Runtime.Config;
using Dormetia.Agent.Runtime.LLM;
using Dormetia.Agent.Runtime.Mcp;
using Dormetia.Agent.Runtime.ToolLoop;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace Dormetia.Agent.Runtime.McpServer;

/// <summary>
/// Exposes the agent itself as an MCP server over stdio, so an outer agent / harness
/// can call this agent as a tool.
///
/// The MCP client drives it with jsonrpc:
///   → {"method":"tools/call","params":{"name":"ask","arguments":{"question":"…"}}}
///   ← result contains the agent's ToolUseLoop reply as text
///
/// This is distinct from McpClientRegistry (which *calls* external MCP servers).
/// </summary>
public sealed class AgentMcpServerHost
{
    private readonly ToolUseLoop _toolLoop;
    private readonly IMcpClientRegistry _mcp;
    private readonly AgentConfig _config;

    public AgentMcpServerHost(ToolUseLoop toolLoop, IMcpClientRegistry mcp, AgentConfig config)
    {
        _toolLoop = toolLoop;
        _mcp = mcp;
        _config = config;
    }

    public async Task RunAsync(CancellationToken ct = default)
    {
        // Capture the agent's current tool snapshot for the lifetime of this session.
        var mcpTools = await _mcp.GetToolSnapshotAsync(ct);
        // The advertised list is built once, so tools the registry gains later appear only after
        // RunAsync runs again.
        var allProtocolTools = BuildProtocolTools(mcpTools);

        var builder = Host.CreateDefaultBuilder();
        // The default host logs to the console, and stdout carries the protocol messages here, so
        // clearing the providers keeps log lines out of that stream.
        builder.ConfigureLogging(b => b.ClearProviders());
        builder.ConfigureServices(services =>
        {
            services
                .AddMcpServer(opts =>
                {
                    // Clients see the configured display name and a fixed version string as the
                    // server identity.
                    opts.ServerInfo = new Implementation
                    {
                        Name    = _config.DisplayName,
                        Version = "1.0",
                    };
                })
                .WithStdioServerTransport()
                .WithListToolsHandler(async (ctx, ct) =>
                {
                    await Task.CompletedTask;
                    // The same list built at startup is returned on every request.
                    return new ListToolsResult { Tools = allProtocolTools };
                })
                .WithCallToolHandler(async (ctx, ct) =>
                {
                    // Calls are routed against the startup snapshot, the same one the list handler
                    // advertises.
                    return await DispatchToolCallAsync(ctx.Params, mcpTools, ct);
                });
        });

        await builder.Build().RunAsync(ct);
    }

    // ------------------------------------------------------------------
    // Protocol tools (always exposed)
    // ------------------------------------------------------------------

    private List<Tool> BuildProtocolTools(IReadOnlyList<ToolDefinition> mcpTools)
    {
        var tools = new List<Tool>
        {
            new()
            {
                // A downstream tool named ask, list_tools or get_capabilities still appears in the
                // list, but DispatchToolCallAsync sends calls with that name to the built-in
                // handler.
                Name        = "ask",
                Description = $"Ask the {_config.DisplayName} a question or give it a task. " +
                              "The agent uses its configured tools internally and returns the final answer.",
                InputSchema = _askSchema,
            },
            new()
            {
                Name        = "list_tools",
                Description = $"List all MCP tools available to {_config.DisplayName} with their names and descriptions.",
                InputSchema = _emptySchema,
            },
            new()
            {
                Name        = "get_capabilities",
                Description = $"Get a description of the {_config.DisplayName} agent's capabilities, " +
                              "configuration, and available tools.",
                InputSchema = _emptySchema,
            },
        };

        // Add the agent's own MCP tools as direct passthrough tools too
        foreach (var t in mcpTools)
        {
            // Downstream name, description and input schema are passed through unchanged.
            tools.Add(new Tool
            {
                Name        = t.Name,
                Description = t.Description,
                InputSchema = t.InputSchema,
            });
        }

        return tools;
    }

    // ------------------------------------------------------------------
    // Dispatch
    // ------------------------------------------------------------------

    private async Task<CallToolResult> DispatchToolCallAsync(
        CallToolRequestParams @params,
        IReadOnlyList<ToolDefinition> mcpTools,
        CancellationToken ct)
    {
        // Names that are not built in go to the registry without first being checked against the
        // snapshot, so the registry decides whether an unknown name fails.
        return @params.Name switch
        {
            "ask"             => await HandleAskAsync(@params, ct),
            "list_tools"      => HandleListTools(mcpTools),
            "get_capabilities" => HandleGetCapabilities(),
            _                 => await HandleMcpPassthroughAsync(@params, ct),
        };
    }

    // ------------------------------------------------------------------
    // Ask — the primary entry point: run the agent's ToolUseLoop
    // ------------------------------------------------------------------

    private async Task<CallToolResult> HandleAskAsync(CallToolRequestParams @params, CancellationToken ct)
    {
        // A missing question becomes an empty prompt. A question or context value that is neither
        // a string nor JSON null makes JsonElement.GetString throw.
        var question = GetString(@params.Arguments, "question") ?? string.Empty;
        var context  = GetString(@params.Arguments, "context");

        // Example: context "Repo uses .NET" and question "Why does the build fail?" give "Repo
        // uses .NET\n\nWhy does the build fail?"; empty or missing context leaves the question
        // alone.
        var fullPrompt = string.IsNullOrEmpty(context)
            ? question
            : $"{context}\n\n{question}";

        try
        {
            // The whole agent configuration goes to the loop, and only the final reply content is
            // returned.
            var result = await _toolLoop.RunAsync(fullPrompt, _config, ct);
            return TextResult(result.Content);
        }
        catch (Exception ex)
        {
            // The failure goes to stderr, because stdout is the protocol channel.
            await Console.Error.WriteLineAsync($"[AgentMcpServer] ask failed: {ex.Message}");
            return ErrorResult($"Agent error: {ex.Message}");
        }
    }

    // ------------------------------------------------------------------
    // List tools
    // ------------------------------------------------------------------

    private CallToolResult HandleListTools(IReadOnlyList<ToolDefinition> mcpTools)
    {
        // An empty snapshot gets a one-line note instead of an empty heading.
        if (!mcpTools.Any())
            return TextResult($"_No MCP tools configured for {_config.DisplayName}._");

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"## Tools available to {_config.DisplayName}");
        sb.AppendLine();

        foreach (var t in mcpTools)
        {
            sb.AppendLine($"### `{t.Name}`");
            if (!string.IsNullOrEmpty(t.Description))
                sb.AppendLine(t.Description);
            sb.AppendLine();
        }

        // TrimEnd removes the blank line written after the last tool.
        return TextResult(sb.ToString().TrimEnd());
    }

    // ------------------------------------------------------------------
    // Get capabilities
    // ------------------------------------------------------------------

    private CallToolResult HandleGetCapabilities()
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"# {_config.DisplayName}");
        if (!string.IsNullOrEmpty(_config.Description))
        {
            sb.AppendLine();
            sb.AppendLine(_config.Description);
        }
        sb.AppendLine();
        sb.AppendLine($"**Agent ID:** `{_config.AgentId}`");

        // These sections list configured servers and skills from the config, not the live tool
        // snapshot.
        if (_config.McpServers.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("## Configured MCP Servers");
            foreach (var s in _config.McpServers)
                sb.AppendLine($"- `{s.Name}` ({s.Transport})");
        }

        if (_config.Skills.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("## Skills");
            foreach (var sk in _config.Skills)
                sb.AppendLine($"- {sk.Name}");
        }

        return TextResult(sb.ToString().TrimEnd());
    }

    // ------------------------------------------------------------------
    // MCP passthrough — call a specific downstream MCP tool directly
    // ------------------------------------------------------------------

    private async Task<CallToolResult> HandleMcpPassthroughAsync(
        CallToolRequestParams @params, CancellationToken ct)
    {
        // The argument dictionary is serialized and parsed back into one JSON object for the
        // ToolCall; null or empty arguments become an empty object.
        var rawArgs = @params.Arguments is not null && @params.Arguments.Count > 0
            ? JsonSerializer.Deserialize<JsonElement>(
                JsonSerializer.Serialize(@params.Arguments))
            : JsonSerializer.Deserialize<JsonElement>("{}");

        var toolCall = new ToolCall
        {
            Id        = Guid.NewGuid().ToString("N"),
            ToolName  = @params.Name,
            Arguments = rawArgs,
        };

        try
        {
            var result = await _mcp.CallToolAsync(toolCall, ct);
            // The registry's IsError flag is kept, so a downstream failure reaches the client as
            // an MCP error result.
            return result.IsError ? ErrorResult(result.Content) : TextResult(result.Content);
        }
        catch (Exception ex)
        {
            // Exceptions are reported with the tool name instead of escaping to the transport.
            return ErrorResult($"Tool error ({@params.Name}): {ex.Message}");
        }
    }

    // ------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------

    private static string? GetString(IDictionary<string, JsonElement>? args, string key)
    {
        if (args is null) return null;
        // A key that is missing or holds JSON null gives null.
        return args.TryGetValue(key, out var v) ? v.GetString() : null;
    }

    private static CallToolResult TextResult(string text) =>
        new() { Content = new List<ContentBlock> { new TextContentBlock { Text = text } } };

    /// <summary>
    /// Same text block as TextResult, with IsError set so clients treat the content as a failure
    /// message.
    /// </summary>
    private static CallToolResult ErrorResult(string message) =>
        new()
        {
            Content = new List<ContentBlock> { new TextContentBlock { Text = message } },
            IsError = true,
        };

    /// <summary>
    /// Schema for the built-in tools that take no arguments.
    /// </summary>
    private static readonly JsonElement _emptySchema =
        JsonSerializer.Deserialize<JsonElement>("""{"type":"object","properties":{}}""");

    /// <summary>
    /// Only question is required, which matches HandleAskAsync treating context as optional.
    /// </summary>
    private static readonly JsonElement _askSchema =
        JsonSerializer.Deserialize<JsonElement>("""
        {
            "type": "object",
            "properties": {
                "question": {
                    "type": "string",
                    "description": "The question or task for the agent"
                },
                "context": {
                    "type": "string",
                    "description": "Optional additional context to pass to the agent"
                }
            },
            "required": ["question"]
        }
        """);
}
