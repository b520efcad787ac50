/*
 * View model for one XML editor tab that keeps the editor text (MyStringContent) and a parsed
 * XmlDocument (DataModel) in step in both directions. Valid text is parsed into a fresh document,
 * and any node change, insert or removal in the document is formatted back into the text, which
 * then parses again. The tab also exposes commands that route clipboard and undo actions to an
 * AvalonEdit text area, an XPath search that steps through one match per call, and element
 * commands that act on SelectedElement. Copy and paste go through a static clipboard shared by
 * every tab.
 */
using JaldeDor.Commands;
using Dormetia.Core.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml;
using Utilities;

namespace JaldeDor.ViewModel
{
    public class TabBaseXmlEditor : TabBase
    {
        /// <summary>
        /// Deep clone held as the element clipboard; being static, it is shared by every editor
        /// tab, so a paste can take a node cloned from another tab's document.
        /// </summary>
        public static XmlNode CopiedElement;

        private string _myStringContent;

        /// <summary>
        /// Lets the first real assignment of the text load the content without marking the tab as
        /// modified.
        /// </summary>
        private bool _firsttime = true;

        public string MyStringContent
        {
            get { return _myStringContent; }
            // A new value marks the tab modified (unless it is the first load), stores the text
            // and then tries to rebuild the document from it; assigning an equal value does
            // nothing.
            set
            {
                if (value != _myStringContent)
                {
                    if (!_firsttime)
                    {
                        Modified = true;
                        Modifiedidentifier = "*";
                    }
                    SetProperty(ref _myStringContent, value);
                    if (_firsttime) { _firsttime = false; };
                    RefreshDataModel();
                }
            }
        }

        private SolutionItemType.ItemType _myfileType;
        public SolutionItemType.ItemType MyFiletype
        {
            get { return _myfileType; }
            set
            {
                if (_myfileType != value)
                {
                    SetProperty(ref _myfileType, value);
                }
            }
        }

        private System.Windows.Data.XmlDataProvider _myxmlContent;
        public System.Windows.Data.XmlDataProvider MyXmlContent
        {
            get { return _myxmlContent; }
            // Assigning a provider also takes its current Document as DataModel, which subscribes
            // to that document's change events.
            set
            {
                if (_myxmlContent != value)
                {
                    SetProperty(ref _myxmlContent, value);
                    DataModel = _myxmlContent.Document;
                }
            }
        }

        /// <summary>
        /// Starts as an empty view model over no node, so the element commands can read
        /// SelectedElement.DataModel before anything is chosen.
        /// </summary>
        private SelectedElementViewModel selectedElement = new SelectedElementViewModel(null);
        public SelectedElementViewModel SelectedElement
        {
            get
            {
                return selectedElement;
            }
            // Each assignment recomputes SelectedNodeXpath from the new selection's node.
            set
            {
                SetProperty(ref selectedElement, value);
                SelectedNodeXpath = GetXPathToNode(SelectedElement.DataModel);
            }
        }

        private string selectedNodeXpath = string.Empty;
        public string SelectedNodeXpath
        {
            get
            {
                return selectedNodeXpath;
            }
            set
            {
                SetProperty(ref selectedNodeXpath, value);
            }
        }

        /// <summary>
        /// Node factory supplied from outside; AddElement treats a null result as a cancelled add.
        /// </summary>
        public Func<XmlNodeType, XmlNode> AddXmlNode
        { get; set; }

        /// <summary>
        /// Callback that receives each search hit; the search skips it when it is not set.
        /// </summary>
        public System.Action<XmlNode> HighlightNodeInUI
        { get; set; }

        private XmlDocument dataModel;
        public XmlDocument DataModel
        {
            get
            {
                return dataModel;
            }
            // Subscribing to the three node events is what writes tree edits back into
            // MyStringContent.
            private set
            {
                if (dataModel != value)
                {
                    SetProperty(ref dataModel, value);
                    if (dataModel != null)
                    {
                        dataModel.NodeChanged += DataModel_NodeChanged;
                        dataModel.NodeRemoved += DataModel_NodeRemoved;
                        dataModel.NodeInserted += DataModel_NodeInserted;
                    }
                }
            }
        }

        public TabBaseXmlEditor()
        {
            findElementCommand = new RelayCommand<string>(HighlightElement, CanHighlightElement);
            viewAttributesCommand = new RelayCommand<XmlNode>(ViewAttributes);
            // The copy, paste and delete commands ignore their command parameter and always act on
            // the currently selected node.
            copyElementCommand = new RelayCommand<XmlNode>(p => Copy(SelectedElement.DataModel), p => CanCopy(SelectedElement.DataModel));
            pasteElementCommand = new RelayCommand(p => Paste(SelectedElement.DataModel), p => CanPaste(SelectedElement.DataModel));
            addElementCommand = new RelayCommand<XmlNodeType>(AddElement, CanAddElement);
            deleteElementCommand = new RelayCommand<XmlNode>(p => DeleteElement(SelectedElement.DataModel), p => CanDeleteElement(SelectedElement.DataModel));

        }

        public void RefreshDataModel()
        {
            // Text that is empty or does not pass the validator leaves the previous document in
            // place, and nothing is parsed until a provider is set.
            if (!string.IsNullOrEmpty(MyStringContent) && new XmlValidator().XmlValid(MyStringContent) && MyXmlContent != null)
            {
                XmlDocument xmlDoc = new XmlDocument();
                using (StringReader sr = new StringReader(MyStringContent))
                {
                    xmlDoc.Load(sr);
                }

                MyXmlContent.Document = xmlDoc;
                DataModel = xmlDoc;
                // A stored search walks the replaced document, so the next search runs again.
                prevXPath = null;
                MyXmlContent.Refresh();
                // Resetting the selection also clears SelectedNodeXpath, because the path of a
                // null node is empty.
                SelectedElement = new SelectedElementViewModel(null);
            }
        }

        /// <summary>
        /// Each of the three node handlers reformats the whole document into MyStringContent; the
        /// setter then parses that text into a new document and resets the selection.
        /// </summary>
        private void DataModel_NodeChanged(object sender, XmlNodeChangedEventArgs e)
        {
            if (sender != null && sender is XmlDocument)
            {
                RefreshMyStringContent(sender as XmlDocument);
            }
        }

        private void DataModel_NodeInserted(object sender, XmlNodeChangedEventArgs e)
        {
            if (sender != null && sender is XmlDocument)
            {
                RefreshMyStringContent(sender as XmlDocument);
            }
        }

        private void DataModel_NodeRemoved(object sender, XmlNodeChangedEventArgs e)
        {
            if (sender != null && sender is XmlDocument)
            {
                RefreshMyStringContent(sender as XmlDocument);
            }
        }

        private void RefreshMyStringContent(XmlDocument XmlDoc)
        {
            if (XmlDoc != null)
            {
                XmlFormatter formatter = new XmlFormatter();
                // Passes through the MyStringContent setter, so a tree edit both marks the tab
                // modified and replaces DataModel.
                MyStringContent = formatter.DoFormat(XmlDoc);
            }
        }


        #region MouseButtons
        public ICommand CopyMouseCommand
        {
            // Every access to these properties creates a new RelayCommand, and each of their
            // can-execute methods returns true.
            get { return new RelayCommand(CopyMouseExecute, CopyMouseCanExecute); }
        }
        public ICommand CutMouseCommand
        {
            get { return new RelayCommand(CutMouseExecute, CutMouseCanExecute); }
        }
        public ICommand PasteMouseCommand
        {
            get { return new RelayCommand(PasteMouseExecute, PasteMouseCanExecute); }
        }
        public ICommand UndoMouseCommand
        {
            get { return new RelayCommand(UndoMouseExecute, UndoMouseCanExecute); }
        }
        public ICommand RedoMouseCommand
        {
            get { return new RelayCommand(RedoMouseExecute, RedoMouseCanExecute); }
        }
        public ICommand SelectAllMouseCommand
        {
            get { return new RelayCommand(SelectAllMouseExecute, SelectAllMouseCanExecute); }
        }
        public ICommand FormatDocumentCommand
        {
            get { return new RelayCommand(FormatDocumentMouseExecute, FormatDocumentMouseCanExecute); }
        }

        public void UndoMouseExecute(Object obj)
        {
            // The command parameter is expected to be the TextEditor itself; a null parameter
            // casts to null and the command does nothing.
            ICSharpCode.AvalonEdit.TextEditor editor = (ICSharpCode.AvalonEdit.TextEditor)obj;

            if (editor != null)
            {
                var textarea = editor.TextArea;
                // Runs the WPF application command against the editor's TextArea, which handles it
                // with its own undo stack and selection.
                ApplicationCommands.Undo.Execute(null, textarea);
            }
        }

        private bool UndoMouseCanExecute(Object obj)
        {
            return true;
        }

        public void RedoMouseExecute(Object obj)
        {
            ICSharpCode.AvalonEdit.TextEditor editor = (ICSharpCode.AvalonEdit.TextEditor)obj;

            if (editor != null)
            {
                var textarea = editor.TextArea;
                ApplicationCommands.Redo.Execute(null, textarea);
            }
        }

        private bool RedoMouseCanExecute(Object obj)
        {
            return true;
        }

        public void CopyMouseExecute(Object obj)
        {
            ICSharpCode.AvalonEdit.TextEditor editor = (ICSharpCode.AvalonEdit.TextEditor)obj;

            if (editor != null)
            {
                var textarea = editor.TextArea;
                ApplicationCommands.Copy.Execute(null, textarea);
            }
        }

        private bool CopyMouseCanExecute(Object obj)
        {
            return true;
        }

        public void CutMouseExecute(Object obj)
        {
            ICSharpCode.AvalonEdit.TextEditor editor = (ICSharpCode.AvalonEdit.TextEditor)obj;

            if (editor != null)
            {
                var textarea = editor.TextArea;
                ApplicationCommands.Cut.Execute(null, textarea);
            }
        }

        private bool CutMouseCanExecute(Object obj)
        {
            return true;
        }

        public void PasteMouseExecute(Object obj)
        {
            ICSharpCode.AvalonEdit.TextEditor editor = (ICSharpCode.AvalonEdit.TextEditor)obj;

            if (editor != null)
            {
                var textarea = editor.TextArea;
                ApplicationCommands.Paste.Execute(null, textarea);
            }
        }

        private bool PasteMouseCanExecute(Object obj)
        {
            return true;
        }

        public void SelectAllMouseExecute(Object obj)
        {
            ICSharpCode.AvalonEdit.TextEditor editor = (ICSharpCode.AvalonEdit.TextEditor)obj;

            if (editor != null)
            {
                var textarea = editor.TextArea;
                ApplicationCommands.SelectAll.Execute(null, textarea);
            }
        }

        private bool SelectAllMouseCanExecute(Object obj)
        {
            return true;
        }

        public void FormatDocumentMouseExecute(Object obj)
        {
            XmlTransformation xmlTransformation = new XmlTransformation();
            // Goes through the MyStringContent setter, so a change in layout marks the tab
            // modified and reparses the document.
            MyStringContent=xmlTransformation.FormatXmlString(MyStringContent);
        }

        private bool FormatDocumentMouseCanExecute(Object obj)
        {
            return true;
        }

        #endregion

        #region Element Commands

        private ICommand findElementCommand;
        public ICommand FindElementCommand
        {
            get
            {
                return findElementCommand;
            }
        }

        private ICommand viewAttributesCommand;
        public ICommand ViewAttributesCommand
        {
            get { return viewAttributesCommand; }
        }

        private ICommand addElementCommand;
        public ICommand AddElementCommand
        {
            get
            {
                return addElementCommand;
            }
        }

        private ICommand copyElementCommand;
        public ICommand CopyElementCommand
        {
            get
            {
                return copyElementCommand;
            }
        }

        private ICommand pasteElementCommand;
        public ICommand PasteElementCommand
        {
            get
            {
                return pasteElementCommand;
            }
        }

        private ICommand deleteElementCommand;
        public ICommand DeleteElementCommand
        {
            get
            {
                return deleteElementCommand;
            }
        }
        #endregion Element Commands

        #region Search
        bool canMoveNext;
        public bool CanMoveNext
        {
            get
            {
                return canMoveNext;
            }
            // Setting false clears prevXPath, so the next call with the same XPath runs the query
            // again from the first match.
            private set
            {
                canMoveNext = value;
                if (!value)
                {
                    //Object is reset for already the highlighted element query when CanMoveNext = false 
                    prevXPath = null;
                }
            }
        }

        private IEnumerator<XmlNode> enumerator;
        private string prevXPath;
        /// <summary>
        /// Each call highlights one match. A new XPath runs the query and steps to the first match,
        /// while a repeat of the stored XPath goes on to the next. With matches A and B: call 1
        /// highlights A and leaves CanMoveNext true; call 2 highlights B, finds no more and clears
        /// prevXPath; call 3 queries again and highlights A.
        /// </summary>
        private void HighlightElement(string xPath)
        {
            if (xPath != prevXPath)
            {
                string requestedXPath = xPath;
                try
                {
                    XmlNodeList nodeList = null;
                    // When the root declares xmlns:xsi, the query is rewritten and run with a
                    // namespace manager that maps the root element's name to the xsi namespace
                    // URI, or to the xsd URI when xmlns:xsd is also present.
                    if (DataModel.DocumentElement.Attributes["xmlns:xsi"] != null)
                    {
                         var s= DataModel.DocumentElement.Attributes["xmlns:xsi"].Value;
                        xPath = DataModel.DocumentElement.Name + xPath + "/*";
                        var namespaceManager = new XmlNamespaceManager(DataModel.NameTable);
                        namespaceManager.AddNamespace(DataModel.DocumentElement.Name, s);
                        if (DataModel.DocumentElement.Attributes["xmlns:xsd"] != null)
                        {
                        s=  DataModel.DocumentElement.Attributes["xmlns:xsd"].Value;
                            namespaceManager.AddNamespace(DataModel.DocumentElement.Name,s);
                        }
                        nodeList = DataModel.SelectNodes(xPath,namespaceManager);
                    }
                    else
                    {
                        nodeList = DataModel.SelectNodes(xPath);
                    }
                    if (nodeList.Count > 0)
                    {
                        CanMoveNext = true;
                        // Stores the caller's original XPath, not the rewritten one, so a repeated
                        // call with the same input is recognised.
                        prevXPath = requestedXPath;
                    }
                    else
                    {
                        CanMoveNext = false;
                    }
                    enumerator = GetNextNode(nodeList);
                    // Moves to the first match ahead of the block below, which reads Current and
                    // then advances; an empty result leaves CanMoveNext false.
                    CanMoveNext = enumerator.MoveNext();

                }
                catch  //Catches exception thrown if xPath is invalid
                {
                    // A malformed XPath, a missing document or any other exception in the query
                    // ends the search with no enumerator.
                    enumerator = null;
                    CanMoveNext = false;
                }
            }

            if (enumerator != null)
            {
                XmlNode node = enumerator.Current;
                // Advancing after reading Current is what makes CanMoveNext report whether another
                // match remains.
                CanMoveNext = enumerator.MoveNext();
                // Forces CanMoveNext false when there is no current node to show.
                if (node == null)
                {
                    CanMoveNext = false;
                }

                if (HighlightNodeInUI != null)
                    HighlightNodeInUI(node);
            }
            else //No match for xPath
            {
                CanMoveNext = false;
            }
        }

        /// <summary>
        /// Wraps the node list in a lazy iterator so HighlightElement can take one node per call.
        /// </summary>
        private IEnumerator<XmlNode> GetNextNode(XmlNodeList nodeList)
        {
            if (nodeList == null)
            {
                yield return null;
            }

            foreach (XmlNode node in nodeList)
            {
                yield return node;
            }
        }

        private bool CanHighlightElement(string xPath)
        {
            return !string.IsNullOrEmpty(xPath);
        }
        #endregion Search

        /// <summary>
        /// Detaches the factory from the old view model before building one for the new node; the
        /// setter then updates SelectedNodeXpath.
        /// </summary>
        private void ViewAttributes(XmlNode newNode)
        {
            if (SelectedElement != null)
            {
                SelectedElement.AddXmlNode = null;
            }
            SelectedElement = new SelectedElementViewModel(newNode);
            SelectedElement.AddXmlNode = AddXmlNode;
        }

        private void Copy(XmlNode node)
        {
            // Deep clone, so later edits to the source node do not change the clipboard; the clone
            // keeps the source's owner document.
            CopiedElement = node.CloneNode(true);
        }

        private bool CanCopy(XmlNode node)
        {
            return node != null;
        }

        /// <summary>
        /// Appends the clipboard as the parent's last child. A node from another document has to be
        /// imported first.
        /// </summary>
        private void Paste(XmlNode parentNode)
        {
            if (parentNode.NodeType == XmlNodeType.Element)
            {
                XmlNode copiedNode = null;
                if (parentNode.OwnerDocument != CopiedElement.OwnerDocument)
                {
                    copiedNode = parentNode.OwnerDocument.ImportNode(CopiedElement, true);
                }
                else
                {
                    copiedNode = CopiedElement;
                }
                parentNode.InsertAfter(copiedNode, parentNode.LastChild);
                // Re-cloning replaces the clipboard with a copy not yet in the tree, so the next
                // paste inserts a new node instead of moving the one just pasted.
                Copy(CopiedElement);
            }

        }


        private bool CanPaste(XmlNode parentNode)
        {
            bool canPaste = false;
            // An element whose only child is not an element, such as <Name>abc</Name> with a
            // single text child, cannot take pasted children.
            if (parentNode != null && parentNode.FirstChild != null && parentNode.FirstChild == parentNode.LastChild && parentNode.FirstChild.NodeType != XmlNodeType.Element)
            {
                return false;
            }
            // Paste also needs an element target and a non-empty clipboard.
            if (parentNode != null && parentNode.NodeType == XmlNodeType.Element && CopiedElement != null)
            {
                canPaste = true;
            }

            return canPaste;
        }

        private void AddElement(XmlNodeType newNodeType)
        {
            XmlNode newNode = AddXmlNode(newNodeType);
            if (newNode == null)
            {
                return;
            }

            //Append attribute variable
            if (newNode.NodeType == XmlNodeType.Attribute)
            {
                SelectedElement.DataModel.Attributes.Append(newNode as XmlAttribute);
                ViewAttributes(SelectedElement.DataModel);
                return;
            }
            // Adding a child raises NodeInserted, which reformats the text and rebuilds the
            // document.
            SelectedElement.DataModel.AppendChild(newNode);
        }

        private bool CanAddElement(XmlNodeType newNodeType)
        {
            if (SelectedElement == null || SelectedElement.DataModel == null)
            {
                return false;
            }
            if (SelectedElement.DataModel.NodeType != XmlNodeType.Element)
            {
                return false;
            }
            // Uses the same single non-element child rule as CanPaste, so text-only elements are
            // not given child nodes.
            if (SelectedElement.DataModel.FirstChild != null && SelectedElement.DataModel.FirstChild == SelectedElement.DataModel.LastChild && SelectedElement.DataModel.FirstChild.NodeType != XmlNodeType.Element)
            {
                return false;
            }
            if (AddXmlNode == null)
            {
                return false;
            }

            return true;
        }

        private void DeleteElement(XmlNode currentNode)
        {
            // Removing the node raises NodeRemoved, which writes the shorter document back to the
            // text.
            currentNode.ParentNode.RemoveChild(currentNode);
        }

        private bool CanDeleteElement(XmlNode currentNode)
        {
            if (currentNode == null)
            {
                return false;
            }
            // The document node has no parent, and attributes report no ParentNode, so neither can
            // be deleted.
            if (currentNode.ParentNode == null)
            {
                return false;
            }
            // Only elements and text nodes are deletable; comments, processing instructions and
            // similar nodes are refused.
            if (currentNode.NodeType == XmlNodeType.Text || currentNode.NodeType == XmlNodeType.Element)
            {
                return true;
            }
            return false;
        }

        public void UnloadEditor()
        {
            SelectedNodeXpath = string.Empty;
        }

        private static string GetXPathToNode(XmlNode node)
        {
            if (node == null)
            {
                return string.Empty;
            }
            if (node.NodeType == XmlNodeType.Attribute)
            {
                // attributes have an OwnerElement, not a ParentNode; also they have
                // to be matched by name, not found by position
                return
                    string.Format(
                        "{0}/@{1}",
                        GetXPathToNode(((XmlAttribute)node).OwnerElement),
                        node.Name);
            }
            if (node.ParentNode == null)
            {
                // the only node with no parent is the root node, which has no path
                return "";
            }

            // Determine the index of the current node.
            int indexInParent = 1;
            XmlNode siblingNode = node;
            while (siblingNode.PreviousSibling != null)
            {
                indexInParent++;
                siblingNode = siblingNode.PreviousSibling;
            }

            // Steps carry names only, so two siblings with the same name produce the same path.
            return string.Format(
                "{0}/{1}",
                GetXPathToNode(node.ParentNode),
                node.Name);
        }

    }
}
