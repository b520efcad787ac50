using Dormetia.Agent.Runtime.Config;
using Dormetia.Agent.Runtime.Events;
using Dormetia.Agent.Runtime.LLM;
using Dormetia.Agent.Runtime.Mcp;
using Dormetia.Agent.Runtime.McpServer;
using Dormetia.Agent.Runtime.Persistence;
using Dormetia.Agent.Runtime.ToolLoop;
using Dormetia.Core.Paths;

// The agent runtime: Dormetia.Agent.Runtime <agentId> [--mcp-server]. Configuration comes from
// DORMETIA_CONFIG_DIR (agents/<agentId>.json, llm-providers.json, mcp-servers.json). Without
// --mcp-server it reads JSON-line messages from stdin and writes events to stdout; with it, it
// serves the agent itself as an MCP server over stdio.
if (args.Length == 0)
{
    Console.Error.WriteLine("Usage: Dormetia.Agent.Runtime <agentId> [--mcp-server]");
    return 2;
}

var config = AgentConfigLoader.Load(args[0]);
var providers = LlmProviderLibrary.Load(DormetiaPaths.LlmProvidersFile);
var llm = LlmClientFactory.Create(config.Llm, providers);
var store = new FileSessionStore(Path.Combine(DormetiaPaths.BaseDir, "sessions", config.AgentId));
var conversation = LlmClientFactory.CreateConversationManager(config.Llm, providers, store, config.Session, llm, config.AgentId);

await using var registry = new McpClientRegistry(config.McpServers);
await registry.ConnectAllAsync();

using var cts = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };

if (args.Contains("--mcp-server"))
{
    // The protocol owns stdout, so the loop's events go to stderr.
    var loopForServer = new ToolUseLoop(llm, registry, conversation, new EventStream(Console.Error));
    await conversation.StartSessionAsync(Environment.GetEnvironmentVariable("DORMETIA_SOLUTION_NAME") ?? "default", cts.Token);
    await new AgentMcpServerHost(loopForServer, registry, config).RunAsync(cts.Token);
    return 0;
}

var events = new EventStream();
var loop = new ToolUseLoop(llm, registry, conversation, events);
await new JsonrpcDispatcher(loop, conversation, config, events).RunAsync(Console.In, cts.Token);
return 0;
