/*
 * Shows modal dialogs through a WPF DialogWindow and closes the active window or a given tab.
 * Every message, error and input helper builds a DialogOptions and routes it through ShowDialog,
 * which blocks until the window closes and wraps its result in a DialogResponse. The two
 * close-dialog methods run their work on the application dispatcher, since WPF windows may only be
 * touched from the UI thread.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Collections.Generic;
using System.Linq;


namespace JaldeDor.Data
{
    public class DialogService : IDialogService
    {
        public Dormetia.Core.Models.DialogResponse ShowDialog(Dormetia.Core.Models.DialogOptions options)
        {
            var dlg = new JaldeDor.Views.DialogWindow(options);
            // Modal call: execution stays here until the window is closed, so Result and
            // AnswerText are read only after the user has finished.
            dlg.ShowDialog();

            // Answer text is taken only for input dialogs, so plain message and error dialogs
            // always yield an empty Text.
            string text = options.IsInputDialog ? dlg.AnswerText : string.Empty;
            return Dormetia.Core.Models.DialogResponse.FromInput(dlg.Result, text);
        }

        public void ShowMessage(string lines, string title = "")
        {
            var opts = new Dormetia.Core.Models.DialogOptions
            {
                TitleText = title ?? string.Empty,
                MessageText = lines ?? string.Empty,
                Buttons = Dormetia.Core.Models.DialogButtons.Ok,
                IconKind = "Information",
                DefaultButton = Dormetia.Core.Models.DialogResult.Ok
            };
            ShowDialog(opts);
        }

        public void ShowMessage(IReadOnlyList<string> lines, string title = "")
        {
            // A null list becomes an empty message; otherwise the entries are joined one per line,
            // e.g. ["Saved", "3 files"] becomes "Saved\n3 files".
            string text = string.Join("\n", lines ?? new System.Collections.Generic.List<string>());
            var opts = new Dormetia.Core.Models.DialogOptions
            {
                TitleText = title ?? string.Empty,
                MessageText = text,
                Buttons = Dormetia.Core.Models.DialogButtons.Ok,
                IconKind = "Information",
                DefaultButton = Dormetia.Core.Models.DialogResult.Ok
            };
            ShowDialog(opts);
        }

        public void ShowError(string lines, string title = "")
        {
            var opts = new Dormetia.Core.Models.DialogOptions
            {
                TitleText = title ?? JaldeDor.Utilities.Translation.TryGetResource("Error") ?? string.Empty,
                MessageText = lines ?? string.Empty,
                Buttons = Dormetia.Core.Models.DialogButtons.Ok,
                IconKind = "Error",
                DefaultButton = Dormetia.Core.Models.DialogResult.Ok
            };
            ShowDialog(opts);
        }

        public void ShowError(IReadOnlyList<string> lines, string title = "")
        {
            // Same joining as the list overload of ShowMessage: a null list gives an empty
            // message, and entries are separated by "\n".
            string text = string.Join("\n", lines ?? new System.Collections.Generic.List<string>());
            var opts = new Dormetia.Core.Models.DialogOptions
            {
                TitleText = title ?? JaldeDor.Utilities.Translation.TryGetResource("Error") ?? string.Empty,
                MessageText = text,
                Buttons = Dormetia.Core.Models.DialogButtons.Ok,
                IconKind = "Error",
                DefaultButton = Dormetia.Core.Models.DialogResult.Ok
            };
            ShowDialog(opts);
        }

        public string ShowInput(string title, string message, string defaultValue = "", string validateErrorText = "Please enter a valid value.", string validateRegex = "", bool allowEmpty = false)
        {
            var opts = new Dormetia.Core.Models.DialogOptions
            {
                TitleText = title ?? string.Empty,
                MessageText = message ?? string.Empty,
                Buttons = Dormetia.Core.Models.DialogButtons.OkCancel,
                DefaultButton = Dormetia.Core.Models.DialogResult.Ok,
                IconKind = "Question",
                IsInputDialog = true,
                InputLabel = string.Empty,
                InputDefault = defaultValue ?? string.Empty,
                ValidateRegex = validateRegex ?? string.Empty,
                AllowEmptyInput = allowEmpty,
                ValidationErrorText = validateErrorText
            };
            // Validation settings travel inside the options, so any checking of the regex or of
            // empty input happens in the window before it returns.
            var res = ShowDialog(opts);
            // Any result other than Ok, such as Cancel, yields an empty string, the same value an
            // accepted empty input gives when allowEmpty is true.
            if (res.Result != Dormetia.Core.Models.DialogResult.Ok) return string.Empty;
            return res.Text;
        }

        public async Task CloseCurrentDialogAsync()
        {
            var app = Application.Current;
            // Without a running WPF application there is no dispatcher or window list, so the call
            // does nothing.
            if (app == null) return;

            // Awaiting InvokeAsync means the returned task completes only after the close has run
            // on the UI thread.
            await app.Dispatcher.InvokeAsync((System.Action)(() =>
            {
                // Close the window that is currently active
                var window = app.Windows.OfType<System.Windows.Window>()
                    .FirstOrDefault(w => w.IsActive);

                // If no window is active, for example while the application is in the background,
                // nothing is closed.
                window?.Close();
            }), System.Windows.Threading.DispatcherPriority.Normal);
        }

        public void CloseCurrentDialog()
        {
            var app = Application.Current;
            if (app == null) return;

            // BeginInvoke only queues the close and returns at once, so the window may still be
            // open when this method returns.
            app.Dispatcher.BeginInvoke((System.Action)(() =>
            {
                // Close the window that is currently active
                var window = app.Windows.OfType<System.Windows.Window>()
                    .FirstOrDefault(w => w.IsActive);

                window?.Close();
            }), System.Windows.Threading.DispatcherPriority.Normal);
        }

        public async Task CloseCurrentChromeTabAsync(JaldeDor.ViewModel.TabBase tabBase)
        {
            // Closing is handed to the shared MainViewModel instance; the method contains no
            // await, so it runs synchronously and returns an already completed task.
            JaldeDor.ViewModel.MainViewModel.This.Close(tabBase);
        }
    }
}
