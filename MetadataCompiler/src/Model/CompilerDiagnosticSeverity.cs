namespace MetadataCompiler.Model;

/// <summary>
/// Severity of a non-fatal compiler finding raised during semantic model construction.
/// </summary>
public enum CompilerDiagnosticSeverity
{
    /// <summary>
    /// Unexpected condition that was silently handled or ignored.
    /// </summary>
    Info,

    /// <summary>Non-blocking issue — compilation continues but result quality may be reduced.</summary>
    Warning,

    /// <summary>Blocking issue — compilation should fail the current action.</summary>
    Error
}
