using Dormetia.Core.Models;
using MetadataCompiler;
using System.Xml;
using Utilities;
using Utilities.Logging;

namespace Dormetia.Core.Services;

/// <summary>
/// UI-independent orchestration of the XSLTX/PythonX editor flow: reading of the editor
/// content from a file, selected-metadata extraction, output-path planning and build
/// writing — extracted from the UI so it is unit-testable without WinForms.
/// </summary>
public static class BuildService
{
    private const string BuildFolderSuffix = ".build";
    private const string ExceptionFolderName = "Exceptions";

    private static readonly XmlTransformation _xmlt = new();

    /// <summary>
    /// Outcome of building a single buildable item (<see cref="BuildSingleItem"/>).
    /// </summary>
    public sealed class BuildItemResult
    {
        /// <summary>True when the built output needs its unsupervised metadata (re)generated — a
        /// parsed grammar type was set, or an exception-folder artefact had to be recompiled.
        /// The caller decides <c>UpdateRepository</c> from this.</summary>
        public bool NeedsMetadataUpdate { get; set; }

        /// <summary>Business error message besides a thrown exception, e.g. metadata-parse failure
        /// of the source item.</summary>
        public string? Error { get; set; }
    }

    private enum BuildableType { Xsltx, PythonX, Unsupported }

    private static BuildableType GetBuildableType(string filePath)
    {
        // The extension is matched case-insensitively and without its dot, so "Item.XSLTX" and
        // "item.xsltx" are both treated as XSLTX; any other extension, including none, is
        // Unsupported.
        string extension = Path.GetExtension(filePath).TrimStart('.').ToLowerInvariant();
        return extension switch
        {
            "xsltx" => BuildableType.Xsltx,
            "pyx" => BuildableType.PythonX,
            _ => BuildableType.Unsupported,
        };
    }

    /// <summary>Derived sibling build folder for <paramref name="filePath"/> (not stored).</summary>
    public static string GetBuildFolder(string filePath) => filePath + BuildFolderSuffix;

    /// <summary>
    /// Only the extension decides this; the file need not exist.
    /// </summary>
    public static bool IsBuildable(string filePath) => GetBuildableType(filePath) != BuildableType.Unsupported;

    /// <summary>Extracts the XPath-filtered SelectedMetadata XML string for the given file (used to populate the TreeEditor).</summary>
    public static string? GetSelectedMetadataAsXmlString(string filePath, string supervisedMetadata)
    {
        // Unsupported files yield a null filter, which makes the whole supervised metadata the
        // selection.
        string? xpathFilter = GetBuildableType(filePath) switch
        {
            BuildableType.Xsltx => XsltFormEditorService.ReadEditorFromFile(filePath).XPathString,
            BuildableType.PythonX => PyxFormEditorService.ReadEditorFromFile(filePath).XPathString,
            _ => null,
        };
        // A null or empty XPath means no filtering: the full supervised metadata is returned
        // unchanged.
        string? selectedMetadataString = string.IsNullOrEmpty(xpathFilter) ? supervisedMetadata : _xmlt.FilterXmlWithXPath(supervisedMetadata, xpathFilter);
        return selectedMetadataString;
    }

    /// <summary>Plans the output files a build would produce for the editor state (dirty-form preview source).</summary>
    public static async Task<(List<Dormetia.Core.Models.BuildOutputCandidate> Results, List<string> Warnings)> GetPlannedOutputsAsync(
        string filePath, string supervisedMetadata, CancellationToken ct)
    {
        List<Dormetia.Core.Models.BuildOutputCandidate> results = new();
        List<string> warnings = new();

        string? singleSelectedMetadataString = GetSelectedMetadataAsXmlString(filePath, supervisedMetadata);
        // An empty selection is not split at all, so it ends up in the same warning path as a
        // split that produced no elements.
        List<string>? selectedMetadataList = string.IsNullOrEmpty(singleSelectedMetadataString)
            ? null
            : _xmlt.ConvertXmlStringToXmlStringList(singleSelectedMetadataString, null);
        if (selectedMetadataList == null || selectedMetadataList.Count == 0)
        {
            warnings.Add("No SelectedMetadata found for current item.");
            return (results, warnings);
        }

        var buildableType = GetBuildableType(filePath);

        // The editor file is read again for each selected element, inside the worker task; a
        // cancelled token stops the loop early and returns the results gathered so far without
        // throwing from inside it.
        await Task.Run(() =>
        {
            foreach (string selectedMetadata in selectedMetadataList)
            {
                if (ct.IsCancellationRequested) return;
                string fileName = string.Empty;
                try
                {
                    bool filenameAsXPath;
                    string? filenameOrXPath;
                    if (buildableType == BuildableType.Xsltx)
                    {
                        var editor = XsltFormEditorService.ReadEditorFromFile(filePath);
                        filenameAsXPath = editor.FilenameAsXPath;
                        filenameOrXPath = editor.FilenameOrXPath;
                    }
                    else
                    {
                        var editor = PyxFormEditorService.ReadEditorFromFile(filePath);
                        filenameAsXPath = editor.FilenameAsXPath;
                        filenameOrXPath = editor.FilenameOrXPath;
                    }

                    // With FilenameAsXPath set but no XPath, the name stays empty; the candidate
                    // is still added with an empty FileName.
                    if (filenameAsXPath)
                    {
                        if (!string.IsNullOrEmpty(filenameOrXPath))
                        {
                            fileName = _xmlt.ApplyXPath(selectedMetadata, filenameOrXPath);
                            if (string.IsNullOrWhiteSpace(fileName))
                                warnings.Add("Filename XPath returned empty.");
                        }
                    }
                    else if (!string.IsNullOrEmpty(filenameOrXPath))
                    {
                        fileName = FileHelper.SanitizeFileName(filenameOrXPath);
                    }

                    results.Add(new Dormetia.Core.Models.BuildOutputCandidate
                    {
                        FileName = fileName ?? string.Empty,
                        RootAttributes = XmlExtractor.ExtractRootAttributes(selectedMetadata),
                        SelectedMetadataXml = selectedMetadata,
                        IsSelected = true
                    });
                }
                catch (Exception ex)
                {
                    // A failure for one element only adds a warning, so the remaining elements are
                    // still planned.
                    warnings.Add("Preview error: " + ex.Message);
                }
            }
        }, ct);

        return (results, warnings);
    }

    #region Build orchestration (UI-independent core of the legacy btnBuildAll_Click loop body)

    /// <summary>
    /// Prepares the sibling build folder: creates it when missing. With
    /// <paramref name="deleteAll"/> every file in it is deleted first (preview-cached outputs are
    /// then already invalid); otherwise only <paramref name="fileNamesToDelete"/> — the built file
    /// name and its <c>.xml</c> sibling — are removed.
    /// </summary>
    public static void EnsureBuildFolderExists(string buildFolder, bool deleteAll, IEnumerable<string>? fileNamesToDelete)
    {
        // A freshly created folder is empty, so neither deletion mode has anything to do.
        if (!Directory.Exists(buildFolder))
        {
            Directory.CreateDirectory(buildFolder);
            return;
        }
        if (deleteAll)
        {
            foreach (var f in new DirectoryInfo(buildFolder).GetFiles())
                TryDeleteFile(f.FullName);
            return;
        }
        // Without deleteAll and with a null list, an existing folder is left untouched.
        if (fileNamesToDelete == null) return;
        foreach (string f in fileNamesToDelete)
        {
            if (string.IsNullOrWhiteSpace(f)) continue;
            string full = Path.Combine(buildFolder, f);
            TryDeleteFile(full);
            // Each name is removed together with its ".xml" metadata sibling, for example
            // "Orders.sql" and "Orders.sql.xml".
            TryDeleteFile(full + ".xml");
        }
    }

    private static void TryDeleteFile(string fullPath)
    {
        // Missing files are skipped, but a locked file still throws from File.Delete.
        if (File.Exists(fullPath)) File.Delete(fullPath);
    }

    /// <summary>
    /// Builds a single buildable item: read editor → transform (or run the Python script) →
    /// optional metadata parse → resolve paths → write output + <c>.xml</c> half → overlay the
    /// exception-folder artefact → merge into the repo → copy to the optional extra folder.
    /// Per-item failure is returned as a message (Error / NeedsMetadataUpdate) — the caller
    /// decides the business error handling. A failing Python execution returns its exception
    /// message like any other failure.
    /// </summary>
    public static BuildItemResult BuildSingleItem(
        string filePath,
        string mainSolutionPath,
        string selectedMetadataXml,
        string? fullSupervisedMetadataXml,
        bool emptyBuildFolder,
        string pythonExecutablePath,
        bool pythonEmptyWorkFolder,
        DnAMLRepositoryDataService repo)
    {
        BuildableType buildableType = GetBuildableType(filePath);
        if (buildableType == BuildableType.Unsupported)
            return new BuildItemResult { Error = $"'{filePath}' is not a buildable XSLTX/PythonX file." };

        string buildFolder = GetBuildFolder(filePath);
        var fileInfo = new FileInfo(filePath);
        string mainFolderPath = fileInfo.DirectoryName ?? string.Empty;

        #region get transformed output
        string result;
        // The output encoding defaults to "UTF8" and is replaced only by a non-empty
        // OutputEncoding from the editor.
        string? copyOutputToExtraFolder = string.Empty,
            filenameOrXPath = string.Empty,
            parsedGrammarTypeName = "UTF8";
        bool filenameAsXPath = false,
            setNeedsMetadataUpdate = false,
            extraFolderAsXPath = false;
        string? parsedMetadataString = string.Empty;
        SupportedGrammarType parsedGrammarType = default;
        XmlDocument? supervisedMetaDataXmlDoc = string.IsNullOrWhiteSpace(fullSupervisedMetadataXml)
            ? null
            : _xmlt.GetXmlDocument(fullSupervisedMetadataXml);

        if (buildableType == BuildableType.Xsltx)
        {
            XsltEditor editor = XsltFormEditorService.ReadEditorFromFile(filePath);
            if (!string.IsNullOrEmpty(editor.OutputEncoding))
                parsedGrammarTypeName = editor.OutputEncoding;

            string transformErrorMessage;
            result = _xmlt.Transform(editor.XsltString, selectedMetadataXml, out transformErrorMessage, filePath);
            // A transformation error message replaces the output, so the error text is written as
            // the build result and may be parsed as well.
            if (!string.IsNullOrEmpty(transformErrorMessage))
                result = transformErrorMessage;

            // An unparsable or empty GrammarType leaves the enum at its default value; the code
            // then compares that value against none.
            Enum.TryParse<SupportedGrammarType>(editor.GrammarType, out parsedGrammarType);
            if (parsedGrammarType != SupportedGrammarType.None)
            {
                var compiler = new MetadataCompiler.MetadataCompiler(
                    result,
                    parsedGrammarType,
                    null,
                    new DirectoryInfo(mainFolderPath).Name,
                    supervisedMetaDataXmlDoc,
                    _xmlt.GetXmlDocument(selectedMetadataXml));
                parsedMetadataString = compiler.GetMetadataAsXmlString();
                // This is set before the error check, but the early return on a compiler error
                // discards it.
                setNeedsMetadataUpdate = true;
                if (!string.IsNullOrEmpty(compiler.Error))
                    return new BuildItemResult
                    {
                        Error = $"Get ParseTree from '{filePath}' failed: {compiler.Error}"
                    };
            }

            filenameAsXPath = editor.FilenameAsXPath;
            filenameOrXPath = editor.FilenameOrXPath;
            extraFolderAsXPath = editor.ExtraFolderAsXPath;
            copyOutputToExtraFolder = editor.CopyOutputToExtraFolder;
        }
        else
        {
            PyxEditor editor = PyxFormEditorService.ReadEditorFromFile(filePath);
            if (!string.IsNullOrEmpty(editor.OutputEncoding))
                parsedGrammarTypeName = editor.OutputEncoding;

            string composedPythonScript = PyxFormEditorService.ResolveScriptForBuild(editor.PyString, editor.PyFilename, filePath);
            string query = _xmlt.ConvertXmlStringToJsonString(selectedMetadataXml);

            var exec = new PythonExecutor.Executor { PythonExecutablePath = pythonExecutablePath ?? string.Empty };
            foreach (string f in PyxFormEditorService.GetFolderListWithPythonInside(mainSolutionPath))
                exec.AdditionalModuleSearchPaths.Add(f);

            try
            {
                // The script gets 15 seconds; a non-zero exit code makes stderr the result, which
                // is then written like normal output.
                var execResult = exec.Execute(composedPythonScript, query, pythonEmptyWorkFolder, timeoutSeconds: 15);
                result = execResult.ExitCode == 0 ? execResult.Output : execResult.Error;
            }
            catch (Exception runEx)
            {
                // The UI-independent core has no dialogs:
                // the message is carried to the caller like any other per-item failure.
                result = string.Empty;
                return new BuildItemResult { Error = runEx.Message };
            }

            Enum.TryParse<SupportedGrammarType>(editor.GrammarType, out parsedGrammarType);
            if (parsedGrammarType != SupportedGrammarType.None)
            {
                var compiler = new MetadataCompiler.MetadataCompiler(
                    result,
                    parsedGrammarType,
                    null,
                    new DirectoryInfo(mainFolderPath).Name,
                    supervisedMetaDataXmlDoc,
                    _xmlt.GetXmlDocument(selectedMetadataXml));
                parsedMetadataString = compiler.GetMetadataAsXmlString();
                setNeedsMetadataUpdate = true;
                if (!string.IsNullOrEmpty(compiler.Error))
                    return new BuildItemResult
                    {
                        Error = $"Get ParseTree from '{filePath}' failed: {compiler.Error}"
                    };
            }

            filenameAsXPath = editor.FilenameAsXPath;
            filenameOrXPath = editor.FilenameOrXPath;
            extraFolderAsXPath = editor.ExtraFolderAsXPath;
            copyOutputToExtraFolder = editor.CopyOutputToExtraFolder;
        }
        #endregion

        // Resolve the output path / extra folder BEFORE any file output
        // (a path-resolution failure writes neither output file nor metadata nor build folder).
        string outputFilePath = string.Empty;
        // The target path is resolved here, while the build folder may still be untouched, so a
        // throwing XPath leaves no partial output behind.
        if (!string.IsNullOrEmpty(filenameOrXPath))
        {
            if (filenameAsXPath)
                outputFilePath = Path.Combine(buildFolder, FileHelper.SanitizeFileName(_xmlt.ApplyXPath(selectedMetadataXml, filenameOrXPath)));
            else
                outputFilePath = Path.Combine(buildFolder, FileHelper.SanitizeFileName(filenameOrXPath));
        }

        string resolvedExtraFolder = string.Empty;
        if (!string.IsNullOrEmpty(copyOutputToExtraFolder))
        {
            resolvedExtraFolder = extraFolderAsXPath
                ? _xmlt.ApplyXPath(selectedMetadataXml, copyOutputToExtraFolder)
                : copyOutputToExtraFolder;
        }

        // Nothing is written for an empty result, and the build folder is not created.
        if (string.IsNullOrEmpty(result))
        {
            // An empty transformation result still requests the metadata update,
            // but writes no output and no build folder.
            return new BuildItemResult { NeedsMetadataUpdate = setNeedsMetadataUpdate };
        }

        // Write output to build folder (only reached after successful transformation)
        EnsureBuildFolderExists(buildFolder, emptyBuildFolder, null);

        // Without a configured name, the output file gets a fresh GUID name, so each build
        // produces a different file.
        if (string.IsNullOrEmpty(outputFilePath))
            outputFilePath = Path.Combine(buildFolder, FileHelper.SanitizeFileName(Guid.NewGuid().ToString()));
        FileHelper.WriteFile(outputFilePath, result, parsedGrammarTypeName);

        #region get metadata (from exception folder)
        if (parsedGrammarType != SupportedGrammarType.None)
        {
            // An artefact in "<build>\Exceptions\<output name>" overrides the freshly parsed
            // metadata; if it fails to compile, the build returns an error even though the main
            // output has already been written.
            string altPath = Path.Combine(buildFolder, ExceptionFolderName, Path.GetFileName(outputFilePath));
            // Check for an exception-folder artefact — maybe there was a compile error
            if (File.Exists(altPath))
            {
                string errorXmlContent = FileHelper.ReadFile(altPath);
                var errorCompiler = new MetadataCompiler.MetadataCompiler(
                    errorXmlContent,
                    parsedGrammarType,
                    null,
                    new DirectoryInfo(mainFolderPath).Name,
                    supervisedMetaDataXmlDoc,
                    _xmlt.GetXmlDocument(selectedMetadataXml));
                if (!string.IsNullOrEmpty(errorCompiler.Error))
                    return new BuildItemResult
                    {
                        Error = $"Get ParseTree from exception file '{altPath}' failed: {errorCompiler.Error}"
                    };
                parsedMetadataString = errorCompiler.GetMetadataAsXmlString();
                setNeedsMetadataUpdate = true;
            }
        }
        #endregion

        if (!string.IsNullOrEmpty(parsedMetadataString))
        {
            // The metadata sibling is always written as UTF8, whatever encoding the output uses.
            FileHelper.WriteFile(outputFilePath + ".xml", parsedMetadataString, "UTF8");

            // Merging happens only when a grammar type was parsed; otherwise there is no metadata
            // string to merge.
            if (setNeedsMetadataUpdate)
                repo.MergeRepoObjectFromUnsupervisedMetadata(parsedMetadataString, supervisedMetaDataXmlDoc, _xmlt.GetXmlDocument(selectedMetadataXml));
        }

        if (!string.IsNullOrEmpty(resolvedExtraFolder))
            CopyToExtraFolder(resolvedExtraFolder, filePath, buildFolder, outputFilePath);

        return new BuildItemResult { NeedsMetadataUpdate = setNeedsMetadataUpdate };
    }

    /// <summary>Copies the (re)built output to the configured extra folder (deploy step).
    /// Prefers the exception-folder artefact over the plain output when present.</summary>
    private static void CopyToExtraFolder(string copyOutputToExtraFolder, string filePath, string buildFolder, string builtFilePath)
    {
        // A relative extra folder is resolved against the folder of the source item, not against
        // the build folder.
        if (!Path.IsPathRooted(copyOutputToExtraFolder))
        {
            copyOutputToExtraFolder = Path.GetFullPath(Path.Combine(
                Path.GetDirectoryName(filePath) ?? Directory.GetCurrentDirectory(), copyOutputToExtraFolder));
        }
        if (!Directory.Exists(copyOutputToExtraFolder))
            Directory.CreateDirectory(copyOutputToExtraFolder);

        // Nothing is copied when no built file exists, but the extra folder has already been
        // created by then.
        if (!File.Exists(builtFilePath)) return;

        var fileInfo = new FileInfo(builtFilePath);
        string exceptionFolder = Path.Combine(buildFolder, ExceptionFolderName);
        if (Directory.Exists(exceptionFolder))
        {
            string exceptionFile = Path.Combine(exceptionFolder, fileInfo.Name);
            // The exception-folder version with the same file name is copied in place of the plain
            // output.
            if (File.Exists(exceptionFile))
                builtFilePath = exceptionFile;
        }

        string destinationFile = Path.Combine(copyOutputToExtraFolder, Path.GetFileName(builtFilePath));
        // File.Copy without overwrite would throw on an existing target, so any existing target is
        // deleted first.
        if (File.Exists(destinationFile))
            File.Delete(destinationFile);

        File.Copy(builtFilePath, destinationFile);
    }

    #endregion

    #region Exception-folder recompile + build-folder cleanup (UI-independent)

    /// <summary>Parsed grammar-type name (XSLTX / PyX) via the form-editor services (build core).</summary>
    internal static string? GetGrammarTypeName(string filePath)
    {
        return GetBuildableType(filePath) switch
        {
            BuildableType.Xsltx => XsltFormEditorService.ReadEditorFromFile(filePath).GrammarType,
            BuildableType.PythonX => PyxFormEditorService.ReadEditorFromFile(filePath).GrammarType,
            _ => null,
        };
    }

    /// <summary>
    /// Recompiles an <c>Exceptions</c>-folder artefact saved by the code editor into its sibling
    /// XML metadata file — editing it and saving regenerates <paramref name="filePath"/>.xml,
    /// compiled with the grammar type of the source item and the composed repository typing.
    /// </summary>
    /// <returns>True when the file was part of an exception folder and was recompiled.</returns>
    public static async Task<bool> RecompileSavedCodeFileAsync(string filePath, string codeString, DnAMLRepositoryDataService repo)
    {
        // An empty code string never regenerates metadata.
        if (string.IsNullOrEmpty(codeString)) return false;

        var exceptionFolder = new DirectoryInfo(Path.GetDirectoryName(filePath) ?? string.Empty);
        // Files saved directly in the build folder are accepted as well as files in its Exceptions
        // subfolder.
        DirectoryInfo? buildFolder = exceptionFolder.Name.Equals(ExceptionFolderName, StringComparison.OrdinalIgnoreCase)
            ? exceptionFolder.Parent
            : exceptionFolder;
        if (buildFolder == null || !buildFolder.Name.EndsWith(BuildFolderSuffix, StringComparison.OrdinalIgnoreCase))
            return false;

        // Removing the ".build" suffix gives the source item path, for example "a\b.xsltx.build"
        // becomes "a\b.xsltx".
        string sourceItemPath = Path.Combine(buildFolder.Parent?.FullName ?? string.Empty,
            buildFolder.Name[..^BuildFolderSuffix.Length]);
        if (!File.Exists(sourceItemPath)) return false;

        string? grammarTypeName = GetGrammarTypeName(sourceItemPath);
        if (string.IsNullOrEmpty(grammarTypeName))
            return false;

        if (!Enum.TryParse(grammarTypeName, out SupportedGrammarType grammarType) || grammarType == SupportedGrammarType.None)
            return false;

        // Use the composed repository typing like the monolithic build; without this the key
        // -> core-type map of the source folder (e.g. XSLTX integer facets) is unavailable.
        var solution = await repo.ComposeMetadataXmlAsync();
        var supervisedMetaDataXmlDoc = string.IsNullOrWhiteSpace(solution.Xml) ? null : _xmlt.GetXmlDocument(solution.Xml);

        // The compile runs without any selected-metadata document, so only the composed repository
        // typing is available to it.
        var compiler = new MetadataCompiler.MetadataCompiler(
            codeString,
            grammarType,
            null,
            new DirectoryInfo(Path.GetDirectoryName(sourceItemPath) ?? string.Empty).Name,
            supervisedMetaDataXmlDoc,
            (XmlDocument?)null);

        string xmlString = compiler.GetMetadataAsXmlString();
        if (!string.IsNullOrWhiteSpace(compiler.Error))
        {
            // Business error - warning, not exception
            LogHelper.Warn($"Unable to compile '{filePath}' to XML metadata: {compiler.Error}");
            return false;
        }

        // Always UTF8, matching the write path.
        FileHelper.WriteFile(filePath + ".xml", xmlString, "UTF8");
        return true;
    }

    /// <summary>True when the item's declared grammar type requires its unsupervised (.xml) metadata to be present in the build folder.</summary>
    public static bool BuildNeedsMetadataUpdate(string filePath)
    {
        string? grammarTypeName = GetGrammarTypeName(filePath);
        if (string.IsNullOrEmpty(grammarTypeName)) return false;

        // A name that fails to parse leaves the enum at its default value, which is compared
        // against none here.
        Enum.TryParse(grammarTypeName, out SupportedGrammarType grammarType);
        return grammarType != SupportedGrammarType.None;
    }

    /// <summary>
    /// Cleans the build folder of an item: with <paramref name="force"/> the whole build folder is
    /// recreated empty; otherwise every <c>.xml</c> artefact that does not belong to the solution's
    /// freezed unsupervised metadata is removed together with its output sibling. Afterwards the
    /// unsupervised repository metadata is re-seeded from the kept build output.
    /// </summary>
    public static async Task CleanBuildFolder(string mainSolutionPath, string filePath, bool force, DnAMLRepositoryDataService repo)
    {
        string buildFolder = GetBuildFolder(filePath);
        if (force)
        {
            if (Directory.Exists(buildFolder))
                Directory.Delete(buildFolder, true);
            Directory.CreateDirectory(buildFolder);
        }
        else
        {
            if (!Directory.Exists(buildFolder)) return;

            string supervisedMetadata = (await repo.ComposeMetadataXmlAsync()).Xml;
            string[] allXmlFiles = Directory.GetFiles(buildFolder, "*.xml", SearchOption.AllDirectories);
            // This null check runs after Composed Xml has been read; it only protects the call to
            // the keep-list helper.
            supervisedMetadata ??= string.Empty;
            // Keep the build artefacts whose unsupervised metadata belongs to the supervised
            // solution (freezed stamp); everything else is leftover output of a deselected item.
            List<string> keep = UnsupervisedMetadataFileService.GetSolutionUnsupervisedMetadataFreezedFilesAsList(
                supervisedMetadata, mainSolutionPath);
            foreach (string filePathXml in allXmlFiles)
            {
                // Paths are compared by exact string, so the keep list must use the same full-path
                // form as Directory.GetFiles.
                if (keep.Contains(filePathXml)) continue;
                var fileInfo = new FileInfo(filePathXml);
                TryDeleteFile(filePathXml);
                // Removing ".xml" gives the output file the metadata belongs to, for example
                // "Orders.sql.xml" becomes "Orders.sql".
                TryDeleteFile(Path.Combine(fileInfo.DirectoryName!, Path.GetFileNameWithoutExtension(filePathXml)));
            }
        }

        // After either kind of clean, metadata from the remaining build output is merged back, but
        // only for items that declare a grammar type.
        if (File.Exists(filePath) && BuildNeedsMetadataUpdate(filePath))
        {
            string partialSolutionUnsupervisedMetadata = UnsupervisedMetadataFileService.GetSolutionUnsupervisedMetadataAsXmlString(mainSolutionPath, buildFolder);
            repo.MergeRepoFromPartialUnsupervisedMetadata(partialSolutionUnsupervisedMetadata, false);
        }
    }
    #endregion
}
