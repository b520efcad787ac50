/*
 * Choices of language model provider: LocalLlama, Ollama or OpenAi.
 */
namespace Dormetia.Core.Models;

public enum LLMProviderType
{
    LocalLlama,
    Ollama,
    OpenAi
}
