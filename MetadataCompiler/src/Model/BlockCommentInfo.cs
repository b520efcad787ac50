namespace MetadataCompiler.Model;

/// <summary>
/// ブロックコメント 1 件を位置情報とともに表します。
/// </summary>
public sealed class BlockCommentInfo
{
    /// <summary>
    /// コメント本文（`/*` と `*/` を除いた部分）。
    /// </summary>
    public string Text { get; set; } = string.Empty;

    /// <summary>
    /// 元入力での開始文字位置（`0` 始まり）。
    /// </summary>
    public int StartIndex { get; set; }

    /// <summary>
    /// 元入力での終了文字位置（`0` 始まり）。
    /// `/*` と `*/` の両方を含む。
    /// </summary>
    public int EndIndex { get; set; }

    /// <summary>
    /// 元入力での開始行（`0` 始まり）。
    /// </summary>
    public int StartLine { get; set; }

    /// <summary>
    /// 元入力での開始列（`0` 始まり）。
    /// </summary>
    public int StartColumn { get; set; }

    /// <summary>
    /// コメント終端行（`0` 始まり）。
    /// </summary>
    public int EndLine { get; set; }

    /// <summary>
    /// コメント終端列（`0` 始まり）。
    /// </summary>
    public int EndColumn { get; set; }

    /// <summary>
    /// コメントの添付種別。
    /// </summary>
    public CommentAttachmentKind Attachment { get; set; }

    /// <summary>
    /// 所有オブジェクトの ID。
    /// </summary>
    public string? OwnerObjectId { get; set; }

    /// <summary>
    /// 所有列名。
    /// </summary>
    public string? OwnerColumnName { get; set; }
}
