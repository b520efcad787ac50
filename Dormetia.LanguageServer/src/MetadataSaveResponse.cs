namespace Dormetia.LanguageServer;

/// <summary>Outcome of a metadata save request.</summary>
public sealed record MetadataSaveResponse(
    bool Success, string Error, int ObjectCount,
    string ConnectionFilePath, string CompilationErrorFilePath, bool NeedsConfirmation);
