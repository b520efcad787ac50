namespace MetadataCompiler.Model;

/// <summary>
/// コンパイラの診断情報（警告・エラー）。
/// </summary>
public sealed class CompilerDiagnostic
{
    /// <summary>
    /// 警告・エラーの行番号（0 始まり）。
    /// </summary>
    public int Line { get; set; }

    /// <summary>
    /// 警告・エラーの列番号（0 始まり）。
    /// </summary>
    public int Column { get; set; }

    /// <summary>
    /// 重要度。
    /// </summary>
    public CompilerDiagnosticSeverity Severity { get; set; }

    /// <summary>
    /// メッセージ本文。
    /// </summary>
    public string Message { get; set; } = string.Empty;
}
