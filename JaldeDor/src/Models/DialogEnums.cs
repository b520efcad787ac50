/*
 * Defines dialog outcomes and button sets; DialogResult defaults to None, its first member.
 */
namespace JaldeDor.Models;

public enum DialogResult
{
    None,
    Ok,
    Cancel,
    Yes,
    No
}

public enum DialogButtons
{
    Ok,
    OkCancel,
    YesNo,
    YesNoCancel
}
