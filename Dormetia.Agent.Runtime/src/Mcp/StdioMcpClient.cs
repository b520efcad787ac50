using System.Text.Json;
using Dormetia.Agent.Runtime.Config;
using Dormetia.Agent.Runtime.LLM;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

namespace Dormetia.Agent.Runtime.Mcp;

/// <summary>
/// Connects to one MCP server process via stdio transport and forwards
/// tool calls over MCP protocol.
/// </summary>
public sealed class StdioMcpClient(McpServerConfig config) : IAsyncDisposable
{
    private readonly McpServerConfig _config = config;

    private McpClient? _client;

    public string ServerName => _config.Name;
    /// <summary>
    /// Set only after the handshake completes, so a connect that failed or timed out leaves this
    /// false.
    /// </summary>
    public bool IsConnected => _client is not null;

    // -- Lifecycle ------------------------------------------------------------

    /// <summary>Starts the MCP server process and performs the initialize handshake.</summary>
    public async Task ConnectAsync(CancellationToken ct = default)
    {
        var transportOptions = new StdioClientTransportOptions
        {
            Command            = ResolveCommand(_config.Command),
            Arguments          = [.. _config.Args ?? []],
            Name               = _config.Name,
            EnvironmentVariables = _config.Env is not null
                ? _config.Env.ToDictionary(kv => kv.Key, kv => kv.Value)
                : null,
            // Forward server stderr to our stderr so MCP logs are visible
            StandardErrorLines = line => Console.Error.WriteLine($"[{_config.Name}] {line}")
        };

        // Creating the client starts the process and performs the initialize handshake; cancelling
        // the token aborts both.
        _client = await McpClient.CreateAsync(
            new StdioClientTransport(transportOptions),
            new McpClientOptions
            {
                ClientInfo = new Implementation
                {
                    Name    = "Dormetia.Agent.Runtime",
                    Version = "1.0"
                }
            },
            cancellationToken: ct);
    }

    // -- Tool listing ---------------------------------------------------------

    public async Task<IReadOnlyList<ToolDefinition>> ListToolsAsync(
        CancellationToken ct = default)
    {
        EnsureConnected();

        // Each name is prefixed with "{server}__"; for server "fs" the tool "read" becomes
        // "fs__read", which the registry routes by.
        var mcpTools = await _client!.ListToolsAsync(cancellationToken: ct);

        return [.. mcpTools.Select(t => new ToolDefinition
        {
            Name        = $"{_config.Name}__{t.Name}",
            Description = t.Description ?? string.Empty,
            InputSchema = t.JsonSchema
        })];
    }

    // -- Tool execution -------------------------------------------------------

    /// <summary>
    /// Forwards a tool call to the MCP server.
    /// The server-name prefix is stripped before forwarding.
    /// </summary>
    public async Task<ToolCallResult> CallToolAsync(
        ToolCall toolCall,
        CancellationToken ct = default)
    {
        EnsureConnected();

        // The comparison is case-sensitive, unlike the registry's routing, so "FS__read" for
        // server "fs" is sent without stripping.
        var rawToolName = StripPrefix(toolCall.ToolName);

        // Arguments can be an object or a JSON-encoded string of one; any other kind sends empty
        // arguments. Invalid JSON in the string form throws.
        var argumentsDict = toolCall.Arguments.ValueKind == JsonValueKind.Object
            ? JsonSerializer.Deserialize<Dictionary<string, object?>>(toolCall.Arguments.GetRawText())
              ?? []
            : toolCall.Arguments.ValueKind == JsonValueKind.String
                ? JsonSerializer.Deserialize<Dictionary<string, object?>>(
                      toolCall.Arguments.GetString() ?? "{}")
                  ?? []
                : [];

        var result = await _client!.CallToolAsync(
            rawToolName,
            argumentsDict,
            cancellationToken: ct);

        // Only text blocks are kept; images and other content types are dropped, and an
        // all-non-text result gives an empty string.
        var text = string.Join("\n",
            result.Content.OfType<TextContentBlock>().Select(b => b.Text ?? string.Empty));

        // The original, possibly prefixed name is returned so the result matches the model's call.
        return new ToolCallResult
        {
            ToolCallId = toolCall.Id,
            ToolName   = toolCall.ToolName,
            Content    = text,
            IsError    = result.IsError ?? false
        };
    }

    // -- IAsyncDisposable -----------------------------------------------------

    public async ValueTask DisposeAsync()
    {
        if (_client is not null)
        {
            await _client.DisposeAsync();
            // Nulling makes a second DisposeAsync a no-op and turns IsConnected false.
            _client = null;
        }
    }

    // -- Helpers --------------------------------------------------------------

    /// <summary>Removes the "{serverName}__" prefix added for LLM unambiguity.</summary>
    private string StripPrefix(string toolName)
    {
        var prefix = _config.Name + "__";
        return toolName.StartsWith(prefix)
            ? toolName[prefix.Length..]
            : toolName;
    }

    /// <summary>
    /// Resolves a server command that may use a <c>./relative</c> path anchored to the
    /// directory containing the service manifest (controlled via the DORMETIA_CONFIG_DIR
    /// env var set by the host). Non-relative commands are returned unchanged.
    /// </summary>
    private static string ResolveCommand(string command)
    {
        if (string.IsNullOrWhiteSpace(command)) return command;
        // Both separators are accepted so configs written on either OS resolve the same way.
        if (!command.StartsWith("./") && !command.StartsWith(".\\")) return command;

        // Strip leading "./" and convert to OS path separator
        var relative = command[2..].Replace('/', Path.DirectorySeparatorChar);

        // Prefer DORMETIA_CONFIG_DIR so we always resolve relative to the manifest
        var baseDir = Environment.GetEnvironmentVariable("DORMETIA_CONFIG_DIR");
        // The variable is treated as a file path, and its directory is the base; with it unset,
        // the app's base directory is used.
        if (string.IsNullOrEmpty(baseDir))
            baseDir = AppDomain.CurrentDomain.BaseDirectory;
        else
            baseDir = Path.GetDirectoryName(baseDir) ?? AppDomain.CurrentDomain.BaseDirectory;

        return Path.GetFullPath(Path.Combine(baseDir, relative));
    }

    private void EnsureConnected()
    {
        if (_client is null)
            throw new InvalidOperationException(
                $"MCP client '{_config.Name}' is not connected. Call ConnectAsync first.");
    }
}
