/*
 * Button sets a dialog can offer; answers come back as DialogResult.
 */
namespace Dormetia.Core.Models;

public enum DialogButtons
{
    Ok,
    OkCancel,
    YesNo,
    YesNoCancel
}
