namespace Dormetia.Tests;

internal static class TestFolders
{
    public static string New()
    {
        var dir = Path.Combine(Path.GetTempPath(), "dormetia-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
