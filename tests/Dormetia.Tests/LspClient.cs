/*
 * Drives the language server as a child process over LSP's stdio transport, so tests can send
 * requests and notifications and collect what the server pushes back. The constructor starts the
 * process, starts a background ReadLoop and finishes the initialize handshake before returning.
 * Send frames each outgoing message with a Content-Length header. ReadLoop parses incoming frames
 * and matches responses to waiting Request calls through _pending by id; every message with a
 * method goes to Notifications, where WaitFor picks them up.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dormetia.Tests;

/// <summary>
/// Starts the language server's Program as a process and speaks JSON-RPC with LSP framing to it.
/// </summary>
internal sealed class LspClient : IDisposable
{
    private readonly Process _process;
    private readonly Stream _input;
    /// <summary>
    /// Last JSON-RPC id handed out; Interlocked.Increment makes the first request id 1 and keeps
    /// ids unique across threads.
    /// </summary>
    private int _nextId;
    /// <summary>
    /// Requests waiting for a reply, keyed by id; ReadLoop removes an entry when its response
    /// arrives, and a response for an unknown id is dropped.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonNode>> _pending = new();
    /// <summary>
    /// Filled by the read loop with every incoming message that has a method, including
    /// server-to-client requests that also carry an id.
    /// </summary>
    public BlockingCollection<JsonNode> Notifications { get; } = new();

    public LspClient(string solutionPath)
    {
        var psi = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(TestFolders.ProjectOutput("Dormetia.LanguageServer", "Dormetia.LanguageServer.dll"));
        // When no path is given the variable is removed, so a value inherited from the test
        // process cannot reach the server.
        if (solutionPath != null) psi.Environment["DORMETIA_SOLUTION_PATH"] = solutionPath;
        else psi.Environment.Remove("DORMETIA_SOLUTION_PATH");
        _process = Process.Start(psi)!;
        // Standard error is redirected and then read and discarded, so a full pipe buffer cannot
        // stall the server.
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginErrorReadLine();
        _input = _process.StandardInput.BaseStream;
        var output = _process.StandardOutput.BaseStream;
        // Started before the first Request, because Request blocks until the loop delivers the
        // matching response.
        Task.Run(() => ReadLoop(output));
        // LSP requires the initialize response before the initialized notification, so this call
        // blocks until the server has answered.
        Request("initialize", new { processId = (int?)null, rootUri = (string)null, capabilities = new { } });
        Notify("initialized", new { });
    }

    public JsonNode Request(string method, object parameters)
    {
        int id = Interlocked.Increment(ref _nextId);
        // RunContinuationsAsynchronously keeps SetResult on the reader thread from running the
        // waiter's continuation inline and stalling the read loop.
        var tcs = new TaskCompletionSource<JsonNode>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before sending, so a reply that arrives immediately still finds its entry.
        _pending[id] = tcs;
        Send(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = JsonSerializer.SerializeToNode(parameters) });
        // Waits at most 60 seconds, and the timeout names the method.
        if (!tcs.Task.Wait(TimeSpan.FromSeconds(60))) throw new TimeoutException(method);
        var reply = tcs.Task.Result;
        // A JSON-RPC error object becomes an exception carrying its raw JSON; otherwise the result
        // node is returned, which may be null.
        if (reply["error"] != null) throw new InvalidOperationException(reply["error"].ToJsonString());
        return reply["result"];
    }

    public void Notify(string method, object parameters) =>
        Send(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = JsonSerializer.SerializeToNode(parameters) });

    /// <summary>The next notification of that method (others are skipped).</summary>
    public JsonNode WaitFor(string method)
    {
        // Each take waits up to 60 seconds, and messages of other methods are removed and lost, so
        // the total wait can run longer while other traffic keeps arriving.
        while (Notifications.TryTake(out var message, TimeSpan.FromSeconds(60)))
        {
            if ((string)message["method"] == method) return message["params"];
        }
        throw new TimeoutException(method);
    }

    private void Send(JsonObject message)
    {
        // Content-Length counts bytes, so the body is encoded first and its byte length is used;
        // for non-ASCII text this differs from the character count.
        var body = Encoding.UTF8.GetBytes(message.ToJsonString());
        // The lock keeps the header and body of one frame together when several threads send at
        // once.
        lock (_input)
        {
            _input.Write(Encoding.ASCII.GetBytes($"Content-Length: {body.Length}\r\n\r\n"));
            _input.Write(body);
            _input.Flush();
        }
    }

    private void ReadLoop(Stream output)
    {
        try
        {
            while (true)
            {
                int length = 0;
                string line;
                // Header lines are read until the blank line that ends the header block. For
                // example, "Content-Length: 42" gives line[15..] = " 42", which parses to 42.
                while ((line = ReadLine(output)) != "")
                {
                    // A null line means the server's output stream ended, which stops the loop.
                    if (line == null) return;
                    if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) length = int.Parse(line[15..].Trim());
                }
                var body = new byte[length];
                int read = 0;
                while (read < length) read += output.Read(body, read, length - read);
                var message = JsonNode.Parse(body);
                // Only a message with an id and no method counts as a response; a message with
                // both is a server request and goes to Notifications.
                if (message["id"] != null && message["method"] == null && _pending.TryRemove((int)message["id"], out var tcs)) tcs.SetResult(message);
                else if (message["method"] != null) Notifications.Add(message);
            }
        }
        catch (IOException) { }
    }

    /// <summary>
    /// Reads one byte at a time so no bytes of the following body are buffered away. Each byte is
    /// cast to a char, which fits the ASCII header lines. It returns null at end of stream and
    /// strips a trailing CR.
    /// </summary>
    private static string ReadLine(Stream stream)
    {
        var sb = new StringBuilder();
        int b;
        while ((b = stream.ReadByte()) != -1)
        {
            if (b == '\n') return sb.ToString().TrimEnd('\r');
            sb.Append((char)b);
        }
        return null;
    }

    public void Dispose()
    {
        // Kills the whole process tree; InvalidOperationException is ignored for a process that
        // has already exited. Once the pipe closes, ReadLoop stops.
        try { _process.Kill(true); } catch (InvalidOperationException) { }
        _process.Dispose();
    }
}
