/*
 * Tests the agent runtime end to end. AgentWorld writes a providers file that points every HTTP
 * provider at one test LLM server process, and places agent configs next to it. AgentProcess
 * starts the runtime with that folder and exchanges JSON lines with it over its standard input and
 * output. Each test creates its own world and writes the agents it needs. It then talks to a
 * runtime process, calls the runtime's LLM and session classes in-process, or connects as an MCP
 * client to an agent started in server mode. Disposing the world or a process stops its child
 * processes.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dormetia.Agent.Runtime.Config;
using Dormetia.Agent.Runtime.LLM;
using Dormetia.Agent.Runtime.Persistence;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using Xunit;

namespace Dormetia.Tests;

/// <summary>
/// A configuration folder with the LLM stand-in as every provider, and agents written into it.
/// </summary>
internal sealed class AgentWorld : IDisposable
{
    /// <summary>
    /// The test LLM server runs from the build output of its project, and its BaseUrl is written
    /// into the providers below.
    /// </summary>
    public ServerProcess Llm { get; } = new(TestFolders.ProjectOutput(Path.Combine("stubs", "LlmStandIn"), "LlmStandIn.dll"));
    public string ConfigDir { get; }
    public static string RuntimeDll => TestFolders.ProjectOutput("Dormetia.Agent.Runtime", "Dormetia.Agent.Runtime.dll");

    public AgentWorld()
    {
        // Each world gets a fresh folder, so tests never share configs or stored sessions.
        ConfigDir = Path.Combine(TestFolders.New(), "config");
        Directory.CreateDirectory(Path.Combine(ConfigDir, "agents"));
        // Gemini and the Cobol type give the refusal test one unsupported type and one unknown
        // type. The anthropic entry has no baseUrl; it reaches the server through
        // ANTHROPIC_BASE_URL instead.
        File.WriteAllText(Path.Combine(ConfigDir, "llm-providers.json"), JsonSerializer.Serialize(new
        {
            providers = new object[]
            {
                new { id = "generic", type = "Generic", baseUrl = Llm.BaseUrl, defaultModel = "gen-1" },
                new { id = "openai", type = "OpenAi", baseUrl = Llm.BaseUrl, apiKey = "sk", defaultModel = "gpt-chat" },
                new { id = "responses", type = "OpenAi", useResponsesApi = true, baseUrl = Llm.BaseUrl, apiKey = "sk", defaultModel = "gpt-resp" },
                new { id = "azure", type = "AzureOpenAi", baseUrl = Llm.BaseUrl, apiKey = "az", defaultModel = "deploy-1" },
                new { id = "anthropic", type = "Anthropic", apiKey = "ak", defaultModel = "claude-x" },
                new { id = "gemini", type = "Gemini", defaultModel = "g" },
                new { id = "odd", type = "Cobol", defaultModel = "c" }
            }
        }));
    }

    /// <summary>
    /// The file name is the agent id, and the runtime is later started with that same id.
    /// </summary>
    public void WriteAgent(string id, object config) =>
        File.WriteAllText(Path.Combine(ConfigDir, "agents", id + ".json"), JsonSerializer.Serialize(config));

    /// <summary>
    /// A new dictionary is built on each read. It is handed both to runtime processes and to the
    /// inner MCP server, so every process reads the same folder.
    /// </summary>
    public Dictionary<string, string> Environment => new()
    {
        ["DORMETIA_CONFIG_DIR"] = ConfigDir,
        ["ANTHROPIC_BASE_URL"] = Llm.BaseUrl
    };

    /// <summary>
    /// Only the server process is stopped; the config folder stays on disk.
    /// </summary>
    public void Dispose() => Llm.Dispose();
}

/// <summary>The agent runtime's program, spoken to in JSON lines over stdin/stdout.</summary>
internal sealed class AgentProcess : IDisposable
{
    private readonly Process _process;

    public AgentProcess(AgentWorld world, string agentId)
    {
        // All three streams are redirected, and stderr is drained below so the runtime cannot
        // block on a full error pipe.
        var psi = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(AgentWorld.RuntimeDll);
        psi.ArgumentList.Add(agentId);
        foreach (var (k, v) in world.Environment) psi.Environment[k] = v;
        _process = Process.Start(psi)!;
        // The empty handler together with BeginErrorReadLine reads stderr continuously and
        // discards it.
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginErrorReadLine();
    }

    /// <summary>
    /// The default serializer writes no indentation, so each message arrives as exactly one line.
    /// </summary>
    public void Send(object message) => _process.StandardInput.WriteLine(JsonSerializer.Serialize(message));

    /// <summary>Events up to and including the first one the predicate accepts.</summary>
    public List<JsonNode> ReadUntil(Func<JsonNode, bool> last)
    {
        var events = new List<JsonNode>();
        var read = Task.Run(() =>
        {
            string line;
            // ReadLine returns null once the runtime closes its output, which ends the loop
            // without a match; the caller then gets only the events read up to that point.
            while ((line = _process.StandardOutput.ReadLine()) != null)
            {
                var evt = JsonNode.Parse(line);
                events.Add(evt);
                if (last(evt)) return;
            }
        });
        // Allows 120 seconds; if that runs out, the failure lists every event read so far.
        Assert.True(read.Wait(TimeSpan.FromSeconds(120)), "no final event: " + string.Join("\n", events.Select(e => e.ToJsonString())));
        return events;
    }

    /// <summary>Sends a user message and reads the events of its turn.</summary>
    public List<JsonNode> Turn(string message)
    {
        Send(new { type = "message", message });
        // The turn ends at status completed or at any error event. The first status event of a
        // turn is not completed, so it does not end the read.
        return ReadUntil(e => (string)e["type"] == "status" && (string)e["status"] == "completed" || (string)e["type"] == "error");
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree, including MCP servers the agent started. It
        // throws InvalidOperationException when the process has already exited.
        try { _process.Kill(true); } catch (InvalidOperationException) { }
        _process.Dispose();
    }
}

public class AgentRuntimeTests
{
    /// <summary>
    /// By default an agent has no MCP servers and bash disabled. The 60000-token threshold keeps
    /// short test turns from being summarised.
    /// </summary>
    private static object Agent(string id, string provider, object mcpServers = null, object bash = null, int summarizeAfter = 60000) => new
    {
        agentId = id, displayName = id.ToUpperInvariant(), description = "Test agent " + id,
        systemPrompt = new { type = "inline", text = "You are " + id },
        llm = new { providerId = provider },
        mcpServers = mcpServers ?? Array.Empty<object>(),
        bash = bash ?? new { enabled = false },
        session = new { summarizeAfterTokens = summarizeAfter }
    };

    /// <summary>
    /// Starts the runtime as agent inner in --mcp-server mode, with the world's environment so it
    /// reads the same config folder.
    /// </summary>
    private static object InnerServer(AgentWorld world) => new[]
    {
        new { name = "inner", transport = "stdio", command = "dotnet", args = new[] { AgentWorld.RuntimeDll, "inner", "--mcp-server" }, env = world.Environment, core = true, connectTimeoutSeconds = 60 }
    };

    [Fact]
    public void Chat_turn_calls_a_tool_of_an_mcp_server_and_answers_with_its_result()
    {
        using var world = new AgentWorld();
        world.WriteAgent("inner", Agent("inner", "generic"));
        world.WriteAgent("outer", Agent("outer", "anthropic", InnerServer(world)));
        using var agent = new AgentProcess(world, "outer");
        // The test LLM turns a tool name followed by JSON in the user text into a call of that
        // tool; the inner server's tools carry the prefix inner__.
        var events = agent.Turn("Please use inner__get_capabilities {}");
        // The full event order of a turn: status, tool call, tool result, display, progress and
        // the closing status.
        Assert.Equal(new[] { "status", "tool_call", "tool_result", "display", "progress", "status" }, events.Select(e => (string)e["type"]));
        Assert.Equal("inner__get_capabilities", (string)events[1]["tool"]);
        Assert.Contains("Test agent inner", (string)events[2]["summary"]);
        Assert.Contains("Test agent inner", (string)events[3]["content"]);
        // claude-x is the defaultModel of the anthropic provider entry.
        Assert.Equal("claude-x", (string)events[3]["model"]);
        // The progress message must report a non-zero input token count.
        Assert.Matches("in: [1-9]", (string)events[4]["message"]);
    }

    [Fact]
    public void Bash_runs_allowed_commands_only_and_fetch_url_reads_a_page()
    {
        using var world = new AgentWorld();
        var shell = JsonSerializer.SerializeToNode(Agent("shell", "generic", bash: new { enabled = true, shell = "bash", allowedCommands = new[] { "echo" }, timeoutSeconds = 10 }));
        // The Agent helper has no webFetch setting, so the option is added to the serialized node.
        shell["webFetch"] = new JsonObject { ["enabled"] = true };
        world.WriteAgent("shell", shell);
        using var agent = new AgentProcess(world, "shell");
        // Single requires exactly one tool_result in each turn.
        string Result(string message) => (string)agent.Turn(message).Single(e => (string)e["type"] == "tool_result")["summary"];
        Assert.Contains("hallo-welt", Result("bash_execute {\"command\": \"echo hallo-welt\"}"));
        // A command outside the allowlist is refused.
        Assert.Contains("nicht in der Allowlist", Result("bash_execute {\"command\": \"rm -rf /tmp/x\"}"));
        // Starting with the allowed echo is not enough: chaining a second command with a semicolon
        // is also refused.
        Assert.Contains("Shell-Operatoren", Result("bash_execute {\"command\": \"echo a; ls\"}"));

        using var page = new System.Net.HttpListener();
        // The listener serves exactly one request and then stops handling them.
        var url = $"http://127.0.0.1:{ServerProcess.FreePort()}/seite/";
        page.Prefixes.Add(url);
        page.Start();
        _ = Task.Run(async () =>
        {
            var context = await page.GetContextAsync();
            await context.Response.OutputStream.WriteAsync("Seiteninhalt aus dem Netz"u8.ToArray());
            context.Response.Close();
        });
        Assert.Contains("Seiteninhalt aus dem Netz", Result($"fetch_url {{\"url\": \"{url}\"}}"));
    }

    [Fact]
    public void Sessions_are_stored_listed_resumed_and_fed_history()
    {
        using var world = new AgentWorld();
        world.WriteAgent("memo", Agent("memo", "generic"));
        string sessionId;
        using (var agent = new AgentProcess(world, "memo"))
        {
            agent.Send(new { type = "start_session", solutionName = "Sol" });
            // start_session is answered with a session event that carries the new id.
            sessionId = (string)agent.ReadUntil(e => (string)e["type"] == "session").Last()["sessionId"];
            // The generic provider's answer repeats the user's text.
            Assert.Equal("Merke: Blau", (string)agent.Turn("Merke: Blau").Single(e => (string)e["type"] == "display")["content"]);
            agent.Send(new { type = "list_sessions", solutionName = "Sol" });
            var list = agent.ReadUntil(e => (string)e["type"] == "session").Last()["sessions"].AsArray();
            // One session is listed, holding the user message and the assistant answer.
            Assert.Equal(2, (int)list.Single()["messageCount"]);
            agent.Send(new { type = "end_session" });
            // end_session is answered with a session event that has no id.
            Assert.Null(agent.ReadUntil(e => (string)e["type"] == "session").Last()["sessionId"]);
        }

        // Messages are stored one per line under sessions/<agent>/<session id>/messages.jsonl.
        var messages = File.ReadAllLines(Path.Combine(world.ConfigDir, "sessions", "memo", sessionId, "messages.jsonl"));
        Assert.Equal(2, messages.Length);
        using (var agent = new AgentProcess(world, "memo"))
        {
            agent.Send(new { type = "resume_session", sessionId });
            Assert.Equal(sessionId, (string)agent.ReadUntil(e => (string)e["type"] == "session").Last()["sessionId"]);
            // Injected history is not written to the file: after it and one turn the file holds 4
            // lines (2 + 2), not 5.
            agent.Send(new { type = "history", history = new[] { new { role = "user", content = "Früher" } } });
            agent.Turn("Weiter");
            agent.Send(new { type = "bogus" });
            // An unknown message type produces an error event.
            Assert.Contains("Unknown message type", (string)agent.ReadUntil(e => (string)e["type"] == "error").Last()["message"]);
        }
        Assert.Equal(4, File.ReadAllLines(Path.Combine(world.ConfigDir, "sessions", "memo", sessionId, "messages.jsonl")).Length);
    }

    [Fact]
    public async Task History_past_the_threshold_is_summarized()
    {
        using var world = new AgentWorld();
        // Calls the runtime classes in-process instead of starting a process.
        var providers = LlmProviderLibrary.Load(Path.Combine(world.ConfigDir, "llm-providers.json"));
        var llmConfig = new LlmConfig { ProviderId = "anthropic" };
        // Sets the variable for this test process, since the anthropic entry has no baseUrl.
        Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", world.Llm.BaseUrl);
        var llm = LlmClientFactory.Create(llmConfig, providers);
        var store = new FileSessionStore(TestFolders.New());
        // A 40-token threshold is far below two rounds of 200-character messages.
        var manager = LlmClientFactory.CreateConversationManager(llmConfig, providers, store, new SessionConfig { SummarizeAfterTokens = 40 }, llm, "sum");
        await manager.StartSessionAsync("Sol");
        // Each round commits a user message and an answer, so the store ends up with 4 messages.
        foreach (var text in new[] { new string('a', 200), new string('b', 200) })
        {
            var prepared = await manager.PrepareRequestAsync(text);
            await manager.CommitResponseAsync(await llm.CompleteAsync("sys", prepared, []));
        }
        var next = await manager.PrepareRequestAsync("c");
        // The request starts with a summary, yet the store still holds all 4 messages; summarising
        // changes only the request.
        Assert.StartsWith("[Conversation summary]", next.Messages[0].Content);
        // The second-to-last request message and the system prompt are both marked for ephemeral
        // caching.
        Assert.Equal("ephemeral", next.Messages[^2].CacheControl);
        Assert.Equal("ephemeral", next.ProviderMetadata["system_cache_control"]);
        Assert.Equal(4, (await store.LoadMessagesAsync(manager.ActiveSessionId)).Count);

        // A tool result whose call is summarised is summarised with it.
        await manager.StartSessionAsync("Sol");
        await manager.InjectHistoryAsync([new LlmMessage { Role = "user", Content = new string('d', 200) }, new LlmMessage { Role = "assistant", Content = new string('e', 40) },
            new LlmMessage { Role = "tool", Content = "r", ToolCallId = "t1" }, new LlmMessage { Role = "assistant", Content = "ok" }]);
        // Index 0 is the summary, so an assistant message at index 1 shows that the tool message
        // was not left at the start of the kept history.
        Assert.Equal("assistant", (await manager.PrepareRequestAsync("f")).Messages[1].Role);
    }

    /// <summary>
    /// Covers every supported HTTP provider type; the expected model is the defaultModel of that
    /// provider's entry.
    /// </summary>
    [Theory]
    [InlineData("openai", "gpt-chat")]
    [InlineData("responses", "gpt-resp")]
    [InlineData("azure", "deploy-1")]
    [InlineData("anthropic", "claude-x")]
    public async Task Each_provider_type_answers_and_calls_tools(string providerId, string model)
    {
        using var world = new AgentWorld();
        Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", world.Llm.BaseUrl);
        var providers = LlmProviderLibrary.Load(Path.Combine(world.ConfigDir, "llm-providers.json"));
        var config = new LlmConfig { ProviderId = providerId };
        var llm = LlmClientFactory.Create(config, providers);
        var manager = LlmClientFactory.CreateConversationManager(config, providers, new FileSessionStore(TestFolders.New()), new SessionConfig(), llm, "p");
        await manager.StartSessionAsync("Sol");
        var tools = new[] { new ToolDefinition { Name = "lookup", Description = "Looks up", InputSchema = JsonDocument.Parse("{\"type\":\"object\"}").RootElement } };

        var first = await llm.CompleteAsync("sys", await manager.PrepareRequestAsync("Bitte lookup {\"key\": 7}"), tools);
        var call = Assert.Single(first.ToolCalls);
        Assert.Equal("lookup", call.ToolName);
        // Depending on the provider's format, arguments arrive either as a JSON string or as an
        // object.
        Assert.Contains("7", LlmHttpArguments(call.Arguments));
        Assert.Equal(model, first.ModelUsed);
        Assert.True(first.InputTokens > 0);

        var results = new[] { new ToolCallResult { ToolCallId = call.Id, ToolName = "lookup", Content = "Wert 42" } };
        // The response and its tool results are committed before the follow-up request is
        // prepared.
        await manager.CommitResponseAsync(first, results);
        var second = await llm.CompleteAsync("sys", await manager.PrepareFollowUpAsync(first, results), tools);
        // The follow-up is answered in plain text that contains the tool's result.
        Assert.Null(second.ToolCalls);
        Assert.Contains("Wert 42", second.Content);
        await manager.CommitResponseAsync(second);

        // A message without a tool pattern is answered by echoing it back.
        var plain = await llm.CompleteAsync("sys", await manager.PrepareRequestAsync("Nur Text"), tools);
        Assert.Equal("Nur Text", plain.Content);
    }

    /// <summary>
    /// A string-kind value is unwrapped; any other kind is returned as its raw JSON.
    /// </summary>
    private static string LlmHttpArguments(JsonElement arguments) =>
        arguments.ValueKind == JsonValueKind.String ? arguments.GetString() : arguments.GetRawText();

    [Fact]
    public void Unknown_or_unsupported_provider_types_are_refused()
    {
        using var world = new AgentWorld();
        var providers = LlmProviderLibrary.Load(Path.Combine(world.ConfigDir, "llm-providers.json"));
        // gemini is a known type that is not supported, odd has an unknown type, and a missing
        // provider id throws InvalidOperationException instead.
        Assert.Contains("not yet supported", Assert.Throws<NotSupportedException>(() => LlmClientFactory.Create(new LlmConfig { ProviderId = "gemini" }, providers)).Message);
        Assert.Contains("Unknown LLM provider type", Assert.Throws<NotSupportedException>(() => LlmClientFactory.Create(new LlmConfig { ProviderId = "odd" }, providers)).Message);
        Assert.Throws<InvalidOperationException>(() => LlmClientFactory.Create(new LlmConfig { ProviderId = "missing" }, providers));
    }

    [Fact]
    public async Task Agent_as_mcp_server_answers_ask_list_tools_and_passes_tools_through()
    {
        using var world = new AgentWorld();
        world.WriteAgent("inner", Agent("inner", "generic"));
        world.WriteAgent("middle", Agent("middle", "responses", InnerServer(world)));
        // Starts agent middle as an MCP server over stdio; middle in turn connects to inner as its
        // own MCP server.
        var transport = new StdioClientTransport(new StdioClientTransportOptions
        {
            Command = "dotnet", Arguments = [AgentWorld.RuntimeDll, "middle", "--mcp-server"], Name = "middle",
            EnvironmentVariables = world.Environment.ToDictionary(kv => kv.Key, kv => (string)kv.Value)
        });
        await using var client = await McpClient.CreateAsync(transport);
        // Lists middle's own tools together with inner's tools, which carry inner's prefix.
        var tools = (await client.ListToolsAsync()).Select(t => t.Name).ToList();
        Assert.Contains("ask", tools);
        Assert.Contains("inner__ask", tools);

        string Text(CallToolResult r) => string.Join("\n", r.Content.OfType<TextContentBlock>().Select(c => c.Text));
        // ask returns the question unchanged, because the LLM echoes it.
        Assert.Equal("Wie spät?", Text(await client.CallToolAsync("ask", new Dictionary<string, object> { ["question"] = "Wie spät?" })));
        Assert.Contains("inner__get_capabilities", Text(await client.CallToolAsync("list_tools", new Dictionary<string, object>())));
        Assert.Contains("Agent ID:** `middle`", Text(await client.CallToolAsync("get_capabilities", new Dictionary<string, object>())));
        Assert.Contains("Test agent inner", Text(await client.CallToolAsync("inner__get_capabilities", new Dictionary<string, object>())));
        // A tool with an unknown prefix yields an error result instead of an exception.
        Assert.True((await client.CallToolAsync("nobody__tool", new Dictionary<string, object>())).IsError);
    }
}
