/*
 * Runs the Python executor, the Updater program and the version comparison against real processes
 * and files. The executor tests need python3 on the path. They check plain scripts, generate
 * functions fed JSON, modules imported from extra search paths, errors and timeouts. The Updater
 * tests start Updater.dll through dotnet, read its standard output, and check the target folder
 * afterwards.
 */
using System.Diagnostics;
using IxsaNex.Core;
using PythonExecutor;
using Xunit;

namespace Dormetia.Tests;

public class PythonExecutorTests
{
    [Fact]
    public void Execute_runs_a_script_and_a_generate_function()
    {
        var executor = new Executor { PythonExecutablePath = "python3" };
        // print writes a trailing newline, yet the expected output is bare "42", so the test
        // expects Output without it.
        var plain = executor.Execute("print(6 * 7)", emptyWorkFolder: true);
        Assert.Equal(0, plain.ExitCode);
        Assert.Equal("42", plain.Output);

        // When JSON is passed, the script's generate function gets it as m and its return value
        // becomes Output. The apostrophe checks that names pass through unchanged.
        var generated = executor.Execute("def generate(m):\n    return ','.join(o['Name'] for o in m['Objects'])\n",
            "{\"Objects\": [{\"Name\": \"Customer's orders\"}, {\"Name\": \"B\"}]}", emptyWorkFolder: true);
        Assert.Equal(0, generated.ExitCode);
        Assert.Equal("Customer's orders,B", generated.Output);
    }

    [Fact]
    public void Execute_copies_imported_modules_and_reports_failures_and_timeouts()
    {
        var lib = TestFolders.New();
        File.WriteAllText(Path.Combine(lib, "helper.py"), "import inner\ndef twice(x):\n    return inner.add(x, x)\n");
        File.WriteAllText(Path.Combine(lib, "inner.py"), "def add(a, b):\n    return a + b\n");
        var executor = new Executor { PythonExecutablePath = "python3" };
        executor.AdditionalModuleSearchPaths.Add(lib);
        // helper imports inner, so both modules from the extra search path must be reachable for
        // the script to print 10.
        Assert.Equal("10", executor.Execute("import helper\nprint(helper.twice(5))", true).Output);

        var failed = executor.Execute("def generate(m):\n    raise ValueError('kaputt')\n", "{}", true);
        Assert.Equal(1, failed.ExitCode);
        Assert.Contains("kaputt", failed.Error);

        // The script sleeps five seconds against a one-second limit, so it is stopped and reported
        // with exit code -1.
        var slow = executor.Execute("import time\ntime.sleep(5)", true, timeoutSeconds: 1);
        Assert.Equal(-1, slow.ExitCode);
        Assert.Equal("Timeout nach 1s.", slow.Error);
    }
}

public class UpdaterTests
{
    [Fact]
    public void Main_copies_staged_files_deletes_staging_and_starts_the_app()
    {
        var target = TestFolders.New();
        var staging = TestFolders.New();
        Directory.CreateDirectory(Path.Combine(staging, "bin"));
        File.WriteAllText(Path.Combine(staging, "bin", "a.dll"), "neu");
        File.WriteAllText(Path.Combine(target, "old.txt"), "bleibt");
        var marker = Path.Combine(target, "started.txt");
        var app = Path.Combine(TestFolders.New(), "app.sh");
        File.WriteAllText(app, $"#!/bin/sh\necho gestartet > '{marker}'\n");
        // Setting the Unix execute bit lets the script be started directly, which ties this test
        // to Unix.
        File.SetUnixFileMode(app, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        // The staging path gets a trailing separator to check that this form is accepted.
        var run = RunUpdater(target, staging + Path.DirectorySeparatorChar, app);
        Assert.Equal(0, run.ExitCode);
        Assert.Equal("neu", File.ReadAllText(Path.Combine(target, "bin", "a.dll")));
        Assert.True(File.Exists(Path.Combine(target, "old.txt")));
        Assert.False(Directory.Exists(staging));
        // The app is not awaited, so the marker is polled every 100 ms for up to 60 seconds.
        for (int i = 0; i < 600 && !File.Exists(marker); i++) Thread.Sleep(100);
        Assert.True(File.Exists(marker));
    }

    [Fact]
    public void Main_needs_three_arguments_and_logs_a_failed_start()
    {
        var usage = RunUpdater();
        Assert.Contains("Not enough parameter", usage.Output);

        var target = TestFolders.New();
        var staging = TestFolders.New();
        // The staging folder is empty and the app path does not exist, so the failure is in
        // starting the app.
        var failed = RunUpdater(target, staging, Path.Combine(target, "missing-app"));
        Assert.Contains("Error:", failed.Output);
        Assert.True(File.Exists(Path.Combine(target, "update_error.log")));
    }

    private static (int ExitCode, string Output) RunUpdater(params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Updater.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Reading the output to the end before WaitForExit keeps the child from blocking on a full
        // pipe.
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output);
    }
}

public class VersionHelperTests
{
    /// <summary>
    /// "1.10" beats "1.9" because parts compare as numbers. The pre-release and build suffixes are
    /// dropped, and a leading "v" makes no difference. The test expects false for the single-part
    /// "7", for empty input and for non-numeric input.
    /// </summary>
    [Theory]
    [InlineData("1.10", "1.9", true)]
    [InlineData("2.1.0-beta+5", "2.0.9", true)]
    [InlineData("v1.2.3", "1.2.3", false)]
    [InlineData("7", "1.0", false)]
    [InlineData("", "1.0", false)]
    [InlineData("abc", "1.0", false)]
    public void IsNewerVersion_cleans_and_compares_part_by_part(string online, string local, bool newer)
    {
        Assert.Equal(newer, VersionHelper.IsNewerVersion(online, local));
    }
}
