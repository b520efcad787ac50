/*
 * Defines the tree nodes for best-practice analysis results: an observable base node plus one
 * subclass per kind of finding, one per rule and one per checked object. The base derives from the
 * toolkit's ObservableObject, so Parent, IsVisible, IsExpanded and StatusBrush, and a root's
 * Summary and Status, raise PropertyChanged only when the value actually changes. The other
 * subclass properties are plain auto-properties that raise no notification, so they should be
 * filled before a node is shown. Nodes nest through Children, and adding a child does not set its
 * Parent, so callers assign both.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Dormetia.Core.Models
{
    public abstract class BpaNode : ObservableObject
    {
        private BpaNode _parent;
        /// <summary>
        /// Starts true, so a node is visible unless something sets it to false.
        /// </summary>
        private bool _isVisible = true;
        private bool _isExpanded;
        private string _statusBrush;

        public BpaNode Parent
        {
            get => _parent;
            set => SetProperty(ref _parent, value);
        }

        public bool IsVisible
        {
            get => _isVisible;
            set => SetProperty(ref _isVisible, value);
        }

        public bool IsExpanded
        {
            get => _isExpanded;
            set => SetProperty(ref _isExpanded, value);
        }

        public string StatusBrush
        {
            get => _statusBrush;
            set => SetProperty(ref _statusBrush, value);
        }

        /// <summary>
        /// Get-only, so the collection instance never changes and bindings to it stay valid; change
        /// it in place.
        /// </summary>
        public ObservableCollection<BpaNode> Children { get; } = new ObservableCollection<BpaNode>();
    }

    public class BpaMissingPkBkNode : BpaNode
    {
        public string ColumnCountLabel { get; set; }
        public string MissingLabel { get; set; }
        public string Hint { get; set; }
        public string SourceId { get; set; }
    }

    public class BpaReferenceIssueNode : BpaNode
    {
        public string ReferenceId { get; set; }
        public string PrimaryObjectId { get; set; }
        public string ForeignObjectId { get; set; }
        public string CoveredLabel { get; set; }
        public string MissingLabel { get; set; }
        /// <summary>
        /// Both lists start empty, so the joined properties below give an empty string unless a
        /// caller sets a list to null.
        /// </summary>
        public List<string> CoveredBkColumns { get; set; } = new List<string>();
        public List<string> MissingBkColumns { get; set; } = new List<string>();
        /// <summary>
        /// Recomputed on every read and never notified; for example ["Id", "Code"] gives "Id,
        /// Code".
        /// </summary>
        public string CoveredBkColumnsJoined => string.Join(", ", CoveredBkColumns);
        public string MissingBkColumnsJoined => string.Join(", ", MissingBkColumns);
    }

    public class BpaUnusedObjectNode : BpaNode
    {
        public string Hint { get; set; }
        public string SourceId { get; set; }
    }

    public class BpaNoChildrenNode : BpaNode
    {
        public string ChildrenCountLabel { get; set; }
        public string Hint { get; set; }
        public string SourceId { get; set; }
    }
}

namespace Dormetia.Core.Models
{
    /// <summary>
    /// One rule of the best-practice analysis: its title, the summary and status the analyzer
    /// computes, and one object node per checked object as children.
    /// </summary>
    public class BpaRootNode : BpaNode
    {
        private string _summary;
        private string _status;

        /// <summary>
        /// Title and Details do not notify, unlike Summary and Status below.
        /// </summary>
        public string Title { get; set; }
        public string Details { get; set; }

        public string Summary
        {
            get => _summary;
            set => SetProperty(ref _summary, value);
        }

        public string Status
        {
            get => _status;
            set => SetProperty(ref _status, value);
        }
    }

    /// <summary>
    /// One checked object under a rule.
    /// </summary>
    public class BpaObjectNode : BpaNode
    {
        public string ObjectId { get; set; }
        public string ObjectName { get; set; }
        public string ObjectType { get; set; }
        public string RuleName { get; set; }
        public string Description { get; set; }
        /// <summary>Text copied to the clipboard for the object (its Id).</summary>
        public string CopyPayload { get; set; }
    }
}
