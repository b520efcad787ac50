namespace Dormetia.Agent.Runtime.ToolLoop;

/// <summary>
/// The final result from an agent
/// </summary>
/// <param name="Content">Output result from a tool call or invocation of a language model.</param>
public sealed record AgentResponse(string Content);
