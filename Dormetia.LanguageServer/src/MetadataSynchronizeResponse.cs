namespace Dormetia.LanguageServer;

/// <summary>
/// Outcome of a metadata synchronize request.
/// </summary>
public sealed record MetadataSynchronizeResponse(
    bool Success, string Error, string CompilationErrorFilePath);
