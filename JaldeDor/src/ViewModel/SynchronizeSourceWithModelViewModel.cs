/*
 * Runs a metadata synchronization for one file of a solution when SynchronizeCommand executes, and
 * exposes the outcome as ErrorMsg.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dormetia.Core.Services;

namespace JaldeDor.ViewModel
{
    /// <summary>
    /// Merges a connection's (or a build output's) unsupervised metadata into the DnAML model
    /// through Core's MetadataSynchronizeService.
    /// </summary>
    public class SynchronizeSourceWithModelViewModel : ObservableObject
    {
        private string _errorMsg = string.Empty;

        public SynchronizeSourceWithModelViewModel(string fileName, string filePath, string mainSolutionPath)
        {
            FileName = fileName;
            FilePath = filePath;
            MainSolutionPath = mainSolutionPath;
            SynchronizeCommand = new AsyncRelayCommand(SynchronizeAsync);
        }

        public string FileName { get; }
        public string FilePath { get; }
        public string MainSolutionPath { get; }
        /// <summary>
        /// Read at each run, so a change takes effect on the next synchronization.
        /// </summary>
        public bool SyncSingleFile { get; set; }
        public IAsyncRelayCommand SynchronizeCommand { get; }

        public string ErrorMsg
        {
            get => _errorMsg;
            set => SetProperty(ref _errorMsg, value);
        }

        private async Task SynchronizeAsync()
        {
            // A new DnAMLRepositoryDataService for the solution is created for every run.
            var result = await MetadataSynchronizeService.Synchronize(MainSolutionPath, FilePath, SyncSingleFile, new DnAMLRepositoryDataService(MainSolutionPath));
            // Success clears the message; a failure that has no Error text also leaves the message
            // empty.
            ErrorMsg = result.Success ? string.Empty : result.Error ?? string.Empty;
        }
    }
}
