/*
 * Represents one node of the solution tree as an observable object for UI binding, holding its
 * name, path, type and a child collection that both constructors create. Assigning Type is the
 * central step: its setter derives Id, the icon name, the file extension, the connection type and
 * the build flag from the new type. The constructors assign Name and Path before Type so that the
 * setter sees them. The second constructor then assigns ConnType after Type, overriding what the
 * setter derived.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using System.Configuration;

namespace Dormetia.Core.Models;

public class SolutionItem : ObservableRecipient
{
    /// <summary>
    /// ConnType is left to the Type setter: it is None for most types, and for Connection it is
    /// read from the path's extension.
    /// </summary>
    public SolutionItem(string name, string path, SolutionItemType.ItemType type, string mainSolutionName = "", string mainSolutionPath = "", bool isBuildItem = false, bool expanded = false)
    {
        Name = name;
        Path = path;
        Type = type;
        MainSolutionName = mainSolutionName;
        MainSolutionPath = mainSolutionPath;
        IsBuildItem = isBuildItem;
        Expanded = expanded;
        Items = new ObservableCollection<SolutionItem>();
    }

    /// <summary>
    /// Type is assigned before ConnType, so the given connType replaces whatever the Type setter
    /// derived.
    /// </summary>
    public SolutionItem(string name, string path, SolutionItemType.ItemType type, SolutionItemType.ConnType connType, string mainSolutionName = "", string mainSolutionPath = "", bool isBuildItem = false, bool expanded = false)
    {
        Name = name;
        Path = path;
        Type = type;
        ConnType = connType;
        MainSolutionName = mainSolutionName;
        MainSolutionPath = mainSolutionPath;
        IsBuildItem = isBuildItem;
        Expanded = expanded;
        Items = new ObservableCollection<SolutionItem>();
    }

    [ConfigurationProperty(_name, DefaultValue = "", IsRequired = true, IsKey = true)]
    public string? Name { get; set; }
    /// <summary>
    /// This is recomputed on each read and raises no change notification, since Name is a plain
    /// auto-property.
    /// </summary>
    public string? NameLower => Name?.ToLowerInvariant();

    private const string _name = "Name";

    /// <summary>
    /// The literal initial values of _id and _path are overwritten by both constructors, because
    /// Path is always assigned and the Type setter always writes Id.
    /// </summary>
    private string _id = "Id";
    public string? Id
    {
        get => _id;
        set => SetProperty(ref _id, value, nameof(Id));
    }

    private string _path = "Path";
    public string? Path
    {
        get => _path;
        set => SetProperty(ref _path, value, nameof(Path));
    }

    private string? _mainSolutionName;
    public string? MainSolutionName
    {
        get => _mainSolutionName;
        set => SetProperty(ref _mainSolutionName, value, nameof(MainSolutionName));
    }

    private string? _mainSolutionPath;
    public string? MainSolutionPath
    {
        get => _mainSolutionPath;
        set => SetProperty(ref _mainSolutionPath, value, nameof(MainSolutionPath));
    }

    private SolutionItemType.ItemType _type;
    public SolutionItemType.ItemType Type
    {
        get => _type;
        set
        {
            // Id follows Path only at the moment Type is set; later changes to Path or Name leave
            // Id as it was.
            Id = Path;
            // The switch runs even when the type is unchanged, so reassigning the same type
            // re-derives the fields.
            SetProperty(ref _type, value, nameof(Type));
            // Fields a case does not touch keep their earlier values: FileExtension is not cleared
            // for Folder, SolutionFolder or Other, and this switch only ever sets IsBuildEnabled
            // to true.
            switch (_type)
            {
                case SolutionItemType.ItemType.SolutionFolder:
                    FAIcon = "Database";
                    ConnType = SolutionItemType.ConnType.None;
                    // For example, Path "C:\Sol" and Name "Data" give Id "C:\Sol\Data", so Name
                    // must already be set.
                    Id = Path + "\\" + Name;
                    break;

                case SolutionItemType.ItemType.Folder:
                    FAIcon = "Folder";
                    ConnType = SolutionItemType.ConnType.None;
                    break;

                case SolutionItemType.ItemType.SQL:
                    FAIcon = "Table";
                    // Extensions come from the SolutionItemType table, for example "sql" here.
                    FileExtension = SolutionItemType.GetFileExtensionFromItemType(SolutionItemType.ItemType.SQL);
                    ConnType = SolutionItemType.ConnType.None;
                    break;

                case SolutionItemType.ItemType.Python:
                    FAIcon = "Code";
                    FileExtension = SolutionItemType.GetFileExtensionFromItemType(SolutionItemType.ItemType.Python);
                    ConnType = SolutionItemType.ConnType.None;
                    break;

                case SolutionItemType.ItemType.PythonX:
                    FAIcon = "Code";
                    FileExtension = SolutionItemType.GetFileExtensionFromItemType(SolutionItemType.ItemType.PythonX);
                    ConnType = SolutionItemType.ConnType.None;
                    // PythonX, XSLTX and FewShotPrompting are the only types that enable building.
                    IsBuildEnabled = true;
                    break;

                case SolutionItemType.ItemType.JSON:
                    FAIcon = "FileCodeOutline";
                    FileExtension = SolutionItemType.GetFileExtensionFromItemType(SolutionItemType.ItemType.JSON);
                    ConnType = SolutionItemType.ConnType.None;
                    break;

                case SolutionItemType.ItemType.XML:
                    FAIcon = "FileCodeOutline";
                    FileExtension = SolutionItemType.GetFileExtensionFromItemType(SolutionItemType.ItemType.XML);
                    ConnType = SolutionItemType.ConnType.None;
                    break;

                case SolutionItemType.ItemType.XSLT:
                    FAIcon = "FileCodeOutline";
                    FileExtension = SolutionItemType.GetFileExtensionFromItemType(SolutionItemType.ItemType.XSLT);
                    ConnType = SolutionItemType.ConnType.None;
                    break;

                case SolutionItemType.ItemType.XSLTX:
                    FAIcon = "FileCodeOutline";
                    FileExtension = SolutionItemType.GetFileExtensionFromItemType(SolutionItemType.ItemType.XSLTX);
                    ConnType = SolutionItemType.ConnType.None;
                    IsBuildEnabled = true;
                    break;
                case SolutionItemType.ItemType.Metadata:
                    FAIcon = "FileTextOutline";
                    // Metadata shares "xml" with XML, so the extension alone cannot tell the two
                    // apart.
                    FileExtension = SolutionItemType.GetFileExtensionFromItemType(SolutionItemType.ItemType.Metadata);
                    ConnType = SolutionItemType.ConnType.None;
                    break;
                case SolutionItemType.ItemType.DeploymentComparison:
                    FAIcon = "exchange";
                    FileExtension = SolutionItemType.GetFileExtensionFromItemType(SolutionItemType.ItemType.DeploymentComparison);
                    ConnType = SolutionItemType.ConnType.None;
                    break;
                case SolutionItemType.ItemType.FewShotPrompting:
                    FAIcon = "comments";
                    FileExtension = SolutionItemType.GetFileExtensionFromItemType(SolutionItemType.ItemType.FewShotPrompting);
                    ConnType = SolutionItemType.ConnType.None;
                    IsBuildEnabled = true;
                    break;
                case SolutionItemType.ItemType.Connection:
                    FAIcon = "plug";
                    // ConnType comes from the path's extension: an unknown extension gives
                    // ConnType.Other. A missing path or extension leaves ConnType and
                    // FileExtension as they were, which on a new item from the first constructor
                    // means SqlDatabase, the enum's zero value.
                    if (!string.IsNullOrEmpty(Path))
                    {
                        string ext = Utilities.FileHelper.GetFileExtensionFromPath(Path);
                        if (!string.IsNullOrEmpty(ext))
                        {
                            ConnType = SolutionItemType.GetConnTypeFromFileExtension(ext);
                            // Here FileExtension is the path's own extension, not a table entry.
                            FileExtension = ext;
                        }
                    }
                    break;
                case SolutionItemType.ItemType.DnAML:
                    FAIcon = "FileCodeOutline";
                    FileExtension = SolutionItemType.GetFileExtensionFromItemType(SolutionItemType.ItemType.DnAML);
                    ConnType = SolutionItemType.ConnType.None;
                    break;
                case SolutionItemType.ItemType.Other:
                    FAIcon = "File";
                    ConnType = SolutionItemType.ConnType.None;
                    break;
            }
        }
    }

    private SolutionItemType.ConnType _connType;
    public SolutionItemType.ConnType ConnType
    {
        get
        {
            return _connType;
        }
        set
        {
            SetProperty(ref _connType, value, nameof(ConnType));
        }
    }

    private string? _fAIcon;
    public string? FAIcon
    {
        get => _fAIcon;
        set => SetProperty(ref _fAIcon, value, nameof(FAIcon));
    }

    private string? _fileExtension;
    public string? FileExtension
    {
        get => _fileExtension;
        set => SetProperty(ref _fileExtension, value, nameof(FileExtension));
    }

    private bool _isBuildItem;
    public bool IsBuildItem
    {
        get => _isBuildItem;
        set => SetProperty(ref _isBuildItem, value, nameof(IsBuildItem));
    }

    private bool _isBuildEnabled;
    public bool IsBuildEnabled
    {
        get => _isBuildEnabled;
        set => SetProperty(ref _isBuildEnabled, value, nameof(IsBuildEnabled));
    }

    private bool _expanded;
    public bool Expanded
    {
        get => _expanded;
        set => SetProperty(ref _expanded, value, nameof(Expanded));
    }

    private bool _isVisible = true;
    public bool IsVisible
    {
        get => _isVisible;
        set => SetProperty(ref _isVisible, value, nameof(IsVisible));
    }

    /// <summary>
    /// The constructors do not set Parent, and nothing in this class links it to Items.
    /// </summary>
    public SolutionItem? Parent { get; set; }

    private ObservableCollection<SolutionItem>? _items;
    /// <summary>
    /// Both constructors create this collection non-null, and only this class can replace it;
    /// callers add children to it.
    /// </summary>
    public ObservableCollection<SolutionItem>? Items
    {
        get => _items;
        private set => SetProperty(ref _items, value, nameof(Items));
    }
}
