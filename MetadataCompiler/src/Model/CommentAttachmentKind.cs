namespace MetadataCompiler.Model;

/// <summary>
/// Distinguishes a comment that immediately precedes (or is flush against)
/// a statement from one that is separated by one or more blank lines.
/// </summary>
public enum CommentAttachmentKind
{
    /// <summary>No blank line between the comment and the next statement keyword.</summary>
    Leading,

    /// <summary>One or more blank lines between the comment and the next statement,
    /// or the comment appears at the end of the script.</summary>
    Orphan
}
