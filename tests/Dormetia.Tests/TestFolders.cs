namespace Dormetia.Tests;

internal static class TestFolders
{
    public static string New()
    {
        var dir = Path.Combine(Path.GetTempPath(), "dormetia-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// A program's output in its own project folder, built with the tests' configuration, so it
    /// runs with its own dependencies.
    /// </summary>
    public static string ProjectOutput(string projectFolder, string dll)
    {
        var testOutput = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var root = testOutput;
        while (root != null && !File.Exists(Path.Combine(root.FullName, "Dormetia.sln"))) root = root.Parent;
        var configuration = testOutput.Parent!.Name;
        return Path.Combine(root!.FullName, projectFolder, "bin", configuration, testOutput.Name, dll);
    }
}
