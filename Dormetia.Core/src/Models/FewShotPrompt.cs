/*
 * Holds the settings of one few-shot prompt: the XPath to apply, the chosen LLM provider and chat
 * history, the prompt and placeholder text, and output options such as encoding, file name and an
 * extra copy folder.
 */
using System.Xml.Serialization;

namespace Dormetia.Core.Models
{
    public class FewShotPrompt
    {
        public string XPathString { get; set; }
        public LLMProvider SelectedLLMProvider { get; set; }
        public ChatHistoryFile SelectedChatHistoryFile { get; set; }
        public string PromptText { get; set; }
        public string PlaceholderText { get; set; }
        public PlaceholderType PlaceholderTextType{ get; set; }
        public string GrammarType { get; set; }
        public string OutputEncoding { get; set; }
        public bool FilenameAsXPath { get; set; }
        public string FilenameOrXPath { get; set; }
        public string CopyOutputToExtraFolder { get; set; }
        public bool ExtraFolderAsXPath { get; set; }

        public enum PlaceholderType
        {
            Json,
            XML
        }
    }
}
