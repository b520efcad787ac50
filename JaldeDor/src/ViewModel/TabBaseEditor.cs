/*
 * A base view model for editor tabs that turns menu or mouse actions into standard WPF editing
 * commands on an AvalonEdit text area, and holds the tab's text content and file type. The text
 * setter treats its first differing assignment as the initial load and only marks the tab modified
 * on later changes.
 */
using JaldeDor.Commands;
using Dormetia.Core.Models;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using static Dormetia.Core.Models.SolutionItemType;

namespace JaldeDor.ViewModel
{
    public class TabBaseEditor : TabBase
    {
        #region mouse commands

        /// <summary>
        /// Cleared by the first MyStringContent assignment that differs from the current value, so
        /// that assignment never flags the tab as modified.
        /// </summary>
        bool _firsttime = true;

        /// <summary>
        /// Each property read builds a new RelayCommand around this class's execute and can-execute
        /// methods.
        /// </summary>
        public ICommand CopyMouseCommand
        {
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
        /// Callers pass the TextEditor control as the command parameter; a null parameter is
        /// skipped, while a non-null object of another type makes the direct cast throw
        /// InvalidCastException.
        /// </summary>
        public void UndoMouseExecute(object obj)
        {
            var myTextEditor = (ICSharpCode.AvalonEdit.TextEditor)obj;
            if (myTextEditor != null)
            {
                var myTextArea = myTextEditor.TextArea;
                // The routed command is executed with the text area as target, so the text area's
                // own command handling performs the undo rather than code in this class.
                ApplicationCommands.Undo.Execute(null, myTextArea);
            }
        }
        /// <summary>
        /// Always true, so the command stays enabled whatever the editor's state.
        /// </summary>
        private bool UndoMouseCanExecute(object obj)
        {
            return true;
        }
        public void RedoMouseExecute(object obj)
        {
            var myTextEditor = (ICSharpCode.AvalonEdit.TextEditor)obj;
            if (myTextEditor != null)
            {
                var myTextArea = myTextEditor.TextArea;
                ApplicationCommands.Redo.Execute(null, myTextArea);
            }
        }
        private bool RedoMouseCanExecute(object obj)
        {
            return true;
        }
        public void CopyMouseExecute(object obj)
        {
            var myTextEditor = (ICSharpCode.AvalonEdit.TextEditor)obj;
            if (myTextEditor != null)
            {
                var myTextArea = myTextEditor.TextArea;
                ApplicationCommands.Copy.Execute(null, myTextArea);
            }
        }
        private bool CopyMouseCanExecute(object obj)
        {
            return true;
        }
        public void CutMouseExecute(object obj)
        {
            var myTextEditor = (ICSharpCode.AvalonEdit.TextEditor)obj;
            if (myTextEditor != null)
            {
                var myTextArea = myTextEditor.TextArea;
                ApplicationCommands.Cut.Execute(null, myTextArea);
            }
        }
        private bool CutMouseCanExecute(object obj)
        {
            return true;
        }
        public void PasteMouseExecute(object obj)
        {
            var myTextEditor = (ICSharpCode.AvalonEdit.TextEditor)obj;
            if (myTextEditor != null)
            {
                var myTextArea = myTextEditor.TextArea;
                ApplicationCommands.Paste.Execute(null, myTextArea);
            }
        }
        private bool PasteMouseCanExecute(object obj)
        {
            return true;
        }
        public void SelectAllMouseExecute(object obj)
        {
            var myTextEditor = (ICSharpCode.AvalonEdit.TextEditor)obj;
            if (myTextEditor != null)
            {
                var myTextArea = myTextEditor.TextArea;
                ApplicationCommands.SelectAll.Execute(null, myTextArea);
            }
        }
        private bool SelectAllMouseCanExecute(object obj)
        {
            return true;

        }
        #endregion mouse commands
        private string _myStringContent;
        public string MyStringContent
        {
            get { return _myStringContent; }
            // Example: with _myStringContent null, setting "abc" only stores it and clears
            // _firsttime; setting "abcd" afterwards sets Modified and the "*" marker. Setting an
            // equal value does nothing, so assigning null first leaves _firsttime true.
            set
            {
                if (value != _myStringContent)
                {
                    if (!_firsttime)
                    {
                        // The modified state is set before SetProperty stores the new text.
                        this.Modified = true; 
                        Modifiedidentifier = "*";
                    }
                    SetProperty(ref _myStringContent, value);
                    if (_firsttime)
                    {
                        _firsttime = false;
                    }
                }
            }
        }
        private SolutionItemType.ItemType _myfileType;
        /// <summary>
        /// SetProperty runs only when the item type actually changes.
        /// </summary>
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
    }
}
