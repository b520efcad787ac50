/*
 * Starts a solution program through dotnet as a web server and waits until it accepts connections.
 * The constructor picks a loopback port with FreePort and appends it as --urls after the caller's
 * arguments. It drains both output pipes and polls the port by TCP. Dispose kills the process and
 * its children.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Dormetia.Tests;

/// <summary>A program of the solution started as a web server on a free loopback port.</summary>
internal sealed class ServerProcess : IDisposable
{
    private readonly Process _process;
    public string BaseUrl { get; }

    /// <summary>A loopback port that nothing listens on.</summary>
    public static int FreePort()
    {
        // Port 0 makes the system assign an unused port, which is read back before the listener is
        // stopped.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public ServerProcess(string dll, params string[] args) : this(dll, new Dictionary<string, string>(), args)
    {
    }

    public ServerProcess(string dll, IDictionary<string, string> environment, params string[] args)
    {
        int port = FreePort();
        BaseUrl = $"http://127.0.0.1:{port}";
        var psi = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
        foreach (var a in args) psi.ArgumentList.Add(a);
        foreach (var (name, value) in environment) psi.Environment[name] = value;
        psi.ArgumentList.Add("--urls");
        psi.ArgumentList.Add(BaseUrl);
        _process = Process.Start(psi)!;
        // Empty handlers with asynchronous reading drain both pipes, so the server never blocks on
        // a full output buffer.
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        // 600 attempts spaced 100 ms apart give the server about 60 seconds to start listening.
        for (int i = 0; i < 600; i++)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, port);
                return;
            }
            catch (SocketException)
            {
                Thread.Sleep(100);
            }
        }
        throw new InvalidOperationException(dll + " did not start");
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree. The exception is ignored for a process that has
        // already exited.
        try { _process.Kill(true); } catch (InvalidOperationException) { }
        _process.Dispose();
    }
}
