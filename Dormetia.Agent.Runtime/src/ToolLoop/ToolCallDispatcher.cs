/*
 * Executes a batch of model-requested tool calls one after another in request order and returns
 * one ToolCallResult per call in that same order. Two names, fetch_url and bash_execute, are
 * served in-process under the per-agent settings installed by Configure; every other name goes to
 * the MCP client registry. The built-ins report their own failures as results flagged IsError with
 * a "[Fehler]" prefix instead of throwing, so the model sees the problem as tool output. Until
 * Configure runs, default-constructed BashConfig and WebFetchConfig settings apply.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Dormetia.Agent.Runtime.Config;
using Dormetia.Agent.Runtime.LLM;
using Dormetia.Agent.Runtime.Mcp;

namespace Dormetia.Agent.Runtime.ToolLoop;

/// <summary>
/// Dispatches tool calls to the correct MCP server via IMcpClientRegistry.
/// Built-in tools (fetch_url, bash_execute) are handled locally.
/// </summary>
public sealed class ToolCallDispatcher
{
    private readonly IMcpClientRegistry _registry;
    /// <summary>
    /// Replaced wholesale by Configure; before that, a new BashConfig's defaults decide whether
    /// bash_execute runs.
    /// </summary>
    private BashConfig _bash = new();
    private WebFetchConfig _webFetch = new();

    public ToolCallDispatcher(IMcpClientRegistry registry)
    {
        _registry = registry;
    }

    /// <summary>Configure per-agent built-in tool settings (call after agent is loaded).</summary>
    public void Configure(AgentConfig config)
    {
        _bash = config.Bash;
        _webFetch = config.WebFetch;
    }

    public async Task<IReadOnlyList<ToolCallResult>> DispatchAsync(
        IReadOnlyList<ToolCall> toolCalls,
        CancellationToken ct = default)
    {
        if (toolCalls.Count == 0)
            return [];

        var results = new List<ToolCallResult>(toolCalls.Count);

        // Each call is awaited before the next starts, so a long command delays every later call
        // in the batch.
        foreach (var call in toolCalls)
        {
            // Exceptions thrown by the registry are not caught here and end the whole
            // DispatchAsync call without partial results.
            var result = call.ToolName switch
            {
                "fetch_url"    => await FetchUrlAsync(call, ct),
                "bash_execute" => await BashExecuteAsync(call, ct),
                _              => await _registry.CallToolAsync(call, ct), // route to correct MCP server
            };
            results.Add(result);
        }

        return results;
    }

    // ── Built-in: fetch_url ───────────────────────────────────────────────────

    private async Task<ToolCallResult> FetchUrlAsync(ToolCall call, CancellationToken ct)
    {
        if (!_webFetch.Enabled)
            return Error(call, "fetch_url ist für diesen Agent deaktiviert.");

        var url = GetString(call.Arguments, "url");
        if (string.IsNullOrWhiteSpace(url))
            return Error(call, "Parameter 'url' fehlt oder ist leer.");

        try
        {
            // A fresh client per call with a 30-second limit; a timeout, an HTTP error status or
            // even cancellation of ct surfaces as an exception and becomes an error result in the
            // catch below.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            http.DefaultRequestHeaders.Add("User-Agent", "Dormetia-Agent/1.0");
            var body = await http.GetStringAsync(url, ct);

            // A 50,000-character page comes back as its first 32,000 characters followed by the
            // truncation note.
            if (body.Length > 32_000)
                body = body[..32_000] + $"\n\n[… gekürzt nach {32_000} Zeichen]";

            return Ok(call, body);
        }
        catch (Exception ex)
        {
            return Error(call, $"Fehler beim Abrufen von '{url}': {ex.Message}");
        }
    }

    // ── Built-in: bash_execute ────────────────────────────────────────────────

    private async Task<ToolCallResult> BashExecuteAsync(ToolCall call, CancellationToken ct)
    {
        if (!_bash.Enabled)
            return Error(call, "bash_execute ist für diesen Agent deaktiviert.");

        var command = GetString(call.Arguments, "command");
        var workingDir = GetString(call.Arguments, "working_directory");

        if (string.IsNullOrWhiteSpace(command))
            return Error(call, "Parameter 'command' fehlt oder ist leer.");

        // ── Allowlist check: first token ──
        var firstToken = command.Split([' ', '\t'])[0].Trim();
        // Only the first space- or tab-separated token is compared, case-insensitively, so "git
        // status -s" is checked as "git"; a leading space gives an empty token that never matches.
        // A configured list replaces the default list instead of extending it.
        var allowed = _bash.AllowedCommands.Count > 0
            ? _bash.AllowedCommands
            : BashConfig.DefaultAllowedCommands;

        if (!allowed.Any(a => string.Equals(a, firstToken, StringComparison.OrdinalIgnoreCase)))
            return Error(call, $"Befehl '{firstToken}' ist nicht in der Allowlist.");

        // ── Single command only: no chaining, piping or substitution ──
        if (ContainsShellOperator(command, _bash.Shell))
            return Error(call, "Befehl enthält nicht erlaubte Shell-Operatoren (z. B. &, |, ;, `, $( ) oder Zeilenumbrüche).");

        // ── Working directory: default = solution root or cwd ──
        var solutionPath = Environment.GetEnvironmentVariable("DORMETIA_SOLUTION_PATH")
                        ?? Directory.GetCurrentDirectory();
        var resolvedDir = string.IsNullOrWhiteSpace(workingDir) ? solutionPath : workingDir;
        // A relative working_directory is resolved against the process's current directory, not
        // the solution path, and GetFullPath collapses ".." segments before the bounds check.
        resolvedDir = Path.GetFullPath(resolvedDir);

        // ── Path restriction ──
        var allowedRoots = new List<string> { Path.GetFullPath(solutionPath) };
        // Blank entries are skipped; the solution path is always an allowed root.
        foreach (var p in _bash.AllowedPaths)
            if (!string.IsNullOrWhiteSpace(p)) allowedRoots.Add(Path.GetFullPath(p));

        var inBounds = allowedRoots.Any(root =>
        {
            // The trailing separator makes the prefix test match whole directory names: with root
            // C:\repo, C:\repo\src passes but C:\repo2 does not.
            var prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
            return string.Equals(resolvedDir, root, StringComparison.OrdinalIgnoreCase)
                || resolvedDir.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        });

        if (!inBounds)
            return Error(call, $"Pfad '{resolvedDir}' liegt außerhalb der erlaubten Verzeichnisse.");

        // ── Build process ──
        var (fileName, args) = _bash.Shell switch
        {
            "cmd"  => ("cmd.exe",        $"/c {command}"),
            "bash" => ("bash",           $"-c \"{command.Replace("\"", "\\\"")}\""),
            _      => ("powershell.exe", $"-NonInteractive -Command {command}"),
        };

        // The tuple chosen above runs "cmd" through cmd.exe /c, wraps the command in double quotes
        // with inner quotes backslash-escaped for "bash", and falls back to powershell.exe for any
        // other value, including null.
        try
        {
            using var process = new Process();
            // Redirecting output requires UseShellExecute to be false; both streams are decoded as
            // UTF-8.
            process.StartInfo = new ProcessStartInfo
            {
                FileName               = fileName,
                Arguments              = args,
                WorkingDirectory       = resolvedDir,
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
                UseShellExecute        = false,
                CreateNoWindow         = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding  = Encoding.UTF8,
            };

            process.Start();

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source fires on either the caller's token or the configured timeout,
            // whichever comes first.
            cts.CancelAfter(TimeSpan.FromSeconds(_bash.TimeoutSeconds));

            // Both pipes are drained while the process runs, so a process filling one pipe's
            // buffer is not blocked waiting for a reader.
            var stdoutTask = process.StandardOutput.ReadToEndAsync(cts.Token);
            var stderrTask = process.StandardError.ReadToEndAsync(cts.Token);

            try
            {
                await process.WaitForExitAsync(cts.Token);
            }
            catch (OperationCanceledException)
            {
                // Kill errors, for example when the process has already exited, are ignored. A
                // rethrown caller cancellation is still caught by the outer handler below and
                // returned as an execution error result.
                try { process.Kill(entireProcessTree: true); } catch { }
                if (ct.IsCancellationRequested) throw;
                return Error(call, $"Timeout nach {_bash.TimeoutSeconds}s — Prozess wurde abgebrochen.");
            }

            var stdout = await stdoutTask;
            var stderr = await stderrTask;

            // With stdout "ok", no stderr and exit code 1, the result is "ok", a blank line, then
            // "[exit code: 1]".
            var sb = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(stdout)) sb.AppendLine(stdout.TrimEnd());
            if (!string.IsNullOrWhiteSpace(stderr))
            {
                if (sb.Length > 0) sb.AppendLine();
                sb.AppendLine("[stderr]");
                sb.AppendLine(stderr.TrimEnd());
            }
            if (process.ExitCode != 0) sb.AppendLine($"\n[exit code: {process.ExitCode}]");

            var output = sb.ToString().TrimEnd();
            // A silent command that exits with 0 yields "(no output)" so the model never receives
            // empty content.
            if (string.IsNullOrEmpty(output)) output = "(no output)";

            return Ok(call, output);
        }
        catch (Exception ex)
        {
            return Error(call, $"Fehler beim Ausführen: {ex.Message}");
        }
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static ToolCallResult Ok(ToolCall call, string content) =>
        new() { ToolCallId = call.Id, ToolName = call.ToolName, Content = content };

    /// <summary>
    /// Detects shell syntax that would run further commands besides the allowlisted one
    /// or touch other files (command separators, pipes, redirections, command/process
    /// substitution, line breaks).
    /// </summary>
    private static bool ContainsShellOperator(string command, string? shell)
    {
        // Matching is on raw characters, so these symbols reject the command even inside quotes.
        if (command.IndexOfAny(['&', '|', ';', '`', '\n', '\r', '<', '>']) >= 0)
            return true;
        // Command and process substitution are caught even though "$" alone is allowed.
        if (command.Contains("$(") || command.Contains("<(") || command.Contains(">("))
            return true;
        // PowerShell evaluates parenthesized expressions in argument mode.
        return shell is not ("cmd" or "bash") && command.IndexOfAny(['(', ')']) >= 0;
    }

    private static ToolCallResult Error(ToolCall call, string message) =>
        new() { ToolCallId = call.Id, ToolName = call.ToolName, Content = $"[Fehler] {message}", IsError = true };

    /// <summary>
    /// Extracts a string value from a ToolCall's arguments.
    /// Handles two cases:
    ///   - Native tool calling: arguments = JsonElement { "command": "...", ... }
    ///   - Prompt-based fallback: arguments = JsonElement (string) "{\"command\":\"...\"}"
    /// </summary>
    private static string? GetString(JsonElement args, string key)
    {
        // Unwrap JSON-encoded string produced by prompt-based ToolCallParser
        if (args.ValueKind == JsonValueKind.String)
        {
            var raw = args.GetString();
            if (string.IsNullOrEmpty(raw)) return null;
            try
            {
                // Text that is not valid JSON makes the method return null, so the caller reports
                // the parameter as missing.
                args = JsonDocument.Parse(raw).RootElement;
            }
            catch
            {
                return null;
            }
        }

        if (args.ValueKind == JsonValueKind.Object &&
            args.TryGetProperty(key, out var prop))
        {
            // Non-string values come back as their JSON text, so {"command": 5} yields "5", while
            // a JSON null yields an empty string and counts as missing.
            if (prop.ValueKind != JsonValueKind.String)
                return prop.ToString();
            return prop.GetString();
        }

        return null;
    }
}
