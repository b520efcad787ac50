using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Dormetia.Core.Models;
using Utilities;

namespace Dormetia.Core.Services;

/// <summary>
/// Handles consumption of unsupervised metadata files from solution folders,
/// and provides methods to filter supervised metadata by freezed object IDs.
/// </summary>
public static class UnsupervisedMetadataFileService
{
    /// <summary>
    /// Folder names are matched by substring against full directory paths, so any directory whose
    /// path contains "Exceptions" counts as an exception folder.
    /// </summary>
    const string ExceptionFolderName = "Exceptions";
    const string MetaDataFolderName = ".Meta";
    const string SourcesFolderName = "Sources";
    const string BuildFolderName = ".build";
    const string DeployFolderName = ".deploy";

    /// <summary>
    /// Writes a unsupervised metadata xml file.
    /// </summary>
    /// <param name="folderPath"></param>
    /// <param name="fileName"></param>
    /// <param name="content"></param>
    /// <returns></returns>
    public static string WriteFile(string folderPath, string fileName, string content)
    {
        // The name is sanitized before it is combined, so characters that are invalid in a file
        // name never reach Path.Combine.
        fileName = FileHelper.SanitizeFileName(fileName);
        string file = Path.Combine(folderPath, fileName);

        FileHelper.WriteFile(file, content, "UTF8");

        return file;
    }
    /// <summary>
    /// Clears the folder and deletes all files and subfolders.
    /// </summary>
    /// <param name="folderPath"></param>
    public static void ClearFolder(string folderPath)
    {
        if (Directory.Exists(folderPath))
            Directory.Delete(folderPath, true);
        Directory.CreateDirectory(folderPath);
    }

    /// <summary>
    /// Clears the .Meta folder and deletes all files and subfolders.
    /// </summary>
    /// <param name="connectionFilePath"></param>
    public static void CleanMetaFolder(string mainSolutionPath, string connectionFilePath, DnAMLRepositoryDataService repo)
    {
        // The metadata folder sits beside the connection file, with ".Meta" appended to its path:
        // "C:\s\Sources\db.con" gives "C:\s\Sources\db.con.Meta". It is emptied before the
        // rebuild, so files left there earlier are not merged back.
        ClearFolder(connectionFilePath + MetaDataFolderName);
        // The connection file path is passed as alternatePath, so only folders and files on that
        // path are collected.
        string xml = GetSolutionUnsupervisedMetadataAsXmlString(mainSolutionPath, connectionFilePath);

        // The rebuilt XML holds only the parts selected by the connection path, so the repository
        // merges them as partial metadata.
        repo.MergeRepoFromPartialUnsupervisedMetadata(xml, false);
    }
    /// <summary>
    /// Retrieves the unsupervised metadata from the specified solution path and optional alternate path,
    /// and returns it as an XML string.
    /// </summary>
    /// <param name="mainSolutionPath">The main solution path.</param>
    /// <param name="alternatePath">An optional alternate path for unsupervised metadata files.</param>
    /// <returns>The unsupervised metadata as an XML string.</returns>
    public static string GetSolutionUnsupervisedMetadataAsXmlString(string mainSolutionPath, string? alternatePath = null)
    {
        string xml = string.Empty;

        XDocument document = new XDocument();
        XElement metadata = new XElement("Metadata");
        document.Add(metadata);

        if (Directory.Exists(mainSolutionPath))
        {
            foreach (string subdir in Directory.GetDirectories(mainSolutionPath))
            {
                var lastSubdir = new DirectoryInfo(subdir);
                string folderName = lastSubdir.Name;

                // DnAML-Model is skipped here, and GetSolutionUnsupervisedMetadataFiles skips it
                // too.
                if (!string.IsNullOrWhiteSpace(folderName) && folderName.Equals("DnAML-Model", StringComparison.CurrentCultureIgnoreCase))
                    continue;
                else if (!string.IsNullOrWhiteSpace(alternatePath) && !alternatePath.Contains(subdir, StringComparison.OrdinalIgnoreCase))
                    continue;

                XElement folderElement = new XElement(folderName);
                folderElement.SetAttributeValue("Id", folderName);

                // alternatePath is passed through, so a single file or folder selection can narrow
                // or replace the files listed for this subfolder.
                string[] filesUnsupervised = GetSolutionUnsupervisedMetadataFiles(subdir, alternatePath);

                // Every folder except Sources takes each file's root element as a direct child,
                // marked with IsFolder. Sources groups its files per connection file further down.
                if (!folderName.Equals(SourcesFolderName, StringComparison.CurrentCultureIgnoreCase) && filesUnsupervised != null)
                {
                    folderElement.SetAttributeValue("IsFolder", 1);
                    // Separate files into root files and Exceptions folder files
                    var rootFiles = filesUnsupervised
                            .Where(file =>
                            {
                                var fileDir = Path.GetDirectoryName(file);
                                // The directory test is a substring match, so a file in
                                // "MyExceptionsData" is also treated as an exception file.
                                return fileDir != null && !fileDir.Contains(ExceptionFolderName, StringComparison.OrdinalIgnoreCase);
                            })
                            .ToArray();
                    var exceptionFiles = filesUnsupervised
                            .Where(file =>
                            {
                                var fileDir = Path.GetDirectoryName(file);
                                return fileDir != null && fileDir.Contains(ExceptionFolderName, StringComparison.OrdinalIgnoreCase);
                            })
                            .ToArray();

                    // Build a lookup of exception file names (case-insensitive) for linking
                    var exceptionFileNames = new HashSet<string>(
                        exceptionFiles.Select(Path.GetFileName),
                        StringComparer.OrdinalIgnoreCase);

                    // Determine which files to process based on alternatePath context
                    // When alternatePath points inside Exceptions folder, use exception files instead of root files
                    if (!string.IsNullOrEmpty(alternatePath) && rootFiles.Length == 0 && exceptionFiles.Length > 0)
                    {
                        // alternatePath points to a file inside Exceptions folder
                        // Use exception files as the main content
                        rootFiles = exceptionFiles;
                    }

                    // An exception file overrides the root file with the same name. The match uses
                    // the file name only, anywhere under this folder, and the first match wins.
                    foreach (string file in rootFiles)
                    {
                        // Normalize file names for comparison - GetFileName already handles path separators
                        string fileName = Path.GetFileName(file);
                        // Use case-insensitive comparison for exception file lookup
                        string? exceptionPath = exceptionFileNames.Contains(fileName)
                            ? exceptionFiles.FirstOrDefault(ef => string.Equals(Path.GetFileName(ef), fileName, StringComparison.OrdinalIgnoreCase))
                            : null;

                        string loadPath = exceptionPath ?? file;

                        if (!string.IsNullOrEmpty(loadPath))
                        {
                            // The file is read once to check that it has content and then read
                            // again for parsing. An empty file is skipped without raising an
                            // error.
                            string fileContent = FileHelper.ReadFile(loadPath);
                            if (!string.IsNullOrEmpty(fileContent))
                            {
                                // Every failure is swallowed, so a bad file is simply left out and
                                // its folder is still emitted.
                                try
                                {
                                    using (var reader = new StreamReader(loadPath))
                                    {
                                        XDocument ifDoc = XDocument.Load(reader);
                                        if (ifDoc.Root != null)
                                            folderElement.Add(ifDoc.Root);
                                    }
                                }
                                catch (System.Xml.XmlException)
                                {
                                    // Handle invalid XML in file - skip silently
                                }
                                catch (FileNotFoundException)
                                {
                                    // File might have been deleted
                                }
                                catch (UnauthorizedAccessException)
                                {
                                    // No permission to read
                                }
                                catch (IOException)
                                {
                                    // File locked or other IO issue
                                }
                                catch (Exception)
                                {
                                    // Other unexpected issues
                                }
                            }
                        }
                    }

                    // Only add folder element when:
                    // 1. alternatePath is specified (user selected a file)
                    // 2. OR without filter but with non-empty files
                    if (!string.IsNullOrWhiteSpace(alternatePath) ||
                        (string.IsNullOrWhiteSpace(alternatePath) && !string.IsNullOrWhiteSpace(mainSolutionPath) && filesUnsupervised.Length > 0))
                    {
                        document.Root.Add(folderElement);
                    }
                }
                else if (folderName.Equals(SourcesFolderName, StringComparison.CurrentCultureIgnoreCase) && filesUnsupervised != null)
                {
                    // GetFileExtensionFromPath returns the extension in upper case, so it is
                    // lowered before the "con" test. Only files at the top of Sources are
                    // considered.
                    string[] conFolders = Directory.GetFiles(subdir, "*.*", SearchOption.TopDirectoryOnly).Where(file =>
                    {
                        return GetFileExtensionFromPath(file).ToLower().StartsWith("con");
                    }).ToArray();

                    for (var c = 0; c < conFolders.Length; c++)
                    {
                        string conFile = conFolders[c];

                        // Filtering if alternatePath shows to file or directory
                        if (!string.IsNullOrWhiteSpace(alternatePath) && !alternatePath.Contains(conFile, StringComparison.OrdinalIgnoreCase))
                            continue;

                        string conFileName = GetNameFromPath(conFile);
                        string conExtension = GetFileExtensionFromPath(conFile);
                        // The extension and its dot are stripped from the capitalized name.
                        // "orders.con" gives name "Orders.con" and extension "CON", so the tag is
                        // "Orders".
                        string sourceTag = conFileName.Substring(0, conFileName.Length - conExtension.Length - 1);
                        // The connection type comes from the uppercase extension.
                        string connType = SolutionItemType.GetConnTypeFromFileExtension(conExtension).ToString();

                        // Create a source entry
                        XElement sourceElement = new XElement("Source");
                        sourceElement.SetAttributeValue("Id", $"Source.{sourceTag}");
                        sourceElement.SetAttributeValue("Name", sourceTag);
                        sourceElement.SetAttributeValue("SourceType", connType);

                        // Separate files into root files and Exceptions folder files for this specific .con folder
                        var currentRootFiles = filesUnsupervised
                                .Where(file =>
                                {
                                    var fileDir = Path.GetDirectoryName(file);
                                    // A file belongs to this connection when its directory path
                                    // contains the connection file path, as in
                                    // "...\Orders.con.Meta\x.xml".
                                    bool isInCurrentCon = fileDir != null && fileDir.Contains(conFile, StringComparison.OrdinalIgnoreCase);
                                    return fileDir != null && !fileDir.Contains(ExceptionFolderName, StringComparison.OrdinalIgnoreCase) && isInCurrentCon;
                                })
                                .ToArray();
                        var currentExceptionFiles = filesUnsupervised
                                .Where(file =>
                                {
                                    var fileDir = Path.GetDirectoryName(file);
                                    bool isInCurrentCon = fileDir != null && fileDir.Contains(conFile, StringComparison.OrdinalIgnoreCase);
                                    return fileDir != null && fileDir.Contains(ExceptionFolderName, StringComparison.OrdinalIgnoreCase) && isInCurrentCon;
                                })
                                .ToArray();

                        // Build lookup for exception file names (case-insensitive)
                        var currentExceptionFileNames = new HashSet<string>(
                            currentExceptionFiles.Select(Path.GetFileName),
                            StringComparer.OrdinalIgnoreCase);

                        // Determine which files to process based on alternatePath context
                        // When alternatePath points inside Exceptions folder, use exception files instead of root files
                        if (!string.IsNullOrEmpty(alternatePath) && currentRootFiles.Length == 0 && currentExceptionFiles.Length > 0)
                        {
                            // alternatePath points to a file inside Exceptions folder
                            // Use exception files as the main content
                            currentRootFiles = currentExceptionFiles;
                        }

                        // Overrides work as for plain folders: the exception file with the same
                        // name replaces the root file, matched case-insensitively.
                        foreach (string file in currentRootFiles)
                        {
                            string fileName = Path.GetFileName(file);
                            // Use case-insensitive comparison for exception file lookup
                            string? exceptionPath = currentExceptionFileNames.Contains(fileName)
                                ? currentExceptionFiles.FirstOrDefault(ef => string.Equals(Path.GetFileName(ef), fileName, StringComparison.OrdinalIgnoreCase))
                                : null;

                            string loadPath = exceptionPath ?? file;

                            if (!string.IsNullOrEmpty(loadPath))
                            {
                                string fileContent = FileHelper.ReadFile(loadPath);
                                if (!string.IsNullOrEmpty(fileContent))
                                {
                                    try
                                    {
                                        using (var reader = new StreamReader(loadPath))
                                        {
                                            XDocument ifDoc = XDocument.Load(reader);
                                            if (ifDoc.Root != null)
                                                sourceElement.Add(ifDoc.Root);
                                        }
                                    }
                                    catch (System.Xml.XmlException)
                                    {
                                        // Handle invalid XML in file - skip silently
                                    }
                                    catch (FileNotFoundException)
                                    {
                                        // File might have been deleted
                                    }
                                    catch (UnauthorizedAccessException)
                                    {
                                        // No permission to read
                                    }
                                    catch (IOException)
                                    {
                                        // File locked or other IO issue
                                    }
                                    catch (Exception)
                                    {
                                        // Other unexpected issues
                                    }
                                }
                            }
                        }

                        // The Source element is added even when none of its files loaded, so every
                        // matching connection file appears.
                        folderElement.Add(sourceElement);
                    }

                    // Sources is always added, even with no connections, and it never carries
                    // IsFolder.
                    document.Root.Add(folderElement);
                }
            }
        }

        // A missing solution path yields a document holding only an empty Metadata root.
        return document.ToString();
    }
    /// <summary>
    /// Returns a list of unsupervised files whose object IDs are in the freezed list.
    /// </summary>
    /// <param name="supervisedMetadataXml">Supervised metadata XML string</param>
    /// <param name="mainSolutionPath">Main solution path to scan for unsupervised files</param>
    /// <param name="alternatePath">Alternate path if specified in CLI</param>
    /// <returns>List of file paths that match freezed object IDs</returns>
    public static List<string> GetSolutionUnsupervisedMetadataFreezedFilesAsList(
        string supervisedMetadataXml,
        string mainSolutionPath,
        string? alternatePath = null)
    {
        List<string> freezedFiles = new List<string>();

        // Get file → objectId mappings
        List<(string filePath, string objectId)> fileObjectPairs =
            GetSolutionUnsupervisedMetadataFilesAndObjectIdsAsList(mainSolutionPath, alternatePath);

        // Extract freezed objectIds from supervised XML
        List<string> freezedObjectIds = XmlExtractor.ExtractFreezedObjectIds(supervisedMetadataXml);

        // Add files that are freezed
        foreach (var pair in fileObjectPairs)
        {
            string filePath = pair.filePath;
            string objectId = pair.objectId;

            // Ids are compared exactly and case-sensitively against the frozen list.
            if (freezedObjectIds.Contains(objectId))
            {
                freezedFiles.Add(filePath);
            }
        }

        return freezedFiles;
    }
    /// <summary>
    /// Gets all unsupervised metadata files with their object IDs as a list of tuples.
    /// Files without exactly one object ID or with unreadable content are skipped.
    /// </summary>
    /// <param name="mainSolutionPath">Main solution path to scan for unsupervised files</param>
    /// <param name="alternatePath">Alternate path if specified</param>
    /// <returns>List of (filePath, objectId) tuples</returns>
    private static List<(string filePath, string objectId)> GetSolutionUnsupervisedMetadataFilesAndObjectIdsAsList(
        string mainSolutionPath,
        string? alternatePath = null)
    {
        var results = new List<(string, string)>();

        // The whole solution path is scanned as one directory, without the per-folder grouping or
        // exception overrides used when building the document.
        string[] unsupervisedFiles = GetSolutionUnsupervisedMetadataFiles(mainSolutionPath, alternatePath);

        foreach (string filePath in unsupervisedFiles)
        {
            string fileContent = FileHelper.ReadFile(filePath);
            if (!string.IsNullOrEmpty(fileContent))
            {
                try
                {
                    using (var reader = new StreamReader(filePath))
                    {
                        XDocument doc = XDocument.Load(reader);
                        if (doc.Root != null)
                        {
                            // Extract Id from the first element (should contain only one)
                            var objectIds = XmlExtractor.ExtractObjectIds(doc.Root.ToString());
                            // Files whose root yields no id, or more than one, are left out, so
                            // every pair carries exactly one object id.
                            if (objectIds != null && objectIds.Count == 1)
                            {
                                results.Add((filePath, objectIds[0]));
                            }
                        }
                    }
                }
                catch (System.Xml.XmlException)
                {
                    // Handle invalid XML in file - skip silently
                }
                catch (FileNotFoundException)
                {
                    // File might have been deleted
                }
                catch (UnauthorizedAccessException)
                {
                    // No permission to read
                }
                catch (IOException)
                {
                    // File locked or other IO issue
                }
            }
        }

        return results;
    }
    private static string[] GetSolutionUnsupervisedMetadataFiles(String dir, string? alternatePath)
    {
        string[] files = [];

        try
        {
            if (!String.IsNullOrEmpty(dir))
            {
                // Only the last folder name is tested, so DnAML-Model is skipped only when it is
                // the scanned folder itself.
                var lastSubdir = new DirectoryInfo(dir);
                string folderName = lastSubdir.Name;

                // Skip the Model folder (DnAML-Model) - its .dpf files aren't unsupervised metadata
                if (!string.IsNullOrWhiteSpace(folderName) && folderName.Equals("DnAML-Model", StringComparison.CurrentCultureIgnoreCase))
                    return [];

                if (Directory.Exists(dir))
                    files = Directory.GetFiles(dir, "*.xml", SearchOption.AllDirectories);
            }
            else if (!String.IsNullOrEmpty(alternatePath))
            {
                if (Directory.Exists(alternatePath))
                    files = Directory.GetFiles(alternatePath, "*.xml", SearchOption.AllDirectories);
            }

            if (files == null)
                files = [];

            // Filter out files in .deploy folders - these are cached versions of source files
            files = files.Where(file => !IsInDeployFolder(file)).ToArray();

            if (!string.IsNullOrEmpty(alternatePath))
            {
                // GetAttributes throws when the path does not exist. The outer catch then returns
                // the deploy-filtered list collected so far.
                FileAttributes attr = File.GetAttributes(alternatePath);

                // If alternatePath is a directory
                if ((attr & FileAttributes.Directory) == FileAttributes.Directory)
                {
                    // This is an ordinal, case-sensitive substring test, unlike the
                    // case-insensitive checks in the caller.
                    if (alternatePath.Contains(dir))
                    {
                        // A selected directory replaces the list with its own XML files, again
                        // with .deploy files removed.
                        files = Directory.GetFiles(alternatePath, "*.xml", SearchOption.AllDirectories)
                            .Where(file => !IsInDeployFolder(file))
                            .ToArray();
                    }
                    else
                    {
                        // This dir doesn't belong to alternatePath
                        return [];
                    }
                }
                else // Items that are not directories
                {
                    // Check if alternatePath matches the dir context
                    if (!alternatePath.Contains(dir))
                    {
                        return [];
                    }

                    FileInfo altPathInfo = new FileInfo(alternatePath);
                    // For "C:\s\Sources\db.con" the derived paths are "C:\s\Sources\db.con.build",
                    // "C:\s\Sources\Exceptions" and "C:\s\Sources\db.con.Meta".
                    string altDir = altPathInfo.Directory?.ToString() ?? string.Empty;
                    string altBuildDir = Path.Combine(altDir, altPathInfo.Name + BuildFolderName);
                    string altExceptionsDir = Path.Combine(altDir, "Exceptions");
                    string altMetaDir = Path.Combine(altDir, altPathInfo.Name + MetaDataFolderName);

                    // Scenario: fileName.extension.xml (e.g., file.txt.xml) - specific file with extension.xml
                    if (altPathInfo.Extension.Equals(".xml", StringComparison.CurrentCultureIgnoreCase))
                    {
                        // First check if this file is directly IN the Exceptions folder (user selected an exception file directly)
                        List<string> directFiles = new List<string>();

                        // The EndsWith tests are case-sensitive. An .xml selection outside
                        // Exceptions or .Meta leaves the list empty.
                        if (altPathInfo.DirectoryName != null && altPathInfo.DirectoryName.EndsWith(ExceptionFolderName))
                        {
                            directFiles.Add(alternatePath);
                        }
                        // Check if this file has an Exceptions counterpart (supervised metadata scenario)
                        else if (altPathInfo.DirectoryName != null && altPathInfo.DirectoryName.EndsWith(MetaDataFolderName) && Directory.Exists(altExceptionsDir))
                        {
                            // Check if file has exception version
                            string exceptionFilePath = Path.Combine(altExceptionsDir, altPathInfo.Name);
                            if (File.Exists(exceptionFilePath))
                            {
                                // File has exception version - use it (user sees exception content merged with root)
                                directFiles.Add(exceptionFilePath);
                            }
                            else
                            {
                                // No exception version - use the file from .Meta
                                directFiles.Add(alternatePath);
                            }
                        }

                        // The selected XML file, or its exception twin, becomes the whole list.
                        files = directFiles.ToArray();
                    }
                    // Scenario: Single file selection - check build folder first then exception folder
                    else if (Directory.Exists(altBuildDir))
                    {
                        // The build folder has priority. Its listing is not filtered for .deploy
                        // folders.
                        files = Directory.GetFiles(altBuildDir, "*.xml", SearchOption.AllDirectories);
                    }
                    else if (Directory.Exists(altExceptionsDir) || (altPathInfo.Directory?.ToString().EndsWith(BuildFolderName) ?? false))
                    {
                        List<string> directFiles = new List<string>();

                        if (Directory.Exists(altExceptionsDir))
                        {
                            directFiles = Directory.GetFiles(altExceptionsDir, "*.xml", SearchOption.AllDirectories).ToList();
                        }

                        // Add the original file
                        if (File.Exists(alternatePath + ".xml"))
                        {
                            directFiles.Add(alternatePath + ".xml");
                        }
                        else if (alternatePath.EndsWith(".xml", StringComparison.CurrentCultureIgnoreCase) && File.Exists(alternatePath))
                        {
                            directFiles.Add(alternatePath);
                        }

                        files = directFiles.ToArray();
                    }
                    else if (altPathInfo.DirectoryName != null && altPathInfo.DirectoryName.EndsWith(ExceptionFolderName))
                    {
                        // User directly selected a file inside Exceptions folder
                        List<string> directFiles = new List<string>();
                        if (File.Exists(alternatePath + ".xml"))
                        {
                            directFiles.Add(alternatePath + ".xml");
                        }
                        else if (alternatePath.EndsWith(".xml", StringComparison.CurrentCultureIgnoreCase) && File.Exists(alternatePath))
                        {
                            directFiles.Add(alternatePath);
                        }
                        files = directFiles.ToArray();
                    }
                    else if (Directory.Exists(altMetaDir) || altPathInfo.Extension.StartsWith("con"))
                    {
                        // The .Meta folder beside the selected file supplies the list.
                        files = Directory.GetFiles(altMetaDir, "*.xml", SearchOption.AllDirectories);
                    }
                }
            }
        }
        catch (Exception)
        {
            // Keep files as collected so far
        }

        // The caller always receives an array, never null.
        return files ?? Array.Empty<string>();
    }

    /// <summary>
    /// Checks if a file path is inside a .deploy folder.
    /// .deploy folders contain cached source files and should be excluded from file listing.
    /// </summary>
    private static bool IsInDeployFolder(string filePath)
    {
        // A path with no directory part is never treated as deployed.
        string? dir = Path.GetDirectoryName(filePath);
        if (dir == null) return false;

        // Check if any path segment ends with .deploy
        return dir.Split(Path.DirectorySeparatorChar).Any(folder => folder.EndsWith(DeployFolderName, StringComparison.OrdinalIgnoreCase));
    }

    private static string GetFileExtensionFromPath(string path)
    {
        // This returns the text after the last dot, in upper case. A path with no dot returns the
        // whole path in upper case, because LastIndexOf gives -1 and the substring starts at 0.
        return path.Substring(path.LastIndexOf('.') + 1).ToUpper();
    }
    private static string GetNameFromPath(string path, char pathChar = '\\')
    {
        // Backslash and the platform separator are recognized. A path ending in a separator leaves
        // an empty name, and name[0] then throws.
        string name = path.Substring(path.LastIndexOfAny(new[] { pathChar, Path.DirectorySeparatorChar }) + 1);

        var firstLetter = char.ToUpper(name[0]);

        return firstLetter + (name.Length > 1 ? name.Substring(1) : "");
    }
}
