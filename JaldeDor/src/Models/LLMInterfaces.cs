/*
 * Defines two enums for model provider kinds and message senders, with implicit values.
 */
namespace JaldeDor.Models
{
    public enum LLMProviderType
    {
        LocalLlama,
        Ollama,
        OpenAi
    }

    public enum MessageFrom
    {
        User,
        Dormetia
    }
}
