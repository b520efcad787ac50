using System.Windows;

namespace JaldeDor.Utilities
{
    /// <summary>
    /// Looks up the application's text resources.
    /// </summary>
    public static class Translation
    {
        /// <summary>The resource's text, or null when there is none (or no application runs).</summary>
        public static string? TryGetResource(string key) => Application.Current?.TryFindResource(key) as string;
    }
}
