/*
 * Builds the dialog from DialogOptions. The title, message and button captions prefer a translated
 * resource and fall back to the literal texts, and the input row appears only for input dialogs.
 * Buttons are created in code: pressing one records its DialogResult in Result and closes the
 * window, except that Ok on an input dialog must first pass validation. Result and AnswerText stay
 * readable after the window closes.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Dormetia.Core.Models;
using JaldeDor.Utilities;
using ButtonResult = Dormetia.Core.Models.DialogResult;

namespace JaldeDor.Views
{
    /// <summary>
    /// The message and input dialog of DialogService: shows the options' texts and buttons, checks
    /// the input against ValidateRegex and keeps the pressed button in Result.
    /// </summary>
    public partial class DialogWindow : Window
    {
        private readonly DialogOptions _options;

        /// <summary>
        /// Stays None when the window closes without a button press, for instance from the title
        /// bar.
        /// </summary>
        public ButtonResult Result { get; private set; } = ButtonResult.None;
        public string AnswerText => InputBox.Text;

        public DialogWindow(DialogOptions options)
        {
            InitializeComponent();
            _options = options;
            Owner = Application.Current?.MainWindow;
            Title = Text(options.TitleResourceKey, options.TitleText);
            MessageBlock.Text = Text(options.MessageResourceKey, options.MessageText);
            var input = options.IsInputDialog ? Visibility.Visible : Visibility.Collapsed;
            InputLabelBlock.Visibility = InputBox.Visibility = input;
            InputLabelBlock.Text = options.InputLabel;
            InputBox.Text = options.InputDefault;
            InputBox.ToolTip = options.InputPlaceholder;

            // Yes and No replace Ok for YesNo and YesNoCancel. Cancel is added after them for
            // OkCancel and YesNoCancel, so OkCancel yields Ok then Cancel, and YesNoCancel yields
            // Yes, No, Cancel.
            if (options.Buttons is DialogButtons.YesNo or DialogButtons.YesNoCancel)
            {
                AddButton(ButtonResult.Yes, Text(options.YesButtonResourceKey, options.YesButtonText));
                AddButton(ButtonResult.No, Text(options.NoButtonResourceKey, options.NoButtonText));
            }
            else
                AddButton(ButtonResult.Ok, Text(options.OkButtonResourceKey, options.OkButtonText));
            if (options.Buttons is DialogButtons.OkCancel or DialogButtons.YesNoCancel)
                AddButton(ButtonResult.Cancel, Text(options.CancelButtonResourceKey, options.CancelButtonText));
        }

        /// <summary>
        /// An empty key uses the literal text; a key with no matching resource also falls back to
        /// it.
        /// </summary>
        private static string Text(string resourceKey, string text) =>
            string.IsNullOrEmpty(resourceKey) ? text : Translation.TryGetResource(resourceKey) ?? text;

        private void AddButton(ButtonResult result, string text)
        {
            // Through WPF's IsDefault and IsCancel, Enter presses the button that matches
            // DefaultButton and Escape presses Cancel.
            var button = new Button { Content = text, MinWidth = 75, Margin = new Thickness(6, 0, 0, 0), IsDefault = result == _options.DefaultButton, IsCancel = result == ButtonResult.Cancel };
            button.Click += (_, _) => Close(result);
            ButtonPanel.Children.Add(button);
        }

        private void Close(ButtonResult result)
        {
            // Only Ok is validated; Cancel, Yes and No close even with invalid input. A failed
            // check keeps the window open and shows ValidationErrorText.
            if (_options.IsInputDialog && result == ButtonResult.Ok && !InputIsValid())
            {
                ValidationBlock.Text = _options.ValidationErrorText;
                return;
            }
            Result = result;
            Close();
        }

        private bool InputIsValid()
        {
            // Empty input passes only when AllowEmptyInput is set and never reaches the pattern.
            // Regex.IsMatch finds a match anywhere in the text, so the pattern \d accepts a1
            // unless it is anchored with ^ and $.
            if (string.IsNullOrEmpty(InputBox.Text)) return _options.AllowEmptyInput;
            return string.IsNullOrEmpty(_options.ValidateRegex) || Regex.IsMatch(InputBox.Text, _options.ValidateRegex);
        }
    }
}
