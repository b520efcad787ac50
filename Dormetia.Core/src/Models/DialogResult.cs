/*
 * Answers a dialog can return; None is the zero default.
 */
namespace Dormetia.Core.Models;

public enum DialogResult
{
    None,
    Ok,
    Cancel,
    Yes,
    No
}
