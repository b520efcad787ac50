using System;
using System.IO;

namespace Dormetia.Core.Paths
{
    /// <summary>
    /// Centralized path configuration for all Dormetia configuration files.
    /// Provides a single source of truth for config directory locations.
    /// </summary>
    public static class DormetiaPaths
    {
        /// <summary>
        /// Base configuration directory for all Dormetia config files.
        /// Can be overridden via environment variable DORMETIA_CONFIG_DIR.
        /// </summary>
        public static string BaseDir => Environment.GetEnvironmentVariable("DORMETIA_CONFIG_DIR")
            ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config");

        /// <summary>
        /// Directory for agent configuration files (*.json).
        /// </summary>
        public static string AgentsDir => Path.Combine(BaseDir, "agents");

        /// <summary>
        /// Directory for workflow blueprint configuration files (*.json).
        /// </summary>
        public static string WorkflowsDir => Path.Combine(BaseDir, "workflows");

        /// <summary>
        /// Directory for prompt template files (*.md).
        /// </summary>
        public static string PromptsDir => Path.Combine(BaseDir, "prompts");

        /// <summary>
        /// Directory for skill configuration files (*.json).
        /// </summary>
        public static string SkillsDir => Path.Combine(BaseDir, "skills");

        /// <summary>
        /// Directory for freezed template files (*.json).
        /// </summary>
        public static string TemplatesDir => Path.Combine(BaseDir, "templates");

        /// <summary>
        /// Path to mcp-servers.json configuration file.
        /// </summary>
        public static string McpServersFile => Path.Combine(BaseDir, "mcp-servers.json");

        /// <summary>
        /// Path to llm-providers.json configuration file.
        /// </summary>
        public static string LlmProvidersFile => Path.Combine(BaseDir, "llm-providers.json");
    }
}
