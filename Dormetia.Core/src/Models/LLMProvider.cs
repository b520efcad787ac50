/*
 * Names an LLM backend: setting ServiceType derives the read-only ServiceName.
 */
namespace Dormetia.Core.Models
{
    public class LLMProvider
    {
        public string ServiceName { get { return _serviceName; } }
        private string _serviceName;
        private LLMProviderType _serviceType;
        public LLMProviderType ServiceType
        {
            get { return _serviceType; }

            set
            {
                // The null check makes the first assignment fill ServiceName even when it equals
                // the current type; unlisted types leave the name unchanged, so it can stay null.
                if (_serviceType != value || ServiceName == null)
                {
                    _serviceType = value;
                    switch (_serviceType)
                    {
                        default:
                            break;
                        case LLMProviderType.LocalLlama: _serviceName = "Local-Llama"; break;
                        case LLMProviderType.Ollama: _serviceName = "Ollama"; break;
                        case LLMProviderType.OpenAi: _serviceName = "OpenAI"; break;
                    }
                }
            }
        }
    }
}
