namespace Dormetia.Agent.Runtime.Config;

/// <summary>
/// An agent as its JSON file under agents/ describes it.
/// </summary>
public sealed class AgentConfig
{
    public string AgentId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string? Description { get; set; }
    public PromptContent SystemPrompt { get; set; } = new();
    public List<SkillConfig> Skills { get; set; } = [];
    public List<McpServerConfig> McpServers { get; set; } = [];
    public BashConfig Bash { get; set; } = new();
    public WebFetchConfig WebFetch { get; set; } = new();
    public OutputConfig Output { get; set; } = new();
    public LlmConfig Llm { get; set; } = new();
    public SessionConfig Session { get; set; } = new();
}

/// <summary>
/// Text given inline ("inline", Text) or read from a file ("file", Path).
/// </summary>
public class PromptContent
{
    public string Type { get; set; } = "inline";
    public string? Path { get; set; }
    public string? Text { get; set; }
}

public sealed class SkillConfig : PromptContent
{
    public string Name { get; set; } = string.Empty;
}

public sealed class McpServerConfig
{
    public string Name { get; set; } = string.Empty;
    public string Transport { get; set; } = "stdio";
    public string Command { get; set; } = string.Empty;
    public List<string>? Args { get; set; }
    public Dictionary<string, string>? Env { get; set; }
    /// <summary>A core server must connect, or the agent does not start.</summary>
    public bool Core { get; set; }
    public int ConnectTimeoutSeconds { get; set; }
    public PromptContent? Skill { get; set; }
}

public sealed class BashConfig
{
    public static readonly List<string> DefaultAllowedCommands = ["ls", "cat", "head", "tail", "grep", "find", "echo", "pwd", "wc", "dotnet", "git"];

    public bool Enabled { get; set; }
    /// <summary>"bash", "cmd" or anything else for PowerShell.</summary>
    public string Shell { get; set; } = "bash";
    public List<string> AllowedCommands { get; set; } = [];
    public List<string> AllowedPaths { get; set; } = [];
    public int TimeoutSeconds { get; set; } = 60;
}

public sealed class WebFetchConfig
{
    public bool Enabled { get; set; }
}

public sealed class OutputConfig
{
    public string DisplayFormat { get; set; } = "markdown";
}

public sealed class LlmConfig
{
    public string ProviderId { get; set; } = string.Empty;
    public string? ModelOverride { get; set; }
    public int TimeoutSeconds { get; set; } = 120;
    public int MaxTokens { get; set; }
}

public sealed class SessionConfig
{
    /// <summary>Past this estimate of the history's tokens the older part is summarized.</summary>
    public int SummarizeAfterTokens { get; set; } = 60_000;
}
