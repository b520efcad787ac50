using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Dormetia.Core.Models
{
    public sealed class DnAMLSourceNode : DnAMLTreeNode
    {
        private string _sourceName;
        private string _sourceType;

        public DnAMLSourceNode() : base(DnAMLNodeType.Source)
        {
        }

        public string SourceName
        {
            get => _sourceName;
            set
            {
                if (_sourceName != value)
                {
                    _sourceName = value;
                    OnPropertyChanged();
                }
            }
        }

        public string SourceType
        {
            get => _sourceType;
            set
            {
                if (_sourceType != value)
                {
                    _sourceType = value;
                    OnPropertyChanged();
                }
            }
        }
    }

    /// <summary>
    /// Represents a catalog node which is a child of a source. Catalog names are optional in many
    /// source systems (for example servers that only expose schemas and objects). Creating a
    /// dedicated node type mirrors the .bim structure and keeps nested folders aligned with the
    /// data model defined in the editor tree view.
    /// </summary>
    public sealed class DnAMLCatalogNode : DnAMLTreeNode
    {
        private string _sourceName;
        private string _catalogName;

        public DnAMLCatalogNode() : base(DnAMLNodeType.Catalog)
        {
        }

        /// <summary>
        /// Gets or sets the logical catalog (database) name.
        /// </summary>
        public string CatalogName
        {
            get => _catalogName;
            set
            {
                if (_catalogName != value)
                {
                    _catalogName = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Gets or sets the name of the parent source.
        /// </summary>
        public string SourceName
        {
            get => _sourceName;
            set
            {
                if (_sourceName != value)
                {
                    _sourceName = value;
                    OnPropertyChanged();
                }
            }
        }
    }

    public sealed class DnAMLObjectNode : DnAMLTreeNode
    {
        private string _folder;
        private string _catalog;
        private string _schema;
        private string _objectName;
        private string _objectType;
        private bool _hasReferences;

        public DnAMLObjectNode() : base(DnAMLNodeType.Object)
        {
        }

        public string Folder
        {
            get => _folder;
            // Folder, Catalog, Schema and ObjectName feed ComputedId, so each of their setters
            // also announces it; ObjectType and HasReferences do not.
            set { if (_folder != value) { _folder = value; OnPropertyChanged(); OnPropertyChanged(nameof(ComputedId)); } }
        }

        public string Catalog
        {
            get => _catalog;
            set { if (_catalog != value) { _catalog = value; OnPropertyChanged(); OnPropertyChanged(nameof(ComputedId)); } }
        }

        public string Schema
        {
            get => _schema;
            set { if (_schema != value) { _schema = value; OnPropertyChanged(); OnPropertyChanged(nameof(ComputedId)); } }
        }

        public string ObjectName
        {
            get => _objectName;
            set { if (_objectName != value) { _objectName = value; OnPropertyChanged(); OnPropertyChanged(nameof(ComputedId)); } }
        }

        public string ObjectType
        {
            get => _objectType;
            set { if (_objectType != value) { _objectType = value; OnPropertyChanged(); } }
        }

        public bool HasReferences
        {
            get => _hasReferences;
            set { if (_hasReferences != value) { _hasReferences = value; OnPropertyChanged(); } }
        }

        public string ComputedId
        {
            get
            {
                // Without both Folder and ObjectName the node falls back to Id, which may itself
                // be null.
                if (string.IsNullOrWhiteSpace(Folder) || string.IsNullOrWhiteSpace(ObjectName))
                    return Id; // fallback to the original Id if fields are not populated

                // Blank or whitespace Catalog and Schema are skipped. Folder "Stage", Catalog "",
                // Schema "dbo" and ObjectName "Customer" give "Stage.dbo.Customer".
                var parts = new System.Collections.Generic.List<string> { Folder };
                if (!string.IsNullOrWhiteSpace(Catalog))
                    parts.Add(Catalog);
                if (!string.IsNullOrWhiteSpace(Schema))
                    parts.Add(Schema);
                parts.Add(ObjectName);

                return string.Join(".", parts);
            }
        }
    }

    public sealed class DnAMLSchemaNode : DnAMLTreeNode
    {
        private string _schemaName;

        public DnAMLSchemaNode() : base(DnAMLNodeType.Schema)
        {
        }

        public string SchemaName
        {
            get => _schemaName;
            set
            {
                if (_schemaName != value)
                {
                    _schemaName = value;
                    OnPropertyChanged();
                }
            }
        }
    }

    /// <summary>
    /// A folder of the repository, or a group (Folders, Objects, a source's objects) that the index
    /// builds for the tree.
    /// </summary>
    public sealed class DnAMLFolderNode : DnAMLTreeNode
    {
        private string _folderName;

        public DnAMLFolderNode() : base(DnAMLNodeType.Folder)
        {
        }

        public string FolderName
        {
            get => _folderName;
            set
            {
                if (_folderName != value)
                {
                    _folderName = value;
                    OnPropertyChanged();
                }
            }
        }
    }

    public sealed class DnAMLGlossaryNode : DnAMLTreeNode
    {
        public DnAMLGlossaryNode() : base(DnAMLNodeType.Glossary)
        {
        }
    }

    /// <summary>
    /// Group nodes use the Root node type, so BadgeText shows their child count.
    /// </summary>
    public sealed class DnAMLTreeGroupNode : DnAMLTreeNode
    {
        public DnAMLTreeGroupNode() : base(DnAMLNodeType.Root)
        {
        }
    }

    /// <summary>
    /// Base tree node used by the DnAML tree view. It unifies metadata nodes (sources) and semantic
    /// nodes (objects) so the UI can display a single hierarchy.
    /// </summary>
    public abstract class DnAMLTreeNode : INotifyPropertyChanged
    {
        private string _id;
        private string _displayName;
        private string _filePath;
        private bool _isSelected;
        private bool _isExpanded;
        private bool _isDirty;
        private int _errorCount;
        private int _warningCount;
        private int _childCnt;
        private string _fAIcon;//Font Awesome Icon name
        private string _toolTipp;

        protected DnAMLTreeNode(DnAMLNodeType nodeType)
        {
            NodeType = nodeType;
            // The collection must exist before it is hooked, so ChildCount tracks it from the
            // start and begins at 0.
            _children = new ObservableCollection<DnAMLTreeNode>();
            HookChildrenCollection(_children);
            UpdateChildCount();
        }

        /// <summary>
        /// Gets the logical node type, enabling templates to pick the right icon and editing behavior.
        /// </summary>
        public DnAMLNodeType NodeType { get; }

        private ObservableCollection<DnAMLTreeNode> _children;

        /// <summary>
        /// Child nodes. Using ObservableCollection enables the TreeView to react to runtime changes.
        /// </summary>
        public ObservableCollection<DnAMLTreeNode> Children
        {
            get => _children;
            set
            {
                if (!ReferenceEquals(_children, value))
                {
                    // The old collection is unhooked first so its later changes no longer move
                    // this node's ChildCount. A null value becomes an empty collection, so
                    // Children is never null.
                    UnhookChildrenCollection(_children);
                    _children = value ?? new ObservableCollection<DnAMLTreeNode>();
                    HookChildrenCollection(_children);
                    UpdateChildCount();
                    OnPropertyChanged();
                }
            }
        }


        /// <summary>
        /// Stable identifier used to keep track of nodes when rebuilding the tree from the metadata file.
        /// </summary>
        public string Id
        {
            get => _id;
            set
            {
                if (_id != value)
                {
                    _id = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(BadgeText));
                }
            }
        }

        /// <summary>
        /// Friendly text rendered by the UI.
        /// </summary>
        public string DisplayName
        {
            get => _displayName;
            set { if (_displayName != value) { _displayName = value; OnPropertyChanged(); } }
        }

        /// <summary>
        /// Path to the metadata file that declares the node. This allows the editor to track the origin of a node.
        /// </summary>
        public string FilePath
        {
            get => _filePath;
            set { if (_filePath != value) { _filePath = value; OnPropertyChanged(); } }
        }

        /// <summary>
        /// Indicates if the node is selected in the tree view.
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(); } }
        }

        /// <summary>
        /// Indicates if the node is expanded in the tree view.
        /// </summary>
        public bool IsExpanded
        {
            get => _isExpanded;
            set { if (_isExpanded != value) { _isExpanded = value; OnPropertyChanged(); } }
        }

        /// <summary>
        /// Indicates if the node has unsaved changes.
        /// </summary>
        public bool IsDirty
        {
            get => _isDirty;
            // BadgeText depends on IsDirty, ErrorCount and WarningCount, so their setters announce
            // it; ErrorCount and WarningCount also announce HasProblems.
            set { if (_isDirty != value) { _isDirty = value; OnPropertyChanged(); OnPropertyChanged(nameof(BadgeText)); } }
        }

        /// <summary>
        /// Represents the number of blocking issues affecting the node.
        /// </summary>
        public int ErrorCount
        {
            get => _errorCount;
            set
            {
                if (_errorCount != value)
                {
                    _errorCount = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(HasProblems));
                    OnPropertyChanged(nameof(BadgeText));
                }
            }
        }

        /// <summary>
        /// Represents the number of non-blocking issues that need attention.
        /// </summary>
        public int WarningCount
        {
            get => _warningCount;
            set
            {
                if (_warningCount != value)
                {
                    _warningCount = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(HasProblems));
                    OnPropertyChanged(nameof(BadgeText));
                }
            }
        }

        public int ChildCount
        {
            get => _childCnt;
            // Private, so ChildCount changes only through the children collection handlers.
            private set
            {
                if (_childCnt != value)
                {
                    _childCnt = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(BadgeText));
                }
            }
        }

        /// <summary>
        /// Helper flag that the UI can use to highlight nodes that require attention.
        /// </summary>
        public bool HasProblems => ErrorCount > 0 || WarningCount > 0;

        /// <summary>
        /// Combined information rendered in the tree badge. It includes counters for each problem type
        /// and an asterisk to highlight unsaved changes.
        /// </summary>
        public string BadgeText
        {
            get
            {
                // Order matters: unsaved state and problems win over the child count. Dirty with 2
                // errors and 1 warning gives "* E2/W1". A clean source with 3 children gives
                // "(3)". A clean object without problems shows nothing.
                if (IsDirty && HasProblems)
                    return $"* E{ErrorCount}/W{WarningCount}";
                if (IsDirty)
                    return "*";
                if (HasProblems)
                    return $"E{ErrorCount}/W{WarningCount}";
                if (NodeType != DnAMLNodeType.Object)
                  return $"({ChildCount})";
                return string.Empty;
            }
        }

        /// <summary>
        /// Tool tip text for the node representing metadata and problem details
        /// </summary>
        public string ToolTipp
        {
            get => _toolTipp;
            set { if (_toolTipp != value) { _toolTipp = value; OnPropertyChanged(); } }
        }


        /// <summary>
        /// Propery for the Font Awesome Icon Name
        /// </summary>
        public string FAIcon
        {
            get => _fAIcon;
            set { if (_fAIcon != value) { _fAIcon = value; OnPropertyChanged(); } }
        }
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public override string ToString()
        {
            // Falls back to Id only when DisplayName is null; an empty DisplayName is kept.
            return $"{NodeType}: {DisplayName ?? Id}";
        }

        /// <summary>
        /// Helper that replaces the child collection while preserving the binding on the parent.
        /// </summary>
        public void ReplaceChildren(System.Collections.Generic.IEnumerable<DnAMLTreeNode> newChildren)
        {
            // A null argument only clears. The subscription stays in place, and the Reset event
            // raised by Clear brings ChildCount to 0.
            if (newChildren == null)
            {
                Children.Clear();
                return;
            }

            // The handler is unhooked while refilling so each Add does not adjust ChildCount; the
            // count is recalculated once at the end.
            UnhookChildrenCollection(Children);
            Children.Clear();
            foreach (var child in newChildren)
                Children.Add(child);
            HookChildrenCollection(Children);
            UpdateChildCount();
        }

        private void HookChildrenCollection(ObservableCollection<DnAMLTreeNode> collection)
        {
            if (collection != null)
            {
                collection.CollectionChanged += OnChildrenCollectionChanged;
            }
        }

        private void UnhookChildrenCollection(ObservableCollection<DnAMLTreeNode> collection)
        {
            if (collection != null)
            {
                collection.CollectionChanged -= OnChildrenCollectionChanged;
            }
        }

        private void OnChildrenCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    // Adds the batch size of the event; a missing item list counts as 0.
                    ChildCount += e.NewItems?.Count ?? 0;
                    break;

                case NotifyCollectionChangedAction.Remove:
                    ChildCount -= e.OldItems?.Count ?? 0;
                    // Clamped so that a Remove outrunning the tracked count cannot leave a
                    // negative value.
                    if (ChildCount < 0)
                    {
                        ChildCount = 0;
                    }
                    break;

                // Replace also takes this path.
                default:
                    // For reset and move operations we fall back to a full recalculation.
                    UpdateChildCount();
                    break;
            }
        }

        private void UpdateChildCount()
        {
            // Counts only direct children, not deeper descendants.
            ChildCount = _children?.Count ?? 0;
        }
    }
}
