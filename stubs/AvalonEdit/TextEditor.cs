// Stand-in for the AvalonEdit text editor control (ICSharpCode.AvalonEdit), which no package
// registry serves here. JaldeDor's view models only hand the editor's TextArea to WPF's
// application commands (copy, cut, paste, undo, redo, select all), so the editor is a control
// holding a TextArea, and the TextArea a TextBox, whose own bindings carry those commands out.
using System.Windows.Controls;

namespace ICSharpCode.AvalonEdit
{
    public class TextEditor : ContentControl
    {
        public TextEditor()
        {
            Content = TextArea;
        }

        public Editing.TextArea TextArea { get; } = new();
    }
}

namespace ICSharpCode.AvalonEdit.Editing
{
    public class TextArea : TextBox
    {
        public TextArea()
        {
            AcceptsReturn = true;
            AcceptsTab = true;
        }
    }
}
