/*
 * Merges a supervised metadata XML document with unsupervised metadata and renders metadata XML as
 * DnaML text. The two-argument constructor stores both XML strings. Each public merge parses the
 * supervised string, turns the unsupervised XML into DnaML with GetDnaMLfromMetadataXml, compiles
 * that DnaML back to XML with MetadataCompiler, merges the result into the supervised document
 * with MergeXml, and renders the merged document as DnaML again. MergeXml matches elements by
 * their Id attribute; outside delta mode it deletes supervised elements and attributes that the
 * new side lacks, unless a Freeze attribute protects them. Each statement builder re-emits the
 * Comment elements under its node's Comments child at the place named by their Anchor attribute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Data;
using System.Text.RegularExpressions;
using Utilities;


namespace MetadataCompiler;

/// <summary>
/// Both merge methods reload the two documents into the properties below, so each call replaces the
/// documents left by the previous call.
/// </summary>
public class MergeMetadataXmlDnaML
{
    /// <summary>
    /// Set only by the two-argument constructor; with the parameterless constructor the supervised
    /// string stays null and both merge methods throw their "no Supervised Metadata" exception.
    /// </summary>
    private string _unsuperMetadataAsXmlString;
    private string _superMetadataAsXmlString;

    /// <summary>
    /// After a merge call this holds the supervised document with the unsupervised content merged
    /// into it in place.
    /// </summary>
    private XmlDocument _supermetadataAsXmlDoc;

    /// <summary>
    /// Exposed inside the assembly so callers can read the merged document after a merge, not only
    /// its DnaML text.
    /// </summary>
    internal XmlDocument SuperMetadataAsXmlDoc
    {
        get { return _supermetadataAsXmlDoc; }
        set
        {
            // The reference comparison only skips assigning the same document again; any other
            // value, including null, replaces the stored one.
            if (_supermetadataAsXmlDoc != value)
            {
                _supermetadataAsXmlDoc = value;
            }
        }
    }

    private XmlDocument _unsupermetadataAsXmlDoc;

    internal XmlDocument UnsuperMetadataAsXmlDoc
    {
        get { return _unsupermetadataAsXmlDoc; }
        set
        {
            if (_unsupermetadataAsXmlDoc != value)
            {
                _unsupermetadataAsXmlDoc = value;
            }
        }
    }

    /// <summary>
    /// Shared parser that turns every XML string in this class into an XmlDocument: the supervised
    /// input, the compiled unsupervised XML and the input of GetDnaMLfromMetadataXml.
    /// </summary>
    private XmlTransformation _xmlt = new XmlTransformation();

    /// <summary>
    /// Constructor just to allow instantiation
    /// </summary>
    public MergeMetadataXmlDnaML()
    {
    }

    /// <summary>
    /// Only stores the strings; parsing happens inside each merge call, so every call starts again
    /// from these two strings rather than from an earlier merge result.
    /// </summary>
    public MergeMetadataXmlDnaML(string unsuperMetadataXmlString, string superMetadataXmlString)
    {
        this._unsuperMetadataAsXmlString = unsuperMetadataXmlString;
        this._superMetadataAsXmlString = superMetadataXmlString;
    }

    /// <summary>
    /// Delta merge: the root is merged without deletions, and only the objects present in the
    /// unsupervised data, plus the parent of the first such object, are merged with deletions.
    /// </summary>
    public string GetMergedDnaMLStringFromPartialUnsupervisedMetadata()
    {
        var unsuperDnaML = string.Empty;
        var retVal = string.Empty;
        // Load Supervised Metadata to an XmlDocument

        if (!string.IsNullOrWhiteSpace(this._superMetadataAsXmlString))
            this.SuperMetadataAsXmlDoc = _xmlt.GetXmlDocument(_superMetadataAsXmlString);
        else
            throw new Exception("no Supervised Metadata as XML-String was provided");

        // get the DnaML for the unsupervised metadata       
        unsuperDnaML = GetDnaMLfromMetadataXml(this._unsuperMetadataAsXmlString);

        // Compiling the DnaML rendered from the unsupervised XML yields the compiler's own XML for
        // it, and that XML, not the raw input, is what gets merged.
        var metadata4UnSupervisedMetadataDNAMLCompiler = new MetadataCompiler(unsuperDnaML, SupportedGrammarType.DnAML,
            "Metadata", "Metadata", null, null);
        // Returns an empty string when the parse tree has no nodes; that case is handled below.
        var metadataAsXMLString = metadata4UnSupervisedMetadataDNAMLCompiler.GetMetadataAsXmlString();

        if (string.IsNullOrEmpty(metadata4UnSupervisedMetadataDNAMLCompiler.Error))
        {
            // empty string means the parse tree is empty (no Nodes)
            if (string.IsNullOrEmpty(metadataAsXMLString))
            {
                // An empty root element keeps DocumentElement non-null for the merge steps, which
                // then merge an element with no children or attributes.
                metadataAsXMLString = "<Metadata></Metadata>";
            }

            this.UnsuperMetadataAsXmlDoc = _xmlt.GetXmlDocument(metadataAsXMLString);
        }
        else
        {
            // The exception carries the DnaML text that failed to compile, so the caller can see
            // which generated input caused the error.
            throw new global::MetadataCompiler.Exceptions.DnamlCompilationException(
                $"Get metaDnaML ParseTree from metaXml (unsupervised) failed: {metadata4UnSupervisedMetadataDNAMLCompiler.Error}",
                "MetaXmlAsDnaML", unsuperDnaML, null);
        }

        if (this.SuperMetadataAsXmlDoc == null || this.UnsuperMetadataAsXmlDoc == null)
        {
            return string.Empty;
        }

        // Delta mode at the root only adds and updates; nothing is removed from the supervised
        // document here, so supervised objects absent from the unsupervised data survive this
        // step.
        MergeXml(this.SuperMetadataAsXmlDoc.DocumentElement, this.UnsuperMetadataAsXmlDoc.DocumentElement, true);
        // Every unsupervised Object Id gets a full merge with deletions. Example: supervised
        // Object "A" has Column children with Ids c1 and c2 and unsupervised "A" only has c1; here
        // c2 is removed unless it carries Freeze="1", and so are attributes of "A" that the
        // unsupervised "A" lacks.
        var unsupermetadataObjectids = XmlExtractor.ExtractObjectIds(this.UnsuperMetadataAsXmlDoc.DocumentElement.OuterXml);
        foreach (var supermetadataObject in unsupermetadataObjectids)
        {
            // Both lookups take the first Object with this Id anywhere in its document, so
            // duplicate Object Ids in different branches are only merged at their first
            // occurrence.
            var unsuperNode = this.UnsuperMetadataAsXmlDoc.SelectSingleNode("//Object[@Id='" + supermetadataObject + "']");
            if (unsuperNode != null && unsuperNode.HasAttributeIgnoreCase("Id"))
            {
                MergeXml(this.SuperMetadataAsXmlDoc.SelectSingleNode("//Object[@Id='" + supermetadataObject + "']"),
                    unsuperNode, false);
            }
        }

        // Only the parent of the first Object with an Id is handled; merging that parent with
        // deletions drops its supervised children that the unsupervised parent no longer lists.
        var unsuprTrgetObject = this.UnsuperMetadataAsXmlDoc.SelectSingleNode("//Object[@Id]")?.ParentNode;
        if (unsuprTrgetObject != null && unsuprTrgetObject.HasAttributeIgnoreCase("Id"))
        {
            var tgetId = unsuprTrgetObject.GetAttributeValueIgnoreCase("Id");
            // The supervised counterpart is searched by Id on any element name, not only on
            // elements named like the unsupervised parent.
            var superTrgetObject = this.SuperMetadataAsXmlDoc.SelectSingleNode("//*[@Id='" + tgetId + "']");
            if (superTrgetObject != null)
            {
                MergeXml(superTrgetObject, unsuprTrgetObject, false);
            }
        }

        // Renders the supervised document after it has been changed in place, so
        // SuperMetadataAsXmlDoc and the returned text describe the same merged state.
        return GetDnaMLfromMetadataXml(this.SuperMetadataAsXmlDoc.DocumentElement.OuterXml);
    }

    /// <summary>
    /// Full merge: the same load and compile steps as the delta merge, followed by one merge with
    /// deletions from the root down.
    /// </summary>
    public string GetMergedDnaMLStringFromTotalUnsupervisedMetadata(string parentName = null)
    {
        var unsuperDnaML = string.Empty;
        var retVal = string.Empty;
        // Load Supervised Metadata to an XmlDocument

        if (!string.IsNullOrWhiteSpace(this._superMetadataAsXmlString))
            this.SuperMetadataAsXmlDoc = _xmlt.GetXmlDocument(_superMetadataAsXmlString);
        else
            throw new Exception("no Supervised Metadata as XML-String was provided");

        // get the DnaML for the unsupervised metadata       
        unsuperDnaML = GetDnaMLfromMetadataXml(this._unsuperMetadataAsXmlString);

        // A blank parentName falls back to "Metadata", so the compiler receives the same arguments
        // as in the delta merge unless a parent name is given.
        var metadata4UnSupervisedMetadataDNAMLCompiler = new MetadataCompiler(unsuperDnaML, SupportedGrammarType.DnAML,
            "Metadata", String.IsNullOrWhiteSpace(parentName) ? "Metadata" : parentName, null, null);
        var metadataAsXMLString = metadata4UnSupervisedMetadataDNAMLCompiler.GetMetadataAsXmlString();

        if (string.IsNullOrEmpty(metadata4UnSupervisedMetadataDNAMLCompiler.Error))
        {
            // empty string means the parse tree is empty (no Nodes)
            if (string.IsNullOrEmpty(metadataAsXMLString))
            {
                metadataAsXMLString = "<Metadata></Metadata>";
            }

            this.UnsuperMetadataAsXmlDoc = _xmlt.GetXmlDocument(metadataAsXMLString);
        }
        else
        {
            throw new global::MetadataCompiler.Exceptions.DnamlCompilationException(
                $"Get metaDnaML ParseTree from metaXml (unsupervised) failed: {metadata4UnSupervisedMetadataDNAMLCompiler.Error}",
                "MetaXmlAsDnaML", unsuperDnaML, null);
        }

        if (this.SuperMetadataAsXmlDoc == null || this.UnsuperMetadataAsXmlDoc == null)
        {
            return string.Empty;
        }

        // With deletions enabled from the root, any supervised element with an Id that has no Id
        // match among the unsupervised children of its counterpart is removed, except children
        // marked Freeze="1" and the whole subtree below a node carrying any Freeze attribute.
        MergeXml(this.SuperMetadataAsXmlDoc.DocumentElement, this.UnsuperMetadataAsXmlDoc.DocumentElement, false);

        // The output order follows GetDnaMLfromMetadataXml, not the order of the input documents.
        return GetDnaMLfromMetadataXml(this.SuperMetadataAsXmlDoc.DocumentElement.OuterXml);
    }

    /// <summary>
    /// Renders one Source element as "Source name [options] { children }," and always leaves the
    /// trailing comma; GetDnAMLCreateSourcesStmt removes only the last one and
    /// GetDnaMLfromMetadataXml trims it, so consecutive sources end up separated by commas.
    /// </summary>
    public string GetDnAMLCreateSourceStmt(XmlNode srcChild, string indent = null)
    {
        StringBuilder oms = new StringBuilder();
        var srcId = string.Empty;
        var srcName = string.Empty;

        if (srcChild.HasAttributeIgnoreCase("Id"))
            srcId = srcChild.GetAttributeValueIgnoreCase("Id");
        // The name is quoted part by part at dots, so "my db.x" becomes "\"my db\".x".
        if (srcChild.HasAttributeIgnoreCase("Name"))
            srcName = ProcessAndQuoteName(srcChild.GetAttributeValueIgnoreCase("Name"));

        // Id and Name are written in the header or not at all; every other attribute goes into the
        // bracketed option list.
        string[] knownSrcAttributes = { "Id", "Name" };
        string srcOptStr = GetDnAMLSpecOptString(srcChild.Attributes, knownSrcAttributes);

        var srcTStr = String.Empty;

        // Children are rendered by their ObjectType attribute, one tab deeper than the source; a
        // child without ObjectType is rendered by the custom branch, but its text is left out by
        // the check below.
        foreach (XmlNode objChild in srcChild.ChildNodes)
        {
            var objStr = string.Empty;
            var objType = string.Empty;
            if (objChild.HasAttributeIgnoreCase("ObjectType"))
                objType = objChild.GetAttributeValueIgnoreCase("ObjectType");
            switch (objType)
            {
                case "Table":
                    objStr = GetDnAMLCreateTableStmt(objChild, indent + "\t");
                    break;
                case "View":
                    objStr = GetDnAMLCreateViewStmt(objChild, indent + "\t");
                    break;
                default:
                    objStr = GetDnAMLCreateCustomStmt(objChild, objType, indent + "\t");
                    break;
            }

            // Each kept child text gets a comma, and a newline is placed before every child but
            // the first.
            if (!string.IsNullOrEmpty(objType))
            {
                if (!string.IsNullOrEmpty(srcTStr))
                {
                    srcTStr += Environment.NewLine;
                }
                srcTStr += objStr + ",";
            }
        }

        // Removes the comma after the last child, so the child list reads "a,\nb" and not
        // "a,\nb,".
        if (!string.IsNullOrEmpty(srcTStr) && srcTStr.EndsWith(","))
        {
            srcTStr = srcTStr.Substring(0, srcTStr.Length - 1);
        }
        if (oms != null && oms.Length > 0)
            oms.AppendLine();

        // The cast selects the static XmlElement overload, which sorts comments by StartIndex and
        // excludes Comment elements whose OwnerType is Columns or missing.
        AppendBlockComments(oms, (XmlElement)srcChild, "BeforeOwner", indent ?? "");
        // With no Name attribute the header reads "Source  [options]" with an empty name between
        // the spaces.
        oms.Append($"{indent}Source {srcName} {srcOptStr}");
        oms.Append(BuildHeaderTrailingInline((XmlElement)srcChild));
        oms.AppendLine(" {");

        // InsideBlockTop comments are placed on their own lines directly after the opening brace,
        // before the first child.
        AppendBlockComments(oms, (XmlElement)srcChild, "InsideBlockTop", indent + "\t");
        oms.AppendLine(srcTStr);
        // The doubled brace in the interpolated string writes one closing brace, followed by the
        // comma that callers remove as needed.
        oms.Append($"{indent}}},");
        return oms.ToString();
    }

    /// <summary>
    /// Wraps every child that has both Id and Name in a "Sources { ... }" block; with no such child
    /// the result is an empty string and callers add nothing.
    /// </summary>
    public string GetDnAMLCreateSourcesStmt(XmlNode srcsChild, string indent = null)
    {
        StringBuilder oms = new StringBuilder();
        foreach (XmlNode srcChild in srcsChild.ChildNodes)
        {
            var hasIdAndName = false;
            // Nodes without attributes, such as text or comment nodes, have a null collection,
            // keep hasIdAndName false and are skipped.
            if (srcChild.Attributes != null)
            {
                if (!srcChild.HasAttributeIgnoreCase("Id") || !srcChild.HasAttributeIgnoreCase("Name"))
                {
                    continue;
                }

                hasIdAndName = true;
            }

            if (hasIdAndName)
            {
                if (oms != null && oms.Length > 0)
                    oms.AppendLine();
                // Each source is indented with one tab regardless of this method's indent
                // parameter. Example with sources A and B: "\tSource A  {\n...\n\t},\n\tSource B
                // {\n...\n\t}" after the last comma is removed below.
                oms.Append(GetDnAMLCreateSourceStmt(srcChild, "\t"));
            }
        }

        if (oms != null && oms.Length > 0)
        {
            // Only the final character is checked, and it is always the comma written by
            // GetDnAMLCreateSourceStmt, so only the last source loses its comma.
            if (oms[oms.Length - 1] == ',')
                oms.Length--;
            string newString = oms.ToString();

            oms.Clear();

            // srcsChild is typed as XmlNode, so this calls the instance overload, which keeps
            // document order and does not filter by OwnerType, unlike the XmlElement overload.
            AppendBlockComments(oms, srcsChild, "BeforeBlock", "");

            // append plain declaration
            oms.Append("Sources");
            oms.Append(BuildHeaderTrailingInline(srcsChild));


            oms.AppendLine(" {");
            // InsideBlockTop comments of the Sources element are indented with two spaces while
            // the sources themselves use a tab.
            AppendBlockComments(oms, srcsChild, "InsideBlockTop", "  ");

            oms.AppendLine(newString);
            oms.Append("}");
        }

        return oms.ToString();
    }

    /// <summary>
    /// Renders a folder element as "Folder elementName [options] { ... }"; the element name itself
    /// becomes the folder type and the result carries no trailing comma.
    /// </summary>
    public string GetDnAMLCreateFolderStmt(XmlNode fldChild, string indent = null)
    {
        System.Text.StringBuilder folderPlus = new System.Text.StringBuilder();
        // Any root child whose name GetDnaMLfromMetadataXml does not reserve ends up here, so its
        // element name appears verbatim after the Folder keyword.
        var fldType = fldChild.Name;
        string[] knownFldAttributes = { "Id", "Name" };
        string fldOptStr = GetDnAMLSpecOptString(fldChild.Attributes, knownFldAttributes);

        var fldTStr = String.Empty;

        // Only Table and View children are rendered; any other ObjectType, or none, is skipped by
        // the continue below, so the emptiness check that follows always passes.
        foreach (XmlNode fldCCNode in fldChild.ChildNodes)
        {
            var fccStr = string.Empty;
            var fccType = "";
            if (fldCCNode.HasAttributeIgnoreCase("ObjectType"))
                fccType = fldCCNode.GetAttributeValueIgnoreCase("ObjectType");
            switch (fccType)
            {
                case "Table":
                    // Children get a fixed one-tab indent, independent of the indent parameter.
                    fccStr = GetDnAMLCreateTableStmt(fldCCNode, "\t");
                    break;
                case "View":
                    fccStr = GetDnAMLCreateViewStmt(fldCCNode, "\t");
                    break;
                default:

                    continue;
            }

            if (!string.IsNullOrEmpty(fccType))
            {
                if (!string.IsNullOrEmpty(fldTStr))
                {
                    fldTStr += Environment.NewLine;
                }
                fldTStr += fccStr + ",";
            }
        }

        // A folder without Table or View children keeps an empty line between its braces.
        if (fldTStr.EndsWith(","))
            fldTStr = fldTStr.Substring(0, fldTStr.Length - 1);

        // XmlNode is cast to XmlElement here, so the sorted and OwnerType-filtered static comment
        // overloads are used.
        AppendBlockComments(folderPlus, (XmlElement)fldChild, "BeforeBlock", "");

        // append plain declaration
        folderPlus.Append($"Folder {fldType} {fldOptStr}");
        folderPlus.Append(BuildHeaderTrailingInline((XmlElement)fldChild));
        folderPlus.AppendLine(" {");


        AppendBlockComments(folderPlus, (XmlElement)fldChild, "InsideBlockTop", "  ");


        folderPlus.AppendLine(fldTStr);

        folderPlus.Append("}");


        return folderPlus.ToString();
    }

    /// <summary>
    /// Renders a Table, View or Object element found directly under the root by its ObjectType; a
    /// null indent plus "\t" gives a one-tab indent.
    /// </summary>
    public string GetDnAMLCreateObjectStmt(XmlNode objChild, string indent = null)
    {
        StringBuilder objs = new StringBuilder();
        var objType = string.Empty;

        if (objChild.HasAttributeIgnoreCase("ObjectType"))
            objType = objChild.GetAttributeValueIgnoreCase("ObjectType");

        // An element without ObjectType reaches the custom builder with an empty type and is still
        // rendered as a Table statement, unlike the child loops in the Source and Folder builders.
        switch (objType)
        {
            case "Table":
                objs.Append(GetDnAMLCreateTableStmt(objChild, indent + "\t"));
                break;
            case "View":
                objs.Append(GetDnAMLCreateViewStmt(objChild, indent + "\t"));
                break;
            default:
                objs.Append(GetDnAMLCreateCustomStmt(objChild, objType, indent + "\t"));
                break;
        }

        return objs.ToString();
    }

    // Method to merge nodes and their attributes and children
    /// <summary>
    /// merges the Attributes and the Children of an XmlNode of a second xml-document into the XmlNode of the first xml-document, if the Id's are compatible
    /// </summary>
    /// <param name="originalNode"></param>
    /// <param name="newNode"></param>
    private static void MergeXml(XmlNode originalNode, XmlNode newNode, bool isDeltaMode)
    {
        // Lets callers pass lookups that found nothing, such as a missing supervised Object,
        // without checking first.
        if (originalNode == null || newNode == null)
        {
            return;
        }

        // Any Freeze attribute, whatever its value, stops the merge of this node and its whole
        // subtree: no children or attributes are added, changed or removed below it.
        if (originalNode.HasAttributeIgnoreCase("Freeze"))
        {
            // prevent appending new child and new attributes to this frozen node
            return;
        }

        // Indexes the original element children by Id; if two children share an Id the later one
        // wins, so only it receives merges for that Id.
        var originalChildren = new Dictionary<string, XmlNode>();
        foreach (XmlNode child in originalNode.ChildNodes)
        {
            if (child.NodeType == XmlNodeType.Element)
            {
                string id = child.GetAttributeValueIgnoreCase("Id");
                if (!string.IsNullOrEmpty(id))
                {
                    originalChildren[id] = child;
                }
            }
        }

        // Children of the new node are matched by Id; elements without an Id never match and are
        // appended as deep copies each time a merge runs.
        foreach (XmlNode child in newNode.ChildNodes)
        {
            if (child.NodeType == XmlNodeType.Element)
            {
                string id = child.GetAttributeValueIgnoreCase("Id");
                // A match recurses with the same mode, so delta or full merging applies to the
                // whole subtree.
                if (!string.IsNullOrEmpty(id) && originalChildren.TryGetValue(id, out XmlNode matchingChild))
                {
                    // Recursively merge the child nodes
                    MergeXml(matchingChild, child, isDeltaMode);
                }
                else
                {
                    // Add the new child if no matching Id found
                    XmlNode importedNode = originalNode.OwnerDocument.ImportNode(child, true);
                    // ImportNode makes the copy belong to the original document; appending a node
                    // from the other document directly would be rejected.
                    originalNode.AppendChild(importedNode);
                }
            }
        }

        // In merge mode remove those child nodes from the old document, thoes children were missing in the new document
        if (!isDeltaMode)
        {
            // Removal runs after the additions, so children just imported from the new node find
            // their match in it and stay.
            var childrenCollection2Remove = new List<XmlNode>();
            foreach (XmlNode originalChild in originalNode.ChildNodes)
            {
                // Only element children with an Id can be removed; Id-less children and text nodes
                // are kept in every mode.
                if (originalChild.NodeType == XmlNodeType.Element && originalChild.HasAttributeIgnoreCase("Id"))
                {
                    // if a child node has respective attribute "Freeze" the child will never be removed too
                    if (originalChild.HasAttributeIgnoreCase("Freeze") && originalChild.GetAttributeValueIgnoreCase("Freeze") == "1")
                    {
                        // keep the child
                        continue;
                    }

                    // The lookup only checks direct children of the new node, so a child that
                    // moved to another parent in the new data counts as missing here.
                    if (newNode.SelectSingleNode("*[@Id='" + originalChild.GetAttributeValueIgnoreCase("Id") + "']") ==
                        null)
                    {
                        childrenCollection2Remove.Add(originalChild);
                    }
                }
            }

            // Removal is done after the scan because ChildNodes is a live list and removing while
            // enumerating it would shift the nodes still to be visited.
            foreach (XmlNode childToRemove in childrenCollection2Remove)
            {
                originalNode.RemoveChild(childToRemove);
            }
        }

        // Merge attributes, add new ones from the new node, update existing ones
        foreach (XmlAttribute attribute in newNode.Attributes)
        {
            // Attributes are matched by exact name; a value from the new node overwrites the
            // original one even when it is empty.
            if (originalNode.Attributes[attribute.Name] == null)
            {
                // Import and add the new attribute
                originalNode.Attributes.Append((XmlAttribute)originalNode.OwnerDocument.ImportNode(attribute, true));
            }
            else
            {
                // Update existing attribute
                originalNode.Attributes[attribute.Name].Value = attribute.Value;
            }
        }

        // In merge mode remove those  attributes from the old document, that are missing in the new document
        if (!isDeltaMode)
        {
            // Attributes present only in the original are dropped in full mode. A Freeze attribute
            // on this node is never among them, because such a node returns at the top before
            // reaching this step.
            var attributesCollection2Remove = new List<XmlAttribute>();
            foreach (XmlAttribute attribute in originalNode.Attributes)
            {
                if (newNode.Attributes[attribute.Name] == null)
                {
                    attributesCollection2Remove.Add(attribute);
                }
            }

            foreach (XmlAttribute attributeToRemove in attributesCollection2Remove)
            {
                originalNode.Attributes.Remove(attributeToRemove);
            }
        }
    }

    /// <summary>
    /// Renders a metadata XML string as DnaML in a fixed order: the Sources block, each Source
    /// element, folders, Table/View/Object elements, then the References directly under the root,
    /// joined by a comma and a newline.
    /// </summary>
    private string GetDnaMLfromMetadataXml(string metadataXml)
    {
        string mDnAML = String.Empty;
        var mdXml = new XmlDocument();
        if (!String.IsNullOrEmpty(metadataXml))
        {
            mdXml = this._xmlt.GetXmlDocument(metadataXml);
        }

        StringBuilder sources = new StringBuilder();
        // Only the first Sources element under the root is rendered as a block.
        XmlNode xnSources = mdXml.DocumentElement.SelectSingleNode("Sources");
        if (xnSources != null)
        {
            sources.Append(GetDnAMLCreateSourcesStmt(xnSources, null));
            if (sources != null && sources.Length > 0)
            {
                if (!string.IsNullOrEmpty(mDnAML))
                {
                    mDnAML += Environment.NewLine;
                }
                mDnAML += sources.ToString();
            }
        }

        // Source elements directly under the root are rendered on their own, outside any Sources
        // block.
        foreach (XmlNode srcChild in mdXml.DocumentElement.ChildNodes)
        {
            if (srcChild.Name == "Source")
            {
                StringBuilder oms = new StringBuilder();
                // TrimEnd removes the trailing comma the Source builder always writes; the
                // separator comma is added only before a following part.
                oms.Append(GetDnAMLCreateSourceStmt(srcChild, null).TrimEnd(','));
                if (!string.IsNullOrEmpty(mDnAML))
                {
                    mDnAML += "," + Environment.NewLine;
                }
                mDnAML += oms.ToString();
            }
        }


        foreach (XmlNode fldChild in mdXml.DocumentElement.ChildNodes)
        {
            var nodeName = fldChild.Name;

            // Every root child whose name is not in this list is treated as a folder; the names
            // are compared case-sensitively here.
            if (nodeName != "Sources" && nodeName != "Source" && nodeName != "References" &&
                nodeName != "Table" && nodeName != "View" && nodeName != "Object")
            {
                StringBuilder nfl = new StringBuilder();
                nfl.Append(GetDnAMLCreateFolderStmt(fldChild, null));
                if (!string.IsNullOrEmpty(mDnAML))
                {
                    mDnAML += "," + Environment.NewLine;
                }
                mDnAML += nfl.ToString();
            }
        }

        foreach (XmlNode objChild in mdXml.DocumentElement.ChildNodes)
        {
            // Object elements are matched case-insensitively, unlike the folder filter above.
            if (objChild.Name.Equals("Table", StringComparison.CurrentCultureIgnoreCase) ||
                objChild.Name.Equals("View", StringComparison.CurrentCultureIgnoreCase) ||
                objChild.Name.Equals("Object", StringComparison.CurrentCultureIgnoreCase))
            {
                StringBuilder objs = new StringBuilder();
                objs.Append(GetDnAMLCreateObjectStmt(objChild, null));
                if (!string.IsNullOrEmpty(mDnAML))
                {
                    mDnAML += "," + Environment.NewLine;
                }
                mDnAML += objs.ToString();
            }
        }

        // References directly under the root are rendered with a null indent, so their header
        // starts at column zero.
        var referencesString = GetDnAMLReferenceDefListString(mdXml.DocumentElement);
        if (!string.IsNullOrEmpty(referencesString))
        {
            if (!string.IsNullOrEmpty(mDnAML))
            {
                mDnAML += "," + Environment.NewLine;
            }

            mDnAML += referencesString;
        }

        // A final trailing comma, if one survived, is removed so the DnaML does not end in a
        // comma.
        if (!string.IsNullOrEmpty(mDnAML) && mDnAML.EndsWith(","))
        {
            mDnAML = mDnAML.Substring(0, mDnAML.Length - 1);
        }

        return mDnAML;
    }

    /// <summary>
    /// Prints the BeforeOwner comments of an Origins block that begin before the block's own
    /// StartIndex. Example: Origins StartIndex 120; comments at 95 and 130 print only the one at
    /// 95. Without an Origins StartIndex every BeforeOwner comment with a numeric StartIndex
    /// prints; one without it never prints.
    /// </summary>
    private void AppendBeforeOwnerBeforeHeader(StringBuilder sb, XmlNode origins, string indent)
    {
        // Referenzindex des Origins-Blocks
        if (!TryGetIntAttr(origins, "StartIndex", out var originsStartIdx))
            originsStartIdx = int.MaxValue;

        // Alle BeforeOwner-Kommentare direkt unter Origins einsammeln
        var commentsUnderOrigins = origins.SelectSingleNode("./Comments");
        if (commentsUnderOrigins == null) return;

        foreach (XmlElement c in commentsUnderOrigins.SelectNodes("./Comment[@Anchor='BeforeOwner']"))
        {
            // Comments with a missing or non-numeric StartIndex fail TryGetIntAttr and are
            // skipped.
            if (TryGetIntAttr(c, "StartIndex", out var cStart) && cStart < originsStartIdx)
            {
                sb.Append(indent);
                sb.AppendLine($"/*{c.InnerText}*/");
            }
        }
    }

    /// <summary>
    /// Prints the BeforeOwner comments that start at or after the Origins opening brace and before
    /// the first Object child. Example: brace at 130, first Object at 150; a comment at 140 prints,
    /// one at 160 prints neither here nor before the header.
    /// </summary>
    private void AppendBeforeOwnerInsideBlockTop(StringBuilder sb, XmlNode origins, string indent)
    {
        // Nur wenn Origins einen BraceOpenIndex hat
        if (!TryGetIntAttr(origins, "BraceOpenIndex", out var openIdx))
            return;

        // Grenze für Kommentare, die AFTER der öffnenden Klammer starten:
        // direkt vor dem ersten Mapping, falls es Mappings gibt
        int? bodyStartIdx = null;

        // Objects without StartIndex sort last, so the first Object with a numeric StartIndex sets
        // the upper bound.
        var firstMapping = origins
            .SelectNodes("./Object")
            .Cast<XmlNode>()
            .OrderBy(n => TryGetIntAttr(n, "StartIndex", out var s) ? s : int.MaxValue)
            .FirstOrDefault();

        // If no Object has a StartIndex, bodyStartIdx stays null and every comment from the brace
        // onward qualifies.
        if (firstMapping != null && TryGetIntAttr(firstMapping, "StartIndex", out var mStart))
        {
            bodyStartIdx = mStart;
        }

        var commentsUnderOrigins = origins.SelectSingleNode("./Comments");
        if (commentsUnderOrigins == null) return;

        foreach (XmlElement c in commentsUnderOrigins.SelectNodes("./Comment[@Anchor='BeforeOwner']"))
        {
            // Together with AppendBeforeOwnerBeforeHeader this splits one set of BeforeOwner
            // comments into those printed before the header and those printed after the brace.
            if (TryGetIntAttr(c, "StartIndex", out var cStart) &&
                cStart >= openIdx &&
                (bodyStartIdx == null || cStart < bodyStartIdx.Value))
            {
                sb.Append(indent);
                sb.AppendLine($"/*{c.InnerText}*/");
            }
        }
    }

    /// <summary>
    /// Returns false with value 0 for non-elements, a missing attribute or text that int.TryParse
    /// rejects; the attribute name is matched case-sensitively.
    /// </summary>
    private bool TryGetIntAttr(XmlNode node, string name, out int value)
    {
        value = 0;
        if (!(node is XmlElement el)) return false;
        if (!el.HasAttribute(name)) return false;
        // int.TryParse also fails on values outside the int range, so such StartIndex values
        // behave like missing ones.
        return int.TryParse(el.GetAttribute(name), out value);
    }

    private void AppendBlockComments(
        StringBuilder sb,
        XmlNode owner,
        string anchor,            // e.g. BeforeBlock
        string indent)
    {
        // Instance overload, chosen when the owner is typed as XmlNode: comments stay in document
        // order and OwnerType is not filtered.
        var commentsNode = owner.SelectSingleNode("./Comments");
        if (commentsNode == null) return;

        // The anchor is inserted into the XPath between single quotes, so anchor values are plain
        // words such as BeforeBlock or InsideBlockTop.
        foreach (XmlNode c in commentsNode.SelectNodes($"./Comment[@Anchor='{anchor}']"))
        {
            var text = c.InnerText;
            // inline block-type: /*text*/ auf eigener Zeile
            sb.Append(indent);
            sb.AppendLine($"/*{text}*/");
        }
    }

    private void AppendBeforeOwnerForNext(StringBuilder sb, XmlNode owner, XmlNode nextChild, string indent)
    {
        // Prints all BeforeOwner comments of the owner and then deletes them from the document, so
        // a later rendering of the same owner no longer prints them.
        var commentsNode = owner.SelectSingleNode("./Comments");
        if (commentsNode == null) return;

        foreach (XmlNode c in commentsNode.SelectNodes("./Comment[@Anchor='BeforeOwner']"))
        {
            // Inline-Block-Style
            sb.Append(indent);
            sb.AppendLine($"/*{c.InnerText}*/");
        }

        // A second query collects the nodes to delete; SelectNodes returns a snapshot list that
        // the RemoveChild calls do not change.
        foreach (XmlNode c in commentsNode.SelectNodes("./Comment[@Anchor='BeforeOwner']"))
        {
            commentsNode.RemoveChild(c);
        }
    }

    private void AppendBeforeOwnerAtNode(StringBuilder sb, XmlNode node, string indent)
    {
        // Prints BeforeOwner comments like AppendBeforeOwnerForNext but leaves them in the
        // document.
        var comments = node.SelectSingleNode("./Comments");
        if (comments == null) return;
        foreach (XmlNode c in comments.SelectNodes("./Comment[@Anchor='BeforeOwner']"))
        {
            sb.Append(indent);
            sb.AppendLine($"/*{c.InnerText}*/");
        }
    }

    private void AppendTrailingInline(StringBuilder sb, XmlNode lineOwner)
    {
        var comments = lineOwner.SelectSingleNode("./Comments");
        if (comments == null) return;

        var col = comments.SelectNodes("./Comment[@Anchor='TrailingInline']");
        if (col != null && col.Count > 0)
        {
            var text = col[0].InnerText;     // nur die EINE TrailingInline dieses Owners
            sb.Append($" /*{text}*/");       // inline hintendran
        }
    }

    // für Virtual-Spalten (werden als Geschwister exportiert)
    private void AppendVirtualColumnsComments(StringBuilder sb, XmlNode objectNode, string anchor, string indent)
    {
        // Handles comments marked OwnerType Columns, which the static comment overloads exclude,
        // so they can be placed inside the generated Columns block.
        var comments = objectNode.SelectSingleNode("./Comments");
        if (comments == null) return;

        // Both the owner type and the anchor must match; the anchor is given by the caller.
        var cols = comments.SelectNodes($"./Comment[@OwnerType='Columns' and @Anchor='{anchor}']");
        foreach (XmlNode c in cols)
        {
            sb.Append(indent);
            sb.AppendLine($"/*{c.InnerText}*/");
        }
    }

    private bool HasCommentsOfOwnerType(XmlNode objectNode, string ownerType)
    {
        // Counts Comment elements with the given OwnerType under ./Comments and reports whether
        // there is at least one.
        var comments = objectNode.SelectSingleNode("./Comments");
        if (comments == null) return false;
        return comments.SelectNodes($"./Comment[@OwnerType='{ownerType}']").Count > 0;
    }

    /// <summary>
    /// Scans backwards over trailing whitespace and removes the first comma found; any other
    /// character stops the scan. Example: "a,\r\n" becomes "a\r\n" and "a)\n" is left as is.
    /// </summary>
    private void TrimLastComma(StringBuilder sb)
    {
        for (int i = sb.Length - 1; i >= 0; i--)
        {
            char ch = sb[i];
            if (ch == ',') { sb.Remove(i, 1); break; }
            if (!char.IsWhiteSpace(ch)) break;
        }
    }

    private string BuildHeaderTrailingInline(XmlNode owner)
    {
        // Instance overload for XmlNode owners, such as the Sources element, in document order.
        var commentsNode = owner.SelectSingleNode("./Comments");
        if (commentsNode == null) return string.Empty;

        // Each comment is followed by a space and nothing precedes the first, unlike the static
        // overload, which puts one space before the first comment.
        var nodes = commentsNode.SelectNodes("./Comment[@Anchor='HeaderTrailing']");
        if (nodes == null || nodes.Count == 0) return string.Empty;

        var sb = new StringBuilder();
        foreach (XmlNode c in nodes)
        {
            sb.Append("/*");
            sb.Append(c.InnerText);
            sb.Append("*/ ");
        }
        return sb.ToString();
    }

    #region ExtendedComments Helper

    // i.O. - Returns NodeList as IEnumerbale (with a yield)
    private static IEnumerable<XmlElement> SelectElements(XmlElement owner, string xpath)
    {
        // Yields only element nodes, lazily, so non-element results of the XPath are skipped.
        var nodes = owner.SelectNodes(xpath);
        if (nodes == null) yield break;
        foreach (XmlNode n in nodes)
            if (n is XmlElement el) yield return el;
    }

    // i.O. - Returns a Comments NodeList as List and sorts it by StartIndex Attribute
    private static List<XmlElement> GetCommentNodes(XmlElement owner, string anchor)
    {
        // ./Comments/Comment[@OwnerType!='Columns' and @Anchor='X']
        var list = SelectElements(owner,
            $"./Comments/Comment[@OwnerType!='Columns' and @Anchor='{anchor}']").ToList();

        // order by StartIndex, comments without StartIndex go last
        list.Sort((a, b) =>
        {
            // Comments without a numeric StartIndex get int.MaxValue and sort last; List.Sort is
            // not stable, so equal StartIndex values may change order. The XPath requires an
            // OwnerType that differs from Columns, and a Comment without OwnerType does not match
            // because an XPath 1.0 comparison against an absent attribute is false.
            int ai = int.MaxValue, bi = int.MaxValue;
            if (a.HasAttribute("StartIndex") && int.TryParse(a.GetAttribute("StartIndex"), out var sa)) ai = sa;
            if (b.HasAttribute("StartIndex") && int.TryParse(b.GetAttribute("StartIndex"), out var sb)) bi = sb;
            return ai.CompareTo(bi);
        });
        // Returns a new list each call, so callers may enumerate it without affecting the
        // document.
        return list;
    }

    // Append all comments of an object with the given anchor
    private static void AppendBlockComments(StringBuilder sb, XmlElement owner, string anchor, string indent)
    {
        foreach (var c in GetCommentNodes(owner, anchor))
            sb.Append(indent).Append("/*").Append(c.InnerText).AppendLine("*/");
    }

    private static string BuildHeaderTrailingInline(XmlElement owner)
    {
        // All Trailing Block Comments
        var comments = GetCommentNodes(owner, "HeaderTrailing");

        // check: Empty or null
        if (comments.Count == 0)
            return string.Empty;

        // Declare and fill List of String
        var tokens = new List<string>(comments.Count);

        // foreach-loop over all Trailing Block Comments
        foreach (var c in comments)
        {
            // wrap each Comment in Block Comment /* */
            tokens.Add("/*" + (c.InnerText ?? string.Empty) + "*/");
        }

        // Add 1st space before 1st block comment
        // then separate each Block Comment by a space
        // merge all Block Comments together to one string and return it
        return " " + string.Join(" ", tokens);
    }
    #endregion





    /// <summary>
    /// Renders one Reference element as a header followed by an optional block of column
    /// conditions. Example: ReferenceName "FK_A", ForeignObjectId "t1", PrimaryObjectId "t2" give
    /// "Reference \"FK_A\" ForeignObject:t1 PrimaryObject:t2 ", because the underscore forces
    /// quotes and plain names stay bare.
    /// </summary>
    private string GetDnAMLCreateReferenceStmt(XmlNode refChild, string indent = null)
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();

        var refName = String.Empty;
        var fId = String.Empty;
        var pId = String.Empty;
        // A null indent becomes an empty string in the concatenation, so the header starts at
        // column zero.
        string refTStr = indent + "Reference ";

        // is there a ReferenceName?
        if (refChild.HasAttributeIgnoreCase("ReferenceName"))
        {
            // Existing quotes or brackets are stripped first, so "[FK A]" becomes "\"FK A\""
            // rather than double-quoted.
            refName = QuoteNameAsNeeded(EliminationOfQuoteCharacter(refChild.GetAttributeValueIgnoreCase("ReferenceName")));
            refTStr = refTStr + refName + " ";
        }

        // is there a ForeignObjectId?
        if (refChild.HasAttributeIgnoreCase("ForeignObjectId"))
        {
            fId = QuoteNameAsNeeded(EliminationOfQuoteCharacter(refChild.GetAttributeValueIgnoreCase("ForeignObjectId")));
            // Each header part ends with a space so the next part or the option list can follow
            // directly.
            refTStr += String.Format("ForeignObject:{0} ", fId);
        }

        // is there a PrimaryObjectId?
        if (refChild.HasAttributeIgnoreCase("PrimaryObjectId"))
        {
            pId = QuoteNameAsNeeded(EliminationOfQuoteCharacter(refChild.GetAttributeValueIgnoreCase("PrimaryObjectId")));
            refTStr += String.Format("PrimaryObject:{0} ", pId);
        }

        // is there a SubstituteValue?
        string svNo = String.Empty;
        if (refChild.HasAttributeIgnoreCase("SubstituteValue"))
        {
            // The substitute value is stripped of quote characters but is not quoted again, so it
            // appears bare after "SubstituteValue:".
            svNo = EliminationOfQuoteCharacter(refChild.GetAttributeValueIgnoreCase("SubstituteValue"));
            refTStr += String.Format("SubstituteValue:{0} ", svNo);
        }

        string ivNo = String.Empty;
        if (refChild.HasAttributeIgnoreCase("InferredMember"))
        {
            ivNo = EliminationOfQuoteCharacter(refChild.GetAttributeValueIgnoreCase("InferredMember"));
            // The keyword is written only for the value "1"; any other value writes nothing, and
            // the attribute also stays out of the option list.
            if (ivNo == "1")
            {
                refTStr = refTStr + "InferredMember" + " ";
            }
        }

        // Specify any non default Options for the Reference since they occur unknown and reference specific.

        string[] knownRefAttributes = { "Id", "ReferenceName", "ForeignObjectId", "PrimaryObjectId", "SubstituteValue", "InferredMember" };
        // Attributes not handled above are appended as a bracketed option list at the end of the
        // header.
        refTStr += GetDnAMLSpecOptString(refChild.Attributes, knownRefAttributes);

        var colTStr = String.Empty;
        var colStr = String.Empty;
        // Only Column children become condition lines; other children are ignored.
        foreach (XmlNode colOrMapChild in refChild.ChildNodes)
        {
            if (colOrMapChild.Name.Equals("Column", StringComparison.CurrentCultureIgnoreCase))
            {
                colStr = String.Empty;

                // Parts are written in the element's attribute order. Example:
                // ForeignColumnName="a" ComparisonOperator="=" PrimaryColumnName="b" gives "a =
                // b", with the spaces coming from the operator format.
                foreach (XmlAttribute colAttr in colOrMapChild.Attributes)
                {
                    if (colAttr.Name == "ForeignColumnName")
                    {
                        // Column names use QuoteNameAsNeeded, so a name like "order_id" is written
                        // as "\"order_id\"".
                        colStr += String.Format(@"{0}", QuoteNameAsNeeded(colAttr.Value));
                    }
                    else if (colAttr.Name == "ForeignConstant")
                    {
                        // Constants are wrapped in single quotes with inner single quotes doubled,
                        // so O'Neil becomes 'O''Neil'.
                        colStr += String.Format(@"'{0}'", QuoteExpressionAsNeeded(colAttr.Value), '\'');
                    }
                    else if (colAttr.Name == "ComparisonOperator")
                    {
                        colStr += String.Format(@" {0} ", colAttr.Value);
                    }
                    else if (colAttr.Name == "PrimaryConstant")
                    {
                        colStr += String.Format(@"'{0}'", QuoteExpressionAsNeeded(colAttr.Value), '\'');
                    }
                    else if (colAttr.Name == "PrimaryColumnName" || colAttr.Name == "FirstPrimaryColumnName")
                    {
                        colStr += String.Format(@"{0}", QuoteNameAsNeeded(colAttr.Value));
                    }
                    else if (colAttr.Name == "SecondPrimaryColumnName")
                    {
                        // The second primary column is joined with " AND ", so
                        // FirstPrimaryColumnName "lo" and SecondPrimaryColumnName "hi" give "lo
                        // AND hi".
                        colStr += String.Format(@" AND {0}", QuoteNameAsNeeded(colAttr.Value));
                    }
                    else if (colAttr.Name == "Expression")
                    {
                        // The expression is written as Expression:'...' with single quotes
                        // doubled, after any column or constant parts.
                        colStr += String.Format(@" Expression:'{0}'", QuoteExpressionAsNeeded(colAttr.Value));
                    }
                }


                string[] knownRefColAttributes = { "Id", "ForeignColumnName", "ForeignConstant", "ComparisonOperator", "PrimaryConstant", "PrimaryColumnName", "FirstPrimaryColumnName", "SecondPrimaryColumnName", "Expression" };
                // Remaining attributes become a bracketed option list directly after the condition
                // text.
                colStr += GetDnAMLSpecOptString(colOrMapChild.Attributes, knownRefColAttributes);


                if (!string.IsNullOrEmpty(colTStr))
                {
                    colTStr += Environment.NewLine;
                }

                // capture same-line comments as TrailingInline
                var trailingCommentStr = new StringBuilder();
                // The trailing comment already starts with a space, so it is appended to the
                // condition without another one.
                AppendTrailingInline(trailingCommentStr, colOrMapChild);
                var trailingComment = string.Empty;
                if (!String.IsNullOrWhiteSpace(trailingCommentStr.ToString()))
                {
                    trailingComment = trailingCommentStr.ToString();
                }

                trailingCommentStr.Clear();
                // colOrMapChild is typed as XmlNode, so the instance overload prints BeforeOwner
                // comments in document order on the lines before the condition.
                AppendBlockComments(trailingCommentStr, colOrMapChild, "BeforeOwner", indent + "\t");
                if (!String.IsNullOrWhiteSpace(trailingCommentStr.ToString()))
                {
                    colTStr += trailingCommentStr.ToString();
                }

                // Each condition line ends with a comma, and the last one is removed before the
                // block is closed.
                colTStr += String.Format("{0}\t{1}{2},", indent, colStr, trailingComment);

            }
        }

        // The cast selects the static overloads, so the reference's BeforeBlock and HeaderTrailing
        // comments are sorted and exclude OwnerType Columns.
        AppendBlockComments(sb, (XmlElement)refChild, "BeforeBlock", indent);
        sb.Append(refTStr);
        sb.Append(BuildHeaderTrailingInline((XmlElement)refChild));

        // Without Column children the statement is only the header, with no braces and no
        // InsideBlockTop comments.
        if (!string.IsNullOrEmpty(colTStr))
        {
            if (colTStr.EndsWith(","))
            {
                colTStr = colTStr.Substring(0, colTStr.Length - 1);
            }
            sb.AppendLine(" {");
            AppendBlockComments(sb, (XmlElement)refChild, "InsideBlockTop", indent + "\t");
            sb.AppendLine(colTStr);
            sb.Append($"{indent}}}");
        }

        return sb.ToString();
    } //end GetDnAMLCreateReferenceStmt

    /// <summary>
    /// Renders a Table element as "Table name [options] {" followed by Columns, Origins and
    /// References sections separated by commas, then "}".
    /// </summary>
    private string GetDnAMLCreateTableStmt(XmlNode objChild, string indent = null)
    {
        StringBuilder sb = new StringBuilder(); //main result string

        string objName = string.Empty;
        string objDef = string.Empty;

        // ObjectName takes priority and is qualified with CatalogName and SchemaName where they
        // exist.
        if (objChild.HasAttributeIgnoreCase("ObjectName"))
        {
            var name = objChild.GetAttributeValueIgnoreCase("ObjectName");
            var schema = objChild.HasAttributeIgnoreCase("SchemaName") ? objChild.GetAttributeValueIgnoreCase("SchemaName") : null;
            var catalog = objChild.HasAttributeIgnoreCase("CatalogName") ? objChild.GetAttributeValueIgnoreCase("CatalogName") : null;

            // Example: CatalogName "demo", SchemaName "dbo", ObjectName "orders" give
            // "demo.dbo.orders".
            objName = BuildQualifiedTableName(catalog, schema, name);
        }
        else if (objChild.HasAttributeIgnoreCase("TableName") && objChild.GetAttributeValueIgnoreCase("TableName").Split(".").Count() == 1)
        {
            objName = ProcessAndQuoteName(objChild.GetAttributeValueIgnoreCase("TableName"));
        }

        string[] knownTblAttributes = { "Id", "ObjectName", "TableName", "ViewName", "ObjectType" };
        string optStr = string.Empty;
        // process MetaBuilder Options (additional-Attributes)
        optStr += GetDnAMLSpecOptString(objChild.Attributes, knownTblAttributes);

        // process Columns (child)
        var colDefListString = string.Empty;
        // Columns get the unchanged indent because the column builder adds its own tabs; Origins
        // and References get one tab more.
        colDefListString = GetDnAMLColDefListString(objChild, indent);

        // process OriginalReferences (child)
        var origDefListStr = string.Empty;
        origDefListStr = GetDnAMLOriginDefListString(objChild, indent + "\t");


        // process Reference Definitions (child)
        var refDefListStr = String.Empty;
        refDefListStr = GetDnAMLReferenceDefListString(objChild, indent + "\t");

        // BeforeBlock comments come first, then BeforeOwner comments, both before the header line.
        AppendBlockComments(sb, (XmlElement)objChild, "BeforeBlock", indent);
        AppendBlockComments(sb, (XmlElement)objChild, "BeforeOwner", indent);

        sb.Append($"{indent}Table {objName} {optStr}");
        sb.Append(BuildHeaderTrailingInline((XmlElement)objChild));
        sb.AppendLine(" {");
        AppendBlockComments(sb, (XmlElement)objChild, "InsideBlockTop", indent + "\t");

        // The columns get a comma only if another section follows, so the last section never ends
        // with a comma. Example: columns and references without origins give "Columns {...}," then
        // "References {...}".
        if (!string.IsNullOrEmpty(colDefListString))
        {
            if (!string.IsNullOrEmpty(origDefListStr) || !string.IsNullOrEmpty(refDefListStr))
            {
                colDefListString += ",";
            }
            sb.AppendLine(colDefListString);
        }

        // Origins get a comma only when a References section follows.
        if (!string.IsNullOrEmpty(origDefListStr))
        {
            if (!string.IsNullOrEmpty(refDefListStr))
            {
                origDefListStr += ",";
            }
            sb.AppendLine(origDefListStr);
        }
        if (!string.IsNullOrEmpty(refDefListStr))
        {
            sb.AppendLine(refDefListStr);
        }

        // The doubled brace in the interpolated string writes one closing brace at the object's
        // indent.
        sb.Append($"{indent}}}");

        return sb.ToString();
    } // end GetDnAMLCreateTableStmt

    /// <summary>
    /// Same structure as the Table builder, but it writes the View keyword and takes the name from
    /// ViewName when there is no ObjectName.
    /// </summary>
    private string GetDnAMLCreateViewStmt(XmlNode objChild, string indent = null)
    {
        StringBuilder sb = new StringBuilder();

        string objName = string.Empty;
        string objDef = string.Empty;

        if (objChild.HasAttributeIgnoreCase("ObjectName"))
        {
            var name = objChild.GetAttributeValueIgnoreCase("ObjectName");
            var schema = objChild.HasAttributeIgnoreCase("SchemaName") ? objChild.GetAttributeValueIgnoreCase("SchemaName") : null;
            var catalog = objChild.HasAttributeIgnoreCase("CatalogName") ? objChild.GetAttributeValueIgnoreCase("CatalogName") : null;

            // Catalog and schema qualify the name exactly as for tables.
            objName = BuildQualifiedTableName(catalog, schema, name);
        }
        else if (objChild.HasAttributeIgnoreCase("ViewName") && objChild.GetAttributeValueIgnoreCase("ViewName").Split(".").Count() == 1)
        {
            objName = ProcessAndQuoteName(objChild.GetAttributeValueIgnoreCase("ViewName"));
        }

        // ObjectType is listed, so a view's ObjectType does not reappear in its options.
        string[] knownTblAttributes = { "Id", "ObjectName", "TableName", "ViewName", "ObjectType" };
        string optStr = string.Empty;
        // process MetaBuilder Options (additional-Attributes)
        optStr += GetDnAMLSpecOptString(objChild.Attributes, knownTblAttributes);

        // process Columns (child)
        var colDefListString = string.Empty;
        colDefListString = GetDnAMLColDefListString(objChild, indent);

        // process OriginalReferences (child)
        var origDefListStr = string.Empty;
        origDefListStr = GetDnAMLOriginDefListString(objChild, indent + "\t");

        // process Reference Definitions (child)
        var refDefListStr = String.Empty;
        refDefListStr = GetDnAMLReferenceDefListString(objChild, indent + "\t");

        AppendBlockComments(sb, (XmlElement)objChild, "BeforeBlock", indent);
        AppendBlockComments(sb, (XmlElement)objChild, "BeforeOwner", indent);

        // A ViewName containing a dot matches neither branch above and leaves the name empty in
        // this header.
        sb.Append($"{indent}View {objName} {optStr}");
        sb.Append(BuildHeaderTrailingInline((XmlElement)objChild));

        sb.AppendLine(" {");
        AppendBlockComments(sb, (XmlElement)objChild, "InsideBlockTop", indent + "\t");

        if (!string.IsNullOrEmpty(colDefListString))
        {
            if (!string.IsNullOrEmpty(origDefListStr) || !string.IsNullOrEmpty(refDefListStr))
            {
                colDefListString += ",";
            }
            sb.AppendLine(colDefListString);
        }

        if (!string.IsNullOrEmpty(origDefListStr))
        {
            if (!string.IsNullOrEmpty(refDefListStr))
            {
                origDefListStr += ",";
            }
            sb.AppendLine(origDefListStr);
        }
        if (!string.IsNullOrEmpty(refDefListStr))
        {
            sb.AppendLine(refDefListStr);
        }

        sb.Append($"{indent}}}");

        return sb.ToString();
    } //end GetDnAMLCreateViewStmt

    /// <summary>
    /// Renders an element of any other ObjectType with the Table keyword and keeps the type as an
    /// option.
    /// </summary>
    private string GetDnAMLCreateCustomStmt(XmlNode objChild, string objType, string indent = null)
    {
        StringBuilder sb = new StringBuilder();

        string objName = string.Empty;
        string objDef = string.Empty;

        if (objChild.HasAttributeIgnoreCase("ObjectName"))
        {
            var name = objChild.GetAttributeValueIgnoreCase("ObjectName");
            var schema = objChild.HasAttributeIgnoreCase("SchemaName") ? objChild.GetAttributeValueIgnoreCase("SchemaName") : null;
            var catalog = objChild.HasAttributeIgnoreCase("CatalogName") ? objChild.GetAttributeValueIgnoreCase("CatalogName") : null;

            objName = BuildQualifiedTableName(catalog, schema, name);
        }
        else if (objChild.HasAttributeIgnoreCase("ViewName"))
        {
            // ViewName is checked before TableName, and here neither is restricted to names
            // without dots.
            objName = ProcessAndQuoteName(objChild.GetAttributeValueIgnoreCase("ViewName"));
        }
        else if (objChild.HasAttributeIgnoreCase("TableName"))
        {
            // Dotted TableName values are quoted part by part, so "a.b c" becomes a."b c".
            objName = ProcessAndQuoteName(objChild.GetAttributeValueIgnoreCase("TableName"));
        }

        // ObjectType is not listed, so the custom type is kept as an option: ObjectType="Proc"
        // gives "[ObjectType:Proc]".
        string[] knownTblAttributes = { "Id", "ObjectName", "TableName", "ViewName" };
        string optStr = string.Empty;
        // process MetaBuilder Options (additional-Attributes)
        optStr += GetDnAMLSpecOptString(objChild.Attributes, knownTblAttributes);


        // process Columns (child)
        var colDefListString = string.Empty;
        colDefListString = GetDnAMLColDefListString(objChild, indent);

        // process OriginalReferences (child)
        var origDefListStr = string.Empty;
        origDefListStr = GetDnAMLOriginDefListString(objChild, indent + "\t");

        // process Reference Definitions (child)
        var refDefListStr = String.Empty;
        refDefListStr = GetDnAMLReferenceDefListString(objChild, indent + "\t");

        AppendBlockComments(sb, (XmlElement)objChild, "BeforeBlock", indent);
        AppendBlockComments(sb, (XmlElement)objChild, "BeforeOwner", indent);

        // The keyword is Table for every custom type; the type itself only survives in the option
        // list.
        sb.Append($"{indent}Table {objName} {optStr}");
        sb.Append(BuildHeaderTrailingInline((XmlElement)objChild));
        sb.AppendLine(" {");
        AppendBlockComments(sb, (XmlElement)objChild, "InsideBlockTop", indent + "\t");


        // Sections are joined with commas exactly as in the Table and View builders.
        if (!string.IsNullOrEmpty(colDefListString))
        {
            if (!string.IsNullOrEmpty(origDefListStr) || !string.IsNullOrEmpty(refDefListStr))
            {
                colDefListString += ",";
            }
            sb.AppendLine(colDefListString);
        }

        if (!string.IsNullOrEmpty(origDefListStr))
        {
            if (!string.IsNullOrEmpty(refDefListStr))
            {
                origDefListStr += ",";
            }
            sb.AppendLine(origDefListStr);
        }
        if (!string.IsNullOrEmpty(refDefListStr))
        {
            sb.AppendLine(refDefListStr);
        }

        sb.Append($"{indent}}}");

        return sb.ToString();
    } //end GetDnAMLCreateCustomStmt

    /// <summary>
    /// Builds a dot-joined name from catalog, schema and object name without repeating a prefix
    /// that the object name already carries. Example: catalog "demo", schema "dbo", name
    /// "dbo.orders" gives "demo.dbo.orders".
    /// </summary>
    private string BuildQualifiedTableName(string catalogName, string schemaName, string objectName)
    {
        var parts = new List<string>();

        // 1) schon vollständig qualifiziert host.catalog.schema.object?
        bool alreadyQualified = !string.IsNullOrWhiteSpace(catalogName) &&
                                objectName.StartsWith(catalogName + ".", StringComparison.OrdinalIgnoreCase);

        // 2) schon schema.object gegeben?
        bool schemaQualified = !string.IsNullOrWhiteSpace(schemaName) &&
                               objectName.StartsWith(schemaName + ".", StringComparison.OrdinalIgnoreCase);

        // The prefix test is case-insensitive, so "DEMO.dbo.x" with catalog "demo" is kept as
        // given and only its parts are quoted.
        if (alreadyQualified)
        {
            // nichts anhängen
            return ProcessAndQuoteName(objectName); // wir quoten/normalisieren sauber
        }

        // A schema prefix without a catalog prefix gets the catalog added in front if one is
        // known.
        if (schemaQualified)
        {
            // ggf. Catalog ergänzen
            if (!string.IsNullOrWhiteSpace(catalogName))
                return QuoteNameAsNeeded(catalogName) + "." + ProcessAndQuoteName(objectName);

            return ProcessAndQuoteName(objectName);
        }

        // normaler Fall: z.B. [demo].[dbo].[table]
        if (!string.IsNullOrWhiteSpace(catalogName))
            parts.Add(QuoteNameAsNeeded(catalogName));

        if (!string.IsNullOrWhiteSpace(schemaName))
            parts.Add(QuoteNameAsNeeded(schemaName));

        // The object name is quoted as a whole here; dots in it are allowed by QuoteNameAsNeeded
        // and do not by themselves cause quotes.
        parts.Add(QuoteNameAsNeeded(objectName));

        // Blank catalog or schema values are left out, so a plain name with neither returns just
        // the quoted name.
        return string.Join(".", parts);
    }

    /// <summary>
    /// Turns attributes outside the ignore list into "[name:value,...]". Example: Id="1"
    /// Schema="dbo" Freeze="1" Note="" with ignore {"Id"} gives "[Schema:dbo,Freeze,Note]"; Freeze
    /// and empty values appear as bare names.
    /// </summary>
    private string GetDnAMLSpecOptString(XmlAttributeCollection attrCol, string[] ignore, string defaults = null)
    {
        string opts = string.Empty;

        // no Attributes, no Options
        if (attrCol == null || attrCol.Count == 0)
            return opts;

        // Position and brace index attributes are always ignored, as are TABLENAME, VIEWNAME,
        // IsFolder and EndIndex, on top of the caller's list.
        var ignoreCol = new HashSet<string>(ignore);
        ignoreCol.Add("TABLENAME");
        ignoreCol.Add("VIEWNAME");
        ignoreCol.Add("StartIndex");
        ignoreCol.Add("BraceOpenIndex");
        ignoreCol.Add("BraceCloseIndex");
        ignoreCol.Add("IsFolder");
        ignoreCol.Add("EndIndex");

        // Defaults seed the list, for example "BasisDataType:NUMERIC" from the column builder; an
        // attribute of the same name later replaces that value.
        if (!string.IsNullOrEmpty(defaults))
        {
            if (defaults.EndsWith(","))
            {
                defaults = defaults.Substring(0, defaults.Length - 1);
            }
            if (defaults.StartsWith(","))
            {
                defaults = defaults.Substring(1);
            }
            opts = defaults;
        }

        // Options follow the attribute order of the element.
        foreach (XmlAttribute attr in attrCol)
        {
            // ignore known attributes
            if (ignoreCol != null && ignoreCol.Contains(attr.Name, StringComparer.CurrentCultureIgnoreCase))
                continue;

            // Freeze is always written without its value, so Freeze="1" and Freeze="0" both become
            // the bare word Freeze.
            if (attr.Name.Equals("Freeze", StringComparison.CurrentCultureIgnoreCase))
            {
                opts = SpecOptUpdateOrAddElement(opts, attr.Name, null);
            }
            else
            {
                // The xmlns:original namespace declaration never becomes an option.
                if (!attr.Name.Equals("xmlns:original", StringComparison.CurrentCultureIgnoreCase))
                {
                    // An empty attribute value becomes a bare flag name rather than name:"".
                    if (String.IsNullOrEmpty(attr.Value))
                    {
                        opts = SpecOptUpdateOrAddElement(opts, attr.Name, null);
                    }
                    else
                    {
                        opts = SpecOptUpdateOrAddElement(opts, attr.Name, attr.Value);
                    }
                }
            }

        }

        // Starting from an empty string, the first added option gives ",name:value"; the leading
        // comma is stripped here before the brackets are added.
        if (!string.IsNullOrEmpty(opts))
        {
            if (opts.EndsWith(","))
            {
                opts = opts.Substring(0, opts.Length - 1);
            }
            if (opts.StartsWith(","))
            {
                opts = opts.Substring(1);
            }
            // An empty option list returns an empty string, so headers get no empty brackets.
            opts = string.Format(@"[{0}]", opts);
        }

        return opts;
    }

    /// <summary>
    /// Adds or replaces one "name:value" entry in a comma-separated list. Colons are removed from
    /// the name, so "ns:attr" becomes "nsattr". An existing entry matches by its part before the
    /// colon, ignoring case.
    /// </summary>
    private string SpecOptUpdateOrAddElement(string input, string newElementName, string newElementValue)
    {
        // Split the input into a list of elements, assuming elements are separated by commas.
        List<string> elements = input.Split(',').ToList();

        // to many processed with the older version need this
        newElementName = newElementName.Replace(":", "");

        // Quote newElementValue as needed
        bool isValueExpozed = false;
        // Values are quoted unless they consist only of ASCII letters and digits. Example:
        // "nvarchar" stays bare while "10.5" and "dbo x" become "\"10.5\"" and "\"dbo x\"".
        if (!string.IsNullOrEmpty(newElementValue))
        {
            isValueExpozed = true;
            string pattern = "^[a-zA-Z0-9]+$";
            string whitespacePattern = "[^a-zA-Z0-9\\.]";
            // The second pattern only adds a hit for characters other than letters, digits and
            // dots, which the first test already rejects.
            if (!Regex.IsMatch(newElementValue, pattern) || Regex.IsMatch(newElementValue, whitespacePattern))
            {
                newElementValue = "\"" + newElementValue + "\"";
            }
        }

        // Search for the shared Element. Case-insensitive.
        for (int i = 0; i < elements.Count; i++)
        {
            // Splitting an entry at its first colon gives its name, so a quoted value containing a
            // colon does not disturb the match.
            if (elements[i].Split(':')[0].Equals(newElementName, StringComparison.CurrentCultureIgnoreCase))
            {
                // A valueless update leaves an existing entry untouched. Example:
                // "BasisDataType:NUMERIC" updated with BasisDataType and "DECIMAL" becomes
                // "BasisDataType:DECIMAL".
                if (isValueExpozed)
                {
                    // Update the existing element with the new name and value.       
                    elements[i] = $"{newElementName}:{newElementValue}";
                }

                // Join the updated elements back into a string and return it.
                return string.Join(",", elements);
            }
        }

        // A new entry is appended at the end, which keeps attribute order; with an empty input the
        // result starts with a comma that the caller strips.
        if (isValueExpozed)
        {
            // If the element name does not exist, append the new element to the Expozed List of elements.
            elements.Add($"{newElementName}:{newElementValue}");
        }
        else
        {
            // If the element name does not exist, append the new element to the List of elements.
            elements.Add($"{newElementName}");
        }


        // Join the updated (extended) elements back into a string and return it.
        return string.Join(",", elements);


    }

    /// <summary>
    /// Renders the Column children as an indented "Columns { ... }" block, one line per column, or
    /// returns an empty string when there are none, so the caller omits the section.
    /// </summary>
    private string GetDnAMLColDefListString(XmlNode objChild, string indent = null)
    {
        StringBuilder sb = new StringBuilder();
        var colDefListString = String.Empty;

        foreach (XmlNode o in objChild.ChildNodes)
        {
            // Only elements named exactly "Column" count; comments, references and origins are
            // skipped.
            if (o.Name != "Column")
            {
                continue; //just columns 
            }

            var colTStr = string.Empty;
            var colOpt = string.Empty;
            var dTypeName = String.Empty;
            var colDef = String.Empty;
            var colAttribute = String.Empty;
            var colNull = String.Empty;
            var colExtra = String.Empty;
            var colKey = String.Empty;

            // Without a ColumnName the line starts with an empty name field.
            if (o.HasAttributeIgnoreCase("ColumnName"))
            {
                colTStr = QuoteNameAsNeeded(o.GetAttributeValueIgnoreCase("ColumnName"));
            }

            // These attributes are written as column fields, so they are kept out of the option
            // list.
            string[] knownColAttributes = { "Id", "ColumnName", "DataType", "NumericPrecision", "NumericScale", "Length", "IsNullable", "IsBK", "IsPK" };
            if (o.HasAttributeIgnoreCase("DataType"))
            {
                dTypeName = o.GetAttributeValueIgnoreCase("DataType");
                String dataTypeReplacement = "";
                // A type found in the unsupported-type table is replaced by its mapped type before
                // anything else uses it.
                if (DataTypeMapping.UnsuportedDataTypeMapping.TryGetValue(dTypeName, out dataTypeReplacement))
                {
                    dTypeName = dataTypeReplacement;
                }

                string basisDataType = "";
                // A basis type found for the data type seeds the options as BasisDataType:value; a
                // BasisDataType attribute on the column later replaces that value because it is
                // not in the known list.
                if (DataTypeMapping.BasisDataTypeTypeMapping.TryGetValue(dTypeName, out basisDataType))
                {
                    if (!string.IsNullOrEmpty(basisDataType))
                    {
                        colAttribute = string.Format("BasisDataType:{0}", basisDataType);
                    }
                }

            }
            // Size suffixes are computed only when at least one of precision, scale or length is
            // present.
            if (o.HasAttributeIgnoreCase("NumericPrecision") ||
                o.HasAttributeIgnoreCase("NumericScale") ||
                o.HasAttributeIgnoreCase("Length"))
            {
                // The decision uses the BasisDataType attribute on the column, not the basis type
                // looked up from the mapping.
                if (o.HasAttributeIgnoreCase("BasisDataType"))
                {
                    // ALPHANUMERIC, TIME and BINARY use Length, so Length "50" gives "(50)";
                    // Length "0" gives no suffix.
                    if (o.GetAttributeValueIgnoreCase("BasisDataType") == "ALPHANUMERIC" ||
                        o.GetAttributeValueIgnoreCase("BasisDataType") == "TIME" ||
                        o.GetAttributeValueIgnoreCase("BasisDataType") == "BINARY")
                    {
                        // GetAttributeValueIgnoreCase is called repeatedly for the same attribute;
                        // each call reads the attribute value again.
                        if (o.HasAttributeIgnoreCase("Length") && o.GetAttributeValueIgnoreCase("Length") != "0")
                        {
                            colDef = string.Format(@"({0})", o.GetAttributeValueIgnoreCase("Length"));
                        }
                    }
                    else if ((o.GetAttributeValueIgnoreCase("BasisDataType") == "NUMERIC" ||
                              o.GetAttributeValueIgnoreCase("BasisDataType") == "DECIMAL") &&
                             (o.HasAttributeIgnoreCase("NumericPrecision") ||
                              o.HasAttributeIgnoreCase("NumericScale")) &&
                             (o.GetAttributeValueIgnoreCase("NumericPrecision") != "0" ||
                              (o.GetAttributeValueIgnoreCase("NumericScale") != "0")))
                    {
                        // NUMERIC and DECIMAL use precision and scale: "18" and "2" give "(18,2)";
                        // both "0" gives no suffix, and any other basis type gets no suffix at
                        // all.
                        colDef = string.Format(@"({0},{1})", o.GetAttributeValueIgnoreCase("NumericPrecision"),
                            o.GetAttributeValueIgnoreCase("NumericScale"));
                    }
                }
                else if (o.HasAttributeIgnoreCase("Length"))
                {
                    // Without a BasisDataType attribute, Length wins over precision and scale.
                    colDef = string.Format(@"({0})", o.GetAttributeValueIgnoreCase("Length"));
                }
                else if (o.HasAttributeIgnoreCase("NumericPrecision") ||
                         o.HasAttributeIgnoreCase("NumericScale"))
                {
                    // This branch is reached only when there is no Length, so the suffix is formed
                    // from precision and scale.
                    colDef = string.Format(@"({0},{1})", o.GetAttributeValueIgnoreCase("NumericPrecision"),
                        o.GetAttributeValueIgnoreCase("NumericScale"));
                }
            }

            // Only "0" and "1" are recognized; any other IsNullable value leaves the nullability
            // field empty.
            if (o.HasAttributeIgnoreCase("IsNullable"))
            {
                if (o.GetAttributeValueIgnoreCase("IsNullable") == "0")
                {
                    colNull = "NOT NULL";
                }
                else if (o.GetAttributeValueIgnoreCase("IsNullable") == "1")
                {
                    colNull = "NULL";
                }
            }

            if (o.HasAttributeIgnoreCase("IsBK"))
            {
                if (o.GetAttributeValueIgnoreCase("IsBK") == "1")
                {
                    colKey = "UNIQUE";
                }
            }

            // PRIMARY KEY overwrites UNIQUE when both IsBK and IsPK are "1".
            if (o.HasAttributeIgnoreCase("IsPK"))
            {
                if (o.GetAttributeValueIgnoreCase("IsPK") == "1")
                {
                    colKey = "PRIMARY KEY";
                }
            }


            // The basis type string passes in as the defaults, so it heads the option list when
            // present.
            colOpt = GetDnAMLSpecOptString(o.Attributes, knownColAttributes, colAttribute);

            //add to the column definition List 
            if (!string.IsNullOrEmpty(colDefListString))
            {
                colDefListString += Environment.NewLine;
            }

            // capture same-line comments as TrailingInline
            var trailingCommentStr = new StringBuilder();
            // The trailing comment already starts with a space; the extra space added below puts
            // two spaces between the options and the comment.
            AppendTrailingInline(trailingCommentStr, o);
            var trailingComment = string.Empty;
            if (!String.IsNullOrWhiteSpace(trailingCommentStr.ToString()))
            {
                trailingComment = " " + trailingCommentStr.ToString();
            }

            trailingCommentStr.Clear();
            // o is typed as XmlNode, so the instance overload prints BeforeOwner comments in
            // document order, two tabs deeper than the indent.
            AppendBlockComments(trailingCommentStr, o, "BeforeOwner", indent + "\t\t");
            if (!String.IsNullOrWhiteSpace(trailingCommentStr.ToString()))
            {
                colDefListString += trailingCommentStr.ToString();
            }

            // Fields are tab-separated, and empty fields still leave their tabs. Example: Id, int,
            // NOT NULL, PRIMARY KEY, no options, indent "\t" gives "\t\t\tId\tint\t\tNOT
            // NULL\tPRIMARY KEY\t," assuming int has no entry in either mapping.
            colDefListString += String.Format("{0}\t\t{1}\t{2}{3}\t{4}\t{5}\t{6}\t{7}{8},",
                indent, colTStr, dTypeName, colDef, colExtra, colNull, colKey, colOpt, trailingComment);
        }

        if (!string.IsNullOrEmpty(colDefListString))
        {
            if (colDefListString.EndsWith(","))
            {
                colDefListString = colDefListString.Substring(0, colDefListString.Length - 1);
            }
            // The Columns header sits one tab deeper than the object indent, and the column lines
            // one tab deeper again.
            sb.AppendLine(indent + "\tColumns {");
            // same-line virtual block comments (OwnerType=Columns)
            AppendVirtualColumnsComments(sb, objChild, "InsideBlockTop", indent + "\t\t");
            // The column lines carry their own indentation, so they are appended as they are.
            sb.AppendLine(colDefListString);
            sb.Append(indent + "\t}");
        }

        var colstbuilder = sb.ToString();
        return colstbuilder;
    } // end GetDnAMLColDefListString

    /// <summary>
    /// Renders each References child as "References [options] { ... }"; several such blocks are
    /// joined by a newline only, with no comma between them.
    /// </summary>
    private string GetDnAMLReferenceDefListString(XmlNode objChild, string indent = null)
    {
        string refDefListStr = string.Empty;
        StringBuilder sbr = new StringBuilder();

        // Only children named exactly "References" are rendered; other children are left to the
        // other section builders.
        foreach (XmlNode refsChild in objChild.ChildNodes)
        {
            if (refsChild.Name != "References")
            {
                continue;
            }

            // Id is the only attribute kept out of the References options.
            string[] knownRefsAttributes = { "Id" };
            string refsOptStr = GetDnAMLSpecOptString(refsChild.Attributes, knownRefsAttributes);


            string refTStr = String.Empty;
            var refStr = String.Empty;

            foreach (XmlNode refChild in refsChild.ChildNodes)
            {
                // Reference children are matched ignoring case and are rendered one tab deeper
                // than the References header.
                if (refChild.Name.Equals("Reference", StringComparison.CurrentCultureIgnoreCase))
                {
                    if (!string.IsNullOrEmpty(refTStr))
                    {
                        refTStr += Environment.NewLine;
                    }


                    refStr = String.Empty;
                    // Each Reference text gets a comma, and the last one is removed below.
                    refStr = GetDnAMLCreateReferenceStmt(refChild, indent + "\t");

                    refTStr += refStr + ",";
                }
            }

            // A References element without Reference children produces no block at all.
            if (!string.IsNullOrEmpty(refTStr))
            {
                if (refTStr.EndsWith(","))
                {
                    refTStr = refTStr.Substring(0, refTStr.Length - 1);
                }


                // A newline separates this block from an earlier one.
                if (!string.IsNullOrEmpty(refDefListStr))
                {
                    refDefListStr += Environment.NewLine;
                }

                // The builder is reused per block, so clearing it keeps earlier blocks from being
                // appended twice.
                sbr.Clear();
                AppendBlockComments(sbr, (XmlElement)refsChild, "BeforeBlock", indent);
                sbr.Append($"{indent}References {refsOptStr}");
                sbr.Append(BuildHeaderTrailingInline((XmlElement)refsChild));
                sbr.Append(" {");
                // A TrailingInline comment on the References element goes on the line of the
                // opening brace.
                AppendTrailingInline(sbr, refsChild);
                sbr.AppendLine();
                // InsideBlockTop comments use two spaces here regardless of the indent.
                AppendBlockComments(sbr, (XmlElement)refsChild, "InsideBlockTop", "  ");
                sbr.AppendLine(refTStr);
                sbr.Append($"{indent}}}");

                refDefListStr += sbr.ToString();
            }
        }

        return refDefListStr;
    } //end GetDnAMLReferenceDefListString

    /// <summary>
    /// Renders Origins children as one "Origins [options] { ... }" block listing each Object by Id,
    /// with an optional alias, options and a "sourceId = targetId" mapping block.
    /// </summary>
    private string GetDnAMLOriginDefListString(XmlNode objChild, string indent = null)
    {
        StringBuilder sbo = new StringBuilder();
        var origDefListStr = string.Empty;
        // just to keep Origins  --> important, to distinct from Borewed Origins
        var origOptstr = string.Empty;

        XmlElement origNodeRef = null; // Referenz merken

        // With several Origins children, their entries are collected into one block and the header
        // uses the options and comments of the last one.
        foreach (XmlNode orgsCandidate in objChild.ChildNodes)
        {
            if (orgsCandidate.Name != "Origins")
            {
                continue;
            }

            // The last Origins element found is used for the block header and its comments after
            // the loop.
            origNodeRef = (XmlElement)orgsCandidate;

            string[] knownOrgsAttributes = { "Id" };
            origOptstr = GetDnAMLSpecOptString(orgsCandidate.Attributes, knownOrgsAttributes);

            foreach (XmlNode subOrgsCandidate in orgsCandidate.ChildNodes)
            {
                if (subOrgsCandidate.Name.Equals("Object", StringComparison.CurrentCultureIgnoreCase))
                {
                    var trailingCommentStr = new StringBuilder();
                    var objOptStr = string.Empty;
                    var orgTStr = string.Empty;
                    var tableIdRef = string.Empty;
                    // The Id is always double-quoted here: Id "t1" gives Object "t1", regardless
                    // of QuoteNameAsNeeded.
                    if (subOrgsCandidate.HasAttributeIgnoreCase("Id"))
                    {
                        tableIdRef = subOrgsCandidate.GetAttributeValueIgnoreCase("Id"); // Internal reference
                        // An Object without an Id gives an empty start, and the line begins with
                        // the alias or options.
                        orgTStr = "Object \"" + tableIdRef + "\" ";
                    }

                    // AliasName is not in the known list, so it also shows up in the options:
                    // AliasName "a" gives Object "t1" AS a [AliasName:a].
                    if (subOrgsCandidate.HasAttributeIgnoreCase("AliasName"))
                    {
                        var aliasName = QuoteNameAsNeeded(subOrgsCandidate.GetAttributeValueIgnoreCase("AliasName"));
                        orgTStr = orgTStr + "AS " + aliasName + " ";
                    }

                    string[] knownOrgsObjAttributes = { "Id" };
                    // Only Id is kept out of this Object's option list.
                    orgTStr += GetDnAMLSpecOptString(subOrgsCandidate.Attributes, knownOrgsObjAttributes);

                    var mapTStr = new StringBuilder();

                    // Mappings are ordered by StartIndex with missing values last; OrderBy is
                    // stable, so equal values keep document order.
                    var maps = subOrgsCandidate.SelectNodes("./Mapping")?.Cast<XmlNode>()
                           .OrderBy(n => GetIntAttrOr(n, "StartIndex", int.MaxValue)).ToList()
                        ?? new List<XmlNode>();

                    // Objects with at least one Mapping child take this branch, even if every
                    // mapping is later skipped.
                    if (maps.Count > 0)
                    {
                        var mappingComments = new StringBuilder();
                        // The Object's InsideBlockTop comments are printed only if a mapping block
                        // is actually written below.
                        AppendBlockComments(mappingComments, subOrgsCandidate, "InsideBlockTop", indent + "\t\t");

                        var trailingComment = string.Empty;

                        // --- Mapping schreiben
                        for (int i = 0; i < maps.Count; i++)
                        {
                            var c = maps[i];
                            var sourceId = c.GetAttributeValueIgnoreCase("SourceId");
                            var targetId = c.GetAttributeValueIgnoreCase("TargetId");
                            // Mappings lacking SourceId or TargetId are skipped together with
                            // their comments.
                            if (string.IsNullOrWhiteSpace(sourceId) || string.IsNullOrWhiteSpace(targetId))
                                continue;

                            // c is typed as XmlNode, so the instance overload prints the mapping's
                            // BeforeOwner comments on lines before it.
                            AppendBlockComments(mapTStr, c, "BeforeOwner", indent + "\t\t");

                            // Ids are written unquoted: SourceId "s1" and TargetId "t1" with a
                            // one-tab indent give "\t\t\ts1 = t1".
                            mapTStr.Append($"{indent}\t\t{sourceId} = {targetId}");
                            AppendTrailingInline(mapTStr, c);

                            mapTStr.AppendLine(",");
                        }


                        // Letztes Komma weg
                        if (mapTStr.Length > 0)
                        {
                            // Skips the trailing line break and removes the comma after the last
                            // mapping; the line break itself stays.
                            int k = mapTStr.Length - 1;
                            while (k >= 0 && char.IsWhiteSpace(mapTStr[k])) k--;
                            if (k >= 0 && mapTStr[k] == ',') mapTStr.Remove(k, 1);
                        }

                        // capture same-line comments as TrailingInline
                        AppendTrailingInline(trailingCommentStr, subOrgsCandidate);

                        // A TrailingInline comment of the Object is placed after its header text,
                        // with a space in front.
                        trailingComment = string.IsNullOrWhiteSpace(trailingCommentStr.ToString()) ? string.Empty : " " + trailingCommentStr.ToString();

                        trailingCommentStr.Clear();

                        // BeforeOwner comments of the Object go on separate lines before its
                        // entry, one tab deeper than the indent.
                        AppendBlockComments(trailingCommentStr, subOrgsCandidate, "BeforeOwner", indent + "\t");
                        if (!String.IsNullOrWhiteSpace(trailingCommentStr.ToString()))
                        {
                            origDefListStr += Environment.NewLine + trailingCommentStr.ToString();

                        }

                        // Ensures every entry after the first starts on a new line, even when no
                        // comment preceded it.
                        if (!String.IsNullOrEmpty(origDefListStr))
                        {
                            if (!origDefListStr.EndsWith(Environment.NewLine))
                            {
                                origDefListStr += Environment.NewLine;
                            }
                        }

                        // The Object entry starts one tab deeper than the Origins header.
                        origDefListStr += indent + "\t" + orgTStr + trailingComment;

                        // If all mappings were skipped, the Object is written without braces, like
                        // one without Mapping children.
                        if (mapTStr.Length > 0)
                        {
                            origDefListStr += " {";
                            if (mappingComments.Length > 0)
                                origDefListStr += Environment.NewLine + mappingComments.ToString();
                            origDefListStr += Environment.NewLine + mapTStr.ToString();
                            origDefListStr += Environment.NewLine + indent + "\t}";
                        }

                        // Each entry ends with a comma; only the last comma of the whole block is
                        // removed after the loop.
                        origDefListStr += ",";
                    }
                    else
                    {
                        // An Object without Mapping children becomes a single line with its
                        // trailing comment and a comma.
                        AppendTrailingInline(trailingCommentStr, subOrgsCandidate);

                        var trailingComment = string.IsNullOrWhiteSpace(trailingCommentStr.ToString()) ? string.Empty : " " + trailingCommentStr.ToString();

                        trailingCommentStr.Clear();
                        AppendBlockComments(trailingCommentStr, subOrgsCandidate, "BeforeOwner", indent + "\t");
                        if (!String.IsNullOrWhiteSpace(trailingCommentStr.ToString()))
                        {
                            origDefListStr += Environment.NewLine + trailingCommentStr.ToString();

                        }

                        if (!String.IsNullOrEmpty(origDefListStr))
                        {
                            if (!origDefListStr.EndsWith(Environment.NewLine))
                            {
                                origDefListStr += Environment.NewLine;
                            }
                        }

                        // Same layout as the mapped branch but without braces.
                        origDefListStr += $"{indent}\t{orgTStr}{trailingComment},";
                    }
                }
            }
        }

        // Ganz zum Schluss: das letzte Komma im gesamten Orgs-Block entfernen
        if (!string.IsNullOrEmpty(origDefListStr))
        {
            // Skips trailing whitespace so the comma after the last entry is found and removed.
            int i = origDefListStr.Length - 1;
            while (i >= 0 && char.IsWhiteSpace(origDefListStr[i])) i--;
            if (i >= 0 && origDefListStr[i] == ',')
                origDefListStr = origDefListStr.Remove(i, 1);
        }

        // The block is written only when at least one Object entry exists, so origNodeRef is set
        // whenever it is used here.
        if (!string.IsNullOrEmpty(origDefListStr))
        {
            // origNodeRef is typed as XmlElement, so the sorted and OwnerType-filtered static
            // overloads apply to BeforeBlock, InsideBlockTop and HeaderTrailing comments.
            AppendBlockComments(sbo, origNodeRef, "BeforeBlock", indent);   // Block davor
            // BeforeOwner comments are split by StartIndex between this position and the line
            // after the opening brace.
            AppendBeforeOwnerBeforeHeader(sbo, origNodeRef, indent);                 // BeforeOwner (außerhalb)
            sbo.Append($"{indent}Origins {origOptstr}");
            sbo.Append(BuildHeaderTrailingInline(origNodeRef));
            sbo.AppendLine(" {");                                        // Klammer AUF
            AppendBeforeOwnerInsideBlockTop(sbo, origNodeRef, indent + "\t");        // BeforeOwner *nach* Klammer
            AppendBlockComments(sbo, origNodeRef, "InsideBlockTop", indent + "\t");
            sbo.AppendLine(origDefListStr);
            sbo.Append($"{indent}}}");                                   // Klammer ZU
        }

        return sbo.ToString();
    } // end GetDnAMLOriginDefListString

    /// <summary>
    /// Returns the fallback for non-elements, a missing attribute or text that is not an int, which
    /// makes it usable as an OrderBy key.
    /// </summary>
    private static int GetIntAttrOr(XmlNode node, string name, int fallback)
    {
        if (node is XmlElement el && el.HasAttribute(name) &&
            int.TryParse(el.GetAttribute(name), out var v)) return v;
        return fallback;
    }

    /// <summary>
    /// Quotes each dot-separated part on its own. Example: "[dbo].[my table]" gives dbo."my table",
    /// since brackets are stripped per part.
    /// </summary>
    private String ProcessAndQuoteName(String tblName)
    {
        //Process a potential qutualified name (e.g. db.tbl or tbl, etc.)

        var qualifiedParts = tblName.Split('.');
        for (int i = 0; i < qualifiedParts.Length; i++)
        {
            qualifiedParts[i] = QuoteNameAsNeeded(qualifiedParts[i]);
        }
        var newTName = String.Join(".", qualifiedParts);
        return newTName;
    }

    /// <summary>
    /// Strips quote characters first and then adds double quotes if the name has a space, hyphen or
    /// underscore, does not start with a letter, or has any character other than ASCII letters,
    /// digits and dots. Example: "Orders" stays bare; "order_id" and "1st" are quoted.
    /// </summary>
    private string QuoteNameAsNeeded(string name)
    {
        name = EliminationOfQuoteCharacter(name);

        // The result is used as a flag: a double quote character means quoting is needed and '\0'
        // means the name stays bare.
        var namePre = (name.Contains(" ") || name.Contains("-") || name.Contains("_") ||
                       Regex.IsMatch(name, @"^\d") || !Regex.IsMatch(name, @"^[a-zA-Z]")
             || Regex.IsMatch(name, @"[^a-zA-Z0-9\.]")) ? '\"' : '\0';  //bad name for regular SQL name as well as no starting digits

        if (namePre != '\0')
        {
            name = "\"" + name + "\"";
        }



        return name;
    }

    /// <summary>
    /// Doubles single quotes for text placed between single quotes: "it's" becomes "it''s". Other
    /// characters are left alone.
    /// </summary>
    private string QuoteExpressionAsNeeded(string name)
    {
        if (name.Contains("'"))
        {
            name = name.Replace("'", "''");
        }
        return name;
    }

    /// <summary>
    /// Removes one leading and one trailing quote or bracket character, then every remaining [, ],
    /// " and ' anywhere. Example: "[dbo]" becomes "dbo" and "\"a'b\"" becomes "ab".
    /// </summary>
    private static string EliminationOfQuoteCharacter(string name)
    {
        var yName = name;

        // Leading and trailing characters are checked on their own, so "[x\"" loses both ends even
        // though they differ.
        if (yName.StartsWith("[") || yName.StartsWith("\"") || yName.StartsWith("'"))
        {
            yName = yName.Substring(1);
        }

        if (yName.EndsWith("]") || yName.EndsWith("\"") || yName.EndsWith("'"))
        {
            yName = yName.Substring(0, yName.Length - 1);
        }

        // Removing inner characters as well means a name can never carry quotes or brackets into
        // the output, which QuoteNameAsNeeded relies on when adding its own quotes.
        if (yName.Contains("["))
        {
            yName = yName.Replace("[", "");
        }

        if (yName.Contains("]"))
        {
            yName = yName.Replace("]", "");
        }

        if (yName.Contains("\""))
        {
            yName = yName.Replace("\"", "");
        }

        if (yName.Contains("'"))
        {
            yName = yName.Replace("'", "");
        }

        return yName;
    }

}
