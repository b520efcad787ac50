/*
 * Describes a dialog request and its answer. DialogOptions carries title, message, input and
 * button settings, where each text has both a literal value and a resource key; DialogResponse is
 * the immutable result holding the chosen button and any entered text.
 */
namespace Dormetia.Core.Models
{
    public sealed class DialogOptions
    {
        public string TitleText { get; set; } = string.Empty;
        public string TitleResourceKey { get; set; } = string.Empty;
        public string MessageText { get; set; } = string.Empty;
        public string MessageResourceKey { get; set; } = string.Empty;
        public bool IsInputDialog { get; set; }
        public string InputLabel { get; set; } = string.Empty;
        public string InputDefault { get; set; } = string.Empty;
        public string InputPlaceholder { get; set; } = string.Empty;
        /// <summary>
        /// Every string starts non-null: either empty or an English fallback such as "Invalid
        /// input." or the button captions.
        /// </summary>
        public string ValidateRegex { get; set; } = string.Empty;
        public string ValidationErrorText { get; set; } = "Invalid input.";
        public bool AllowEmptyInput { get; set; }
        public DialogButtons Buttons { get; set; }
        /// <summary>
        /// Ok is the preselected default unless a caller changes it.
        /// </summary>
        public DialogResult DefaultButton { get; set; } = DialogResult.Ok;
        public string IconKind { get; set; } = "Information";
        public string OkButtonResourceKey { get; set; } = string.Empty;
        public string CancelButtonResourceKey { get; set; } = string.Empty;
        public string YesButtonResourceKey { get; set; } = string.Empty;
        public string NoButtonResourceKey { get; set; } = string.Empty;
        public string OkButtonText { get; set; } = "OK";
        public string CancelButtonText { get; set; } = "Cancel";
        public string YesButtonText { get; set; } = "Yes";
        public string NoButtonText { get; set; } = "No";
    }

    public sealed class DialogResponse
    {
        public DialogResult Result { get; }
        public string Text { get; }

        public DialogResponse(DialogResult result, string text = "")
        {
            Result = result;
            // Null text becomes empty, so Text is never null; FromResult relies on the default and
            // yields empty Text.
            Text = text ?? string.Empty;
        }

        public static DialogResponse FromResult(DialogResult result) => new DialogResponse(result);
        public static DialogResponse FromInput(DialogResult result, string text) => new DialogResponse(result, text);
    }
}
