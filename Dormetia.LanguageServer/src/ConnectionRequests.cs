namespace Dormetia.LanguageServer;

/// <summary>Parameters of a metadata synchronization: the file or folder whose unsupervised metadata is merged.</summary>
public sealed record SynchronizeConnectionMetadataRequest(string TargetPath, bool SyncSingleFile = false);

/// <summary>Parameters of reading a connection file: its path.</summary>
public sealed record ReadConnectionFileRequest(string FilePath);

/// <summary>The connection file's fields without its secrets, as JSON.</summary>
public sealed record ReadConnectionFileResponse(bool Success, string? Error, string? FieldsJson);
