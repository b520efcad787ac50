using System.IO;
using System.Threading.Tasks;
using Utilities;
using Utilities.Logging;

namespace Dormetia.Core.Services
{
    /// <summary>
    /// Adds or removes exception "sidecar" files.
    ///
    /// A saved file is mirrored into an <c>Exceptions</c> folder inside the nearest folder
    /// in the file's parent chain whose name ends in <c>.build</c>. If none
    /// exists, a new <c>&lt;filename&gt;.build</c> folder is created at the file's location
    /// (the full file path followed by <c>.build</c>).
    /// </summary>
    /// <remarks>
    /// Files that live inside a <c>.Meta</c> folder reside in an <c>Exceptions</c> folder
    /// inside that <c>.Meta</c> folder; the file is plain text and used
    /// unchanged. For any other file the copied exception is recompiled through the
    /// build service.
    /// </remarks>
    public static class ExceptionFileService
    {
        /// <summary>
        /// Name of the per-build folder that holds exception copies; matched case-insensitively
        /// when deleting sidecars.
        /// </summary>
        private const string ExceptionFolderName = "Exceptions";
        private const string BuildFolderSuffix = ".build";
        private const string MetaFolderSuffix = ".Meta";

        /// <summary>
        /// True when the file's immediate parent folder name ends in .Meta, compared
        /// case-insensitively; a file deeper below a .Meta folder does not count.
        /// </summary>
        private static bool IsMetaFile(string filePath)
        {
            string dir = Path.GetDirectoryName(filePath) ?? string.Empty;
            return dir.EndsWith(MetaFolderSuffix, System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the nearest folder in the parent chain of <paramref name="filePath"/>
        /// whose name ends in <c>.build</c>. An existing build folder is reused; when none
        /// exists a new <c>&lt;filename&gt;.build</c> folder is created at the file's location.
        /// </summary>
        private static string? GetOrCreateBuildFolderPath(string filePath)
        {
            // A path with no directory part, such as a root, yields null, so no folder is created.
            string? fileDir = Path.GetDirectoryName(filePath);
            if (fileDir == null) return null;

            DirectoryInfo? d = new DirectoryInfo(fileDir);
            while (d != null)
            {
                // The walk starts at the file's own folder and climbs to the root, so the nearest
                // .build ancestor wins over any further up.
                if (d.Name.EndsWith(BuildFolderSuffix, System.StringComparison.OrdinalIgnoreCase))
                {
                    return d.FullName;
                }
                d = d.Parent;
            }

            // No build folder found: create one named after the file.
            string newBuildFolder = filePath + BuildFolderSuffix;
            // CreateDirectory does nothing when the folder already exists, so repeated calls reuse
            // the same folder.
            Directory.CreateDirectory(newBuildFolder);
            return newBuildFolder;
        }

        /// <summary>
        /// Returns the path of the <c>Exceptions</c> folder where an exception file for
        /// <paramref name="filePath"/> would reside, creating the folders if missing.
        /// Files inside a <c>.Meta</c> folder use an <c>Exceptions</c> folder inside that
        /// <c>.Meta</c> folder. Returns <c>null</c> when no build folder could be determined.
        /// </summary>
        public static string? GetOrCreateExceptionFolderPath(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
                throw new System.ArgumentException("File path must not be empty.", nameof(filePath));

            // Meta files skip the build-folder search entirely and never cause a .build folder to
            // be created.
            if (IsMetaFile(filePath))
            {
                string metaDir = Path.GetDirectoryName(filePath)!;
                string metaExceptionFolder = Path.Combine(metaDir, ExceptionFolderName);
                Directory.CreateDirectory(metaExceptionFolder);
                return metaExceptionFolder;
            }

            string? buildFolder = GetOrCreateBuildFolderPath(filePath);
            // The existence check guards against a returned path that was not actually created.
            if (buildFolder == null || !Directory.Exists(buildFolder)) return null;

            string exceptionFolder = Path.Combine(buildFolder, ExceptionFolderName);
            Directory.CreateDirectory(exceptionFolder);
            return exceptionFolder;
        }

        /// <summary>Returns <c>true</c> when an exception file for <paramref name="filePath"/> exists.</summary>
        public static bool ExceptionExists(string filePath)
        {
            // This is not a pure query: it may create the .build and Exceptions folders as a side
            // effect.
            string? folder = GetOrCreateExceptionFolderPath(filePath);
            if (folder == null || !Directory.Exists(folder)) return false;
            // The exception copy keeps the source file name, so only one exception per file name
            // can exist in a given folder.
            string exceptionFilePath = Path.Combine(folder, Path.GetFileName(filePath));
            return File.Exists(exceptionFilePath);
        }

        /// <summary>
        /// Result of <see cref="AddExceptionFileAsync(string,string,DnAMLRepositoryDataService)"/>.
        /// </summary>
        public sealed class AddExceptionResult
        {
            public bool Success { get; init; }
            public string? Error { get; init; }
            /// <summary>Path of the created exception file, for UI to open.</summary>
            public string? ExceptionFilePath { get; init; }
        }

        /// <summary>
        /// Copies <paramref name="filePath"/> into its exceptions folder as a sidecar
        /// occurrence. No-op returning an error when the file already has an exception.
        /// For files not inside a <c>.Meta</c> folder the copy is recompiled through the
        /// build service; failures are logged. Files inside a <c>.Meta</c> folder are
        /// plain text and used unchanged.
        /// </summary>
        public static async Task<AddExceptionResult> AddExceptionFileAsync(
            string filePath, string mainSolutionPath, DnAMLRepositoryDataService repo)
        {
            // Checked before ExceptionExists so that no folders are created for a missing source
            // file.
            if (!File.Exists(filePath))
            {
                return new AddExceptionResult { Success = false, Error = $"File '{filePath}' does not exist." };
            }
            // Refuses to overwrite an existing exception copy.
            if (ExceptionExists(filePath))
            {
                return new AddExceptionResult { Success = false, Error = $"An exception for '{Path.GetFileName(filePath)}' already exists." };
            }

            string? folder = GetOrCreateExceptionFolderPath(filePath);
            if (folder == null)
            {
                return new AddExceptionResult { Success = false, Error = "Could not determine an exception folder for this file." };
            }

            string exceptionFilePath = Path.Combine(folder, Path.GetFileName(filePath));
            string fileContent = FileHelper.ReadFile(filePath);
            // The copy is written before recompiling, so a failed recompile still leaves the
            // exception file in place.
            FileHelper.WriteFile(exceptionFilePath, fileContent);
            // Meta files are plain text and are not recompiled.
            if (!IsMetaFile(filePath))
            {
                try
                {
                    await RecompileCodeExceptionAsync(exceptionFilePath, fileContent, repo);
                }
                catch (System.Exception ex)
                {
                    // A recompile failure is only logged; the result still reports success so the
                    // UI can open the copy.
                    LogHelper.Error(ex);
                }
            }

            return new AddExceptionResult { Success = true, ExceptionFilePath = exceptionFilePath };
        }

        /// <summary>
        /// Recompiles the exception file through the saved-file build flow.
        /// </summary>
        private static Task RecompileCodeExceptionAsync(string exceptionFilePath, string codeString, DnAMLRepositoryDataService repo)
            => BuildService.RecompileSavedCodeFileAsync(exceptionFilePath, codeString, repo);

        /// <summary>
        /// Deletes only the exception sidecar (<c>&lt;filePath&gt;.xml</c>) of a file that lies
        /// inside an exceptions folder. Never deletes the source file.
        /// </summary>
        /// <returns><c>true</c> if the sidecar existed and was deleted; <c>false</c> otherwise.</returns>
        public static bool DeleteExceptionSidecar(string filePath)
        {
            // Only files whose immediate parent folder is named Exceptions qualify; for any other
            // file, false is returned and nothing is touched.
            string dirName = new DirectoryInfo(Path.GetDirectoryName(filePath) ?? string.Empty).Name;
            if (!dirName.Equals(ExceptionFolderName, System.StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The sidecar name is the full file name plus .xml, for example a.cs gives a.cs.xml.
            string sidecar = filePath + ".xml";
            if (!File.Exists(sidecar))
            {
                return false;
            }

            File.Delete(sidecar);
            return true;
        }
    }
}
