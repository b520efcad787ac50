/*
 * Backs a dialog that cleans a folder belonging to a solution item and then closes the window. The
 * constructor stores the item's name, folder path, type and main solution path, and hides the
 * force option for connection items. The clean command picks a service by item type: connections
 * go to the metadata folder cleaner, and other items go to the build folder cleaner along with the
 * force flag. Both commands take the window as their parameter and close it.
 */
using JaldeDor.Commands;
using JaldeDor.Data;
using Dormetia.Core.Services;
using Dormetia.Core.Models;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;

namespace JaldeDor.ViewModel
{
    public class CleanViewModel : INotifyPropertyChanged
    {
        private string path = @"C:\";
        private string fileName = "MyFolder";
        private bool canceled_;
        private SolutionItemType.ItemType _solitemType;
        private bool _force = true;
        private bool _forceVisible = true;        private string _mainSolutionPath;

        public CleanViewModel(string FileName, string Path, SolutionItemType.ItemType solutionItemType, string mainSolutionPath)
        {
            // Both commands are always enabled, since their can-execute checks return true.
            CleanCommand = new RelayCommand(Delete, CanDelete);
            CloseCommand = new RelayCommand(Cancel, CanCancel);
            fileName = FileName;
            path = Path;
            MainSolutionPath = mainSolutionPath;
            SolitemType = solutionItemType;
            var solItemType = this.SolitemType;
            // Connection cleaning never reads Force, so the option is shown only for other item
            // types.
            if(solItemType == SolutionItemType.ItemType.Connection)
            {
                ForceVisible = false;
            }
            else
            {
                ForceVisible = true;
            }
        }

        public ICommand CleanCommand { get; set; }
        public ICommand CloseCommand { get; set; }

        public event PropertyChangedEventHandler? PropertyChanged;
        public string Path
        {
            get { return path; }
            set
            {
                path = value;
                NotifyPropertyChanged("Path");
            }
        }

        public string FileName
        {
            get { return fileName; }
            set
            {
                fileName = value;
                NotifyPropertyChanged("FileName");
            }
        }
        public SolutionItemType.ItemType SolitemType
        {
            get => _solitemType;
            set
            {
                _solitemType = value;
                NotifyPropertyChanged("SolitemType");
            }
        }
        public bool Force
        {
            get => _force;
            set
            {
                _force = value;
                NotifyPropertyChanged("Force");
            }
        }
        public bool ForceVisible
        {
            get => _forceVisible;
            set
            {
                _forceVisible = value;
                NotifyPropertyChanged("ForceVisible");
            }
        }

        public string MainSolutionPath 
        { 
            get => _mainSolutionPath;
            set 
            {
                _mainSolutionPath = value;
                NotifyPropertyChanged("MainSolutionPath");
            }
            
        }

        public void OnWindowClosing(object sender, CancelEventArgs e)
        {
        }

        /// <summary>
        /// With no argument, the caller's member name is used; every setter here passes its
        /// property name explicitly.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Expects the command parameter to be the dialog window, and closes it without cleaning
        /// anything.
        /// </summary>
        private void Cancel(object obj)
        {
            canceled_ = true;
            (obj as Window).Close();
        }

        /// <summary>
        /// Runs synchronously on the calling thread: the build clean is waited on by blocking on
        /// GetResult, so the window closes only after cleaning finishes. For example, a Connection
        /// item with Force set to true still takes the metadata branch and ignores Force.
        /// </summary>
        private void Delete(object obj)
        {
            var solItemType = this.SolitemType;
            if (solItemType == SolutionItemType.ItemType.Connection)
            {
                UnsupervisedMetadataFileService.CleanMetaFolder(MainSolutionPath, Path, new DnAMLRepositoryDataService(MainSolutionPath));
            }
            else
            {
                // Each branch builds a new repository data service over the main solution path for
                // that call.
                BuildService.CleanBuildFolder(MainSolutionPath, Path, Force, new DnAMLRepositoryDataService(MainSolutionPath)).GetAwaiter().GetResult();
            }
            (obj as Window).Close();
        }

        private bool CanDelete(object obj)
        {
            return true;
        }

        private bool CanCancel(object obj)
        {
            return true;
        }
    }
}
