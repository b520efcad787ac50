using System.Configuration;

namespace JaldeDor.Data
{
    /// <summary>
    /// Build settings of the application's configuration (appSettings).
    /// </summary>
    public class ConfigDataService
    {
        /// <summary>The Python interpreter for Python build steps (BuildPyExePath); empty lets the executor search one.</summary>
        public string GetBuildPyExePath() => ConfigurationManager.AppSettings["BuildPyExePath"] ?? string.Empty;

        /// <summary>Whether a Python step's work folder is deleted afterwards (BuildEmptyPyWorkFolder, default true).</summary>
        public bool GetBuildEmptyPyWorkFolder() =>
            !bool.TryParse(ConfigurationManager.AppSettings["BuildEmptyPyWorkFolder"], out var empty) || empty;
    }
}
