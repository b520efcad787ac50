using System;

namespace Dormetia.LanguageServer
{
    /// <summary>
    /// Holds shared parsed workspace or loaded metadata for language server access.
    /// </summary>
    public sealed class WorkspaceContext
    {
        public string? SolutionPath { get; } = Environment.GetEnvironmentVariable("DORMETIA_SOLUTION_PATH");

        public Core.Services.DnAMLRepositoryDataService? Repository { get; } = null;

        public WorkspaceContext()
        {
            // Repository stays null when the variable is unset or empty, so callers must check it
            // before use.
            if (!string.IsNullOrEmpty(SolutionPath))
            {
                Repository = new Core.Services.DnAMLRepositoryDataService(SolutionPath);
            }
        }
    }
}
