/*
 * Lists the .log files in a Logs folder under the application base directory, newest first, and
 * shows the text of the chosen file for an AvalonEdit editor. Loading the list selects its first
 * entry, and the SelectedLogFile setter then reads that file into LogContent, so constructing the
 * view model fills both. The edit commands take the TextEditor as their parameter and send the
 * standard WPF application commands to its TextArea. The refresh and selection-change commands
 * re-run the same two loaders.
 */
using JaldeDor.Commands;
using JaldeDor.Data;
using Dormetia.Core.Services;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Editing;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace JaldeDor.ViewModel
{
    /// <summary>
    /// Bindable view model for a log tab; the property-change notification comes from TabBase.
    /// </summary>
    public class LogViewerViewModel : TabBase
    {
        #region Commands

        public ICommand CopyMouseCommand
        {
            // Each read of a command property builds a new RelayCommand, so every binding gets its
            // own instance.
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


        /// <summary>
        /// Assigned once in the constructor; unlike the other commands it is stored rather than
        /// rebuilt on each read.
        /// </summary>
        public ICommand SelectedLogFileSelectionChangeCommand { get; set; }

        public ICommand RefreshLogFilesCommand
        {
            get { return new RelayCommand(RefreshLogFiles, CanRefreshLogFiles); }
        }

        public ICommand RefreshLogContentCommand
        {
            get { return new RelayCommand(RefreshLogContent, CanRefreshLogContent); }
        }

        #endregion

        #region Properties


        public ObservableCollection<string> LogFiles { get; set; } = new ObservableCollection<string>();
        private string _selectedLogFile;
        public string SelectedLogFile
        {
            get => _selectedLogFile;
            set
            {
                _selectedLogFile = value;
                OnPropertyChanged(nameof(SelectedLogFile));
                // Every assignment reloads the file, even when the same name is set again; a null
                // or empty name leaves LogContent as it was.
                LoadLogContent();
            }
        }

        private string _logContent;
        public string LogContent
        {
            get => _logContent;
            set
            {
                _logContent = value;
                OnPropertyChanged(nameof(LogContent));
            }
        }

        private bool _firsttime = true;

        /// <summary>
        /// Relative folder name, always combined with the application base directory before use.
        /// </summary>
        private string _logDirectory = "Logs";

        #endregion

        #region Constructors

        public LogViewerViewModel()
        {

            // The event arguments are ignored; any selection change simply rereads the currently
            // selected file.
            SelectedLogFileSelectionChangeCommand = new RelayChangeSelectionCommand<System.Windows.Controls.SelectionChangedEventArgs>(p => OnSelectedLogFileSelectionChangeCommand(p), p => true);

            // Filling the list here also selects the newest file, which loads its content before
            // the view first shows.
            LoadLogFiles();
        }

        #endregion

        #region Methods

        public void UndoMouseExecute(object obj)
        {
            // A null parameter becomes null and is skipped below, but a parameter of any other
            // type throws InvalidCastException at this cast.
            TextEditor textEditor = (TextEditor)obj;
            if (textEditor != null)
            {
                TextArea textArea = textEditor.TextArea;
                // The text area is the command target, so the routed command is handled by the
                // editor's own bindings; the null parameter is not used.
                ApplicationCommands.Undo.Execute(null, textArea);
            }
        }

        private bool UndoMouseCanExecute(object obj)
        {
            // Always enabled; whether there is anything to undo is left to the editor's own
            // command handling.
            return true;
        }

        public void RedoMouseExecute(object obj)
        {
            TextEditor textEditor = (TextEditor)obj;
            if (textEditor != null)
            {
                TextArea textArea = textEditor.TextArea;
                ApplicationCommands.Redo.Execute(null, textArea);
            }
        }

        private bool RedoMouseCanExecute(object obj)
        {
            return true;
        }

        public void CopyMouseExecute(object obj)
        {
            TextEditor textEditor = (TextEditor)obj;
            if (textEditor != null)
            {
                TextArea textArea = textEditor.TextArea;
                ApplicationCommands.Copy.Execute(null, textArea);
            }
        }

        private bool CopyMouseCanExecute(object obj)
        {
            return true;
        }

        public void CutMouseExecute(object obj)
        {
            TextEditor textEditor = (TextEditor)obj;
            if (textEditor != null)
            {
                TextArea textArea = textEditor.TextArea;
                ApplicationCommands.Cut.Execute(null, textArea);
            }
        }

        private bool CutMouseCanExecute(object obj)
        {
            return true;
        }

        public void PasteMouseExecute(object obj)
        {
            TextEditor textEditor = (TextEditor)obj;
            if (textEditor != null)
            {
                TextArea textArea = textEditor.TextArea;
                ApplicationCommands.Paste.Execute(null, textArea);
            }
        }

        private bool PasteMouseCanExecute(object obj)
        {
            return true;
        }

        public void SelectAllMouseExecute(object obj)
        {
            TextEditor textEditor = (TextEditor)obj;
            if (textEditor != null)
            {
                TextArea textArea = textEditor.TextArea;
                ApplicationCommands.SelectAll.Execute(null, textArea);
            }
        }

        private bool SelectAllMouseCanExecute(object obj)
        {
            return true;
        }


        private void RefreshLogContent(object obj)
        {
            LoadLogContent();
        }

        private bool CanRefreshLogContent(object obj)
        {
            // Refreshing content is disabled until a file name has been selected.
            if (string.IsNullOrEmpty(SelectedLogFile))
            {
                return false;
            }
            return true;
        }


        private void RefreshLogFiles(object obj)
        {
            LoadLogFiles();
        }

        private bool CanRefreshLogFiles(object obj)
        {
            return true;
        }


        private void OnSelectedLogFileSelectionChangeCommand<T>(T args)
        {
            LoadLogContent();
        }

        private void LoadLogFiles()
        {
            // The list is cleared first, so when the folder is missing it ends empty while
            // SelectedLogFile and LogContent keep their earlier values.
            LogFiles.Clear();

            if (!System.IO.Directory.Exists(System.IO.Path.Combine(AppContext.BaseDirectory, _logDirectory)))
            {
                return;
            }

            // Get all log files sorted by last write time in descending order
            var files = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, _logDirectory), "*.log")
                .OrderByDescending(f => File.GetLastWriteTime(f))
                .Select(Path.GetFileName);

            // Add sorted log files to the collection

            foreach (var file in files)
            {       
                LogFiles.Add(file); // Show just the file name, not the full path
            }

            if (LogFiles != null)
            {
                if (LogFiles.Count() > 0)
                {
                    // The first entry is the newest file: with a.log written at 10:00 and b.log at
                    // 11:00 the list is b.log, a.log and b.log gets selected.
                    SelectedLogFile = LogFiles[0];  // already loaded in set SelectedLogFile
                }
            }


        }


        private void LoadLogContent()
        {
            // Nothing is selected yet, so the current content is kept.
            if (string.IsNullOrEmpty(SelectedLogFile))
            {
                return;
            }

            try
            {
                // The selected name holds only the file name, so the full path is rebuilt from the
                // base directory and the log folder.
                string logFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _logDirectory, SelectedLogFile);
                // If the file no longer exists, LogContent keeps showing the previous text instead
                // of being cleared.
                if(global::Utilities.FileHelper.IsFileAndExists(logFilePath))
                {
                    LogContent = global::Utilities.FileHelper.ReadFile(logFilePath);
                }
            }
            catch (Exception ex)
            {
                // Any read failure is reported in a modal box whose message is the localized
                // format string with the exception message as its first argument; LogContent is
                // left unchanged.
                MessageBox.Show(string.Format((string)Application.Current.FindResource("Menu.Help.Logging.ErrorReadingFile.Text"), ex.Message), (string)Application.Current.FindResource("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                
            }
        }

        #endregion

    }
}
