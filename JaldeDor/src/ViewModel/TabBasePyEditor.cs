/*
 * Wraps an editor tab for a Python script: it holds the script text, tracks whether the user has
 * changed it, and exposes commands for a view to bind to. The six editing commands take the
 * AvalonEdit TextEditor as their parameter and forward the matching WPF application command to
 * that editor's TextArea. RunScriptCommand runs the current text through an Executor whose
 * interpreter path and working folder come from ConfigDataService. The run also adds the
 * solution's Python-bearing folders as module search paths, then publishes either the output or
 * the error text through ResultString.
 */
using JaldeDor.Commands;
using ICSharpCode.AvalonEdit;
using System.Windows.Input;
using static Dormetia.Core.Models.SolutionItemType;
using ICSharpCode.AvalonEdit.Editing;
using JaldeDor.Data;
using Dormetia.Core.Services;
using PythonExecutor;
using Utilities.Logging;

namespace JaldeDor.ViewModel
{
    public class TabBasePyEditor : TabBase
    {
        /// <summary>
        /// Lets the first assignment of new content load the tab without flagging it as modified;
        /// only later changes mark it dirty.
        /// </summary>
        private bool _firsttime = true;
        private string _myStringContent;
        private Dormetia.Core.Models.SolutionItemType.ItemType _myfileType;
        /// <summary>
        /// Supplies the interpreter path and working folder that each script run reads afresh.
        /// </summary>
        private ConfigDataService _confifDataService = new ConfigDataService();
        private string _resultString;

        public ICommand CopyMouseCommand
        {
            // Each read of these command properties builds a new RelayCommand, so a binding gets a
            // fresh instance each time it asks.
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

        public ICommand RunScriptCommand { get { return new RelayCommand(RunScriptExecute, RunScriptCanExecute); } }

        public TabBasePyEditor() : base()
        {
        }

        public string MyStringContent
        {
            get { return _myStringContent; }
            set
            {
                if (value != _myStringContent)
                {
                    // For example, loading "print(1)" into a new tab stores the text and clears
                    // _firsttime without setting Modified. A later edit to "print(2)" sets
                    // Modified and puts "*" into Modifiedidentifier. If the first value equals the
                    // current one, such as null, nothing changes and _firsttime stays set.
                    if (!_firsttime)
                    {
                        Modified = true;
                        Modifiedidentifier = "*";
                    }
                    SetProperty(ref _myStringContent, value, "MyStringContent");
                    if (_firsttime)
                    {
                        _firsttime = false;
                    }
                }
            }
        }

        public Dormetia.Core.Models.SolutionItemType.ItemType MyFiletype
        {
            get { return _myfileType; }
            set
            {
                if (_myfileType != value)
                {
                    SetProperty(ref _myfileType, value, "MyFiletype");
                }
            }
        }

        public void UndoMouseExecute(object obj)
        {
            // A parameter that is not a TextEditor throws InvalidCastException here. A null
            // parameter passes the cast and is ignored.
            var textBox = (TextEditor)obj;
            if (textBox != null)
            {
                TextArea textArea = textBox.TextArea;
                // Targeting the TextArea makes the editor's own undo stack handle the command.
                ApplicationCommands.Undo.Execute(null, textArea);
            }
        }
        /// <summary>
        /// All six editing commands are always enabled; whether the action has an effect is left to
        /// the editor.
        /// </summary>
        private bool UndoMouseCanExecute(object obj)
        {
            return true;
        }

        public void RedoMouseExecute(object obj)
        {
            var textBox = (TextEditor)obj;
            if (textBox != null)
            {
                TextArea textArea = textBox.TextArea;
                ApplicationCommands.Redo.Execute(null, textArea);
            }
        }
        private bool RedoMouseCanExecute(object obj)
        {
            return true;
        }

        public void CopyMouseExecute(object obj)
        {
            var textBox = (TextEditor)obj;
            if (textBox != null)
            {
                TextArea textArea = textBox.TextArea;
                ApplicationCommands.Copy.Execute(null, textArea);
            }
        }
        private bool CopyMouseCanExecute(object obj)
        {
            return true;
        }

        public void CutMouseExecute(object obj)
        {
            var textBox = (TextEditor)obj;
            if (textBox != null)
            {
                TextArea textArea = textBox.TextArea;
                ApplicationCommands.Cut.Execute(null, textArea);
            }
        }
        private bool CutMouseCanExecute(object obj)
        {
            return true;
        }

        public void PasteMouseExecute(object obj)
        {
            var textBox = (TextEditor)obj;
            if (textBox != null)
            {
                TextArea textArea = textBox.TextArea;
                ApplicationCommands.Paste.Execute(null, textArea);
            }
        }
        private bool PasteMouseCanExecute(object obj)
        {
            return true;
        }
        public void SelectAllMouseExecute(object obj)
        {
            var textBox = (TextEditor)obj;
            if (textBox != null)
            {
                TextArea textArea = textBox.TextArea;
                ApplicationCommands.SelectAll.Execute(null, textArea);
            }
        }
        private bool SelectAllMouseCanExecute(object obj)
        {
            return true;
        }

        private void RunScriptExecute(object obj)
        {
            try
            {
                // Folders under the solution path that hold Python are added to the module search
                // paths so the script can import them.
                var folderList = PyxFormEditorService.GetFolderListWithPythonInside(MainSolutionPath);
                Executor pythonExecutor = new Executor();
                pythonExecutor.PythonExecutablePath = _confifDataService.GetBuildPyExePath();
                foreach (var folder in folderList)
                {
                    pythonExecutor.AdditionalModuleSearchPaths.Add(folder);
                    LogHelper.Debug("Adding " + folder + " to PythonExecutor.AdditionalModuleSearchPaths");
                }

                // Runs the text exactly as it stands in the editor, even unsaved edits, in the
                // configured working folder.
                ExecutionResult result = pythonExecutor.Execute(MyStringContent, _confifDataService.GetBuildEmptyPyWorkFolder(), 10);

                // A null result leaves ResultString holding the text from the previous run.
                if (result != null)
                {
                    LogHelper.Debug("Python Path: " + result.PythonPath);
                    LogHelper.Debug("Exit Code: " + result.ExitCode);
                    LogHelper.Debug("Output: " + result.Output);
                    LogHelper.Debug("Error: " + result.Error);
                    // Exit code 0 shows standard output; any other code shows the error stream
                    // instead.
                    if (result.ExitCode == 0)
                    {
                        ResultString = result.Output;
                    } else
                    {
                        ResultString = result.Error;
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Any failure, such as a missing interpreter path or no folder list, is reported
                // in the result pane as the exception message and then logged.
                ResultString = ex.Message;
                LogHelper.Error(ex);
            }
        }
        private bool RunScriptCanExecute(object obj)
        {
            // Blocks running while the editor is null or empty.
            return MyStringContent != null && MyStringContent != "";
        }
        public string ResultString
        {
            get { return _resultString; }
            set
            {
                // Only a changed value is passed to SetProperty, so the view updates the result
                // pane only when the text differs.
                if (value != _resultString)
                {
                    SetProperty(ref _resultString, value, "ResultString");
                }
            }
        }
    }
}
