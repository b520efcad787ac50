using Dormetia.Core.Extensions;
using MetadataCompiler.Exceptions;

namespace Dormetia.Core.Services;

/// <summary>
/// Shared connection-import persistence core: encrypt → serialize → write the
/// source <c>.&lt;ext&gt;</c> file → clear the unsupervised-metadata folder → write the object
/// dictionary (<c>&lt;file&gt;.Meta\*.xml</c>) → write the partial unsupervised metadata
/// → merge into the repository (compile-error handling).
/// </summary>
internal static class ConnectionPersistenceHelper
{
    public static string EncryptIfPresent(string? plainText)
        => string.IsNullOrEmpty(plainText) ? string.Empty : plainText.ToSecuredString().EncryptString();

    /// <summary>
    /// Source-name collision guard for single-source connections: an existing connection file
    /// or repository source whose name equals the new connection name would otherwise be
    /// silently merged/overwritten. Never fires for the object-browser re-edit (existing file
    /// kept) nor on a confirmed create flow (<paramref name="confirmed"/>).
    /// </summary>
    public static MetadataSaveResult? CheckSourceCollision(string sourcesFolderPath, string connectionFileName, string? existingConnectionFilePath, DnAMLRepositoryDataService? repo, bool confirmed)
    {
        string path = Path.Combine(sourcesFolderPath, connectionFileName);
        // Re-saving onto its own existing file (compared by full path, ignoring case) or an
        // explicit confirmation skips the guard completely.
        if ((!string.IsNullOrEmpty(existingConnectionFilePath)
                    && string.Equals(Path.GetFullPath(existingConnectionFilePath), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
                || confirmed)
            return null;

        string sourceName = Path.GetFileNameWithoutExtension(connectionFileName);
        bool fileExists = File.Exists(path);
        // Without a repository, only the existence of the file is checked.
        bool repoHas = repo?.SourceNameExists(sourceName) ?? false;
        if (!fileExists && !repoHas)
            return null;

        // NeedsConfirmation tells the caller to ask the user and then call again with confirmed
        // set.
        return new MetadataSaveResult
        {
            Success = false,
            NeedsConfirmation = true,
            Error = $"Eine Verbindung/Source namens '{sourceName}' existiert bereits" +
                    $"{(repoHas ? " im DnAML-Modell (manuell angelegt oder aus einem anderen Import)" : " als Verbindungsdatei")}. " +
                    "Fortfahren führt zu einem Zusammenführen/Überschreiben der bestehenden Source. " +
                    "Wirklich fortfahren?"
        };
    }

    /// <summary>
    /// Plain persist of the connection file only (no metadata fetch/merge) — used after a
    /// discovery select dialog where the table structure was read but not persisted. Applies
    /// the same source-name collision guard as <see cref="PersistAndMergeAsync"/>.
    /// </summary>
    public static MetadataSaveResult WriteConnectionFileOnly(string sourcesFolderPath, string connectionFileName, string connectionFileJson, string? existingConnectionFilePath = null, DnAMLRepositoryDataService? repo = null, bool confirmed = false)
    {
        var collision = CheckSourceCollision(sourcesFolderPath, connectionFileName, existingConnectionFilePath, repo, confirmed);
        if (collision != null) return collision;

        // The connection file is written with no metadata fetch, so the repository is not changed
        // here.
        string path = UnsupervisedMetadataFileService.WriteFile(sourcesFolderPath, connectionFileName, connectionFileJson);
        return new MetadataSaveResult { Success = true, ConnectionFilePath = path };
    }

    public static async Task<MetadataSaveResult> PersistAndMergeAsync(
        string sourcesFolderPath,
        string mainSolutionPath,
        DnAMLRepositoryDataService repo,
        string connectionFileName,
        string connectionFileJson,
        IReadOnlyDictionary<string, string> objects,
        string? existingConnectionFilePath = null,
        bool confirmed = false)
    {
        var collision = CheckSourceCollision(sourcesFolderPath, connectionFileName, existingConnectionFilePath, repo, confirmed);
        if (collision != null) return collision;

        string connectionFilePath = UnsupervisedMetadataFileService.WriteFile(sourcesFolderPath, connectionFileName, connectionFileJson);

        // Write result as "unsupervised metadata" files (XML to be read by the builder)
        string unsupervisedMetadataPath = connectionFilePath + ".Meta";
        // The .Meta folder is cleared first, so objects that are no longer present do not survive
        // from an earlier import.
        UnsupervisedMetadataFileService.ClearFolder(unsupervisedMetadataPath);
        foreach (var (baseName, xmlContent) in objects)
            UnsupervisedMetadataFileService.WriteFile(unsupervisedMetadataPath, baseName + ".xml", xmlContent);

        string metadataXml = UnsupervisedMetadataFileService.GetSolutionUnsupervisedMetadataAsXmlString(mainSolutionPath, connectionFilePath);

        // Update metadata and validate in a single pass (helper reads stream, compiles and validates).
        try
        {
            // The files are already on disk before the merge; a compilation error still leaves
            // them in place and reports the error file.
            repo.MergeRepoFromPartialUnsupervisedMetadata(metadataXml, false);
            return new MetadataSaveResult
            {
                Success = true,
                ObjectCount = objects.Count,
                ConnectionFilePath = connectionFilePath
            };
        }
        catch (DnamlCompilationException dnaex)
        {
            var (_, compilationErrorFilePath) = await repo.WriteDnAMLCompilationErrorFile(dnaex);
            return new MetadataSaveResult
            {
                Success = false,
                Error = dnaex.Message,
                ConnectionFilePath = connectionFilePath,
                CompilationErrorFilePath = compilationErrorFilePath
            };
        }
    }
}
