using CommunityToolkit.Mvvm.ComponentModel;

namespace JaldeDor.ViewModel
{
    /// <summary>
    /// A tab of the main window: its title, the file it shows and whether it holds unsaved changes
    /// (Modifiedidentifier is the "*" shown beside the title).
    /// </summary>
    public class TabBase : ObservableObject
    {
        private string _tabName = string.Empty;
        private string _filePath = string.Empty;
        private string _mainSolutionPath = string.Empty;
        private bool _modified;
        private string _modifiedidentifier = string.Empty;

        public string TabName
        {
            get => _tabName;
            set => SetProperty(ref _tabName, value);
        }

        public string FilePath
        {
            get => _filePath;
            set => SetProperty(ref _filePath, value);
        }

        public string MainSolutionPath
        {
            get => _mainSolutionPath;
            set => SetProperty(ref _mainSolutionPath, value);
        }

        public bool Modified
        {
            get => _modified;
            set => SetProperty(ref _modified, value);
        }

        public string Modifiedidentifier
        {
            get => _modifiedidentifier;
            set => SetProperty(ref _modifiedidentifier, value);
        }
    }
}
