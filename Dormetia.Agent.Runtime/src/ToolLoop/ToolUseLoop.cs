/*
 * Runs one agent invocation as a loop of model calls. It first builds a system prompt from the
 * active solution name, the configured prompt, the skills, per-MCP-server instructions and any
 * step protocol. It then adds native tool definitions to a snapshot of the MCP tools and calls the
 * model repeatedly. Each response with tool calls is reported, dispatched, committed and turned
 * into a follow-up request. The first response without tool calls is committed and reported, any
 * JSON payload in its text is extracted, and its content is returned.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Dormetia.Agent.Runtime.Config;
using Dormetia.Agent.Runtime.Events;
using Dormetia.Agent.Runtime.LLM;
using Dormetia.Agent.Runtime.Mcp;

namespace Dormetia.Agent.Runtime.ToolLoop;

/// <summary>
/// Drives the LLM tool-use loop for a single agent invocation.
/// Loads the system prompt (and optional skill) from config,
/// lists available MCP tools, and iterates until end_turn or cancellation.
/// </summary>
public sealed class ToolUseLoop
{
    private readonly ILlmClient _llm;
    private readonly IMcpClientRegistry _mcp;
    private readonly IConversationManager _conversation;
    private readonly EventStream _events;
    /// <summary>
    /// Created over the same MCP registry as the loop, and reconfigured with each run's config at
    /// the start of RunAsync.
    /// </summary>
    private readonly ToolCallDispatcher _dispatcher;

    public ToolUseLoop(
        ILlmClient llm,
        IMcpClientRegistry mcp,
        IConversationManager conversation,
        EventStream events)
    {
        _llm = llm;
        _mcp = mcp;
        _conversation = conversation;
        _events = events;
        _dispatcher = new ToolCallDispatcher(mcp);
    }

    /// <summary>
    /// Read only when the system prompt is built at the start of RunAsync, so it must be set before
    /// the run it should affect; it stays in effect for later runs until replaced.
    /// </summary>
    private string? _stepProtocol;

    /// <summary>
    /// Sets optional handoff instructions appended to the system prompt for this step.
    /// </summary>
    /// <param name="protocol">The step protocol text, or null for none.</param>
    public void SetStepProtocol(string? protocol) => _stepProtocol = protocol;

    /// <summary>
    /// Runs the loop from an initial user message, returning the final response.
    /// Writes progress events to the EventStream as it goes.
    /// </summary>
    /// <param name="userMessage">The prompt to send to the LLM.</param>
    /// <param name="config">The agent configuration (system prompt, skill, model overrides).</param>
    /// <param name="ct">Cancellation token.</param>
    public async Task<AgentResponse> RunAsync(string userMessage, AgentConfig config, CancellationToken ct)
    {
        var agentId = config.AgentId;
        await _events.WriteAsync(
            StatusEvent.Running(agentId, "Processing..."), ct);

        // Configured once per run, before any tool call in the loop is dispatched.
        _dispatcher.Configure(config);

        // The prompt, the tool list and the first request are built once here; every iteration
        // below reuses the same prompt and tool snapshot.
        var systemPrompt = BuildSystemPrompt(config);
        var mcpTools     = await _mcp.GetToolSnapshotAsync(ct);
        var allTools     = InjectNativeTools(mcpTools, config);
        var prepared     = await _conversation.PrepareRequestAsync(userMessage, ct);

        const int MaxToolLoops = 50;
        var loopCount = 0;

        while (true)
        {
            // Checked at the top of each iteration, so cancellation also ends the loop between
            // tool rounds.
            ct.ThrowIfCancellationRequested();

            // The counter is incremented before the comparison, so 50 model calls are allowed; the
            // 51st iteration writes a non-recoverable error event and then throws.
            if (++loopCount > MaxToolLoops)
            {
                await _events.WriteAsync(new ErrorEvent
                {
                    Agent       = agentId,
                    Message     = $"Tool use loop exceeded {MaxToolLoops} iterations — possible infinite loop. Aborting.",
                    Recoverable = false
                }, ct);

                throw new InvalidOperationException($"Tool use loop exceeded maximum iterations.");
            }

            var response = await _llm.CompleteAsync(
                systemPrompt, prepared, allTools, ct);

            // Any non-empty tool call list takes this branch, even if the response also carries
            // text; a null or empty list falls through to the final answer.
            if (response.ToolCalls is { Count: > 0 })
            {
                foreach (var tc in response.ToolCalls)
                {
                    // Arguments that arrive as a JSON string are parsed for the event: the string
                    // "{\"url\":\"a\"}" becomes an object, while unparseable text or an Undefined
                    // element becomes null.
                    await _events.WriteAsync(new ToolCallEvent
                    {
                        Agent = agentId,
                        Tool  = tc.ToolName,
                        Args  = tc.Arguments.ValueKind == JsonValueKind.String
                            ? (TryParseJson(tc.Arguments.GetString() ?? "{}", out var parsedArgs) ? (JsonElement?)parsedArgs : null)
                            : tc.Arguments.ValueKind != JsonValueKind.Undefined ? tc.Arguments : null
                    }, ct);
                }

                var results = await _dispatcher.DispatchAsync(response.ToolCalls, ct);

                foreach (var result in results)
                {
                    // Summaries longer than 200 characters are cut to the first 200 plus an
                    // ellipsis, so 250 characters of content become 201.
                    await _events.WriteAsync(new ToolResultEvent
                    {
                        Agent   = agentId,
                        Tool    = result.ToolName,
                        Summary = result.Content.Length > 200
                            ? result.Content[..200] + "…"
                            : result.Content
                    }, ct);
                }

                // The response and its results are committed before the follow-up is prepared, and
                // the follow-up replaces the request sent on the next iteration.
                await _conversation.CommitResponseAsync(response, results, ct);
                prepared = await _conversation.PrepareFollowUpAsync(response, results, ct);

                continue;
            }

            // The final response is committed with no tool results.
            await _conversation.CommitResponseAsync(response, null, ct);

            await _events.WriteAsync(new DisplayEvent
            {
                Agent   = agentId,
                Content = response.Content,
                Format  = config.Output.DisplayFormat,
                Model   = string.IsNullOrEmpty(response.ModelUsed) ? null : response.ModelUsed
            }, ct);

            // A payload event is written only when some JSON can be extracted from the final text.
            var payload = TryExtractPayload(response.Content);
            if (payload is not null)
                await _events.WriteAsync(new PayloadEvent { Data = payload }, ct);

            var tokenMsg = BuildTokenMessage(response);
            await _events.WriteAsync(new ProgressEvent
            {
                Agent   = agentId,
                Message = tokenMsg
            }, ct);

            await _events.WriteAsync(StatusEvent.Completed(agentId), ct);

            return new AgentResponse(response.Content);
        }
    }

    // -------------------------------------------------------------------------
    // Helpers
    // -------------------------------------------------------------------------

    private static string BuildTokenMessage(LlmResponse r)
    {
        // Cache writes are shown only when positive; the cached share is cache reads over input
        // plus cache reads, so 1000 in and 3000 read gives 3000 / 4000 = "75% cached".
        var sb = new System.Text.StringBuilder($"Tokens — in: {r.InputTokens}, out: {r.OutputTokens}");
        if (r.CacheCreationTokens > 0)
            sb.Append($" | cache_write: {r.CacheCreationTokens}");
        if (r.CacheReadTokens > 0)
        {
            var total = r.InputTokens + r.CacheReadTokens;
            var pct   = total > 0 ? (int)Math.Round(r.CacheReadTokens * 100.0 / total) : 0;
            sb.Append($" | cache_read: {r.CacheReadTokens} ({pct}% cached)");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Tries four strategies in order, and the first one that yields parseable JSON wins; only the
    /// first regex match of each strategy is tried, and if its text fails to parse, the next
    /// strategy runs.
    /// </summary>
    private static JsonElement? TryExtractPayload(string? content)
    {
        if (string.IsNullOrWhiteSpace(content))
            return null;

        // 1. Fenced JSON block: ```json { ... } ```
        var fenced = Regex.Match(content, @"```json\s*(\{[\s\S]*?\})\s*```", RegexOptions.Multiline);
        if (fenced.Success && TryParseJson(fenced.Groups[1].Value, out var el)) return el;

        // 2. Inline code: `{"key":"value"}`
        var inline = Regex.Match(content, @"`(\{[^`\n]+\})`");
        // Matches a single-line object between backticks.
        if (inline.Success && TryParseJson(inline.Groups[1].Value, out el)) return el;

        // 3. Bare JSON object on its own line
        var bare = Regex.Match(content, @"(?m)^\s*(\{[^\n\r]+\})\s*$");
        if (bare.Success && TryParseJson(bare.Groups[1].Value, out el)) return el;

        // 4. Regex extraction of known boolean/string keys from anywhere in content.
        //    Handles models that drift from the exact fenced-JSON format.
        //    Tolerates plain text, **bold markdown**, and spaces around true/false.
        //    Patterns: stepComplete, passed
        var knownKeys = new[] { "stepComplete", "passed" };
        // True is tested before false, so a key that appears with both values is recorded as true.
        // "**stepComplete**: true" matches because asterisks are allowed around the colon. The
        // word boundaries keep "stepCompleted" from matching, and the resulting JSON uses the
        // spelling from knownKeys.
        var found = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (var key in knownKeys)
        {
            if (Regex.IsMatch(content, $@"\b{key}\b[*]*\s*:\s*[*]*\s*true\b",  RegexOptions.IgnoreCase))
                found[key] = true;
            else if (Regex.IsMatch(content, $@"\b{key}\b[*]*\s*:\s*[*]*\s*false\b", RegexOptions.IgnoreCase))
                found[key] = false;
        }
        if (found.Count > 0)
        {
            // Only keys that were found are emitted, for example {"stepComplete":true} when
            // "passed" is absent.
            var json = "{" + string.Join(",", found.Select(kv =>
                $"\"{kv.Key}\":{(kv.Value ? "true" : "false")}")) + "}";
            if (TryParseJson(json, out el)) return el;
        }

        return null;
    }

    /// <summary>
    /// Any exception from parsing yields false and a default element; Clone lets the element
    /// outlive the disposed document.
    /// </summary>
    private static bool TryParseJson(string json, out JsonElement element)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            element = doc.RootElement.Clone();
            return true;
        }
        catch { element = default; return false; }
    }

    /// <summary>
    /// Copies the MCP tools into a new list and then appends the native tools, so the snapshot
    /// passed in is not modified.
    /// </summary>
    private static IReadOnlyList<ToolDefinition> InjectNativeTools(
        IReadOnlyList<ToolDefinition> mcpTools,
        AgentConfig config)
    {
        var all = new List<ToolDefinition>(mcpTools);

        if (config.WebFetch.Enabled)
        {
            all.Add(new ToolDefinition
            {
                Name        = "fetch_url",
                Description = "Fetches the content of a URL and returns it as text. Use this to read web pages, APIs, or any publicly accessible URL.",
                InputSchema = JsonDocument.Parse(FetchUrlSchema).RootElement.Clone()
            });
        }

        if (config.Bash.Enabled)
        {
            // An empty AllowedCommands list falls back to the defaults; here the list only appears
            // in the description text shown to the model.
            var allowed = config.Bash.AllowedCommands.Count > 0
                ? config.Bash.AllowedCommands
                : BashConfig.DefaultAllowedCommands;

            all.Add(new ToolDefinition
            {
                Name        = "bash_execute",
                Description = $"Executes a shell command via {config.Bash.Shell}. " +
                              $"Allowed commands: {string.Join(", ", allowed)}. " +
                              $"Working directory defaults to the solution path. Returns stdout, stderr, and exit code.",
                InputSchema = JsonDocument.Parse(BashExecuteSchema).RootElement.Clone()
            });
        }

        return all;
    }

    /// <summary>
    /// Sections are appended in a fixed order: active solution, base prompt, skills, MCP server
    /// instructions, then the step protocol last.
    /// </summary>
    private string BuildSystemPrompt(AgentConfig config)
    {
        var sb = new System.Text.StringBuilder();

        // Inject active solution context so the model uses the correct solutionName
        // without needing it in the step input.
        var solutionName = Environment.GetEnvironmentVariable("DORMETIA_SOLUTION_NAME");
        // The environment variable is read on every build; when it is unset or empty, the section
        // is left out entirely.
        if (!string.IsNullOrEmpty(solutionName))
        {
            sb.AppendLine($"## Active Solution");
            sb.AppendLine($"You are working in the Dormetia solution **{solutionName}**.");
            sb.AppendLine($"When tools require a `solutionName` parameter, always pass: `{solutionName}`");
            sb.AppendLine();
        }

        sb.AppendLine(LoadPromptContent(config.SystemPrompt));

        foreach (var skill in config.Skills)
        {
            sb.AppendLine($"\n## Skill: {skill.Name}\n");
            sb.AppendLine(LoadSkillContent(skill));
        }

        foreach (var server in config.McpServers)
        {
            // An explicit server skill takes precedence over the companion file; when neither
            // yields text, no heading is written for that server.
            var instructions = server.Skill is not null
                ? LoadPromptContent(server.Skill)
                : TryLoadCompanionSkill(server.Name);

            if (!string.IsNullOrEmpty(instructions))
            {
                sb.AppendLine($"\n## MCP Tools: {server.Name}\n");
                sb.AppendLine(instructions);
            }
        }

        // Inject step completion protocol so every agent knows how to signal done
        if (!string.IsNullOrWhiteSpace(_stepProtocol))
        {
            sb.AppendLine();
            sb.Append(_stepProtocol);
        }

        return sb.ToString();
    }

    private static string LoadPromptContent(PromptContent prompt)
    {
        // An unknown type does not throw; a bracketed marker is embedded in the prompt instead.
        return prompt.Type switch
        {
            "file"   => ReadFile(prompt.Path, "Prompt"),
            "inline" => prompt.Text ?? string.Empty,
            _        => $"[Unknown prompt type: {prompt.Type}]"
        };
    }

    private static string LoadSkillContent(SkillConfig skill)
    {
        return skill.Type switch
        {
            "file"   => ReadFile(skill.Path, "Skill"),
            "inline" => skill.Text ?? string.Empty,
            _        => $"[Unknown skill type: {skill.Type}]"
        };
    }

    /// <summary>
    /// A missing path or file also becomes marker text in the prompt rather than an exception; the
    /// not-found marker shows the path as configured, not the expanded one.
    /// </summary>
    private static string ReadFile(string? path, string label)
    {
        if (string.IsNullOrEmpty(path))
            return $"[{label} path is empty]";

        var expanded = AgentConfigLoader.ExpandPath(path);
        if (!File.Exists(expanded))
            return $"[{label} file not found: {path}]";

        return File.ReadAllText(expanded);
    }

    /// <summary>
    /// Tries to load a companion skill file for an MCP server by conventional
    /// naming: config/skills/{serverName}.md
    /// e.g. McpAssistant → config/skills/McpAssistant.md
    /// Returns null if no companion file exists.
    /// </summary>
    private static string? TryLoadCompanionSkill(string serverName)
    {
        // The relative path is passed through ExpandPath before the existence check.
        var candidate = Path.Combine("config", "skills", $"{serverName}.md");
        var expanded = AgentConfigLoader.ExpandPath(candidate);
        return File.Exists(expanded) ? File.ReadAllText(expanded) : null;
    }

    /// <summary>
    /// Parsed again on every InjectNativeTools call, so the result is a fresh element.
    /// </summary>
    private static readonly string FetchUrlSchema = """
        {
          "type": "object",
          "properties": {
            "url": { "type": "string", "description": "The URL to fetch." }
          },
          "required": ["url"]
        }
        """;

    /// <summary>
    /// Only "command" is required; "working_directory" may be omitted.
    /// </summary>
    private static readonly string BashExecuteSchema = """
        {
          "type": "object",
          "properties": {
            "command":           { "type": "string", "description": "The shell command to run." },
            "working_directory": { "type": "string", "description": "Optional working directory (must be within allowed paths)." }
          },
          "required": ["command"]
        }
        """;
}

