/*
 * Compiles source text in one of several SQL dialects, or in the DnAML grammar, into an XML
 * metadata document, using Irony to parse and then walking the parse tree by term name.
 * GetMetadataAsXmlString drives a run: it picks a grammar, builds a fresh parser, parses Source,
 * and reports parser messages through Error, ErrorLine and Diagnostics. It then converts the tree
 * to an XmlDocument and returns it as indented text. The Get...Definition methods build Object,
 * Column, Origins, References, Source, Folder, Glossary and related elements, after which
 * whole-tree passes fill in origin columns, ObjectId-derived child elements, view lineage and
 * reference endpoints. ExistingMetadata and OriginMetadata, when set, supply objects that the
 * compiled source does not define itself, and each public property raises PropertyChanged so a
 * bound view can follow the compiler's state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Irony;
using Irony.Parsing;
using MetadataCompiler.Grammar;
using MetadataCompiler.Grammar.SQL;
using MetadataCompiler.Model;
using MetadataCompiler.Utilities;
using Utilities;
using Utilities.Logging;

namespace MetadataCompiler;

public partial class MetadataCompiler : INotifyPropertyChanged
{
    #region Fields

    /// <summary>
    /// CreateGrammar replaces _grammar on every run whose GrammarType has a case; for None or an
    /// unlisted value it returns and leaves the previous grammar in place.
    /// </summary>
    private Irony.Parsing.Grammar _grammar;
    /// <summary>
    /// _language and _parser are rebuilt by CreateParser from _grammar on each
    /// GetMetadataAsXmlString call, so a change of GrammarType takes effect on the next call.
    /// </summary>
    private LanguageData _language;
    private Parser _parser;
    /// <summary>
    /// Holds the tree from the latest parse. CreateParser sets it to null first, so a run whose
    /// parser cannot parse leaves it null instead of handing an older tree to
    /// ConvertParseTreeToXml.
    /// </summary>
    private ParseTree _parseTree;
    /// <summary>
    /// Stored 1-based, as shown to the user; 0 means the last parse reported no message.
    /// </summary>
    private int _errorLine;
    private string _source = string.Empty;
    private string _error = string.Empty;
    /// <summary>
    /// Replaced as a whole by the Diagnostics setter and not changed in place, so a reference
    /// handed out earlier keeps the old messages.
    /// </summary>
    private List<CompilerDiagnostic> _diagnostics = [];
    private string _rootName = string.Empty;
    private string _parentName = string.Empty;
    private SupportedGrammarType _grammarType;
    private XmlDocument _existingMetadata;
    private XmlDocument _originMetadata;

    #endregion

    #region Interfaces

    /// <summary>
    /// Represent the event that is raised when a property value has changed
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Raise the PropertyChanged event.
    /// </summary>
    /// <param name="propertyName">Name of the property that has changed.</param>
    public void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
    {
        // CallerMemberName fills propertyName when this is called from a property without an
        // argument; the setters here pass nameof explicitly.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    #endregion

    #region Overrides

    #endregion

    #region Overrideables

    #endregion

    #region Public Functions

    /// <summary>
    /// Leaves every property at its field default: empty Source, Error and names, no metadata
    /// documents, and GrammarType at its enum default, which GetMetadataAsXmlString accepts only if
    /// that value is not None.
    /// </summary>
    public MetadataCompiler()
    {
    }

    #endregion

    #region Public Properties

    /// <summary>
    /// Grammar source code
    /// </summary>
    public string Source
    {
        get => _source;
        set
        {
            // Comparing first means that writing back the same text, as a two-way binding does,
            // raises no PropertyChanged event.
            if (value != _source)
            {
                _source = value;
                NotifyPropertyChanged(nameof(Source));
            }
        }
    }

    /// <summary>
    /// Error message from metadta compiler
    /// </summary>
    public string Error
    {
        // Error holds readable text for every parser message of the last parse, two lines per
        // message; ShowCompilerErrors resets it to empty before each report.
        get => _error;
        set
        {
            if (value != _error)
            {
                _error = value;
                NotifyPropertyChanged(nameof(Error));
            }
        }
    }

    /// <summary>
    /// Error Line Position from Error Message
    /// </summary>
    public int ErrorLine
    {
        get => _errorLine;
        set
        {
            if (value != _errorLine)
            {
                _errorLine = value;
                NotifyPropertyChanged(nameof(ErrorLine));
            }
        }
    }

    /// <summary>
    /// Structured compiler diagnostics (line/column/severity/message) pro Konsument.
    /// </summary>
    public IReadOnlyList<CompilerDiagnostic> Diagnostics
    {
        // The setter is private; ShowCompilerErrors is the writer within this class, and it sets
        // an empty list first and then the full list.
        get => _diagnostics;
        private set
        {
            // Neue Liste erzeugen, damit WPF keine alten Zeilen im Grid behaelt.
            _diagnostics = value.ToList();
            // Unlike the other setters there is no equality check, so every assignment raises
            // PropertyChanged, including the reset to an empty list.
            NotifyPropertyChanged(nameof(Diagnostics));
        }
    }
    /// <summary>
    /// Root tag name for generated metadata
    /// </summary>
    public string RootName
    {
        // When non-empty, ConvertNodeToXmlElement wraps all top-level definitions in an element of
        // this name; XmlDocument.CreateElement throws XmlException if the name is not a valid XML
        // name.
        get => _rootName;
        set
        {
            if (value != _rootName)
            {
                _rootName = value;
                NotifyPropertyChanged(nameof(RootName));
            }
        }
    }

    /// <summary>
    /// Parent name for generated metadata
    /// </summary>
    public string ParentName
    {
        // Prefix for object Ids when no enclosing source or folder supplies one; for example
        // ParentName Core and table Customer give Id Core.Customer through MergeObjectPath.
        get => _parentName;
        set
        {
            if (value != _parentName)
            {
                _parentName = value;
                NotifyPropertyChanged(nameof(ParentName));
            }
        }
    }

    /// <summary>
    /// Possible Gammar Types
    /// </summary>
    public SupportedGrammarType GrammarType
    {
        // Chooses the grammar in CreateGrammar and switches the DnAML-only behaviour: comment
        // attachment, block position attributes, and keeping quotes in option values and reference
        // expressions.
        get => _grammarType;
        set
        {
            if (value != _grammarType)
            {
                _grammarType = value;
                NotifyPropertyChanged(nameof(GrammarType));
            }
        }
    }

    /// <summary>
    /// Metadata as XmlDocument (for feature Metadata Present)
    /// </summary>
    public XmlDocument ExistingMetadata
    {
        get => _existingMetadata;
        set
        {
            // Compares references, so assigning a different XmlDocument with identical content
            // still raises the event.
            if (value != _existingMetadata)
            {
                _existingMetadata = value;
                NotifyPropertyChanged(nameof(ExistingMetadata));
            }
        }
    }

    /// <summary>
    /// Origin metadata as XmlDocument (for feature Metadata Origin)
    /// </summary>
    public XmlDocument OriginMetadata
    {
        get => _originMetadata;
        set
        {
            if (value != _originMetadata)
            {
                _originMetadata = value;
                NotifyPropertyChanged(nameof(OriginMetadata));
            }
        }
    }

    #endregion

    #region Private Properties

    #endregion

    #region Public Methods

    /// <summary>
    /// Public Constructor
    /// </summary>
    /// <param name="source">Source Code</param>
    /// <param name="grammarType">Grammar Types</param>
    /// <param name="rootName">Root tag name for the generated metadata</param>
    /// <param name="parentName">Parent tag name for the generated metadata</param>
    /// <param name="existingMetadata">Existing Metadata as XML (XmlDocument) for feature Metadata Present</param>
    /// <param name="originMetadata">Origin Metadata as XML (XmlDocument) for feature Metadata Origin</param>
    public MetadataCompiler(string source, SupportedGrammarType grammarType, string rootName = null, string parentName = null, XmlDocument existingMetadata = null, XmlDocument originMetadata = null)
    {
        // Assigns through the properties so each value raises PropertyChanged; rootName and
        // parentName default to null, which the string.IsNullOrEmpty and IsNullOrWhiteSpace checks
        // later treat like empty strings.
        Source = source;
        GrammarType = grammarType;
        RootName = rootName;
        ParentName = parentName;
        ExistingMetadata = existingMetadata;
        OriginMetadata = originMetadata;
    }

    /// <summary>
    /// Gets the coresponding enum of the grammar type
    /// </summary>
    /// <param name="grammarType">Enum Type</param>
    /// <returns>The type of the Grammar</returns>
    public SupportedGrammarType GetSupportedGrammarTypeFromGrammarType(string grammarType)
    {
        SupportedGrammarType result = SupportedGrammarType.None;
        // Enum.TryParse with ignoreCase true, so "dnaml" maps to DnAML; null, empty or unknown
        // names fall to None. TryParse also accepts numeric strings, so a digit string yields the
        // enum value with that number.
        if (System.Enum.TryParse(grammarType, true, out SupportedGrammarType compareType))
        {
            result = compareType;
            return result;
        }
        else
        {
            result = SupportedGrammarType.None;
            return result;
        }
    }

    /// <summary>
    /// Gets the metadata as formatted xml string
    /// </summary>
    /// <returns>Metadata as string</returns>
    public string GetMetadataAsXmlString()
    {
        // Returns an empty string, never null, for grammar None, empty Source, a parse with no
        // root, or an empty document; callers test the result with string.IsNullOrEmpty.
        string result = string.Empty;
        switch (this.GrammarType)
        {
            case SupportedGrammarType.None:
                return result;
            default:
                break;
        }

        if (string.IsNullOrEmpty(Source))
        {
            return result;
        }

        // DNAML-Kommentare vor dem Parsing aus dem Quelltext holen (kind + raww text + offset).
        List<BlockCommentInfo> grammarBlockComments = [];
        // Comment extraction is done for DnAML only; for other grammars the list stays empty and
        // the attachment step below is skipped.
        if (this.GrammarType == SupportedGrammarType.DnAML)
        {
            // Block comments are taken from the raw Source before parsing, because they are
            // matched later by their text offsets.
            grammarBlockComments = DnAmlBlockCommentExtractor.Extract(Source);
        }

        // The order matters: CreateGrammar sets _grammar, CreateParser builds LanguageData and
        // Parser from it, and ParseSample fills _parseTree and the error properties that
        // ConvertParseTreeToXml and callers read afterwards.
        this.CreateGrammar();
        this.CreateParser();
        this.ParseSample();
        // When the tree has no root, ConvertParseTreeToXml returns null and the result stays
        // empty, while Error, ErrorLine and Diagnostics keep the parse messages.
        XmlDocument doc = ConvertParseTreeToXml(_parseTree);
        if (doc != null && !string.IsNullOrEmpty(doc.OuterXml))
        {
            // Beschreibung an vorhandene Objektknoten anhaengen, bevor formatiert wird
            if (this.GrammarType == SupportedGrammarType.DnAML && grammarBlockComments != null && grammarBlockComments.Count() > 0)
            {
                // The resolver edits doc in place, so whatever it adds is included when the
                // document is formatted on the next step.
                CommentAttachmentResolver.AttachToXml(doc, Source, grammarBlockComments);
            }

            result = XmlDocumentAsFormattedString(doc);
        }

        return result;
    }

    /// <summary>
    /// Get a list of object names suggested by the Object Id 
    /// </summary>
    /// <returns>List object names</returns>
    public List<string> GetObjectListAsPossible()
    {
        // Runs a full compile through GetMetadataAsXmlString, so calling this also refreshes
        // Error, ErrorLine and Diagnostics.
        List<string> objectNames = new List<string>();
        XmlTransformation transformer = new XmlTransformation();
        string metadata = this.GetMetadataAsXmlString();
        if (!string.IsNullOrEmpty(metadata))
        {
            // The XPath selects every Object with an Id anywhere in the metadata, nested ones
            // included; the filtered text is then loaded again and only the direct children of its
            // document element are read.
            string objects = transformer.FilterXmlWithXPath(metadata, "//Object[@Id]");
            if (!string.IsNullOrEmpty(objects))
            {
                XmlDocument doc = transformer.GetXmlDocument(objects);
                foreach (XmlNode item in doc.DocumentElement.ChildNodes)
                {
                    if (item.Attributes != null && item.HasAttributeIgnoreCase("Id"))
                    {
                        // Ids are dotted paths such as Source.CDB.Personen; QuoteNameAsNeeded
                        // strips any quoting and wraps the whole Id in double quotes when it
                        // contains a space, hyphen or underscore or does not start with a letter.
                        string name = this.QuoteNameAsNeeded(item.GetAttributeValueIgnoreCase("Id").ToString());
                        objectNames.Add(name);
                    }
                }
            }
        }

        // Distinct runs before OrderBy, so an Id that occurs on several objects appears once;
        // ordering uses the default string comparer, which is culture-sensitive.
        return objectNames.Distinct().OrderBy(x => x).ToList();
    }

    /// <summary>
    /// Quote the object name
    /// </summary>
    /// <param name="name">Object Name (maybe quoted)</param>
    /// <returns>The quoted object name</returns>
    private string QuoteNameAsNeeded(string name)
    {
        // Quoting is stripped first so an already-quoted name is not quoted twice. Example:
        // [my-table] becomes my-table and then "my-table"; Orders stays Orders; 9Sales gets quotes
        // because it starts with a digit; an empty name becomes a pair of quotes.
        name = this.EliminationOfQuoteCharacter(name);
        if (name.Contains(" ") || name.Contains("-") || name.Contains("_") || Regex.IsMatch(name, @"^\d") || !Regex.IsMatch(name, @"^[a-zA-Z]"))
        {
            name = "\"" + name + "\"";
        }

        return name;
    }

    /// <summary>
    /// returns a formatted xml document as string
    /// </summary>
    /// <param name="doc">Xml Document</param>
    /// <returns>Formatted XML Document</returns>
    private string XmlDocumentAsFormattedString(XmlDocument doc)
    {
        // Indents two spaces per level with CRLF line ends; NewLineHandling.Replace also turns
        // line breaks inside text content into CRLF, so the output has one line-ending style.
        StringBuilder sb = new StringBuilder();
        XmlWriterSettings settings = new XmlWriterSettings
        {
            Indent = true,
            IndentChars = "  ",
            NewLineChars = "\r\n",
            NewLineHandling = NewLineHandling.Replace
        };

        // The writer is disposed before sb is read, which flushes its buffer; reading sb inside
        // the using block could return incomplete output.
        using (XmlWriter writer = XmlWriter.Create(sb, settings))
        {
            doc.Save(writer);
        }

        return sb.ToString();
    }

    /// <summary>
    /// switches right grammar based on grammar type
    /// </summary>
    private void CreateGrammar()
    {
        // Each supported type creates a new grammar instance, so no grammar state is shared
        // between runs of different types.
        switch (this.GrammarType)
        {
            case SupportedGrammarType.None:
                return;
            case SupportedGrammarType.Sql89:
                _grammar = new Sql89Grammar();
                break;
            case SupportedGrammarType.SqlDatabricks:
                _grammar = new SqlDatabricksGrammar();
                break;
            case SupportedGrammarType.SqlDatabase:
                _grammar = new SqlDatabaseGrammar();
                break;
            case SupportedGrammarType.SqlFabricDwh:
                _grammar = new SqlFabricDwhGrammar();
                break;
            case SupportedGrammarType.SqlSynapseDwh:
                _grammar = new SqlSynapseDwhGrammar();
                break;
            case SupportedGrammarType.DnAML:
                _grammar = new DnAMLGrammar();
                break;
            default:
                return;
        }
    }

    /// <summary>
    /// Parses the Source Code using Irony
    /// </summary>
    private void CreateParser()
    {
        // The tree is cleared before anything else, so a run where the parser cannot be used
        // returns no XML; if _grammar is null, _language and _parser keep their earlier instances.
        _parseTree = null;
        if (_grammar != null)
        {
            // Constructing LanguageData analyses the grammar and records any grammar errors, which
            // CanParse checks in ParseSample.
            _language = new LanguageData(_grammar);
        }

        if (_language != null)
        {
            _parser = new Parser(_language);
        }
    }

    /// <summary>
    /// Parses the source code using Irony
    /// </summary>
    private void ParseSample()
    {
        // CanParse is false when grammar analysis recorded errors; the method then returns with
        // _parseTree still null, so no XML is produced and Error, ErrorLine and Diagnostics are
        // not refreshed for this run.
        if (_parser == null || !_parser.Language.CanParse())
        {
            return;
        }

        _parseTree = null;

        GC.Collect();               // run the garbage collector to release all

        // The parse can throw an exception if there is an infinite loop in a grammar.

        _parser.Context.TracingEnabled = false;
        try
        {
            // The second argument is the file name Irony reports for this text; messages from the
            // parse end up in the context's current tree rather than in a return value used here.
            _parser.Parse(Source, "<source>");
        }
        catch (Exception)
        {
            throw;
        }
        finally
        {
            // finally runs even when Parse throws, so the tree the context holds at that moment is
            // kept and Error and Diagnostics are refreshed before the exception leaves the method.
            _parseTree = _parser.Context.CurrentParseTree;
            ShowCompilerErrors();
        }
    }

    /// <summary>
    /// shows compiler errors from parse tree
    /// </summary>
    private void ShowCompilerErrors()
    {
        // All three are reset first, so messages from a previous run never survive a clean parse.
        Error = string.Empty;
        // Setting the empty list raises a separate PropertyChanged, so a bound grid clears even
        // when this parse reports nothing.
        Diagnostics = [];
        ErrorLine = 0;

        // A clean parse ends here with all three properties empty or zero.
        if (_parseTree == null || _parseTree.ParserMessages.Count == 0)
        {
            return;
        }

        List<CompilerDiagnostic> diagnostics = [];
        foreach (LogMessage err in _parseTree.ParserMessages)
        {
            // Each message adds two lines to Error: its location, text and parser state, then the
            // source line it points at.
            Error += string.Format("Location:{0}; Error:{1}; State:{2};{3}", err.Location, err, err.ParserState, Environment.NewLine);
            // The line text comes from GetLineFromSource; if that throws, ShowCompilerErrors is
            // left with Error partly filled and Diagnostics still empty.
            Error += string.Format("{0}{1}", GetLineFromSource(Source, err), Environment.NewLine);

            // ErrorLine is the first error's line as the message shows it, counted from 1.
            if (ErrorLine == 0)
            {
                ErrorLine = err.Location.Line + 1;
            }

            // Diagnostics keep Irony's 0-based Line and Column as they are, unlike ErrorLine, so a
            // consumer showing them to users adds 1 itself.
            diagnostics.Add(new CompilerDiagnostic
            {
                Line = err.Location.Line,
                Column = err.Location.Column,
                Message = err.Message,
                Severity = MapSeverity(err.Level)
            });
        }

        // Assigned once after the loop, so PropertyChanged for Diagnostics fires once with the
        // full list instead of once per message.
        Diagnostics = diagnostics;
    }

    /// <summary>
    /// Maps Irony's <see cref="ErrorLevel"/> onto the display-level severity.
    /// </summary>
    private static CompilerDiagnosticSeverity MapSeverity(ErrorLevel level)
    {
        // Irony levels other than Warning and Error, such as Info, map to Info.
        switch (level)
        {
            case ErrorLevel.Warning:
                return CompilerDiagnosticSeverity.Warning;
            case ErrorLevel.Error:
                return CompilerDiagnosticSeverity.Error;
            default:
                return CompilerDiagnosticSeverity.Info;
        }
    }

    /// <summary>
    /// Returns the source code from given line number based on log message location
    /// </summary>
    /// <param name="source">Whole source code as strin</param>
    /// <param name="logMessage">Log Message from Irony</param>
    /// <returns>Line as string</returns>
    /// <exception cref="ArgumentOutOfRangeException">Line can not be found based on log message location</exception>
    private string GetLineFromSource(string source, LogMessage logMessage)
    {
        if (logMessage == null)
        {
            return "1";
        }

        _ = logMessage.Location;
        int lineNumber = logMessage.Location.Line;
        if (lineNumber == 0)
        {
            return "1";
        }

        // Splits on CRLF, CR and LF alike, so the array index lines up with Irony's 0-based line
        // number whatever line endings the source uses; StringSplitOptions.None keeps empty lines
        // so they still count.
        string[] lines = source.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);

        if (lineNumber > lines.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(lineNumber), "The line number exceeds the number of lines in the text.");
        }

        return lines[lineNumber];
    }

    /// <summary>
    /// Returns the line number of the given ParseTree Error message
    /// </summary>
    /// <param name="source">Whole source code as strin</param>
    /// <param name="logMessage">Log Message from Irony</param>
    /// <returns>Line of number as integer</returns>
    private int GetLineNumberFromSource(string source, LogMessage logMessage)
    {
        if (logMessage == null)
        {
            return 1;
        }

        _ = logMessage.Location;
        int lineNumber = logMessage.Location.Line;
        if (lineNumber == 0)
        {
            return 1;
        }

        return lineNumber;
    }

    /// <summary>
    /// converts the Irony parseTree to an XmlDocument
    /// </summary>
    /// <param name="parseTree">ParseTree from Irony</param>
    /// <returns>ParseTree as XML</returns>
    private XmlDocument ConvertParseTreeToXml(ParseTree parseTree)
    {
        // A missing tree or root gives null instead of an empty document, which
        // GetMetadataAsXmlString treats as no result.
        if (parseTree == null || parseTree.Root == null)
        {
            return null;
        }

        XmlDocument doc = new XmlDocument();
        // ConvertNodeToXmlElement returns null when RootName is empty and no top-level child is
        // recognised; the document then stays without a root and its OuterXml is empty.
        XmlElement rootElement = this.ConvertNodeToXmlElement(parseTree.Root, doc);
        if (rootElement != null)
        {
            doc.AppendChild(rootElement);
        }

        return doc;
    }

    /// <summary>
    /// converts the Irony parsTree to an XmlElement
    /// </summary>
    /// <param name="node">parseTreeNode from Irony</param>
    /// <param name="xmlDoc">XmlDocument</param>
    /// <returns>parseTree as XmlElement</returns>
    private XmlElement ConvertNodeToXmlElement(ParseTreeNode node, XmlDocument xmlDoc)
    {
        XmlElement root = null;
        XmlElement newElem = null;
        if (node.Term.Name.Contains(" "))
        {
            string name = node.Term.Name.Replace(" ", "_");
        }
        else
        {
            string name = node.Term.Name;
        }

        // <summary>
        // create a root element if a root tag name is given
        // </summary>
        if (!string.IsNullOrEmpty(this.RootName))
        {
            // With RootName set, root is a wrapper and every recognised definition is appended
            // under it. Without it, the first recognised definition becomes root and later ones
            // are nested inside that first element, so the result is still a single tree.
            root = xmlDoc.CreateElement(this.RootName);
        }

        // <summary>
        // step throug the tree
        // </summary>
        foreach (ParseTreeNode child in node.ChildNodes)
        {
            string parseNodeName;
            // replace empty spaces in grammar token
            if (child.Term.Name.Contains(" "))
            {
                parseNodeName = child.Term.Name.Replace(" ", "_");
            }
            else
            {
                parseNodeName = child.Term.Name;
            }

            // create object>
            // Table / View
            if (parseNodeName == "createTableStmt")
            {
                // Top-level table and view statements are built without a parentName argument, so
                // their Ids are prefixed only by the ParentName property.
                newElem = this.GetObjectDefinition(child, xmlDoc, "Table");
                if (newElem != null)
                {
                    if (root != null)
                    {
                        root.AppendChild(newElem);
                    }
                    else
                    {
                        root = newElem;
                    }
                }
            }

            // create object>
            // Table / View
            if (parseNodeName == "createViewStmt")
            {
                // View statements reach the same builder with type View, which sets ViewName and
                // lets the ExistingMetadata lookup for view columns run.
                newElem = this.GetObjectDefinition(child, xmlDoc, "View");
                if (newElem != null)
                {
                    if (root != null)
                    {
                        root.AppendChild(newElem);
                    }
                    else
                    {
                        root = newElem;
                    }
                }
            }

            // create references
            if (parseNodeName == "refDef")
            {
                XmlElement references = null;
                // Passing null as the object Id gives the container the fixed Id References and
                // builds reference Ids from it.
                references = this.GetReferencesDefinition(null, child, xmlDoc);
                if (references != null)
                {
                    if (root != null)
                    {
                        root.AppendChild(references);
                    }
                    else
                    {
                        root = references;
                    }
                }
            }

            // Sources
            if (parseNodeName == "sourcesDef")
            {
                XmlElement sources = null;
                // A sources block becomes one Sources element whose Source children are built by
                // GetSourceDefinition.
                sources = this.GetSourcesDefinition(child, xmlDoc);
                if (sources != null)
                {
                    if (root != null)
                    {
                        root.AppendChild(sources);
                    }
                    else
                    {
                        root = sources;
                    }
                }
            }

            // Source
            if (parseNodeName == "sourceDef")
            {
                XmlElement source = null;
                // A single source outside a sources block is built the same way, with the same
                // Source.<name> Id scheme.
                source = this.GetSourceDefinition(child, xmlDoc);
                if (source != null)
                {
                    if (root != null)
                    {
                        root.AppendChild(source);
                    }
                    else
                    {
                        root = source;
                    }
                }
            }

            // folder
            if (parseNodeName == "folderDef")
            {
                XmlElement folder = null;
                // Folder elements are named after the folder itself, so their element names vary
                // with the source text.
                folder = this.GetFolderDefinition(child, xmlDoc);
                if (folder != null)
                {
                    if (root != null)
                    {
                        root.AppendChild(folder);
                    }
                    else
                    {
                        root = folder;
                    }
                }
            }

            // glossary
            if (parseNodeName == "glossaryDef")
            {
                XmlElement glossary = null;
                // The glossary gets the fixed Id Glossary, and its terms get Ids under
                // Glossary.Term.
                glossary = this.GetGlossaryDefinition(child, xmlDoc);
                if (glossary != null)
                {
                    if (root != null)
                    {
                        root.AppendChild(glossary);
                    }
                    else
                    {
                        root = glossary;
                    }
                }
            }
        }

        // Update Objects with only Origins
        this.UpdateOriginsObjects(root, xmlDoc);

        // Update Objects with ObjectID Attributes
        this.UpdateObjectWithObjectIdAttributes(root, xmlDoc);

        // Update View Objects with missing data
        this.UpdateViewObjects(root, xmlDoc);

        // Update References
        this.UpdateReferences(root, xmlDoc);

        // root has now gone through four whole-tree passes whose order matters:
        // UpdateOriginsObjects first copies Column nodes into Origins objects, and
        // UpdateViewObjects relies on those copies to give view columns their OriginId; each pass
        // returns at once when root is null.
        return root;
    }

    /// <summary>
    /// Update Views with additional Data needed for Unified Metadata Model
    /// </summary>
    /// <param name="root">Xml Element</param>
    /// <param name="xmlDoc">Xml Document</param>
    private void UpdateViewObjects(XmlElement root, XmlDocument xmlDoc)
    {
        if (root == null)
        {
            return;
        }

        // Picks views that have Origins but no column with OriginId yet, so a view where at least
        // one column already has OriginId is skipped as a whole.
        XmlNodeList viewObjects = root.SelectNodes("//Object[@ObjectType='View' and not(Column[@OriginId]) and Origins]");
        foreach (XmlNode objNode in viewObjects)
        {
            // Collects the Object children of every Origins child of this view, in document order.
            XmlNodeList originsObjects = objNode.SelectNodes("Origins/Object");
            if (originsObjects.Count == 0)
            {
                LogHelper.Debug("Keine Origins-Objekte gefunden.", "UpdateViewObjects", "C:\\Users\\devuser\\source\\repos\\SampleSuite\\MetadataCompiler\\MetadataCompiler.cs", 593);
                return;
            }

            // Each view column is matched by exact, case-sensitive ColumnName against the columns
            // of every origin object; when several origins hold the same name, the later one
            // overwrites the attributes set by the earlier one.
            foreach (XmlNode columnNode in objNode.SelectNodes("Column"))
            {
                string columnName = columnNode.GetAttributeValueIgnoreCase("ColumnName");
                if (string.IsNullOrEmpty(columnName))
                {
                    continue;
                }

                foreach (XmlNode sourceObj in originsObjects)
                {
                    // Suche in diesem Origins-Objekt nach einem Column mit passendem ColumnName
                    XmlNode matchingSourceColumn = sourceObj.SelectSingleNode($"Column[@ColumnName='{columnName}']");
                    if (matchingSourceColumn != null)
                    {
                        // The origin column's Id becomes the view column's OriginId; the attribute
                        // is created when missing and then written, so a repeated match replaces
                        // the value.
                        string originId = matchingSourceColumn.GetAttributeValueIgnoreCase("Id");
                        if (!string.IsNullOrEmpty(originId))
                        {
                            if (!columnNode.HasAttributeIgnoreCase("OriginId"))
                            {
                                XmlAttribute originIdAttr = xmlDoc.CreateAttribute("OriginId");
                                columnNode.Attributes.Append(originIdAttr);
                            }

                            columnNode.Attributes["OriginId"].Value = originId;
                        }

                        string originColName = matchingSourceColumn.GetAttributeValueIgnoreCase("ColumnName");
                        if (!string.IsNullOrEmpty(originColName))
                        {
                            if (!columnNode.HasAttributeIgnoreCase("OriginColumnName"))
                            {
                                XmlAttribute originColAttr = xmlDoc.CreateAttribute("OriginColumnName");
                                columnNode.Attributes.Append(originColAttr);
                            }

                            columnNode.Attributes["OriginColumnName"].Value = originColName;
                        }

                        // OriginAliasName comes from the origin object's AliasName rather than
                        // from the column, so all columns matched in one origin get the same
                        // alias.
                        string aliasName = sourceObj.GetAttributeValueIgnoreCase("AliasName");
                        if (!string.IsNullOrEmpty(aliasName))
                        {
                            if (!columnNode.HasAttributeIgnoreCase("OriginAliasName"))
                            {
                                XmlAttribute aliasAttr = xmlDoc.CreateAttribute("OriginAliasName");
                                columnNode.Attributes.Append(aliasAttr);
                            }

                            columnNode.Attributes["OriginAliasName"].Value = aliasName;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Update Objects with ObjectID Attributes
    /// </summary>
    /// <param name="root">Xml Element</param>
    /// <param name="xmlDoc">Xml Document</param>
    private void UpdateObjectWithObjectIdAttributes(XmlElement root, XmlDocument xmlDoc)
    {
        if (root == null)
        {
            return;
        }

        // Objects with at least one Column child are the candidates; those with an attribute whose
        // name ends in ObjectId after some prefix (HistObjectId, KeyObjectId, but not ObjectId
        // itself) are gathered, with the suffix compared ignoring case.
        XmlNodeList objectNodes = root.SelectNodes("//Object[Column]");
        // Nodes are gathered first and changed in a second loop, so the appends below do not
        // happen while the XPath result is still being enumerated.
        List<XmlNode> nodesToAttachTo = [];
        foreach (XmlNode objNode in objectNodes)
        {
            foreach (XmlAttribute attr in objNode.Attributes)
            {
                if (attr.Name.EndsWith("ObjectId", StringComparison.CurrentCultureIgnoreCase) && attr.Name.Length > "OBJECTID".Length)
                {
                    nodesToAttachTo.Add(objNode);
                    break;
                }
            }
        }

        foreach (XmlNode node in nodesToAttachTo)
        {
            string parentId = (node as XmlElement)?.GetAttribute("Id") ?? string.Empty;
            foreach (XmlAttribute attr in node.Attributes)
            {
                if (attr.Name.ToUpper().EndsWith("OBJECTID") && attr.Name.Length > "OBJECTID".Length)
                {
                    // Example: on an Object with Id Core.Customer, HistObjectId="Stage.Customer"
                    // gives prefix Hist and prefixFullPath Core.Customer.Hist, and a <Hist
                    // Id="Core.Customer.Hist"> element receives a copy of the Object whose Id is
                    // Stage.Customer.
                    string prefix = attr.Name[..^"OBJECTID".Length];
                    // Vollqualifizierten Pfad für den Prefix bilden
                    string prefixFullPath = string.IsNullOrWhiteSpace(parentId) ? prefix : parentId + "." + prefix;
                    string objId = attr.Value;

                    // The referenced object is looked up under root by exact Id, and nothing is
                    // added when it is not there; ExistingMetadata is not searched in this pass.
                    XmlElement existingObject = this.FindObjectElement(root, "Object", "Id", objId);
                    if (existingObject != null)
                    {
                        // A prefix element with the same Id, such as one GetObjectDefinition
                        // already added from ExistingMetadata, is reused instead of creating a
                        // second one.
                        XmlElement prefixElement = this.FindObjectElement(node as XmlElement, prefix, "Id", prefixFullPath);
                        bool prefixAlreadyExisted = prefixElement != null;
                        if (prefixElement == null)
                        {
                            prefixElement = xmlDoc.CreateElement(prefix);
                            prefixElement.SetAttribute("Id", prefixFullPath);
                        }

                        // Durch rekursive Suche prüfen, ob dieses Objekt schon injiziert wurde (um zig-zag duplizierung zu verhindern)
                        if (this.FindObjectElement(prefixElement, "Object", "Id", objId) == null)
                        {
                            // ImportNode with deep true copies the object with all its children,
                            // so the original stays where it is in the tree.
                            XmlNode importedObj = xmlDoc.ImportNode(existingObject, true);
                            prefixElement.AppendChild(importedObj);
                        }

                        if (!prefixAlreadyExisted)
                        {
                            node.AppendChild(prefixElement);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Update Objects with only Origins
    /// </summary>
    /// <param name="root">Xml Element</param>
    /// <param name="xmlDoc">Xml Document</param>
    private void UpdateOriginsObjects(XmlElement root, XmlDocument xmlDoc)
    {
        if (root == null)
        {
            return;
        }

        // Targets Origins entries that name an object only by Id and have no Column children yet;
        // they receive the column list of that object's definition.
        XmlNodeList originsObjects = root.SelectNodes("//Origins/Object[not(Column)]");
        foreach (XmlNode source in originsObjects)
        {
            XmlAttribute sourceIdAttr = source.GetAttributeIgnoreCase("Id");
            if (sourceIdAttr != null)
            {
                string sourceId = sourceIdAttr.Value;

                // Schritt 2: Zielobjekt mit Column-Nodes suchen
                XmlNode targetObject = null;

                // The search is limited to top-level definitions, so copies already nested inside
                // Origins are never used as the source. Without a RootName the first Object is the
                // tree's top element and holds the later definitions, so that one Object ancestor
                // is allowed; copies in the wrappers of any other Object stay out. The compiled
                // tree is searched before ExistingMetadata.
                string topLevelDefinition = $"//Object[@Id='{sourceId}'][not(ancestor::Object[ancestor::*]) and not(ancestor::Origins)][Column]";
                targetObject = root.SelectSingleNode(topLevelDefinition);
                if (targetObject == null && this.ExistingMetadata != null)
                {
                    targetObject = this.ExistingMetadata.SelectSingleNode(topLevelDefinition);
                }

                if (targetObject != null)
                {
                    // Schritt 3: Ausgewählte Attribute hinzufügen oder aktualisieren
                    var attributesToUpdate = new List<string> { "Hist1ObjectId", "HistObjectId", "KeyObjectId", "OriginId", "ObjectId" };
                    // Only the five listed attribute names are handed to CopyAttributesAddOrUpdate
                    // for this origin entry and its definition.
                    source.CopyAttributesAddOrUpdate(targetObject, attributesToUpdate);

                    // Schritt 4: Kopiere alle Column-Nodes vom Zielobjekt unter den Origins-Objektknoten
                    foreach (XmlNode col in targetObject.SelectNodes("Column"))
                    {
                        // The copied columns keep the Ids of the definition, such as
                        // Source.CDB.Personen.Name.
                        XmlNode importedCol = xmlDoc.ImportNode(col, true);
                        source.AppendChild(importedCol);
                    }

                    // Each Mapping's SourceId and TargetId are reduced to their last dot segment
                    // and replaced by the full Id of a column ending in that segment. Example:
                    // SourceId p.Name with a definition column Source.CDB.Personen.Name becomes
                    // Source.CDB.Personen.Name.
                    foreach (XmlNode mapping in source.SelectNodes("Mapping"))
                    {
                        XmlAttribute sourceIdMappingAttribute = mapping.GetAttributeIgnoreCase("SourceId");
                        XmlAttribute targetIdMappingAttribute = mapping.GetAttributeIgnoreCase("TargetId");

                        if (sourceIdMappingAttribute != null && targetIdMappingAttribute != null)
                        {
                            string sourceIdSuffix = sourceIdMappingAttribute.Value.Split('.').Last();
                            string targetIdSuffix = targetIdMappingAttribute.Value.Split('.').Last();

                            // SourceId is resolved against the definition's columns, TargetId
                            // against the columns of the object that owns this Origins element.
                            XmlNode foundSourceIdColumn = targetObject.SelectNodes("Column").Cast<XmlNode>().FirstOrDefault(col => col.GetAttributeValueIgnoreCase("Id").EndsWith("." + sourceIdSuffix));
                            // source.ParentNode is the Origins element because of the XPath above,
                            // and its parent is the owning Object; the ?. only guards that
                            // grandparent.
                            XmlNode foundTargetIdColumn = (source.ParentNode.ParentNode?.SelectNodes("Column").Cast<XmlNode>().FirstOrDefault(col => col.GetAttributeValueIgnoreCase("Id").EndsWith("." + targetIdSuffix)));

                            // A side with no matching column keeps its original value.
                            if (foundSourceIdColumn != null)
                            {
                                sourceIdMappingAttribute.Value = foundSourceIdColumn.GetAttributeValueIgnoreCase("Id");
                            }

                            if (foundTargetIdColumn != null)
                            {
                                targetIdMappingAttribute.Value = foundTargetIdColumn.GetAttributeValueIgnoreCase("Id");
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Update References with missing data based on primary/foreign object Ids
    /// </summary>
    /// <param name="root">Xml Element</param>
    /// <param name="xmlDoc">Xml Document</param>
    private void UpdateReferences(XmlElement root, XmlDocument xmlDoc)
    {
        if (root == null)
        {
            return;
        }

        // Reference elements built by GetReferenceDefinition have only Column children, so all of
        // them qualify here.
        XmlNodeList references = root.SelectNodes("//Reference[not(Object)]");
        foreach (XmlNode reference in references)
        {
            XmlAttribute primaryObjIdAttr = reference.GetAttributeIgnoreCase("PrimaryObjectId");
            if (primaryObjIdAttr != null)
            {
                string primaryId = primaryObjIdAttr.Value;
                // The primary object is looked up by exact Id in the compiled tree first, then in
                // ExistingMetadata, and it must have at least one Column.
                XmlNode targetObject = root.SelectSingleNode($"//Object[@Id='{primaryId}'][Column]");

                if (targetObject == null && this.ExistingMetadata != null)
                {
                    targetObject = this.ExistingMetadata.SelectSingleNode($"//Object[@Id='{primaryId}'][Column]");
                }

                if (targetObject != null)
                {
                    XmlNode importedCol = xmlDoc.ImportNode(targetObject, true);
                    // Although the import copies the whole subtree, RenameNode keeps only its
                    // attributes, so PrimaryObject carries the object's attributes without columns
                    // or other children.
                    XmlElement primaryObjectNode = this.RenameNode(importedCol, "PrimaryObject", xmlDoc, true, false);
                    reference.AppendChild(primaryObjectNode);
                }
            }

            XmlAttribute foreignObjIdAttr = reference.GetAttributeIgnoreCase("ForeignObjectId");
            if (foreignObjIdAttr != null)
            {
                string foreignId = foreignObjIdAttr.Value;
                XmlNode targetObject = root.SelectSingleNode($"//Object[@Id='{foreignId}'][Column]");

                if (targetObject == null && this.ExistingMetadata != null)
                {
                    targetObject = this.ExistingMetadata.SelectSingleNode($"//Object[@Id='{foreignId}'][Column]");
                }

                if (targetObject != null)
                {
                    XmlNode importedCol = xmlDoc.ImportNode(targetObject, true);
                    // The foreign side is built the same way as the primary side, so a reference
                    // can end up with both, one or neither endpoint element.
                    XmlElement foreignObjectNode = this.RenameNode(importedCol, "ForeignObject", xmlDoc, true, false);
                    reference.AppendChild(foreignObjectNode);
                }
            }
        }
    }

    /// <summary>
    /// Replaces the nodes name
    /// </summary>
    /// <param name="node">Node</param>
    /// <param name="newName">New Name of Node</param>
    /// <param name="doc">Document</param>
    /// <param name="copyAttributes">Are Attributes to copy</param>
    /// <param name="copyChildes">Are Childes to copy</param>
    /// <returns>The new element</returns>
    private XmlElement RenameNode(XmlNode node, string newName, XmlDocument doc, bool copyAttributes, bool copyChildes)
    {
        // Builds a new element in doc instead of renaming in place; the source node is left
        // untouched and not replaced in its parent, and the caller inserts the returned element.
        XmlElement newNode = doc.CreateElement(newName);

        if (copyAttributes)
        {
            foreach (XmlAttribute attr in node.Attributes)
            {
                XmlAttribute newAttr = doc.CreateAttribute(attr.Name);
                newAttr.Value = attr.Value;
                newNode.Attributes.Append(newAttr);
            }
        }

        if (copyChildes)
        {
            foreach (XmlNode child in node.ChildNodes)
            {
                // Children are imported deep into doc, so they can come from another document;
                // callers here pass false.
                newNode.AppendChild(doc.ImportNode(child, true));
            }
        }

        return newNode;
    }

    /// <summary>
    /// Setzt die drei Block-Positionsattribute (headerLine/bodyStartLine/lastLine),
    /// falls die aktuelle Grammatik DnAML ist; ansonsten keine Änderung.
    /// </summary>
    /// <param name="element">Xml Element</param>
    /// <param name="node">parseTreeNode from Irony</param>
    /// <param name="source">Source Code</param>
    private void SetBlockPositionAttributes4DnAML(XmlElement element, ParseTreeNode node, string source)
    {
        // Block positions are written only for DnAML; the column, mapping and reference-column
        // positions from NodePositionUtil are set for every grammar.
        if (this.GrammarType == SupportedGrammarType.DnAML)
        {
            NodePositionUtil.SetBlockPositionAttributes(element, node, source);
        }
    }

    /// <summary>
    /// Gets the sources definition element and its sub-elements from parse tree node
    /// </summary>
    /// <param name="node">parseTreeNode from Irony</param>
    /// <param name="xmlDoc">XmlDocument</param>
    /// <returns>parseTree as XmlElement</returns>
    private XmlElement GetSourcesDefinition(ParseTreeNode node, XmlDocument xmlDoc)
    {
        XmlElement sources = null;
        // The Id is the fixed string Sources, so several sources blocks would produce elements
        // with the same Id.
        sources = xmlDoc.CreateElement("Sources");
        sources.SetAttribute("Id", "Sources");
        this.SetBlockPositionAttributes4DnAML(sources, node, this.Source);
        foreach (ParseTreeNode child in node.ChildNodes)
        {
            string parseNodeName;
            // replace empty spaces in grammar token
            if (child.Term.Name.Contains(" "))
            {
                parseNodeName = child.Term.Name.Replace(" ", "_");
            }
            else
            {
                parseNodeName = child.Term.Name;
            }

            // Each entry of sourceDefList is built by GetSourceDefinition and appended in source
            // order.
            if (parseNodeName == "sourceDefList")
            {
                foreach (ParseTreeNode grandChild in child.ChildNodes)
                {
                    XmlElement source = null;
                    source = this.GetSourceDefinition(grandChild, xmlDoc);
                    if (source != null)
                    {
                        if (sources != null)
                        {
                            sources.AppendChild(source);
                        }
                        else
                        {
                            sources = source;
                        }
                    }
                }
            }
        }

        return sources;
    }

    /// <summary>
    /// Gets the source definition element and its sub-elements from parse tree node
    /// </summary>
    /// <param name="node">parseTreeNode from Irony</param>
    /// <param name="xmlDoc">XmlDocument</param>
    /// <returns>parseTree as XmlElement</returns>
    private XmlElement GetSourceDefinition(ParseTreeNode node, XmlDocument xmlDoc)
    {
        XmlElement source = null;
        source = xmlDoc.CreateElement("Source");
        string sourceName = string.Empty;
        this.SetBlockPositionAttributes4DnAML(source, node, this.Source);
        foreach (ParseTreeNode child in node.ChildNodes)
        {
            string parseNodeName;
            // replace empty spaces in grammar token
            if (child.Term.Name.Contains(" "))
            {
                parseNodeName = child.Term.Name.Replace(" ", "_");
            }
            else
            {
                parseNodeName = child.Term.Name;
            }

            if (parseNodeName == "Id")
            {
                sourceName = this.GetLastChildValue(child);
                // Example: an Id token [CDB] gives Id Source.CDB and Name CDB.
                source.SetAttribute("Id", string.Format("Source.{0}", this.EliminationOfQuoteCharacter(sourceName)));
                source.SetAttribute("Name", this.EliminationOfQuoteCharacter(sourceName));
            }
            else if (parseNodeName == "SpecOpt")
            {
                // Options such as flags or key/value pairs become attributes of the Source
                // element.
                this.UpdateSpecialAttributes(ref source, child);
            }
            else if (parseNodeName == "sourceDefObjectList")
            {
                // Only table and view statements become objects; the statement is the first child
                // of each list entry, and other entries are ignored.
                foreach (ParseTreeNode grandChild in child.ChildNodes)
                {
                    if (grandChild.ChildNodes.Count() > 0)
                    {
                        if (grandChild.ChildNodes[0].Term.Name == "createTableStmt" || grandChild.ChildNodes[0].Term.Name == "createViewStmt")
                        {
                            string objType = string.Empty;
                            if (grandChild.ChildNodes[0].Term.Name == "createTableStmt")
                            {
                                objType = "Table";
                            }
                            else if (grandChild.ChildNodes[0].Term.Name == "createViewStmt")
                            {
                                objType = "View";
                            }

                            XmlElement objDef = null;
                            // Objects get parent path Source.<name>, so MergeObjectPath's Source
                            // branch builds their Ids: source CDB with table Personen gives
                            // Source.CDB.Personen. sourceName is read as the loop goes, so the Id
                            // child must come before the object list.
                            string pName = string.Format("Source.{0}", this.EliminationOfQuoteCharacter(sourceName));
                            objDef = this.GetObjectDefinition(grandChild.ChildNodes[0], xmlDoc, objType, pName);
                            if (objDef != null)
                            {
                                if (source != null)
                                {
                                    source.AppendChild(objDef);
                                }
                                else
                                {
                                    source = objDef;
                                }
                            }
                        }
                    }
                }
            }
        }

        return source;
    }

    ///// <summary>
    ///// Gets the consumers definition element and its sub-elements from parse tree node
    ///// </summary>
    ///// <param name="node">parseTreeNode from Irony</param>
    ///// <param name="xmlDoc">XmlDocument</param>
    ///// <returns>parseTree as XmlElement</returns>
    private XmlElement GetConsumersDefinition(ParseTreeNode node, XmlDocument xmlDoc, string parentId = null)
    {
        XmlElement consumers = null;
        consumers = xmlDoc.CreateElement("Consumers");
        // The container Id is the object Id plus .Consumers, for example
        // Source.CDB.Personen.Consumers, or the fixed Consumers without an object Id.
        if (string.IsNullOrEmpty(parentId))
        {
            consumers.SetAttribute("Id", "Consumers");
        }
        else
        {
            consumers.SetAttribute("Id", parentId + ".Consumers");
        }

        this.SetBlockPositionAttributes4DnAML(consumers, node, this.Source);
        foreach (ParseTreeNode child in node.ChildNodes)
        {
            string parseNodeName;
            // replace empty spaces in grammar token
            if (child.Term.Name.Contains(" "))
            {
                parseNodeName = child.Term.Name.Replace(" ", "_");
            }
            else
            {
                parseNodeName = child.Term.Name;
            }

            if (parseNodeName == "consumerDefList")
            {
                // ordinal grows only for entries that produced an element, so consumer Ids stay
                // gapless even when an entry returns null.
                int ordinal = 1;
                foreach (ParseTreeNode grandChild in child.ChildNodes)
                {
                    XmlElement consumer = this.GetConsumerDefinition(grandChild, xmlDoc, consumers.GetAttributeValueIgnoreCase("Id"), @ordinal);
                    if (consumer != null)
                    {
                        consumers.AppendChild(consumer);

                        // increment Ordinal
                        ordinal++;
                    }
                }
            }
        }

        return consumers;
    }

    ///// <summary>
    ///// Gets the consumer definition element and its sub-elements from parse tree node
    ///// </summary>
    ///// <param name="node">parseTreeNode from Irony</param>
    ///// <param name="xmlDoc">XmlDocument</param>
    ///// <returns>parseTree as XmlElement</returns>
    private XmlElement GetConsumerDefinition(ParseTreeNode node, XmlDocument xmlDoc, string parentId, int ordinal)
    {
        XmlElement consumer = null;
        string consumerType = string.Empty;
        string consumerName = string.Empty;
        // Children are read in order: a type keyword creates the element, then a string sets Name
        // and Id; a string or option before any type keyword is dropped, and without a type
        // keyword the method returns null.
        foreach (ParseTreeNode grandChild in node.ChildNodes)
        {
            string parseNodeName;
            // replace empty spaces in grammar token
            if (grandChild.Term.Name.Contains(" "))
            {
                parseNodeName = grandChild.Term.Name.Replace(" ", "_");
            }
            else
            {
                parseNodeName = grandChild.Term.Name;
            }

            if (parseNodeName == "REPORT" || parseNodeName == "API" || parseNodeName == "EXPORT" || parseNodeName == "TABLE" || parseNodeName == "VIEW")
            {
                consumerType = parseNodeName;
                consumer = xmlDoc.CreateElement("Consumer");
                consumer.SetAttribute("Type", consumerType);
            }
            else if (parseNodeName == "string")
            {
                consumerName = this.GetLastChildValue(grandChild);
                if (consumer != null)
                {
                    consumer.SetAttribute("Name", consumerName);
                    // Example: parentId X.Consumers and ordinal 2 give Id X.Consumers.2; the
                    // consumer name is not part of the Id.
                    string objId = string.Format("{0}.{1}", parentId, @ordinal);
                    consumer.SetAttribute("Id", objId);
                }
            }
            else if (parseNodeName == "SpecOpt")
            {
                if (consumer != null)
                {
                    this.UpdateSpecialAttributes(ref consumer, grandChild);
                }
            }
        }

        return consumer;
    }

    ///// <summary>
    ///// Gets the load definition element and its sub-elements from parse tree node
    ///// </summary>
    ///// <param name="node">parseTreeNode from Irony</param>
    ///// <param name="xmlDoc">XmlDocument</param>
    ///// <returns>parseTree as XmlElement</returns>
    private XmlElement GetLoadDefinition(ParseTreeNode node, XmlDocument xmlDoc, string parentId = null)
    {
        XmlElement load = null;
        load = xmlDoc.CreateElement("Load");
        // The load block's Id follows the same scheme, object Id plus .Load, or the fixed Load.
        if (string.IsNullOrEmpty(parentId))
        {
            load.SetAttribute("Id", "Load");
        }
        else
        {
            load.SetAttribute("Id", parentId + ".Load");
        }

        this.SetBlockPositionAttributes4DnAML(load, node, this.Source);
        foreach (ParseTreeNode child in node.ChildNodes)
        {
            string parseNodeName;
            // replace empty spaces in grammar token
            if (child.Term.Name.Contains(" "))
            {
                parseNodeName = child.Term.Name.Replace(" ", "_");
            }
            else
            {
                parseNodeName = child.Term.Name;
            }

            if (parseNodeName == "loadFieldList")
            {
                foreach (ParseTreeNode grandChild in child.ChildNodes)
                {
                    // Each field in loadFieldList appends one child element to load, or nothing if
                    // the field is not recognised.
                    this.ProcessLoadField(load, grandChild, xmlDoc);
                }
            }
        }

        return load;
    }

    private void ProcessLoadField(XmlElement loadElement, ParseTreeNode fieldNode, XmlDocument xmlDoc)
    {
        // A field needs at least a keyword and a value; shorter ones are skipped.
        if (fieldNode.ChildNodes.Count < 2)
        {
            return;
        }

        // The first child's term name chooses the element; the named keywords require exactly two
        // children, so a field with extra parts adds nothing.
        var typeName = fieldNode.ChildNodes[0].Term.Name;
        switch (typeName)
        {
            case "TYPE":
                if (fieldNode.ChildNodes.Count != 2)
                {
                    break;
                }

                var type = this.GetLastChildValue(fieldNode.ChildNodes[1]);
                var typeElem = xmlDoc.CreateElement("Type");
                typeElem.InnerText = type;
                loadElement.AppendChild(typeElem);
                break;

            case "SCHEDULE":
                if (fieldNode.ChildNodes.Count != 2)
                {
                    break;
                }

                var schedule = this.GetLastChildValue(fieldNode.ChildNodes[1]);
                var scheduleElem = xmlDoc.CreateElement("Schedule");
                scheduleElem.InnerText = schedule;
                loadElement.AppendChild(scheduleElem);
                break;

            case "WINDOW":
                if (fieldNode.ChildNodes.Count != 2)
                {
                    break;
                }

                var window = this.GetLastChildValue(fieldNode.ChildNodes[1]);
                var windowElem = xmlDoc.CreateElement("Window");
                windowElem.InnerText = window;
                loadElement.AppendChild(windowElem);
                break;

            case "SLA":
                if (fieldNode.ChildNodes.Count != 2)
                {
                    break;
                }

                var sla = this.GetLastChildValue(fieldNode.ChildNodes[1]);
                var slaElem = xmlDoc.CreateElement("SLA");
                slaElem.InnerText = sla;
                loadElement.AppendChild(slaElem);
                break;

            default:
                // Any other field is taken as a free key/value pair when its first child is an Id;
                // the key, with quotes stripped, becomes the element name.
                if (fieldNode.ChildNodes.Count == 2 && fieldNode.ChildNodes[0].Term.Name == "Id")
                {
                    var nodeName = this.GetLastChildValue(fieldNode.ChildNodes[0]);
                    var valueStr = this.GetLastChildValue(fieldNode.ChildNodes[1]);
                    var element = xmlDoc.CreateElement(this.EliminationOfQuoteCharacter(nodeName));

                    // NULL in any case becomes an empty element marked xsi:nil="true"; true or
                    // false are lower-cased; other values are copied as they are. Example: Retries
                    // = TRUE gives <Retries>true</Retries>.
                    if (valueStr.Equals("NULL", StringComparison.OrdinalIgnoreCase))
                    {
                        element.SetAttribute("xsi:nil", "true");
                        element.IsEmpty = true;
                    }
                    else if (valueStr.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                             valueStr.Equals("false", StringComparison.OrdinalIgnoreCase))
                    {
                        element.InnerText = valueStr.ToLower();
                    }
                    else
                    {
                        element.InnerText = valueStr;
                    }

                    loadElement.AppendChild(element);
                }

                break;
        }
    }
    ///// <summary>
    ///// Gets the documentation definition element and its sub-elements from parse tree node
    ///// </summary>
    ///// <param name="node">parseTreeNode from Irony</param>
    ///// <param name="xmlDoc">XmlDocument</param>
    ///// <returns>parseTree as XmlElement</returns>
    private XmlElement GetDocumentationDefinition(ParseTreeNode node, XmlDocument xmlDoc, string parentId = null)
    {
        XmlElement documentation = null;
        documentation = xmlDoc.CreateElement("Documentation");

        // The Id is the object Id plus .Documentation, or the fixed Documentation when no object
        // Id is known yet.
        if (string.IsNullOrEmpty(parentId))
        {
            documentation.SetAttribute("Id", "Documentation");
        }
        else
        {
            documentation.SetAttribute("Id", parentId + ".Documentation");
        }

        this.SetBlockPositionAttributes4DnAML(documentation, node, this.Source);

        foreach (ParseTreeNode child in node.ChildNodes)
        {
            string parseNodeName;
            // replace empty spaces in grammar token
            if (child.Term.Name.Contains(" "))
            {
                parseNodeName = child.Term.Name.Replace(" ", "_");
            }
            else
            {
                parseNodeName = child.Term.Name;
            }

            // Each of the three sections is added only when its parse node has children, and the
            // sections appear in source order.
            if (parseNodeName == "docBusinessDef")
            {
                if (child.ChildNodes.Count > 0)
                {
                    XmlElement businessSection = this.GetDocumentationSectionDefinition(child, xmlDoc, "Business");
                    if (businessSection != null)
                    {
                        documentation.AppendChild(businessSection);
                    }
                }
            }
            else if (parseNodeName == "docTechnicalDef")
            {
                if (child.ChildNodes.Count > 0)
                {
                    XmlElement technicalSection = this.GetDocumentationSectionDefinition(child, xmlDoc, "Technical");
                    if (technicalSection != null)
                    {
                        documentation.AppendChild(technicalSection);
                    }
                }
            }
            else if (parseNodeName == "docGovernanceDef")
            {
                if (child.ChildNodes.Count > 0)
                {
                    XmlElement governanceSection = this.GetDocumentationSectionDefinition(child, xmlDoc, "Governance");
                    if (governanceSection != null)
                    {
                        documentation.AppendChild(governanceSection);
                    }
                }
            }
        }

        return documentation;
    }
    ///// <summary>
    ///// Gets a documentation section definition element and its sub-elements from parse tree node
    ///// </summary>
    ///// <param name="node">parseTreeNode from Irony</param>
    ///// <param name="xmlDoc">XmlDocument</param>
    ///// <param name="sectionName">Section name (Business, Technical or Governance)</param>
    ///// <returns>parseTree as XmlElement</returns>
    private XmlElement GetDocumentationSectionDefinition(ParseTreeNode node, XmlDocument xmlDoc, string sectionName)
    {
        XmlElement section = null;
        // The element name is the section name passed in (Business, Technical or Governance) and
        // it receives no Id.
        section = xmlDoc.CreateElement(sectionName);
        this.SetBlockPositionAttributes4DnAML(section, node, this.Source);

        foreach (ParseTreeNode child in node.ChildNodes)
        {
            string parseNodeName;
            // replace empty spaces in grammar token
            if (child.Term.Name.Contains(" "))
            {
                parseNodeName = child.Term.Name.Replace(" ", "_");
            }
            else
            {
                parseNodeName = child.Term.Name;
            }

            // All three field-list kinds go through the same ProcessDocumentationField, so any
            // field keyword is accepted in any section.
            if (parseNodeName == "docBusinessFieldList" || parseNodeName == "docTechnicalFieldList" || parseNodeName == "docGovernanceFieldList")
            {
                foreach (ParseTreeNode grandChild in child.ChildNodes)
                {
                    this.ProcessDocumentationField(section, grandChild, xmlDoc);
                }
            }
        }

        return section;
    }
    private void ProcessDocumentationField(XmlElement sectionElement, ParseTreeNode fieldNode, XmlDocument xmlDoc)
    {
        if (fieldNode.ChildNodes.Count < 2)
        {
            return;
        }

        var typeName = fieldNode.ChildNodes[0].Term.Name;
        // Most keywords become plain text elements through ProcessSimpleStringField; VALIDUNTIL,
        // GDPR and DSGVORELEVANT go through ProcessDocFieldValueField, which turns NULL into
        // xsi:nil and normalises true and false; PIIFIELDS becomes a list.
        switch (typeName)
        {
            case "DESCRIPTION":
                this.ProcessSimpleStringField(sectionElement, fieldNode, "Description");
                break;

            case "OWNER":
                this.ProcessSimpleStringField(sectionElement, fieldNode, "Owner");
                break;

            case "STEWARD":
                this.ProcessSimpleStringField(sectionElement, fieldNode, "Steward");
                break;

            case "CATEGORY":
                this.ProcessSimpleStringField(sectionElement, fieldNode, "Category");
                break;

            case "VALIDFROM":
                this.ProcessSimpleStringField(sectionElement, fieldNode, "ValidFrom");
                break;

            case "VALIDUNTIL":
                this.ProcessDocFieldValueField(sectionElement, fieldNode, "ValidUntil", xmlDoc);
                break;

            case "REFRESHCYCLE":
                this.ProcessSimpleStringField(sectionElement, fieldNode, "RefreshCycle");
                break;

            case "DATAQUALITY":
                this.ProcessSimpleStringField(sectionElement, fieldNode, "DataQuality");
                break;

            case "RETENTION":
                this.ProcessSimpleStringField(sectionElement, fieldNode, "Retention");
                break;

            case "PARTITIONKEY":
                this.ProcessSimpleStringField(sectionElement, fieldNode, "PartitionKey");
                break;

            case "CLASSIFICATION":
                this.ProcessSimpleStringField(sectionElement, fieldNode, "Classification");
                break;

            case "PIIFIELDS":
                this.ProcessStringListField(sectionElement, fieldNode, "PIIFields", "Field", xmlDoc);
                break;

            case "GDPR":
                this.ProcessDocFieldValueField(sectionElement, fieldNode, "GDPR", xmlDoc);
                break;

            case "DSGVORELEVANT":
                this.ProcessDocFieldValueField(sectionElement, fieldNode, "DSGVORelevant", xmlDoc);
                break;

            case "APPROVALSTATUS":
                this.ProcessSimpleStringField(sectionElement, fieldNode, "ApprovalStatus");
                break;

            case "APPROVEDBY":
                this.ProcessSimpleStringField(sectionElement, fieldNode, "ApprovedBy");
                break;

            case "APPROVEDDATE":
                this.ProcessSimpleStringField(sectionElement, fieldNode, "ApprovedDate");
                break;

            case "VERSION":
                this.ProcessSimpleStringField(sectionElement, fieldNode, "Version");
                break;

            default:
                // Unknown Id/value fields become an element named after the key, holding the value
                // as text without NULL or boolean handling.
                if (fieldNode.ChildNodes.Count == 2 && fieldNode.ChildNodes[0].Term.Name == "Id")
                {
                    var nodeName = this.GetLastChildValue(fieldNode.ChildNodes[0]);
                    var valueStr = this.GetLastChildValue(fieldNode.ChildNodes[1]);
                    var element = xmlDoc.CreateElement(this.EliminationOfQuoteCharacter(nodeName));
                    element.InnerText = valueStr;
                    sectionElement.AppendChild(element);
                }

                break;
        }
    }

    private void ProcessSimpleStringField(XmlElement parentElement, ParseTreeNode fieldNode, string elementName)
    {
        // Requires exactly a keyword and a value; the parent's OwnerDocument creates the element,
        // so no document has to be passed.
        if (fieldNode.ChildNodes.Count == 2)
        {
            var doc = parentElement.OwnerDocument;
            var val = this.GetLastChildValue(fieldNode.ChildNodes[1]);
            var elem = doc.CreateElement(elementName);
            elem.InnerText = val;
            parentElement.AppendChild(elem);
        }
    }

    private void ProcessDocFieldValueField(XmlElement parentElement, ParseTreeNode fieldNode, string elementName, XmlDocument xmlDoc)
    {
        if (fieldNode.ChildNodes.Count == 2)
        {
            var valueStr = this.GetLastChildValue(fieldNode.ChildNodes[1]);
            var element = xmlDoc.CreateElement(elementName);

            // Same NULL, true and false handling as free load fields: NULL gives an empty nil
            // element, booleans are lower-cased.
            if (valueStr.Equals("NULL", StringComparison.OrdinalIgnoreCase))
            {
                element.SetAttribute("xsi:nil", "true");
                element.IsEmpty = true;
            }
            else if (valueStr.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                     valueStr.Equals("false", StringComparison.OrdinalIgnoreCase))
            {
                element.InnerText = valueStr.ToLower();
            }
            else
            {
                element.InnerText = valueStr;
            }

            parentElement.AppendChild(element);
        }
    }

    private void ProcessStringListField(XmlElement parentElement, ParseTreeNode fieldNode, string elementName, string itemElementName, XmlDocument xmlDoc)
    {
        // The list element is appended even when no docStringList child is found, producing an
        // empty element; only string children of the list become items.
        if (fieldNode.ChildNodes.Count >= 2)
        {
            var listElement = xmlDoc.CreateElement(elementName);
            // The list is located by term name among the direct children, not by position.
            var listNode = fieldNode.ChildNodes.FirstOrDefault(n => n.Term.Name == "docStringList");
            if (listNode != null)
            {
                foreach (var child in listNode.ChildNodes)
                {
                    if (child.Term.Name == "string")
                    {
                        var itemElem = xmlDoc.CreateElement(itemElementName);
                        itemElem.InnerText = this.GetLastChildValue(child);
                        listElement.AppendChild(itemElem);
                    }
                }
            }

            parentElement.AppendChild(listElement);
        }
    }

    ///// <summary>
    ///// Gets the glossary definition element and its sub-elements from parse tree node
    ///// </summary>
    ///// <param name="node">parseTreeNode from Irony</param>
    ///// <param name="xmlDoc">XmlDocument</param>
    ///// <returns>parseTree as XmlElement</returns>
    private XmlElement GetGlossaryDefinition(ParseTreeNode node, XmlDocument xmlDoc)
    {
        XmlElement glossary = null;
        glossary = xmlDoc.CreateElement("Glossary");
        // The Id is fixed, so all terms below share the Glossary.Term prefix.
        glossary.SetAttribute("Id", "Glossary");
        this.SetBlockPositionAttributes4DnAML(glossary, node, this.Source);
        foreach (ParseTreeNode child in node.ChildNodes)
        {
            string parseNodeName;
            // replace empty spaces in grammar token
            if (child.Term.Name.Contains(" "))
            {
                parseNodeName = child.Term.Name.Replace(" ", "_");
            }
            else
            {
                parseNodeName = child.Term.Name;
            }

            if (parseNodeName == "SpecOpt")
            {
                // Options on the glossary itself become attributes of the Glossary element.
                this.UpdateSpecialAttributes(ref glossary, child);
            }
            else if (parseNodeName == "glossaryTermList")
            {
                foreach (ParseTreeNode grandChild in child.ChildNodes)
                {
                    XmlElement glossaryTerm = null;
                    glossaryTerm = this.GetGlossaryTermDefinition(grandChild, xmlDoc);
                    if (glossaryTerm != null)
                    {
                        glossary.AppendChild(glossaryTerm);
                    }
                }
            }
        }

        return glossary;
    }

    ///// <summary>
    ///// Gets the glossary term definition element and its sub-elements from parse tree node
    ///// </summary>
    ///// <param name="node">parseTreeNode from Irony</param>
    ///// <param name="xmlDoc">XmlDocument</param>
    ///// <returns>parseTree as XmlElement</returns>
    private XmlElement GetGlossaryTermDefinition(ParseTreeNode node, XmlDocument xmlDoc)
    {
        XmlElement term = null;
        term = xmlDoc.CreateElement("Term");
        string termName = string.Empty;
        this.SetBlockPositionAttributes4DnAML(term, node, this.Source);

        foreach (ParseTreeNode child in node.ChildNodes)
        {
            string parseNodeName;
            // replace empty spaces in grammar token
            if (child.Term.Name.Contains(" "))
            {
                parseNodeName = child.Term.Name.Replace(" ", "_");
            }
            else
            {
                parseNodeName = child.Term.Name;
            }

            if (parseNodeName == "Id")
            {
                termName = this.GetLastChildValue(child);
                // Example: term Customer gives Id Glossary.Term.Customer and Name Customer.
                term.SetAttribute("Id", string.Format("Glossary.Term.{0}", this.EliminationOfQuoteCharacter(termName)));
                term.SetAttribute("Name", this.EliminationOfQuoteCharacter(termName));
            }
            else if (parseNodeName == "glossaryTermExtends")
            {
                if (child.ChildNodes.Count == 2)
                {
                    // Extends is read from the second child, the part after the keyword, with
                    // quotes stripped.
                    var extendsValue = this.GetLastChildValue(child.ChildNodes[1]);
                    term.SetAttribute("Extends", this.EliminationOfQuoteCharacter(extendsValue));
                }
            }
            else if (parseNodeName == "SpecOpt")
            {
                this.UpdateSpecialAttributes(ref term, child);
            }
            else if (parseNodeName == "glossaryTermFieldList")
            {
                foreach (ParseTreeNode grandChild in child.ChildNodes)
                {
                    this.ProcessGlossaryTermField(term, grandChild, xmlDoc);
                }
            }
        }

        return term;
    }

    private void ProcessGlossaryTermField(XmlElement termDef, ParseTreeNode fieldNode, XmlDocument xmlDoc)
    {
        if (fieldNode.ChildNodes.Count < 2)
        {
            return;
        }

        string typeName = fieldNode.ChildNodes[0].Term.Name;
        switch (typeName)
        {
            case "DEFINITION":
                if (fieldNode.ChildNodes.Count != 2)
                {
                    break;
                }

                var definition = this.GetLastChildValue(fieldNode.ChildNodes[1]);
                // DEFINITION and OWNER become attributes of Term, so a repeated one overwrites the
                // earlier value; SYNONYMS and RELATEDTERMS become child lists.
                termDef.SetAttribute("Definition", definition);
                break;

            case "OWNER":
                if (fieldNode.ChildNodes.Count != 2)
                {
                    break;
                }

                var owner = this.GetLastChildValue(fieldNode.ChildNodes[1]);
                termDef.SetAttribute("Owner", owner);
                break;

            case "SYNONYMS":
                if (fieldNode.ChildNodes.Count < 2)
                {
                    break;
                }

                // An empty Synonyms element is appended even when no string list is present.
                var synonyms = xmlDoc.CreateElement("Synonyms");
                var synList = fieldNode.ChildNodes.FirstOrDefault(n => n.Term.Name == "docStringList");
                if (synList != null)
                {
                    foreach (var child in synList.ChildNodes)
                    {
                        if (child.Term.Name == "string")
                        {
                            var synElem = xmlDoc.CreateElement("Synonym");
                            synElem.InnerText = this.GetLastChildValue(child);
                            synonyms.AppendChild(synElem);
                        }
                    }
                }

                termDef.AppendChild(synonyms);
                break;

            case "RELATEDTERMS":
                if (fieldNode.ChildNodes.Count < 2)
                {
                    break;
                }

                var relatedTerms = xmlDoc.CreateElement("RelatedTerms");
                var relList = fieldNode.ChildNodes.FirstOrDefault(n => n.Term.Name == "docStringList");
                if (relList != null)
                {
                    foreach (var child in relList.ChildNodes)
                    {
                        if (child.Term.Name == "string")
                        {
                            var relElem = xmlDoc.CreateElement("RelatedTerm");
                            relElem.InnerText = this.GetLastChildValue(child);
                            relatedTerms.AppendChild(relElem);
                        }
                    }
                }

                termDef.AppendChild(relatedTerms);
                break;

            default:
                if (fieldNode.ChildNodes.Count == 2 && fieldNode.ChildNodes[0].Term.Name == "Id")
                {
                    var propName = this.GetLastChildValue(fieldNode.ChildNodes[0]);
                    var propValue = this.GetLastChildValue(fieldNode.ChildNodes[1]);
                    // Unknown Id/value fields become attributes named after the key, so a key
                    // equal to Id or Name overwrites those attributes.
                    termDef.SetAttribute(this.EliminationOfQuoteCharacter(propName), propValue);
                }

                break;
        }
    }

    ///// <summary>
    ///// Gets the folder definition element and its sub-elements from parse tree node
    ///// </summary>
    ///// <param name="node">parseTreeNode from Irony</param>
    ///// <param name="xmlDoc">XmlDocument</param>
    ///// <returns>parseTree as XmlElement</returns>
    private XmlElement GetFolderDefinition(ParseTreeNode node, XmlDocument xmlDoc)
    {
        XmlElement folder = null;
        string folderName = string.Empty;
        // A first pass finds the folder's Id so the element can be named after it before any other
        // child is processed; the second pass skips that Id.
        foreach (ParseTreeNode child in node.ChildNodes)
        {
            string parseNodeName;
            // replace empty spaces in grammar token
            if (child.Term.Name.Contains(" "))
            {
                parseNodeName = child.Term.Name.Replace(" ", "_");
            }
            else
            {
                parseNodeName = child.Term.Name;
            }

            if (parseNodeName == "Id")
            {
                folderName = this.GetLastChildValue(child);

                break;
            }
        }

        if (!string.IsNullOrEmpty(folderName))
        {
            // The folder element is named after the folder: Id Staging gives <Staging Id="Staging"
            // Name="Staging" IsFolder="1">; without an Id it is <Folder>.
            folder = xmlDoc.CreateElement(folderName);
            folder.SetAttribute("Id", this.EliminationOfQuoteCharacter(folderName));
            folder.SetAttribute("Name", this.EliminationOfQuoteCharacter(folderName));
        }
        else
        {
            folder = xmlDoc.CreateElement("Folder");
        }

        folder.SetAttribute("IsFolder", "1");
        this.SetBlockPositionAttributes4DnAML(folder, node, this.Source);
        foreach (ParseTreeNode child in node.ChildNodes)
        {
            string parseNodeName;
            // replace empty spaces in grammar token
            if (child.Term.Name.Contains(" "))
            {
                parseNodeName = child.Term.Name.Replace(" ", "_");
            }
            else
            {
                parseNodeName = child.Term.Name;
            }

            if (parseNodeName == "Id")
            {
                continue;
            }
            else if (parseNodeName == "SpecOpt")
            {
                this.UpdateSpecialAttributes(ref folder, child);
            }
            else if (parseNodeName == "folderDefObjectList")
            {
                foreach (ParseTreeNode grandChild in child.ChildNodes)
                {
                    if (grandChild.ChildNodes.Count() > 0)
                    {
                        if (grandChild.ChildNodes[0].Term.Name == "createTableStmt" || grandChild.ChildNodes[0].Term.Name == "createViewStmt")
                        {
                            string objType = string.Empty;
                            if (grandChild.ChildNodes[0].Term.Name == "createTableStmt")
                            {
                                objType = "Table";
                            }
                            else if (grandChild.ChildNodes[0].Term.Name == "createViewStmt")
                            {
                                objType = "View";
                            }

                            XmlElement objDef = null;
                            // Objects inside a folder pass folderName as the parent path, so
                            // MergeObjectPath takes its non-Source branch: folder Staging with
                            // table dbo.Customer gives Id Staging.dbo.Customer.
                            objDef = this.GetObjectDefinition(grandChild.ChildNodes[0], xmlDoc, objType, folderName);
                            if (objDef != null)
                            {
                                if (folder != null)
                                {
                                    folder.AppendChild(objDef);
                                }
                                else
                                {
                                    folder = objDef;
                                }
                            }
                        }
                    }
                }
            }
        }

        return folder;
    }

    ///// <summary>
    ///// Gets the references definition element and its sub-elements from parse tree node
    ///// </summary>
    ///// <param name="node">parseTreeNode from Irony</param>
    ///// <param name="xmlDoc">XmlDocument</param>
    ///// <returns>parseTree as XmlElement</returns>
    private XmlElement GetReferencesDefinition(string objId, ParseTreeNode node, XmlDocument xmlDoc)
    {
        XmlElement references = null;
        references = xmlDoc.CreateElement("References");

        // With an object Id the container gets Id <objId>.References for references written inside
        // that object; without one it gets the fixed References.
        if (string.IsNullOrEmpty(objId))
        {
            references.SetAttribute("Id", "References");
        }
        else
        {
            references.SetAttribute("Id", objId + ".References");
        }

        this.SetBlockPositionAttributes4DnAML(references, node, this.Source);

        foreach (ParseTreeNode child in node.ChildNodes)
        {
            string parseNodeName;
            // replace empty spaces in grammar token
            if (child.Term.Name.Contains(" "))
            {
                parseNodeName = child.Term.Name.Replace(" ", "_");
            }
            else
            {
                parseNodeName = child.Term.Name;
            }

            if (parseNodeName == "refStmtList")
            {
                foreach (ParseTreeNode grandChild in child.ChildNodes)
                {
                    XmlElement reference = null;

                    // Passing an empty parentName, not null, keeps the ParentName property out of
                    // the object Ids inside the reference.
                    reference = this.GetReferenceDefinition(grandChild, xmlDoc, references.GetAttributeValueIgnoreCase("Id"), "");
                    if (reference != null)
                    {
                        if (references != null)
                        {
                            references.AppendChild(reference);
                        }
                        else
                        {
                            references = reference;
                        }
                    }
                }

                continue;
            }
            else if (parseNodeName == "SpecOpt")
            {
                this.UpdateSpecialAttributes(ref references, child);
                continue;
            }
        }

        return references;
    }

    ///// <summary>
    ///// Gets the reference definition element and its sub-elements from parse tree node
    ///// </summary>
    ///// <param name="node">parseTreeNode from Irony</param>
    ///// <param name="xmlDoc">XmlDocument</param>
    ///// <param name="referencesId">Id of the surrounding References element</param>
    ///// <param name="parentName">Parent name for the object ids</param>
    ///// <returns>parseTree as XmlElement</returns>
    private XmlElement GetReferenceDefinition(ParseTreeNode node, XmlDocument xmlDoc, string referencesId, string parentName = null)
    {
        XmlElement reference = null;
        reference = xmlDoc.CreateElement("Reference");
        string referenceId = string.Empty;
        // The Id starts empty and is filled in after all children are read, because it is composed
        // from ReferenceName, PrimaryObjectId and ForeignObjectId.
        reference.SetAttribute("Id", referenceId);
        this.SetBlockPositionAttributes4DnAML(reference, node, this.Source);
        foreach (ParseTreeNode child in node.ChildNodes)
        {
            if (child.Term.Name == "refName")
            {
                if (child.ChildNodes.Count() > 0)
                {
                    string referenceName = this.EliminationOfQuoteCharacter(this.GetLastChildValue(child));
                    if (!string.IsNullOrEmpty(referenceName))
                    {
                        reference.SetAttribute("ReferenceName", referenceName);
                    }
                }
            }
            else if (child.Term.Name == "refForeignKeyBaseTable")
            {
                if (child.ChildNodes.Count() > 0 && child.ChildNodes.Count() == 2)
                {
                    // The object name is the second child, after the keyword. A null parentName
                    // falls back to ParentName, and a leading dot left by an empty prefix is
                    // removed: empty prefix and Orders give Orders, prefix Core gives Core.Orders.
                    string foreignObjectId = string.Format("{0}.{1}", parentName == null ? this.ParentName : parentName, this.EliminationOfQuoteCharacter(this.GetLastChildValue(child.ChildNodes[1])));
                    if (foreignObjectId.StartsWith("."))
                    {
                        foreignObjectId = foreignObjectId.Substring(1);
                    }

                    reference.SetAttribute("ForeignObjectId", foreignObjectId);
                }
            }
            else if (child.Term.Name == "refPrimaryKeyBaseTable")
            {
                if (child.ChildNodes.Count() > 0 && child.ChildNodes.Count() == 2)
                {
                    string primaryObjectId = string.Format("{0}.{1}", parentName == null ? this.ParentName : parentName, this.EliminationOfQuoteCharacter(this.GetLastChildValue(child.ChildNodes[1])));
                    if (primaryObjectId.StartsWith("."))
                    {
                        primaryObjectId = primaryObjectId.Substring(1);
                    }

                    reference.SetAttribute("PrimaryObjectId", primaryObjectId);
                }
            }
            else if (child.Term.Name == "refSubstitute")
            {
                if (child.ChildNodes.Count() == 2 && child.ChildNodes[1].Term.Name == "refSubstituteValue")
                {
                    // The substitute value is stored as read from the tree, without quote
                    // stripping.
                    string substituteValue = this.GetLastChildValue(child.ChildNodes[1]);
                    if (!string.IsNullOrEmpty(substituteValue))
                    {
                        reference.SetAttribute("SubstituteValue", substituteValue);
                    }
                }
            }
            else if (child.Term.Name == "refInferredMember")
            {
                // An empty refInferredMember node gives 0; a non-empty one gives 1 only when its
                // first child is the INFERREDMEMBER keyword, and otherwise no attribute is set.
                if (child.ChildNodes.Count() > 0)
                {
                    if (child.ChildNodes[0].Term.Name == "INFERREDMEMBER")
                    {
                        reference.SetAttribute("InferredMember", "1");
                    }
                }
                else
                {
                    reference.SetAttribute("InferredMember", "0");
                }
            }
            else if (child.Term.Name == "SpecOpt")
            {
                this.UpdateSpecialAttributes(ref reference, child);
            }
            else if (child.Term.Name == "refFieldDefList" && child.ChildNodes.Count() > 0)
            {
                // Each field definition becomes one Column; position counts the parts seen so far,
                // so the part at position 0 is the foreign side and later parts belong to the
                // primary side.
                foreach (ParseTreeNode fieldDef in child.ChildNodes)
                {
                    XmlElement column = null;
                    column = xmlDoc.CreateElement("Column");
                    bool isBetween = false;
                    bool firstPrimaryColumnSet = false;
                    int position = 0;
                    foreach (ParseTreeNode part in fieldDef.ChildNodes)
                    {
                        // An Id at position 0 is the foreign column; after BETWEEN the first and
                        // second Ids are the two bounds; any other later Id is the primary column.
                        // Example: CustId = Id gives ForeignColumnName CustId and
                        // PrimaryColumnName Id.
                        if (part.Term.Name == "Id")
                        {
                            if (position == 0)
                            {
                                string foreignColumnName = this.EliminationOfQuoteCharacter(this.GetLastChildValue(part));
                                if (!string.IsNullOrEmpty(foreignColumnName))
                                {
                                    column.SetAttribute("ForeignColumnName", foreignColumnName);
                                }
                            }
                            else if (isBetween)
                            {
                                if (!firstPrimaryColumnSet)
                                {
                                    string firstPrimaryColumnName = this.EliminationOfQuoteCharacter(this.GetLastChildValue(part));
                                    if (!string.IsNullOrEmpty(firstPrimaryColumnName))
                                    {
                                        column.SetAttribute("FirstPrimaryColumnName", firstPrimaryColumnName);
                                    }

                                    firstPrimaryColumnSet = true;
                                }
                                else
                                {
                                    string secondPrimaryColumnName = this.EliminationOfQuoteCharacter(this.GetLastChildValue(part));
                                    if (!string.IsNullOrEmpty(secondPrimaryColumnName))
                                    {
                                        column.SetAttribute("SecondPrimaryColumnName", secondPrimaryColumnName);
                                    }
                                }
                            }
                            else
                            {
                                string primaryColumnName = this.EliminationOfQuoteCharacter(this.GetLastChildValue(part));
                                if (!string.IsNullOrEmpty(primaryColumnName))
                                {
                                    column.SetAttribute("PrimaryColumnName", primaryColumnName);
                                }
                            }
                        }
                        else if (part.Term.Name == "string")
                        {
                            // A string at position 0 is a foreign constant with quotes stripped; a
                            // string at position 2, right after the operator, is the primary
                            // constant and keeps its quotes.
                            if (position == 0)
                            {
                                string foreignConstant = this.EliminationOfQuoteCharacter(this.GetLastChildValue(part));
                                if (!string.IsNullOrEmpty(foreignConstant))
                                {
                                    column.SetAttribute("ForeignConstant", foreignConstant);
                                }
                            }
                            else if (position == 2)
                            {
                                string primaryConstant = this.GetLastChildValue(part);
                                if (!string.IsNullOrEmpty(primaryConstant))
                                {
                                    column.SetAttribute("PrimaryConstant", primaryConstant);
                                }
                            }
                        }
                        else if (part.Term.Name == "refComparisonOperator")
                        {
                            string comparisonOperator = this.GetLastChildValue(part);
                            if (!string.IsNullOrEmpty(comparisonOperator))
                            {
                                column.SetAttribute("ComparisonOperator", comparisonOperator);
                            }
                        }
                        else if (part.Term.Name == "BETWEEN")
                        {
                            column.SetAttribute("ComparisonOperator", "between");
                            isBetween = true;
                        }
                        else if (part.Term.Name == "refFieldDefExp")
                        {
                            if (part.ChildNodes.Count() == 2)
                            {
                                string expression = string.Empty;
                                // Other grammars pass the expression through
                                // EliminationOfQuoteCharacter, which removes every bracket, quote
                                // and backtick in it, not only an outer pair; DnAML keeps the
                                // expression as read.
                                if (this.GrammarType != SupportedGrammarType.DnAML)
                                {
                                    expression = this.EliminationOfQuoteCharacter(this.GetLastChildValue(part.ChildNodes[1]));
                                }
                                else
                                {
                                    expression = this.GetLastChildValue(part.ChildNodes[1]);
                                }

                                if (!string.IsNullOrEmpty(expression))
                                {
                                    column.SetAttribute("Expression", expression);
                                }
                            }
                        }
                        else if (part.Term.Name == "SpecOpt" && part.ChildNodes.Count() > 0)
                        {
                            this.UpdateSpecialAttributes(ref column, part);
                        }

                        position++;
                    }

                    // Column positions are set for every grammar, while the reference's own block
                    // positions are DnAML only.
                    NodePositionUtil.SetColumnPositionAttributes(column, fieldDef, this.Source);
                    reference.AppendChild(column);
                }
            }
        }

        if (string.IsNullOrEmpty(referenceId))
        {
            referenceId = referencesId + ".";
            if (reference.HasAttribute("ReferenceName") && reference.HasAttribute("PrimaryObjectId") && reference.HasAttribute("ForeignObjectId"))
            {
                // Example: container References, ForeignObjectId Sales.Orders, PrimaryObjectId
                // Sales.Customer and ReferenceName FK1 give
                // References.Sales.Orders_Sales_Customer_FK1; only the primary Id has its dots
                // replaced.
                referenceId += string.Format("{0}_{1}_{2}", reference.GetAttributeValueIgnoreCase("ForeignObjectId"), reference.GetAttributeValueIgnoreCase("PrimaryObjectId").Replace(".", "_"), reference.GetAttributeValueIgnoreCase("ReferenceName"));
            }
            else if (reference.HasAttribute("PrimaryObjectId") && reference.HasAttribute("ForeignObjectId"))
            {
                referenceId += string.Format("{0}_{1}", reference.GetAttributeValueIgnoreCase("ForeignObjectId"), reference.GetAttributeValueIgnoreCase("PrimaryObjectId").Replace(".", "_"));
            }
            else
            {
                // Without both object Ids a random Guid is used, so such a reference gets a
                // different Id on every compile.
                referenceId += Guid.NewGuid().ToString();
            }

            reference.SetAttribute("Id", referenceId);
        }

        // Column Ids extend the reference Id with each column name present, dots replaced by
        // underscores, and a 1-based ordinal, e.g. <referenceId>.CustId.Id.1; the ordinal keeps
        // columns with the same names apart.
        int ordinal = 1;
        foreach (XmlElement columnElement in reference.ChildNodes)
        {
            string columnId = referenceId;
            if (columnElement.NodeType == XmlNodeType.Element && columnElement.Name.Equals("Column", StringComparison.CurrentCultureIgnoreCase))
            {
                if (columnElement.HasAttributeIgnoreCase("ForeignColumnName"))
                {
                    columnId = columnId + "." + columnElement.GetAttributeValueIgnoreCase("ForeignColumnName").Replace(".", "_");
                }

                if (columnElement.HasAttributeIgnoreCase("PrimaryColumnName"))
                {
                    columnId = columnId + "." + columnElement.GetAttributeValueIgnoreCase("PrimaryColumnName").Replace(".", "_");
                }

                if (columnElement.HasAttributeIgnoreCase("FirstPrimaryColumnName"))
                {
                    columnId = columnId + "." + columnElement.GetAttributeValueIgnoreCase("FirstPrimaryColumnName").Replace(".", "_");
                }

                if (columnElement.HasAttributeIgnoreCase("SecondPrimaryColumnName"))
                {
                    columnId = columnId + "." + columnElement.GetAttributeValueIgnoreCase("SecondPrimaryColumnName").Replace(".", "_");
                }

                columnId += $".{ordinal}";
                ordinal++;
                if (!string.IsNullOrWhiteSpace(columnId))
                {
                    columnElement.SetAttribute("Id", columnId);
                }
            }
        }

        return reference;
    }

    /// <summary>
    /// Merges the last segment of a parent path with the full segment path of a child.
    /// Example:
    /// MergeObjectPath("Source.CDB", "Personen") = "Source.CDB.Personen"
    /// MergeObjectPath("Source.Consumer.CDB", "Personen") = "Source.Consumer.CDB.Personen"
    /// </summary>
    private string MergeObjectPath(string parentPath, string childValue)
    {
        // When one side is empty or blank, the other side is returned with quotes stripped.
        if (string.IsNullOrWhiteSpace(parentPath))
        {
            return this.EliminationOfQuoteCharacter(childValue ?? string.Empty);
        }

        if (string.IsNullOrWhiteSpace(childValue))
        {
            return this.EliminationOfQuoteCharacter(parentPath);
        }

        // 1. Spezielle Behandlung für inkrementellen Source-Pfad
        if (parentPath.StartsWith("Source.", StringComparison.OrdinalIgnoreCase))
        {
            string[] parentParts = parentPath.Split('.');
            string[] childParts = childValue.Split('.');

            int overlap = 0;

            // Abgleich der Segmente: finde längstes Endstück von Parent, das zum Anfang von Child passt
            for (int i = Math.Min(parentParts.Length, childParts.Length); i >= 1; i--)
            {
                bool isMatch = true;
                for (int j = 0; j < i; j++)
                {
                    if (!string.Equals(
                        parentParts[parentParts.Length - i + j],
                        childParts[j],
                        StringComparison.OrdinalIgnoreCase))
                    {
                        isMatch = false;
                        break;
                    }
                }

                if (isMatch)
                {
                    overlap = i;
                    break;
                }
            }

            // Verketten: Parent verknüpft den verbliebenen nachlaufenden Teil von Child
            string[] combinedSegments = parentParts.Concat(childParts.Skip(overlap)).ToArray();
            return this.EliminationOfQuoteCharacter(string.Join(".", combinedSegments));
        }

        // 2. Normale Standardbehandlung für andere Consumer-/Referenz-Objekte (Source.Consumer.XXX)
        string[] parentPartsRegular = parentPath.Split('.');
        string[] childPartsRegular = childValue.Split('.');

        // Outside a Source path at most three segments survive: the parent's first segment, a
        // middle segment, and the child's last part. Example: parent Core.Stage with child
        // dbo.Customer gives Core.dbo.Customer; with child Customer it gives Core.Stage.Customer.
        string sourceName = parentPartsRegular[0];
        string consumerName = parentPartsRegular.Length >= 2 ? parentPartsRegular[1] : null;
        string finalChildName = null;

        // For a child of three or more parts, only its second and third segments are kept, so a
        // fourth segment is dropped.
        if (childPartsRegular.Length >= 3)
        {
            consumerName = childPartsRegular[1];
            finalChildName = childPartsRegular[2];
        }
        else if (childPartsRegular.Length == 2)
        {
            consumerName = childPartsRegular[0];
            finalChildName = childPartsRegular[1];
        }
        else if (childPartsRegular.Length == 1)
        {
            finalChildName = childPartsRegular[0];
        }

        string[] result = new[] { sourceName, consumerName, finalChildName }
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .ToArray();

        return this.EliminationOfQuoteCharacter(string.Join(".", result));
    }

    ///// <summary>
    ///// Gets the object definition element and its sub-elements from parse tree node
    ///// </summary>
    ///// <param name="node">parseTreeNode from Irony</param>
    ///// <param name="xmlDoc">XmlDocument</param>
    ///// <returns>parseTree as XmlElement</returns>
    private XmlElement GetObjectDefinition(ParseTreeNode node, XmlDocument xmlDoc, string objectType = "Table", string parentName = null)
    {
        XmlElement obj = null;
        XmlElement columns = null;
        XmlElement origins = null;
        XmlElement references = null;
        string objId = string.Empty;
        bool isViewObject = false;

        // <summary>
        // step through the tree
        // </summary>
        obj = xmlDoc.CreateElement("Object");
        // Column names from table-level key constraints are collected here and applied after the
        // loop, once all columns of the object exist.
        List<string> pkDefinition = [];
        // Set once a SELECT's FROM clause has produced an Origins element; it keeps the
        // OriginMetadata step below from adding a second source of origins.
        bool origionsFilledByExistingMetadata = false;

        this.SetBlockPositionAttributes4DnAML(obj, node, this.Source);
        foreach (ParseTreeNode child in node.ChildNodes)
        {
            // Objekt Attribute
            if (child.Term.Name == "SpecOpt")
            {
                this.UpdateSpecialAttributes(ref obj, child);
            }
            else if (child.Term.Name == "Id" && child.ChildNodes.Count() > 0)
            {
                // A parentName argument, given by sources and folders, wins over the ParentName
                // property.
                string parentPath = !string.IsNullOrWhiteSpace(parentName)
                    ? parentName
                    : this.ParentName;

                // With any parent the Id goes through MergeObjectPath; without one it is the
                // dotted name itself with quoting removed, e.g. schema dbo and name Customer give
                // dbo.Customer.
                if (!string.IsNullOrWhiteSpace(this.ParentName) || !string.IsNullOrWhiteSpace(parentName))
                {
                    objId = this.MergeObjectPath(parentPath, this.GetLastChildValue(child));
                }
                else
                {
                    objId = this.EliminationOfQuoteCharacter(string.Format("{0}", this.GetLastChildValue(child)));
                }

                obj.SetAttribute("Id", objId);

                // A one-part name sets ObjectName and TableName or ViewName to the same value; two
                // or three parts are split below, and names with more parts get only Id and
                // ObjectType.
                if (child.ChildNodes.Count() == 1)
                {
                    obj.SetAttribute("ObjectName", this.EliminationOfQuoteCharacter(this.GetLastChildValue(child)));
                    switch (objectType)
                    {
                        case "Table":
                            obj.SetAttribute("TableName", this.EliminationOfQuoteCharacter(this.GetLastChildValue(child)));
                            break;
                        case "View":
                            obj.SetAttribute("ViewName", this.EliminationOfQuoteCharacter(this.GetLastChildValue(child)));
                            isViewObject = true;
                            break;
                        default:
                            break;
                    }
                }
                else if (child.ChildNodes.Count() > 1 && child.ChildNodes.Count() <= 3)
                {
                    // The last entry is the object name and the one before it the schema, while
                    // for three parts the first entry is not stored. Example: sales.Orders gives
                    // SchemaName sales, ObjectName Orders and TableName sales.Orders.
                    List<string> s = this.GetLastChildValueAsList(child);

                    // 2. Segment = Schema (falls vorhanden)
                    if (s.Count() == 3)
                    {
                        Debug.WriteLine($"LOG: 3 Names detected!");
                        string dbString = s[0];
                    }

                    string sch = s.Count() >= 2 ? s[s.Count() - 2] : null;

                    // 3. Segment = Objektname
                    string obj_ = s[s.Count() - 1];

                    // ------------------------
                    // Attribut-Erzeugung
                    // ------------------------
                    string tgt = string.Empty;
                    if (!string.IsNullOrEmpty(sch))
                    {
                        obj.SetAttribute("SchemaName", this.EliminationOfQuoteCharacter(sch));

                        tgt = sch + ".";
                    }

                    if (!string.IsNullOrEmpty(obj_))
                    {
                        obj.SetAttribute("ObjectName", this.EliminationOfQuoteCharacter(obj_));

                        tgt = tgt + obj_;
                    }

                    switch (objectType)
                    {
                        case "Table":
                            obj.SetAttribute("TableName", this.EliminationOfQuoteCharacter(tgt)); break;
                        case "View":
                            obj.SetAttribute("ViewName", this.EliminationOfQuoteCharacter(tgt));
                            isViewObject = true;
                            break;
                        default:
                            break;
                    }
                }

                // ObjectType is written only when an Id child is seen.
                obj.SetAttribute("ObjectType", objectType);
            }

            // documentation
            if (child.Term.Name == "documentationDef" && child.ChildNodes.Count > 0)
            {
                XmlElement _documentation = null;
                // objId is known only after the Id child has been read, so documentation, load,
                // consumer, origin and reference blocks placed before the Id get their fixed
                // default Ids.
                _documentation = this.GetDocumentationDefinition(child, xmlDoc, objId);
                if (_documentation != null && obj != null)
                {
                    obj.AppendChild(_documentation);
                }
            }

            // load
            if (child.Term.Name == "loadDef" && child.ChildNodes.Count > 0)
            {
                XmlElement _load = null;
                _load = this.GetLoadDefinition(child, xmlDoc, objId);
                if (_load != null && obj != null)
                {
                    obj.AppendChild(_load);
                }
            }

            // consumer
            if (child.Term.Name == "consumersDef" && child.ChildNodes.Count > 0)
            {
                XmlElement _consumer = null;
                _consumer = this.GetConsumersDefinition(child, xmlDoc, objId);
                if (_consumer != null && obj != null)
                {
                    obj.AppendChild(_consumer);
                }
            }

            // columns
            if (child.Term.Name == "fieldsDef")
            {
                // Columns may sit inside a fieldsDef wrapper or directly in a fieldDefList; both
                // paths number them from 1 and advance the ordinal for every list entry, so
                // entries that are not fieldDef still use up a number.
                foreach (ParseTreeNode grandChild in child.ChildNodes)
                {
                    if (grandChild.Term.Name == "fieldDefList")
                    {
                        int ordinal = 1;
                        foreach (ParseTreeNode grandGrandChild in grandChild.ChildNodes)
                        {
                            if (grandGrandChild.Term.Name == "fieldDef")
                            {
                                // The object's Id is read for each column, and it is empty if not
                                // yet set, in which case GetColumnDefinition gives the column no
                                // Id.
                                string scopeId = obj.GetAttribute("Id");
                                columns = this.GetColumnDefinition(grandGrandChild, xmlDoc, @ordinal, scopeId);
                                if (columns != null && obj != null)
                                {
                                    obj.AppendChild(columns);
                                }
                            }

                            ordinal++;
                        }
                    }
                }
            }

            if (child.Term.Name == "fieldDefList")
            {
                int ordinal = 1;
                foreach (ParseTreeNode grandChild in child.ChildNodes)
                {
                    // Spalten
                    if (grandChild.Term.Name == "fieldDef")
                    {
                        string scopeId = obj.GetAttribute("Id");
                        columns = this.GetColumnDefinition(grandChild, xmlDoc, @ordinal, scopeId);
                        if (columns != null && obj != null)
                        {
                            obj.AppendChild(columns);
                        }
                    }

                    ordinal++;
                }
            }

            // Names are gathered from the idlistPar of each constraintDef, taking simple
            // identifiers only and preferring the token's Value over its Text.
            if (child.Term.Name == "constraintListOpt")
            {
                foreach (ParseTreeNode grandChild in child.ChildNodes)
                {
                    if (grandChild.Term.Name == "constraintDef")
                    {
                        bool pkTerm = false;
                        bool keyTerm = false;
                        foreach (ParseTreeNode grandGrandChild in grandChild.ChildNodes)
                        {
                            if (grandGrandChild.Term.Name == "constraintTypeOpt")
                            {
                                foreach (ParseTreeNode grandGrandGrandChild in grandGrandChild.ChildNodes)
                                {
                                    if (grandGrandGrandChild.Term.Name == "PRIMARY")
                                    {
                                        pkTerm = true;
                                    }

                                    if (grandGrandGrandChild.Term.Name == "KEY")
                                    {
                                        keyTerm = true;
                                    }

                                    if (grandGrandGrandChild.Term.Name == "idlistPar")
                                    {
                                        foreach (ParseTreeNode grandGrandGrandGrandChild in grandGrandGrandChild.ChildNodes)
                                        {
                                            foreach (ParseTreeNode item in grandGrandGrandGrandChild.ChildNodes)
                                            {
                                                if (item.Term.Name == "Id")
                                                {
                                                    if (item.ChildNodes.Count() > 0)
                                                    {
                                                        if (item.ChildNodes[0].Term.Name == "id_simple")
                                                        {
                                                            if (!string.IsNullOrEmpty(item.ChildNodes[0].Token?.Text))
                                                            {
                                                                var pkName = item.ChildNodes[0].Token?.Value?.ToString() ?? item.ChildNodes[0].Token?.Text;
                                                                pkDefinition.Add(pkName);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // origins mit objOriginsDef
            if (child.Term.Name == "objOriginsDef" && child.ChildNodes.Count() > 0)
            {
                // Explicit origins blocks are built by GetOriginsDefinition with Id
                // <objId>.Origins.
                origins = this.GetOriginsDefinition(objId, child, xmlDoc);
                if (origins != null && obj != null)
                {
                    obj.AppendChild(origins);
                }
            }

            // references
            if (child.Term.Name == "refDef" && child.ChildNodes.Count() > 0)
            {
                references = this.GetReferencesDefinition(objId, child, xmlDoc);
                if (references != null && obj != null)
                {
                    obj.AppendChild(references);
                }
            }

            // selectStmt
            if (child.Term.Name == "selectStmt")
            {
                // columns selected
                int ordinal = 1;
                // A view's SELECT gives its columns from the select list and its Origins from the
                // FROM clause.
                foreach (ParseTreeNode grandChild in child.ChildNodes)
                {
                    if (grandChild.Term.Name == "selList")
                    {
                        // A select list whose first child is not a column item list adds no
                        // columns.
                        if (grandChild.ChildNodes[0].Term.Name != "columnItemList")
                        {
                            continue;
                        }

                        foreach (ParseTreeNode grandGrandChild in grandChild.ChildNodes[0].ChildNodes)
                        {
                            if (grandGrandChild.Term.Name == "columnItem")
                            {
                                string scopeId = obj.GetAttribute("Id");
                                columns = this.GetColumnDefinition(grandGrandChild, xmlDoc, @ordinal, scopeId);
                                if (columns != null && obj != null)
                                {
                                    obj.AppendChild(columns);
                                }
                            }

                            // As with table columns, the ordinal advances for every list entry.
                            ordinal++;
                        }

                        continue;
                    }
                    else if (grandChild.Term.Name == "fromClauseOpt")
                    {
                        // flatten sources
                        origins = null;
                        // A new Origins element is built for each FROM clause: the first table
                        // comes from the idlist child, joined tables from joinChainOptList.
                        origins = xmlDoc.CreateElement("Origins");

                        // compiling id
                        if (string.IsNullOrEmpty(objId))
                        {
                            origins.SetAttribute("Id", "Origins");
                        }
                        else
                        {
                            origins.SetAttribute("Id", objId + ".Origins");
                        }

                        foreach (ParseTreeNode grandGrandChild in grandChild.ChildNodes)
                        {
                            if (grandGrandChild.Term.Name == "idlist")
                            {
                                XmlElement originObject = null;
                                originObject = xmlDoc.CreateElement("Object");

                                foreach (ParseTreeNode grandGrandChild2 in grandGrandChild.ChildNodes)
                                {
                                    if (grandGrandChild2.Term.Name == "Id")
                                    {
                                        if (grandGrandChild2.ChildNodes.Count() > 0)
                                        {
                                            // The origin Id is the parent path, parentName or else
                                            // ParentName, plus the dotted table name with quoting
                                            // removed: parent Core and dbo.Customer give
                                            // Core.dbo.Customer.
                                            originObject.SetAttribute("Id", this.EliminationOfQuoteCharacter(string.Format("{0}.{1}", parentName == null ? this.ParentName : parentName, this.GetLastChildValue(grandGrandChild2))));

                                            if (grandGrandChild2.ChildNodes.Count() == 1)
                                            {
                                                if (grandGrandChild2.ChildNodes[0].Term.Name == "id_simple")
                                                {
                                                    if (!string.IsNullOrEmpty(grandGrandChild2.ChildNodes[0].Token?.Text))
                                                    {
                                                        originObject.SetAttribute("ObjectName", this.EliminationOfQuoteCharacter(grandGrandChild2.ChildNodes[0].Token?.Text));
                                                    }
                                                }
                                            }
                                            else if (grandGrandChild2.ChildNodes.Count() == 2)
                                            {
                                                // For a two-part name, index 0 becomes SchemaName
                                                // and index 1 ObjectName.
                                                for (int i = 0; i < grandGrandChild2.ChildNodes.Count(); i++)
                                                {
                                                    string schClean = string.Empty;
                                                    string attrName = "SchemaName";

                                                    if (!string.IsNullOrEmpty(grandGrandChild2.ChildNodes[i].Token?.Text))
                                                    {
                                                        schClean = this.EliminationOfQuoteCharacter(grandGrandChild2.ChildNodes[i].Token?.Text);
                                                    }

                                                    if (i == 1)
                                                    {
                                                        attrName = "ObjectName";
                                                    }

                                                    originObject.SetAttribute(attrName, this.EliminationOfQuoteCharacter(schClean));
                                                }
                                            }
                                        }
                                    }
                                    else if (grandGrandChild2.Term.Name == "Alias")
                                    {
                                        if (grandGrandChild2.ChildNodes.Count() > 0)
                                        {
                                            if (grandGrandChild2.ChildNodes[0].Term.Name == "id_simple")
                                            {
                                                if (!string.IsNullOrEmpty(grandGrandChild2.ChildNodes[0].Token?.Text))
                                                {
                                                    // The alias lets view columns written as
                                                    // alias.column be matched to this origin later.
                                                    originObject.SetAttribute("AliasName", this.EliminationOfQuoteCharacter(grandGrandChild2.ChildNodes[0].Token?.Text));
                                                }
                                            }
                                        }
                                    }
                                }

                                origins.AppendChild(originObject);

                                continue;
                            }
                            else if (grandGrandChild.Term.Name == "joinChainOptList")
                            {
                                foreach (ParseTreeNode grandGrandGrandChild in grandGrandChild.ChildNodes)
                                {
                                    foreach (ParseTreeNode grandGrandGrandGrandChild in grandGrandGrandChild.ChildNodes)
                                    {
                                        if (grandGrandGrandGrandChild.Term.Name == "joinSource")
                                        {
                                            if (grandGrandGrandGrandChild.ChildNodes[0].Term.Name == "idlist")
                                            {
                                                XmlElement originObject = null;
                                                originObject = xmlDoc.CreateElement("Object");

                                                foreach (ParseTreeNode grandGrandGrandGrandGrandChild in grandGrandGrandGrandChild.ChildNodes[0].ChildNodes)
                                                {
                                                    if (grandGrandGrandGrandGrandChild.Term.Name == "Id")
                                                    {
                                                        if (grandGrandGrandGrandGrandChild.ChildNodes.Count() > 0)
                                                        {
                                                            originObject.SetAttribute("Id", this.EliminationOfQuoteCharacter(string.Format("{0}.{1}", parentName == null ? this.ParentName : parentName, this.GetLastChildValue(grandGrandGrandGrandGrandChild))));

                                                            if (grandGrandGrandGrandGrandChild.ChildNodes.Count() == 1)
                                                            {
                                                                if (grandGrandGrandGrandGrandChild.ChildNodes[0].Term.Name == "id_simple")
                                                                {
                                                                    if (!string.IsNullOrEmpty(grandGrandGrandGrandGrandChild.ChildNodes[0].Token?.Text))
                                                                    {
                                                                        originObject.SetAttribute("ObjectName", this.EliminationOfQuoteCharacter(grandGrandGrandGrandGrandChild.ChildNodes[0].Token?.Text));
                                                                    }
                                                                }
                                                            }
                                                            else if (grandGrandGrandGrandGrandChild.ChildNodes.Count() == 2)
                                                            {
                                                                for (int i = 0; i < grandGrandGrandGrandGrandChild.ChildNodes.Count(); i++)
                                                                {
                                                                    string schClean = string.Empty;
                                                                    string attrName = "SchemaName";

                                                                    if (!string.IsNullOrEmpty(grandGrandGrandGrandGrandChild.ChildNodes[i].Token?.Text))
                                                                    {
                                                                        schClean = this.EliminationOfQuoteCharacter(grandGrandGrandGrandGrandChild.ChildNodes[i].Token?.Text);
                                                                    }

                                                                    if (i == 1)
                                                                    {
                                                                        attrName = "ObjectName";
                                                                    }

                                                                    originObject.SetAttribute(attrName, this.EliminationOfQuoteCharacter(schClean));
                                                                }
                                                            }
                                                        }
                                                    }
                                                    else if (grandGrandGrandGrandGrandChild.Term.Name == "Alias")
                                                    {
                                                        if (grandGrandGrandGrandGrandChild.ChildNodes.Count() > 0)
                                                        {
                                                            if (grandGrandGrandGrandGrandChild.ChildNodes[0].Term.Name == "id_simple")
                                                            {
                                                                if (!string.IsNullOrEmpty(grandGrandGrandGrandGrandChild.ChildNodes[0].Token?.Text))
                                                                {
                                                                    originObject.SetAttribute("AliasName", this.EliminationOfQuoteCharacter(grandGrandGrandGrandGrandChild.ChildNodes[0].Token?.Text));
                                                                }
                                                            }
                                                        }
                                                    }
                                                }

                                                origins.AppendChild(originObject);
                                            }
                                        }
                                    }

                                    continue;
                                }
                            }
                        }

                        // Origins is appended even when the FROM clause yielded no objects.
                        obj.AppendChild(origins);
                        origionsFilledByExistingMetadata = true;
                    }
                }
            }
        }

        // Primary Key
        foreach (string pkName in pkDefinition)
        {
            // Every direct child of obj whose ColumnName equals a collected name, ignoring case,
            // gets IsPK and IsKey 1; SetNamedItem replaces values set earlier by
            // GetColumnDefinition.
            foreach (XmlNode grandChild in obj.ChildNodes)
            {
                string columnName = string.Empty;
                foreach (XmlAttribute attr in grandChild.Attributes)
                {
                    if (attr.Name.ToUpper() == "ColumnName".ToUpper())
                    {
                        columnName = attr.Value;
                    }
                }

                if (columnName.Equals(pkName, StringComparison.CurrentCultureIgnoreCase))
                {
                    // ## Set PK ##
                    XmlAttribute pkAttr = xmlDoc.CreateAttribute("IsPK");
                    pkAttr.Value = "1";
                    grandChild.Attributes.SetNamedItem(pkAttr);

                    // ## Set KEY ##
                    pkAttr = xmlDoc.CreateAttribute("IsKey");
                    pkAttr.Value = "1";
                    grandChild.Attributes.SetNamedItem(pkAttr);
                }
            }
        }

        // Feature "Metadata Present"
        if (isViewObject && this.ExistingMetadata != null)
        {
            string originAliasName = "OriginAliasName";
            string originColumnName = "OriginColumnName";

            HashSet<string> uniqueOriginAliases = [];
            List<(string PreOriginAliasName, string PostOriginColumnName)> aliasToOriginColumnPairs = [];

            foreach (XmlNode objectChild in obj.ChildNodes)
            {
                if (objectChild.Name == "Column")
                {
                    if (objectChild.Attributes[originAliasName] != null)
                    {
                        string preOriginAliasName = objectChild.Attributes[originAliasName].Value;
                        if (!string.IsNullOrEmpty(preOriginAliasName))
                        {
                            uniqueOriginAliases.Add(preOriginAliasName);
                            if (objectChild.Attributes[originColumnName] != null)
                            {
                                string postOriginColumnName = objectChild.Attributes[originColumnName].Value;
                                if (!string.IsNullOrEmpty(postOriginColumnName))
                                {
                                    aliasToOriginColumnPairs.Add((preOriginAliasName, postOriginColumnName));
                                }
                            }
                        }
                    }
                    else
                    {
                        // A column without OriginAliasName is recorded under the alias None, and
                        // it is paired even when OriginColumnName is empty.
                        string preOriginAliasName = "None";
                        uniqueOriginAliases.Add(preOriginAliasName);
                        if (objectChild.Attributes[originColumnName] != null)
                        {
                            string postOriginColumnName = objectChild.Attributes[originColumnName].Value;
                            aliasToOriginColumnPairs.Add((preOriginAliasName, postOriginColumnName));
                        }
                    }
                }
            }

            foreach ((string PreOriginAliasName, string PostOriginColumnName) in aliasToOriginColumnPairs)
            {
                // Only the first Origins child of the view is searched.
                XmlNode originsContainer = obj.SelectSingleNode("Origins");

                if (originsContainer != null)
                {
                    foreach (XmlNode sourceObject in originsContainer.ChildNodes)
                    {
                        string sourceObjectId = string.Empty;
                        if (sourceObject.HasAttributeIgnoreCase("Id"))
                        {
                            sourceObjectId = sourceObject.GetAttributeValueIgnoreCase("Id");
                        }

                        string sourceObjectSchemaName = string.Empty;
                        if (sourceObject.HasAttributeIgnoreCase("SchemaName"))
                        {
                            sourceObjectSchemaName = sourceObject.GetAttributeValueIgnoreCase("SchemaName");
                        }

                        string sourceObjectObjectName = string.Empty;
                        if (sourceObject.HasAttributeIgnoreCase("ObjectName"))
                        {
                            sourceObjectObjectName = sourceObject.GetAttributeValueIgnoreCase("ObjectName");
                        }

                        string sourceObjectAliasName = string.Empty;
                        if (sourceObject.HasAttributeIgnoreCase("AliasName"))
                        {
                            sourceObjectAliasName = sourceObject.GetAttributeValueIgnoreCase("AliasName");
                        }

                        // An origin matches when the alias equals its ObjectName, its AliasName,
                        // or schema.object, all compared exactly.
                        if (sourceObjectObjectName == PreOriginAliasName || sourceObjectAliasName == PreOriginAliasName || $"{sourceObjectSchemaName}.{sourceObjectObjectName}" == PreOriginAliasName)
                        {
                            if (this.ExistingMetadata != null)
                            {
                                // The existing object is searched by Id, then by SchemaName and
                                // ObjectName, then by ObjectName alone; the first hit wins and
                                // comparisons are case-sensitive.
                                XmlElement existingSourceObject = this.FindObjectElement(this.ExistingMetadata.DocumentElement, "Object", "Id", sourceObjectId);
                                if (existingSourceObject == null)
                                {
                                    existingSourceObject = this.FindObjectElement(this.ExistingMetadata.DocumentElement, "Object", "SchemaName", sourceObjectSchemaName, "ObjectName", sourceObjectObjectName);
                                }

                                if (existingSourceObject == null)
                                {
                                    existingSourceObject = this.FindObjectElement(this.ExistingMetadata.DocumentElement, "Object", "ObjectName", sourceObjectObjectName);
                                }

                                if (existingSourceObject != null)
                                {
                                    XmlElement existingSourceColumn = this.FindObjectElement(existingSourceObject, "Column", "ColumnName", PostOriginColumnName);
                                    if (existingSourceColumn != null)
                                    {
                                        // The view column is found by alias and origin column,
                                        // then by origin column alone, then by its own ColumnName.
                                        XmlElement newTargetColumn = this.FindObjectElement(obj, "Column", "OriginAliasName", PreOriginAliasName, "OriginColumnName", PostOriginColumnName);
                                        if (newTargetColumn == null)
                                        {
                                            newTargetColumn = this.FindObjectElement(obj, "Column", "OriginColumnName", PostOriginColumnName);
                                        }

                                        if (newTargetColumn == null)
                                        {
                                            newTargetColumn = this.FindObjectElement(obj, "Column", "ColumnName", PostOriginColumnName);
                                        }

                                        if (newTargetColumn != null)
                                        {
                                            // All attributes of the existing column except
                                            // ColumnName and Ordinal are copied onto the view
                                            // column, and its Id is stored as OriginId, so type,
                                            // length and key flags come from the source column.
                                            foreach (XmlAttribute columnAttribute in existingSourceColumn.Attributes)
                                            {
                                                if (columnAttribute.Name != "ColumnName" && columnAttribute.Name != "Ordinal")
                                                {
                                                    if (columnAttribute.Name != "Id")
                                                    {
                                                        newTargetColumn.SetAttribute(columnAttribute.Name, columnAttribute.Value);
                                                    }
                                                    else
                                                    {
                                                        newTargetColumn.SetAttribute("OriginId", columnAttribute.Value);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        // Origins für <Object> nur mit Id Angabe
        bool originsInhaltPreSet = false;

        // Returns true to stop the caller's loop; only an attribute named OriginId, in any case,
        // is handled. The object it names is copied from ExistingMetadata into obj's Origins,
        // which is created when missing, unless an Object with that Id is already inside.
        bool HandleIdAttribute(XmlAttribute attr)
        {
            if (attr.Name.ToUpper() != "ORIGINID")
            {
                return false;
            }

            string idValue = obj.GetAttribute(attr.Name);
            XmlElement existingMetaObObjNodeElementObject = this.FindObjectElement(this.ExistingMetadata.DocumentElement, "Object", "Id", idValue);
            if (existingMetaObObjNodeElementObject == null)
            {
                return true;
            }

            XmlElement originsElement = obj["Origins"];
            if (originsElement == null)
            {
                XmlElement newOriginsElement = xmlDoc.CreateElement("Origins");
                // A new Origins element built without objId gets no Id attribute.
                if (!string.IsNullOrWhiteSpace(objId))
                {
                    newOriginsElement.SetAttribute("Id", objId + ".Origins");
                }

                XmlNode importedNode = xmlDoc.ImportNode(existingMetaObObjNodeElementObject, true);
                newOriginsElement.AppendChild(importedNode);
                obj.AppendChild(newOriginsElement);
                // Marks that origins came from ExistingMetadata, which keeps the OriginMetadata
                // step below from running.
                originsInhaltPreSet = true;
            }
            else
            {
                XmlElement existingInOrigins = this.FindObjectElement(originsElement, "Object", "Id", idValue);
                if (existingInOrigins != null)
                {
                    return true;
                }

                XmlNode importedNode = xmlDoc.ImportNode(existingMetaObObjNodeElementObject, true);
                originsElement.AppendChild(importedNode);
                originsInhaltPreSet = true;
            }

            return true;
        }

        if (this.ExistingMetadata != null && xmlDoc != null)
        {
            foreach (XmlAttribute attr in obj.Attributes)
            {
                if (HandleIdAttribute(attr))
                {
                    break;
                }
            }
        }

        // OriginMetadata is used only when neither the OriginId lookup nor a FROM clause supplied
        // origins, and then for every object built here, tables included.
        if (this.OriginMetadata != null && xmlDoc != null && !originsInhaltPreSet && !origionsFilledByExistingMetadata)
        {
            string originsId = !obj.HasAttribute("Id")
                ? "Origins"
                : obj.GetAttributeValueIgnoreCase("Id") + ".Origins";

            // An Origins element with the expected Id, such as one from GetOriginsDefinition, is
            // reused instead of adding a second one.
            XmlElement originsElement = this.FindObjectElement(obj, "Origins", "Id", originsId);
            bool existedBefore = originsElement != null;
            if (originsElement == null)
            {
                originsElement = xmlDoc.CreateElement("Origins");
                originsElement.SetAttribute("Id", originsId);
            }

            // A document element without Id is not imported, but a new empty Origins element is
            // still appended.
            if (this.OriginMetadata.DocumentElement.HasAttribute("Id"))
            {
                string innerId = this.OriginMetadata.DocumentElement.GetAttributeValueIgnoreCase("Id");
                XmlElement existingInOrigins = this.FindObjectElement(originsElement, "Object", "Id", innerId);
                if (existingInOrigins == null)
                {
                    // The whole document element is imported deep once; the Id check above keeps
                    // it from being added again to a reused Origins.
                    XmlNode importedNode = xmlDoc.ImportNode(this.OriginMetadata.DocumentElement, true);
                    originsElement.AppendChild(importedNode);
                }
            }

            if (!existedBefore)
            {
                obj.AppendChild(originsElement);
            }
        }

        // Same prefix scheme as UpdateObjectWithObjectIdAttributes, but the objects come from
        // ExistingMetadata, here while the object is being built; the later pass finds the same
        // prefix element by Id and does not add a second copy.
        if (this.ExistingMetadata != null)
        {
            foreach (XmlAttribute attr in obj.Attributes)
            {
                if (attr.Name.ToUpper().EndsWith("OBJECTID") && attr.Name.Length > "OBJECTID".Length)
                {
                    string prefix = attr.Name[..^"OBJECTID".Length];

                    // Vollqualifizierten Pfad für den Prefix bilden
                    string prefixFullPath = string.IsNullOrWhiteSpace(objId) ? prefix : objId + "." + prefix;
                    // Example: HistObjectId="Stage.Customer" on an object with Id Core.Customer
                    // looks up Stage.Customer in ExistingMetadata and places a copy under <Hist
                    // Id="Core.Customer.Hist">.
                    string objIdValue = obj.GetAttribute(attr.Name);

                    XmlElement existingObj = this.FindObjectElement(this.ExistingMetadata.DocumentElement, "Object", "Id", objIdValue);
                    if (existingObj != null)
                    {
                        XmlElement prefixElement = this.FindObjectElement(obj, prefix, "Id", prefixFullPath);
                        bool existedBefore = prefixElement != null;
                        if (prefixElement == null)
                        {
                            prefixElement = xmlDoc.CreateElement(prefix);
                            prefixElement.SetAttribute("Id", prefixFullPath);
                        }

                        // Durch rekursive Suche prüfen, ob dieses Objekt schon injiziert wurde (um zigzag duplizierung zu verhindern)
                        if (this.FindObjectElement(prefixElement, "Object", "Id", objIdValue) == null)
                        {
                            XmlNode importedObj = xmlDoc.ImportNode(existingObj, true);
                            prefixElement.AppendChild(importedObj);
                        }

                        if (!existedBefore)
                        {
                            obj.AppendChild(prefixElement);
                        }
                    }
                }
            }
        }

        return obj;
    }

    ///// <summary>
    ///// Gets the origins definition element and its sub-elements from parse tree node
    ///// </summary>
    ///// <param name="node">parseTreeNode from Irony</param>
    ///// <param name="xmlDoc">XmlDocument</param>
    ///// <returns>parseTree as XmlElement</returns>
    private XmlElement GetOriginsDefinition(string objId, ParseTreeNode node, XmlDocument xmlDoc)
    {
        XmlElement origins = null;
        origins = xmlDoc.CreateElement("Origins");

        // The Id follows the object's Id, <objId>.Origins, the same Id that the OriginMetadata
        // step in GetObjectDefinition looks for.
        if (string.IsNullOrEmpty(objId))
        {
            origins.SetAttribute("Id", "Origins");
        }
        else
        {
            origins.SetAttribute("Id", objId + ".Origins");
        }

        this.SetBlockPositionAttributes4DnAML(origins, node, this.Source);

        foreach (ParseTreeNode child in node.ChildNodes)
        {
            string parseNodeName;
            // replace empty spaces in grammar token
            if (child.Term.Name.Contains(" "))
            {
                parseNodeName = child.Term.Name.Replace(" ", "_");
            }
            else
            {
                parseNodeName = child.Term.Name;
            }

            if (parseNodeName == "objOriginsBehaviour")
            {
                // Behaviour
                if (child.ChildNodes.Count() > 0 && child.ChildNodes[0].Term != null)
                {
                    // Behaviour stores the term name of the first child, that is the keyword used,
                    // rather than a token value.
                    origins.SetAttribute("Behaviour", this.EliminationOfQuoteCharacter(child.ChildNodes[0].Term.Name));
                }
            }
            else if (parseNodeName == "SpecOpt")
            {
                this.UpdateSpecialAttributes(ref origins, child);
            }
            else if (parseNodeName == "objOriginDefList")
            {
                // Origins
                foreach (ParseTreeNode grandChild in child.ChildNodes)
                {
                    if (grandChild.Term.Name == "objOriginDef")
                    {
                        XmlElement originDef = null;
                        // Only objOriginDef entries become origin Object elements.
                        originDef = this.GetOriginDefinition(grandChild, xmlDoc);
                        if (originDef != null)
                        {
                            origins.AppendChild(originDef);
                        }
                    }
                }
            }
        }

        return origins;
    }

    ///// <summary>
    ///// Gets the origin definition element and its sub-elements from parse tree node
    ///// </summary>
    ///// <param name="node">parseTreeNode from Irony</param>
    ///// <param name="xmlDoc">XmlDocument</param>
    ///// <returns>parseTree as XmlElement</returns>
    private XmlElement GetOriginDefinition(ParseTreeNode node, XmlDocument xmlDoc)
    {
        XmlElement origin = null;
        string objId = string.Empty;
        origin = xmlDoc.CreateElement("Object");
        this.SetBlockPositionAttributes4DnAML(origin, node, this.Source);
        foreach (ParseTreeNode child in node.ChildNodes)
        {
            if (child.Term.Name == "objOriginsBehaviourLogic")
            {
                // Behaviour Logic
                if (child.ChildNodes.Count() > 0)
                {
                    // Behaviour logic tokens are joined with spaces, not dots.
                    var behaviourLogic = this.GetLastChildValue(child, " ");
                    origin.SetAttribute("BehaviourLogic", behaviourLogic);
                }
            }
            else if (child.Term.Name == "Id")
            {
                // ObjectId
                if (child.ChildNodes.Count() > 0)
                {
                    // objId is set only by the Id child, so mappings read before it get no Id
                    // attribute.
                    objId = this.EliminationOfQuoteCharacter(this.GetLastChildValue(child));
                    origin.SetAttribute("Id", objId);
                }
            }
            else if (child.Term.Name == "objOriginAliasDef")
            {
                // Alias
                if (child.ChildNodes.Count() == 2)
                {
                    // The alias is read from the second child, after the keyword, with quoting
                    // removed.
                    origin.SetAttribute("AliasName", this.EliminationOfQuoteCharacter(this.GetLastChildValue(child.ChildNodes[1])));
                }
            }
            else if (child.Term.Name == "objOriginJoinCondition")
            {
                // Join Condition
                if (child.ChildNodes.Count() > 1 && child.ChildNodes[1].Term.Name == "objOriginJoinConditionList")
                {
                    // Each condition part contributes its first child's tokens joined by spaces
                    // and, for a three-part binExpr, "left op right" with dotted operands; e.g. a
                    // part whose first child holds ON and whose second is a.Id = b.Id gives "ON
                    // a.Id = b.Id".
                    string joinCondition = string.Empty;
                    foreach (ParseTreeNode condPart in child.ChildNodes[1].ChildNodes)
                    {
                        if (condPart.ChildNodes.Count() > 1)
                        {
                            string ds1ConditionPart = this.GetLastChildValue(condPart.ChildNodes[0], " ");
                            string ds2ConditionPart = string.Empty;
                            if (condPart.ChildNodes[1].Term.Name.Equals("binExpr", StringComparison.OrdinalIgnoreCase))
                            {
                                ParseTreeNode binExpr = condPart.ChildNodes[1];
                                if (binExpr.ChildNodes.Count() == 3)
                                {
                                    string ds2LeftSide = this.GetLastChildValue(binExpr.ChildNodes[0], ".");
                                    string ds2Operator = this.GetLastChildValue(binExpr.ChildNodes[1], " ");
                                    string ds2RightSize = this.GetLastChildValue(binExpr.ChildNodes[2], ".");
                                    ds2ConditionPart = $"{ds2LeftSide} {ds2Operator} {ds2RightSize}";
                                }
                            }

                            if (!string.IsNullOrWhiteSpace(ds1ConditionPart) || !string.IsNullOrWhiteSpace(ds2ConditionPart))
                            {
                                string separator = !string.IsNullOrWhiteSpace(ds1ConditionPart) ? " " : string.Empty;
                                joinCondition += ds1ConditionPart + separator + ds2ConditionPart;
                            }
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(joinCondition))
                    {
                        origin.SetAttribute("JoinCondition", joinCondition);
                    }
                }
            }
            else if (child.Term.Name == "SpecOpt")
            {
                this.UpdateSpecialAttributes(ref origin, child);
            }
            else if (child.Term.Name == "objOriginOptDefFieldList" && child.ChildNodes.Count() > 0)
            {
                if (child.ChildNodes[0].Term.Name == "objOriginDefFieldList")
                {
                    // ordinal advances for every field entry, including ones without both SourceId
                    // and TargetId, so mapping Ids can skip numbers, e.g. objId.1 then objId.3.
                    int ordinal = 1;
                    foreach (ParseTreeNode grandChild in child.ChildNodes[0].ChildNodes)
                    {
                        // objOriginDefField
                        string sourceId = string.Empty;
                        string targetId = string.Empty;
                        XmlElement mapping = null;
                        foreach (ParseTreeNode grandGrandChild in grandChild.ChildNodes)
                        {
                            if (grandGrandChild.Term.Name == "SourceId")
                            {
                                sourceId = this.EliminationOfQuoteCharacter(this.GetLastChildValue(grandGrandChild));
                            }
                            else if (grandGrandChild.Term.Name == "TargetId")
                            {
                                targetId = this.EliminationOfQuoteCharacter(this.GetLastChildValue(grandGrandChild));
                            }
                        }

                        // A mapping is created only when both sides are present.
                        if (!string.IsNullOrEmpty(sourceId) && !string.IsNullOrEmpty(targetId))
                        {
                            mapping = xmlDoc.CreateElement("Mapping");
                            if (!string.IsNullOrWhiteSpace(objId))
                            {
                                mapping.SetAttribute("Id", $"{objId}.{ordinal}");
                            }

                            mapping.SetAttribute("SourceId", sourceId);
                            mapping.SetAttribute("TargetId", targetId);
                            NodePositionUtil.SetMappingPositionAttributes(mapping, grandChild, this.Source);
                        }

                        if (mapping != null)
                        {
                            origin.AppendChild(mapping);
                        }

                        ordinal++;
                    }
                }
            }
        }

        return origin;
    }

    ///// <summary>
    ///// Gets the column definition element and its sub-elements from parse tree node
    ///// </summary>
    ///// <param name="node">parseTreeNode from Irony</param>
    ///// <param name="xmlDoc">XmlDocument</param>
    ///// <returns>parseTree as XmlElement</returns>
    private XmlElement GetColumnDefinition(ParseTreeNode node, XmlDocument xmlDoc, int ordinal, string parentId = null)
    {
        XmlElement column = null;
        column = xmlDoc.CreateElement("Column");
        // Column positions are written for every grammar.
        NodePositionUtil.SetColumnPositionAttributes(column, node, this.Source);
        foreach (ParseTreeNode child in node.ChildNodes)
        {
            // Id, ColumnName and Ordinal come from a simple identifier; the Id is parentId.column
            // only when parentId is non-empty.
            if (child.Term.Name == "Id")
            {
                if (child.ChildNodes.Count() > 0)
                {
                    if (child.ChildNodes[0].Term.Name == "id_simple")
                    {
                        if (!string.IsNullOrEmpty(child.ChildNodes[0].Token?.Text))
                        {
                            if (!string.IsNullOrEmpty(parentId))
                            {
                                column.SetAttribute("Id", string.Format("{0}.{1}", parentId, this.EliminationOfQuoteCharacter(this.GetLastChildValue(child.ChildNodes[0]))));
                            }

                            var colNameVal = this.EliminationOfQuoteCharacter(this.GetLastChildValue(child.ChildNodes[0]));

                            column.SetAttribute("ColumnName", this.EliminationOfQuoteCharacter(this.GetLastChildValue(child.ChildNodes[0])));
                            column.SetAttribute("Ordinal", @ordinal.ToString());
                        }
                    }
                }
            }
            else if (child.Term.Name == "typeName")
            {
                if (child.ChildNodes.Count() > 0)
                {
                    if (!string.IsNullOrEmpty(child.ChildNodes[0].Token?.Text))
                    {
                        // The type name is upper-cased and replaced through
                        // UnsuportedDataTypeMapping when listed there; otherwise the upper-case
                        // name is kept, since the failed TryGetValue leaves mappedDataType null.
                        var tntUC = this.GetLastChildValue(child.ChildNodes[0]).ToUpper();
                        if (DataTypeMapping.UnsuportedDataTypeMapping.TryGetValue(tntUC, out var mappedDataType))
                        {
                            tntUC = mappedDataType;
                        }

                        column.SetAttribute("DataType", mappedDataType ?? tntUC);
                    }
                }
            }
            else if (child.Term.Name == "typeParams")
            {
                // One parameter is Length, from an Id child or a raw token such as 50; two are
                // precision and scale, so (18,2) gives NumericPrecision 18 and NumericScale 2;
                // more become attributes named after each term; none applies grammar defaults.
                if (child.ChildNodes.Count() == 1)
                {
                    string tpLength = string.Empty;
                    if (child.ChildNodes[0].ChildNodes.Count() > 0 && child.ChildNodes[0].Term.Name == "Id")
                    {
                        tpLength = this.GetLastChildValue(child.ChildNodes[0]);
                    }
                    else
                    {
                        tpLength = child.ChildNodes[0].Token?.Text;
                    }

                    column.SetAttribute("Length", tpLength);
                }
                else if (child.ChildNodes.Count() == 2)
                {
                    column.SetAttribute("NumericPrecision", child.ChildNodes[0].Token?.Text);
                    column.SetAttribute("NumericScale", child.ChildNodes[1].Token?.Text);
                }
                else
                {
                    if (child.ChildNodes.Count() > 0)
                    {
                        foreach (ParseTreeNode grandChild in child.ChildNodes)
                        {
                            column.SetAttribute(grandChild.Term.Name, grandChild.Token?.Text);
                        }
                    }
                    else
                    {
                        this.SetGrammaTypeSpecificDefaultDatatypeParams(column);
                    }
                }
            }
            else if (child.Term.Name == "nullSpecOpt")
            {
                // Any NOT among the children gives IsNullable 0; a nullSpecOpt without NOT,
                // including an empty one, gives 1.
                string isNullable = "1";
                if (child.ChildNodes.Count() > 0)
                {
                    foreach (ParseTreeNode grandChild in child.ChildNodes)
                    {
                        if (grandChild.Term.Name == "NOT")
                        {
                            isNullable = "0";
                        }
                    }
                }

                column.SetAttribute("IsNullable", isNullable);
            }
            else if (child.Term.Name == "constraintDef")
            {
                // PRIMARY and KEY anywhere below give IsPK 1; UNIQUE without them gives IsBK 1;
                // IsKey is 1 in either case, and all three flags are written, as 0 when not set.
                // Example: UNIQUE gives IsPK 0, IsBK 1, IsKey 1.
                bool pkTerm = this.TermExistsInParseTreeNode(child, "PRIMARY");
                bool keyTerm = this.TermExistsInParseTreeNode(child, "KEY");
                bool bkTerm = this.TermExistsInParseTreeNode(child, "UNIQUE");
                if (pkTerm && keyTerm)
                {
                    column.SetAttribute("IsPK", "1");
                }
                else
                {
                    column.SetAttribute("IsPK", "0");
                }

                if (!pkTerm && !keyTerm && bkTerm)
                {
                    column.SetAttribute("IsBK", "1");
                }
                else
                {
                    column.SetAttribute("IsBK", "0");
                }

                if (pkTerm && keyTerm || (!pkTerm && !keyTerm && bkTerm))
                {
                    column.SetAttribute("IsKey", "1");
                }
                else
                {
                    column.SetAttribute("IsKey", "0");
                }
            }
            else if (child.Term.Name == "SpecOpt")
            {
                // Options can override the flags above, and UpdateSpecialAttributes then sets
                // IsKey 1 when IsPK or IsBK is 1.
                this.UpdateSpecialAttributes(ref column, child);
            }

            // For select columns, a one-part source sets OriginColumnName, and a two-part
            // alias.column sets OriginAliasName and OriginColumnName; Id and ColumnName fall back
            // to the source column name only when not already set.
            if (child.Term.Name == "columnSource")
            {
                foreach (ParseTreeNode grandChild in child.ChildNodes)
                {
                    if (grandChild.Term.Name == "Id")
                    {
                        if (grandChild.ChildNodes.Count() > 0)
                        {
                            int colSourceChildCount = grandChild.ChildNodes.Count();
                            if (colSourceChildCount == 1)
                            {
                                if (!string.IsNullOrEmpty(parentId) && !column.HasAttribute("Id"))
                                {
                                    column.SetAttribute("Id", string.Format("{0}.{1}", parentId, this.EliminationOfQuoteCharacter(grandChild.ChildNodes[0].Token?.Text)));
                                }

                                column.SetAttribute("OriginColumnName", this.EliminationOfQuoteCharacter(grandChild.ChildNodes[0].Token?.Text));
                            }
                            else if (colSourceChildCount == 2)
                            {
                                if (!string.IsNullOrEmpty(parentId) && !column.HasAttribute("Id"))
                                {
                                    column.SetAttribute("Id", string.Format("{0}.{1}", parentId, this.EliminationOfQuoteCharacter(grandChild.ChildNodes[1].Token?.Text)));
                                }

                                column.SetAttribute("OriginAliasName", this.EliminationOfQuoteCharacter(grandChild.ChildNodes[0].Token?.Text));
                                column.SetAttribute("OriginColumnName", this.EliminationOfQuoteCharacter(grandChild.ChildNodes[1].Token?.Text));
                            }

                            bool colNameExists = false;
                            foreach (XmlAttribute attr in column.Attributes)
                            {
                                if (attr.Name == "ColumnName")
                                {
                                    colNameExists = true;
                                }
                            }

                            if (!colNameExists)
                            {
                                column.SetAttribute("ColumnName", this.EliminationOfQuoteCharacter(grandChild.ChildNodes[colSourceChildCount - 1].Token?.Text));
                            }

                            column.SetAttribute("Ordinal", @ordinal.ToString());
                        }
                    }
                    else if (grandChild.Term.Name == "convertion")
                    {
                        if (grandChild.ChildNodes.Count() > 0)
                        {
                            foreach (ParseTreeNode grandGrandChild in grandChild.ChildNodes)
                            {
                                if (grandGrandChild.Term.Name == "typeName")
                                {
                                    if (grandGrandChild.ChildNodes.Count() > 0)
                                    {
                                        if (!string.IsNullOrEmpty(grandGrandChild.ChildNodes[0].Token?.Text))
                                        {
                                            var tntUC = this.GetLastChildValue(grandGrandChild.ChildNodes[0]).ToUpper();
                                            if (DataTypeMapping.UnsuportedDataTypeMapping.TryGetValue(tntUC, out var mappedDataType))
                                            {
                                                tntUC = mappedDataType;
                                            }

                                            column.SetAttribute("DataType", mappedDataType ?? tntUC);
                                        }
                                    }
                                }
                                else if (grandGrandChild.Term.Name == "typeParams")
                                {
                                    if (grandGrandChild.ChildNodes.Count() == 1)
                                    {
                                        string tpLength = string.Empty;
                                        if (grandGrandChild.ChildNodes[0].ChildNodes.Count() > 0 && grandGrandChild.ChildNodes[0].Term.Name == "Id")
                                        {
                                            tpLength = this.GetLastChildValue(grandGrandChild.ChildNodes[0]);
                                        }
                                        else
                                        {
                                            tpLength = grandGrandChild.ChildNodes[0].Token?.Text;
                                        }

                                        column.SetAttribute("Length", tpLength);
                                    }
                                    else if (grandGrandChild.ChildNodes.Count() == 2)
                                    {
                                        column.SetAttribute("NumericPrecision", grandGrandChild.ChildNodes[0].Token?.Text);
                                        column.SetAttribute("NumericScale", grandGrandChild.ChildNodes[1].Token?.Text);
                                    }
                                    else
                                    {
                                        if (grandGrandChild.ChildNodes.Count() > 0)
                                        {
                                            foreach (ParseTreeNode grandGrandGrandChild in grandGrandChild.ChildNodes)
                                            {
                                                column.SetAttribute(grandGrandGrandChild.Term.Name, grandGrandGrandChild.Token?.Text);
                                            }
                                        }
                                        else
                                        {
                                            this.SetGrammaTypeSpecificDefaultDatatypeParams(column);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                continue;
            }
            else if (child.Term.Name == "Alias")
            {
                // An Alias child overwrites ColumnName and Id. Example: c.Name AS CustomerName
                // first gives Id <parent>.Name and ColumnName Name from the source, then
                // ColumnName CustomerName and Id <parent>.CustomerName.
                if (child.ChildNodes[0] != null)
                {
                    column.SetAttribute("ColumnName", this.EliminationOfQuoteCharacter(this.GetLastChildValue(child.ChildNodes[0])));
                    column.SetAttribute("Id", string.Format("{0}.{1}", parentId, this.EliminationOfQuoteCharacter(this.GetLastChildValue(child.ChildNodes[0]))));
                }
            }
        }

        return column;
    }

    private void SetGrammaTypeSpecificDefaultDatatypeParams(XmlElement columnDef)
    {
        // Only Databricks supplies defaults; the other grammars leave a column without type
        // parameters unchanged.
        switch (this.GrammarType)
        {
            case SupportedGrammarType.None:
                break;
            case SupportedGrammarType.Sql89:
                break;
            case SupportedGrammarType.SqlDatabricks:
                this.SetSqlDatabricksSpecificDefaultDatatypeParams(columnDef);
                break;
            case SupportedGrammarType.SqlDatabase:
                break;
            case SupportedGrammarType.SqlFabricDwh:
                break;
            case SupportedGrammarType.SqlSynapseDwh:
                break;
            case SupportedGrammarType.DnAML:
                break;
            default:
                return;
        }
    }

    private void SetSqlDatabricksSpecificDefaultDatatypeParams(XmlElement columnDef)
    {
        string dataType = string.Empty;
        if (columnDef.HasAttributeIgnoreCase("DataType"))
        {
            dataType = columnDef.GetAttributeValueIgnoreCase("DataType").ToUpper();
        }

        // DataType must already be set, so this takes effect only when typeName came before
        // typeParams; DECIMAL without parameters becomes precision 10, scale 0.
        if (dataType == "DECIMAL")
        {
            // Apply Defaultvalues for DECIAML if no type parameters are given
            columnDef.SetAttribute("NumericPrecision", "10");
            columnDef.SetAttribute("NumericScale", "0");
        }
    }

    ///// <summary>
    ///// Updates the special attributes as pk and bk, if the attributes are given in column specification
    ///// </summary>
    ///// <param name="node">parseTreeNode for updating attributes</param>
    ///// <param name="child">special attributes</param>
    private void UpdateSpecialAttributes(ref XmlElement node, ParseTreeNode child)
    {
        // Special Attribs
        foreach (ParseTreeNode grandChild in child.ChildNodes)
        {
            // An option with one child is a flag, set to 1 under its name, e.g. IsPK; one with two
            // or three children is read as a key and a value.
            if (grandChild.Term.Name == "SpecOptList")
            {
                foreach (ParseTreeNode grandGrandChild in grandChild.ChildNodes)
                {
                    if (grandGrandChild.ChildNodes.Count() == 1)
                    {
                        node.SetAttribute(this.EliminationOfQuoteCharacter(this.GetLastChildValue(grandGrandChild.ChildNodes[0])), "1");
                    }
                    else if (grandGrandChild.ChildNodes.Count() > 1 && grandGrandChild.ChildNodes.Count() <= 3 /* second or third condition is optional */)
                    {
                        string key = string.Empty;
                        string _value = string.Empty;
                        foreach (ParseTreeNode grandGrandGrandChild in grandGrandChild.ChildNodes)
                        {
                            // Parts are recognised by the term's name, key or value; any other
                            // part, such as an equals sign, is ignored.
                            switch (grandGrandGrandChild.Term.ToString())
                            {
                                case "key":
                                    key = this.EliminationOfQuoteCharacter(this.GetLastChildValue(grandGrandGrandChild));
                                    break;
                                case "value":
                                    // DnAML keeps quotes in values; other grammars pass them
                                    // through EliminationOfQuoteCharacter, which removes every
                                    // quote character.
                                    if (this.GrammarType != SupportedGrammarType.DnAML)
                                    {
                                        _value = this.EliminationOfQuoteCharacter(this.GetLastChildValue(grandGrandGrandChild));
                                    }
                                    else
                                    {
                                        _value = this.GetLastChildValue(grandGrandGrandChild);
                                    }

                                    break;
                                default:
                                    break;
                            }
                        }

                        node.SetAttribute(key, _value);
                    }
                }
            }
        }

        // Override IsKey Attribute is IsPK or IsBK = 1
        if (node.HasAttribute("IsPK") || node.HasAttribute("IsBK"))
        {
            // This runs after all options, so IsPK=1 or IsBK=1 forces IsKey 1, overriding an
            // explicit IsKey=0 given in the same options.
            if (node.GetAttributeValueIgnoreCase("IsPK") == "1" || node.GetAttributeValueIgnoreCase("IsBK") == "1")
            {
                node.SetAttribute("IsKey", "1");
            }
        }
    }

    ///// <summary>
    ///// Gets the last child values
    ///// </summary>
    ///// <param name="node">parseTreeNode from Irony</param>
    ///// <param name="delimeter">delimeter for joining head valuea ith node values</param>
    ///// <returns>values from last child</returns>
    private string GetLastChildValue(ParseTreeNode node, string delimeter = ".")
    {
        // A leaf returns its token's value; inner nodes join the non-empty results of their
        // children with the delimiter, depth first. Example: an Id node with leaves dbo and
        // Customer gives dbo.Customer; with delimiter " " a condition a = b gives "a = b".
        if (node != null)
        {
            ParseTreeNode node_ = node;
            if (node_.ChildNodes.Count() == 0)
            {
                if (!string.IsNullOrEmpty(node_.Token?.Text) || !string.IsNullOrEmpty(node_.Token?.Value?.ToString()))
                {
                    // Value is preferred over Text, so a terminal that converts its text returns
                    // the converted value's string form.
                    return node_.Token?.Value?.ToString() ?? node_.Token?.Text;
                }
            }
        }

        string result = string.Empty;
        foreach (ParseTreeNode child in node.ChildNodes)
        {
            string childValues = GetLastChildValue(child, delimeter);
            if (!string.IsNullOrEmpty(childValues))
            {
                if (string.IsNullOrEmpty(result))
                {
                    result = childValues;
                }
                else
                {
                    result = result + delimeter + childValues;
                }
            }
        }

        return result;
    }

    ///// <summary>
    ///// Gets the last child values List
    ///// </summary>
    ///// <param name="node">parseTreeNode from Irony</param>
    ///// <returns>List of values</returns>
    private List<string> GetLastChildValueAsList(ParseTreeNode node)
    {
        if (node != null)
        {
            ParseTreeNode node_ = node;
            if (node_.ChildNodes.Count() == 0)
            {
                if (!string.IsNullOrEmpty(node_.Token?.Text) || !string.IsNullOrEmpty(node_.Token?.Value?.ToString()))
                {
                    List<string> rList = [];
                    rList.Add(node_.Token?.Value?.ToString() ?? node_.Token?.Text);
                    return rList;
                }
            }
        }

        // Unlike GetLastChildValue, each direct child gives one list entry, its own subtree joined
        // with dots, so a three-part name gives three entries.
        List<string> result = [];
        foreach (ParseTreeNode child in node.ChildNodes)
        {
            string childValues = GetLastChildValue(child, ".");
            if (!string.IsNullOrEmpty(childValues))
            {
                result.Add(childValues);
            }
        }

        return result;
    }

    ///// <summary>
    ///// Finds a XmlElement as Object using attribute name and value for searching
    ///// </summary>
    ///// <param name="node">Start node</param>
    ///// <param name="targetAttributeName">Attribute Name for searching</param>
    ///// <param name="targetAttributeValue">Attribute value for searching</param>
    ///// <returns>Found update = NULL on no match</returns>
    private XmlElement FindObjectElement(XmlNode node, string targetType, string targetAttributeName, string targetAttributeValue)
    {
        // Depth-first, pre-order search that returns the first match, including node itself;
        // element name and attribute value are compared exactly and case-sensitively, and null
        // means no match.
        if (node is XmlElement element && element.Name == targetType && element.HasAttribute(targetAttributeName) && element.GetAttribute(targetAttributeName) == targetAttributeValue)
        {
            return element;
        }

        foreach (XmlNode child in node.ChildNodes)
        {
            XmlElement result = FindObjectElement(child, targetType, targetAttributeName, targetAttributeValue);
            if (result != null)
            {
                return result;
            }
        }

        return null;
    }

    ///// <summary>
    ///// Finds a XmlElement as Object using attribute name and value for searching
    ///// </summary>
    ///// <param name="node">Start node</param>
    ///// <param name="targetAttributeName">Attribute Name for searching</param>
    ///// <param name="targetAttributeValue">Attribute value for searching</param>
    ///// <returns>Found update = NULL on no match</returns>
    private XmlElement FindObjectElement(XmlNode node, string targetType, string targetAttributeName1, string targetAttributeValue1, string targetAttributeName2, string targetAttributeValue2)
    {
        // Both attributes must be present and equal on the same element; the search order is the
        // same as in the single-attribute overload.
        if (node is XmlElement element && element.Name == targetType
            && element.HasAttribute(targetAttributeName1) && element.GetAttribute(targetAttributeName1) == targetAttributeValue1
            && element.HasAttribute(targetAttributeName2) && element.GetAttribute(targetAttributeName2) == targetAttributeValue2)
        {
            return element;
        }

        foreach (XmlNode child in node.ChildNodes)
        {
            XmlElement result = FindObjectElement(child, targetType, targetAttributeName1, targetAttributeValue1, targetAttributeName2, targetAttributeValue2);
            if (result != null)
            {
                return result;
            }
        }

        return null;
    }

    ///// <summary>
    ///// Find Terms in ParseTreeNode
    ///// </summary>
    ///// <param name="node">StartNode</param>
    ///// <param name="searchNodeName">searchNode</param>
    ///// <returns>True if exist</returns>
    private bool TermExistsInParseTreeNode(ParseTreeNode node, string searchNodeName)
    {
        // Matches the node itself or any descendant by term name, so a KEY keyword deep inside a
        // constraint counts.
        if (node != null)
        {
            ParseTreeNode node_ = node;
            if (node_.Term.Name == searchNodeName)
            {
                return true;
            }
        }

        foreach (ParseTreeNode child in node.ChildNodes)
        {
            if (TermExistsInParseTreeNode(child, searchNodeName))
            {
                return true;
            }
        }

        return false;
    }

    ///// <summary>
    ///// Find Terms in ParseTreeNode
    ///// </summary>
    ///// <param name="node">StartNode</param>
    ///// <param name="searchNodeName">searchNode</param>
    ///// <returns>True if exist</returns>
    private static bool TokenExistsInParseTreeNode(ParseTreeNode node, string searchNodeName)
    {
        if (node != null)
        {
            ParseTreeNode node_ = node;
            if (node_.Token?.Text == searchNodeName)
            {
                return true;
            }
        }

        foreach (ParseTreeNode child in node.ChildNodes)
        {
            if (TokenExistsInParseTreeNode(child, searchNodeName))
            {
                return true;
            }
        }

        return false;
    }

    ///// <summary>
    ///// eliminates quote character
    ///// </summary>
    ///// <param name="name"></param>
    ///// <returns>name without quote character</returns>
    private string EliminationOfQuoteCharacter(string name)
    {
        // First strips one enclosing pair of each kind in the order [], "", '', ``, then removes
        // every remaining bracket, quote and backtick anywhere. Example: [dbo].[My Table] loses
        // the outer brackets, giving dbo].[My Table, then the inner ones, giving dbo.My Table;
        // name must not be null.
        string nameValue = name;
        if (nameValue.StartsWith("[") && nameValue.EndsWith("]"))
        {
            nameValue = nameValue.Substring(1);
            nameValue = nameValue[..(nameValue.Length - 1)];
        }

        if (nameValue.StartsWith("\"") && nameValue.EndsWith("\""))
        {
            nameValue = nameValue.Substring(1);
            nameValue = nameValue[..(nameValue.Length - 1)];
        }

        if (nameValue.StartsWith("'") && nameValue.EndsWith("'"))
        {
            nameValue = nameValue.Substring(1);
            nameValue = nameValue[..(nameValue.Length - 1)];
        }

        if (nameValue.StartsWith("`") && nameValue.EndsWith("`"))
        {
            nameValue = nameValue.Substring(1);
            nameValue = nameValue[..(nameValue.Length - 1)];
        }

        if (nameValue.Contains("["))
        {
            nameValue = nameValue.Replace("[", string.Empty);
        }

        if (nameValue.Contains("]"))
        {
            nameValue = nameValue.Replace("]", string.Empty);
        }

        if (nameValue.Contains("\""))
        {
            nameValue = nameValue.Replace("\"", string.Empty);
        }

        if (nameValue.Contains("'"))
        {
            nameValue = nameValue.Replace("'", string.Empty);
        }

        if (nameValue.Contains("`"))
        {
            nameValue = nameValue.Replace("`", string.Empty);
        }

        return nameValue;
    }

    #endregion

    #region Protected Methods

    #endregion

    #region Private Methods

    #endregion
}
