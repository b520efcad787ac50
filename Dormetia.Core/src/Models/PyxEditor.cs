/*
 * Holds the settings of one editor entry: XPath, script text in PyString with its file PyFilename,
 * grammar type, output encoding, and the output file and extra folder options.
 */
using System.Xml.Serialization;

namespace Dormetia.Core.Models
{
    public class PyxEditor
    {
        public string XPathString { get; set; }
        public string PyString { get; set; }
        public string GrammarType { get; set; }
        public string OutputEncoding { get; set; }
        public bool FilenameAsXPath { get; set; }
        public string FilenameOrXPath { get; set; }
        public string CopyOutputToExtraFolder { get; set; }
        public bool ExtraFolderAsXPath { get; set; }
        public string PyFilename { get; set; }
    }
}
