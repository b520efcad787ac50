// Stand-in for Microsoft.DeepDev.TokenizerLib, which no package registry serves here: the
// tokenizer of a model name, handed on to Microsoft.ML.Tokenizers' Tiktoken tokenizers with their
// vocabularies from the Data packages.
using Microsoft.ML.Tokenizers;

namespace Microsoft.DeepDev
{
    public interface ITokenizer
    {
        /// <summary>The token ids of the text; the allowed special tokens are those of the model.</summary>
        List<int> Encode(string text, IReadOnlyCollection<string> allowedSpecial);
    }

    public static class TokenizerBuilder
    {
        public static Task<ITokenizer> CreateByModelNameAsync(string modelName) =>
            Task.FromResult<ITokenizer>(new TiktokenAdapter(TiktokenTokenizer.CreateForModel(modelName)));

        private sealed class TiktokenAdapter(TiktokenTokenizer tokenizer) : ITokenizer
        {
            public List<int> Encode(string text, IReadOnlyCollection<string> allowedSpecial) =>
                tokenizer.EncodeToIds(text).ToList();
        }
    }
}
