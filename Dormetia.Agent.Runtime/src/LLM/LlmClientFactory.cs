/*
 * Builds the LLM client and the matching conversation manager from one LlmConfig, with both
 * methods resolving the provider by ProviderId and switching on its upper-cased Type string.
 * Create picks a client class and fills in the model, base URL, timeout and token limit. For Azure
 * it builds a deployment-specific chat path. CreateConversationManager repeats the provider lookup
 * so the manager's kind lines up with the client chosen for the same provider.
 */
using Dormetia.Agent.Runtime.Config;
using Dormetia.Agent.Runtime.Persistence;

namespace Dormetia.Agent.Runtime.LLM;

/// <summary>
/// Instantiates the correct ILlmClient implementation based on the provider type.
///
/// Provider types:
///   Generic        → /v1/chat/completions (any OpenAI-compatible endpoint)
///   OpenAi         → chat-completions by default, Responses API when UseResponsesApi=true
///   AzureOpenAi    → api-key header + ?api-version query param
///   Anthropic      → Anthropic Messages API
/// </summary>
public static class LlmClientFactory
{
    /// <summary>
    /// Resolves the provider, determines the effective model, and returns the appropriate
    /// ILlmClient implementation.
    /// </summary>
    public static ILlmClient Create(LlmConfig llmConfig, LlmProviderLibrary providers)
    {
        var provider = providers.Resolve(llmConfig.ProviderId);
        // A non-null ModelOverride always wins; otherwise the provider's DefaultModel is used.
        var model    = llmConfig.ModelOverride ?? provider.DefaultModel;

        // Upper-casing makes matching case-insensitive, so "openai" and "OpenAi" both hit the
        // OPENAI arms. The when guard covers both GENERIC and OPENAI. A GENERIC provider with
        // UseResponsesApi set therefore matches no arm and reaches the unknown-type throw.
        return provider.Type.ToUpperInvariant() switch
        {
            "GENERIC" or "OPENAI" when !provider.UseResponsesApi
                          => CreateGeneric(provider, model, llmConfig),
            "OPENAI" when provider.UseResponsesApi
                          => CreateOpenAiResponses(provider, model, llmConfig),
            "AZUREOPENAI" => CreateAzure(provider, model, llmConfig),
            "ANTHROPIC"   => CreateAnthropic(provider, model, llmConfig),
            "GEMINI"      => throw new NotSupportedException(
                               $"Provider type '{provider.Type}' is not yet supported."),
            _             => throw new NotSupportedException(
                               $"Unknown LLM provider type: '{provider.Type}'"),
        };
    }

    private static GenericLlmClient CreateGeneric(
        LlmProvider provider, string model, LlmConfig cfg)
    {
        // Unlike the Responses client, this path has no default URL, so a missing BaseUrl fails
        // here before any client exists.
        var baseUrl = provider.BaseUrl
            ?? throw new InvalidOperationException(
                $"Provider '{provider.Id}' requires a baseUrl for OpenAI-compatible endpoints.");

        // A MaxTokens of zero or below becomes null rather than being passed through.
        return new GenericLlmClient(
            baseUrl        : baseUrl,
            apiKey         : provider.ApiKey,
            model          : model,
            timeoutSeconds : cfg.TimeoutSeconds,
            maxTokens      : cfg.MaxTokens > 0 ? cfg.MaxTokens : null);
    }

    private static GenericLlmClient CreateAzure(
        LlmProvider provider, string model, LlmConfig cfg)
    {
        var baseUrl = provider.BaseUrl
            ?? throw new InvalidOperationException($"Provider '{provider.Id}' requires a baseUrl.");

        // The model name becomes the deployment segment of the path. The API version falls back to
        // a fixed value when the provider leaves it unset.
        var apiVersion    = provider.AzureApiVersion ?? "2025-01-01-preview";
        var chatPath      = $"/openai/deployments/{model}/chat/completions?api-version={apiVersion}";
        // Trailing slashes are trimmed and exactly one is appended, so "host//" and "host" both
        // become "host/".
        var normalisedUrl = baseUrl.TrimEnd('/') + "/";

        return new GenericLlmClient(
            baseUrl        : normalisedUrl,
            apiKey         : provider.ApiKey,
            model          : model,
            timeoutSeconds : cfg.TimeoutSeconds,
            chatPath       : chatPath,
            useApiKey      : true,
            maxTokens      : cfg.MaxTokens > 0 ? cfg.MaxTokens : null);
    }

    private static OpenAiResponsesLlmClient CreateOpenAiResponses(
        LlmProvider provider, string model, LlmConfig cfg)
    {
        // A null BaseUrl falls back to the public OpenAI endpoint.
        return new OpenAiResponsesLlmClient(
            baseUrl        : provider.BaseUrl ?? "https://api.openai.com/",
            apiKey         : provider.ApiKey,
            model          : model,
            timeoutSeconds : cfg.TimeoutSeconds,
            maxTokens      : cfg.MaxTokens > 0 ? cfg.MaxTokens : null);
    }

    private static AnthropicLlmClient CreateAnthropic(
        LlmProvider provider, string model, LlmConfig cfg)
    {
        // No base URL is passed, and a MaxTokens of zero or below falls back to 8096 rather than
        // null.
        return new AnthropicLlmClient(
            apiKey         : provider.ApiKey,
            model          : model,
            timeoutSeconds : cfg.TimeoutSeconds,
            maxTokens      : cfg.MaxTokens > 0 ? cfg.MaxTokens : 8096);
    }

    /// <summary>
    /// Picks the right IConversationManager for the provider type.
    /// - Anthropic  → AnthropicConversationManager
    /// - OpenAiResponses → OpenAiConversationManager
    /// - Everything else (Generic, OpenAi chat-completions, AzureOpenAi) → GenericConversationManager
    /// </summary>
    public static IConversationManager CreateConversationManager(
        LlmConfig          llmConfig,
        LlmProviderLibrary providers,
        ISessionStore      store,
        SessionConfig      sessionConfig,
        ILlmClient         llm,
        string             agentId)
    {
        var provider = providers.Resolve(llmConfig.ProviderId);

        // The choice mirrors Create: ANTHROPIC and OPENAI-with-Responses get dedicated managers,
        // and every other type gets the generic one. The Responses manager receives neither
        // sessionConfig nor llm. Types that Create rejects, such as GEMINI, still get a generic
        // manager here.
        return provider.Type.ToUpperInvariant() switch
        {
            "ANTHROPIC" =>
                new AnthropicConversationManager(store, sessionConfig, llm, agentId),
            "OPENAI" when provider.UseResponsesApi =>
                new OpenAiConversationManager(store, agentId),
            _ =>
                new GenericConversationManager(store, sessionConfig, llm, agentId, string.Empty),
        };
    }
}
