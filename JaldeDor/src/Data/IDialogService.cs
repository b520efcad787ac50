/*
 * Declares the dialogs that view models call: an options-driven dialog that returns the response,
 * message and error boxes that take one text or a list of lines, a text input with validation
 * settings, and closing of the current dialog or a chrome tab.
 */
namespace JaldeDor.Data
{
    /// <summary>
    /// Dialogs and messages the view models show.
    /// </summary>
    public interface IDialogService
    {
        Dormetia.Core.Models.DialogResponse ShowDialog(Dormetia.Core.Models.DialogOptions options);
        void ShowMessage(string lines, string title = "");
        void ShowMessage(IReadOnlyList<string> lines, string title = "");
        void ShowError(string lines, string title = "");
        void ShowError(IReadOnlyList<string> lines, string title = "");
        string ShowInput(string title, string message, string defaultValue = "", string validateErrorText = "Please enter a valid value.", string validateRegex = "", bool allowEmpty = false);
        Task CloseCurrentDialogAsync();
        void CloseCurrentDialog();
        Task CloseCurrentChromeTabAsync(JaldeDor.ViewModel.TabBase tabBase);
    }
}
