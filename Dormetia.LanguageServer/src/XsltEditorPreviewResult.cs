namespace Dormetia.LanguageServer;

/// <summary>Translation of XML vs. XSLT.</summary>
public sealed record XsltEditorPreviewResult(string PreviewContent, string ErrorContent, string PreviewMetadataContent, string? Error = null);
