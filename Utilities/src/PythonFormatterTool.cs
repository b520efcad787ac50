/*
 * Declares a two-value enum for choosing which Python formatter to use.
 */
namespace Utilities
{
    public enum PythonFormatterTool { Black, AutoPep8 }
}
