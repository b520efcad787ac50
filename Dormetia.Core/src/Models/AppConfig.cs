/*
 * Declares two System.Configuration sections whose properties read and write typed values through
 * the base class indexer, keyed by the attribute name given in each ConfigurationProperty
 * attribute. When an attribute is missing from the config file, the getter returns that
 * attribute's DefaultValue. Setters change only the in-memory section until the owning
 * Configuration object is saved.
 */
using System.Configuration;

namespace Dormetia.Core.Models
{
    /// <summary>
    /// Holds the general application settings: language, theme, log level, the editor toggles,
    /// Python options, update checks and the MCP server options.
    /// </summary>
    public class AppConfig : ConfigurationSection
    {
        /// <summary>
        /// The section name is exposed for callers; the section's own code never reads it.
        /// </summary>
        public const string SectionName = "AppConfig";
        /// <summary>
        /// Each indexer key must match, character for character, the attribute name declared just
        /// above it, because the property bag is keyed by that string.
        /// </summary>
        [ConfigurationProperty("language", DefaultValue = "English")]
        public string? Language
        {
            get { return (string)this["language"]; }
            set { this["language"] = value; }
        }
        [ConfigurationProperty("theme", DefaultValue = "Dark")]
        public string? Theme
        {
            get { return (string)this["theme"]; }
            set { this["theme"] = value; }
        }
        /// <summary>
        /// The stored key is all lowercase ("loglevel") while the property is LogLevel, so the
        /// config file must use the lowercase attribute name.
        /// </summary>
        [ConfigurationProperty("loglevel", DefaultValue = "Info")]
        public string? LogLevel
        {
            get { return (string)this["loglevel"]; }
            set { this["loglevel"] = value; }
        }
        [ConfigurationProperty("intellisenseDnAML", DefaultValue = true)]
        public bool IntellisenseDnAML
        {
            get { return (bool)this["intellisenseDnAML"]; }
            set { this["intellisenseDnAML"] = value; }
        }
        [ConfigurationProperty("intellisenseXslt", DefaultValue = true)]
        public bool IntellisenseXslt
        {
            get { return (bool)this["intellisenseXslt"]; }
            set { this["intellisenseXslt"] = value; }
        }
        /// <summary>
        /// The default is an empty string, so callers get "" rather than null when no path is
        /// configured.
        /// </summary>
        [ConfigurationProperty("pyexepath", DefaultValue = "")]
        public string? PyExePath
        {
            get { return (string)this["pyexepath"]; }
            set { this["pyexepath"] = value; }
        }
        [ConfigurationProperty("emptyPyWorkFolder", DefaultValue = true)]
        public bool EmptyPyWorkFolder
        {
            get { return (bool)this["emptyPyWorkFolder"]; }
            set { this["emptyPyWorkFolder"] = value; }
        }
        [ConfigurationProperty("checkForUpdateOnStart", DefaultValue = true)]
        public bool CheckForUpdateOnStart
        {
            get { return (bool)this["checkForUpdateOnStart"]; }
            set { this["checkForUpdateOnStart"] = value; }
        }
        [ConfigurationProperty("developerModus", DefaultValue = false)]
        public bool DeveloperModus
        {
            get { return (bool)this["developerModus"]; }
            set { this["developerModus"] = value; }
        }
        /// <summary>
        /// The key is stored as plain text in the config file and defaults to empty.
        /// </summary>
        [ConfigurationProperty("mcpApiKey", DefaultValue = "")]
        public string? McpApiKey
        {
            get { return (string)this["mcpApiKey"]; }
            set { this["mcpApiKey"] = value; }
        }
        /// <summary>
        /// The port is stored and returned as a string, "5100" unless configured, so callers must
        /// parse it before using it as a number.
        /// </summary>
        [ConfigurationProperty("mcpPort", DefaultValue = "5100")]
        public string? McpPort
        {
            get { return (string)this["mcpPort"]; }
            set { this["mcpPort"] = value; }
        }
        [ConfigurationProperty("mcpServerAutoStart", DefaultValue = false)]
        public bool McpServerAutoStart
        {
            get { return (bool)this["mcpServerAutoStart"]; }
            set { this["mcpServerAutoStart"] = value; }
        }
        [ConfigurationProperty("mcpServerSolutionName", DefaultValue = "")]
        public string? McpServerSolutionName
        {
            get { return (string)this["mcpServerSolutionName"]; }
            set { this["mcpServerSolutionName"] = value; }
        }        
    }
    /// <summary>
    /// Keeps the language model connection settings in their own section, under a separate
    /// SectionName.
    /// </summary>
    public class AppConfigLLMSection : ConfigurationSection
    {
        public const string SectionName = "LLMSection";
        /// <summary>
        /// Unlike the properties in AppConfig, these declare no DefaultValue, so a missing
        /// attribute falls back to the library's default for the type rather than to a value
        /// written here.
        /// </summary>
        [ConfigurationProperty("azureopenaiapikey")]
        public string? AzureOpenAIApiKey
        {
            get { return (string)this["azureopenaiapikey"]; }
            set { this["azureopenaiapikey"] = value; }
        }
        [ConfigurationProperty("azureopenaiapiurl")]
        public string? AzureOpenAIApiUrl
        {
            get { return (string)this["azureopenaiapiurl"]; }
            set { this["azureopenaiapiurl"] = value; }
        }
        [ConfigurationProperty("azureopenaimodelname")]
        public string? AzureOpenAIModelName
        {
            get { return (string)this["azureopenaimodelname"]; }
            set { this["azureopenaimodelname"] = value; }
        }
        [ConfigurationProperty("azureopenaideploymentname")]
        public string? AzureOpenAIDeploymentName
        {
            get { return (string)this["azureopenaideploymentname"]; }
            set { this["azureopenaideploymentname"] = value; }
        }
        [ConfigurationProperty("localllamamodelpath")]
        public string? LocalLLamaModelPath
        {
            get { return (string)this["localllamamodelpath"]; }
            set { this["localllamamodelpath"] = value; }
        }
    }
}
