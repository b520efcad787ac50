/*
 * Keeps a file-based DnAML repository under a solution folder, where every folder, source and
 * object is a .dnaml file with a compiled .xml file of the same base name, and a DnamlIndex built
 * over the model root answers tree, lookup, reference and rename queries. Create and delete
 * methods write or remove these file pairs, then delete dnaml.cache so a later composition does
 * not reuse stale text. ComposeDnamlInMemoryAsync joins all sources, folders, objects and the
 * glossary into one DnAML text and caches it. ComposeMetadataXmlAsync compiles that text, or
 * reuses Metadata.xml when it is current, and ComposeAndWriteMetadataXmlAsync saves XML and JSON.
 * The merge methods fold external metadata XML into repository entries through
 * MergeMetadataXmlDnaML, recompile and write back, and can delete objects that the input no longer
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Dormetia.Core.Models;
using MetadataCompiler;
using MetadataCompiler.Exceptions;
using Utilities;
using Utilities.Logging;

namespace Dormetia.Core.Services
{
    /// <summary>
    /// State is the set of paths derived in the constructor plus one index instance. Most public
    /// methods build the index on demand, but FindReferences, PreviewRename and ApplyRename use
    /// whatever index already exists.
    /// </summary>
    public class DnAMLRepositoryDataService
    {
        /// <summary>
        /// Set to &lt;solution&gt;/DnAML-Model. The Folders, Sources and Objects subdirectories and
        /// the cache file all live below it.
        /// </summary>
        private string _root;
        /// <summary>
        /// Holds the last composed DnAML text. Its write time is compared with the newest
        /// repository change to decide whether the text can be reused, and every create or delete
        /// removes it.
        /// </summary>
        private string _cacheFilePath;
        /// <summary>
        /// Points at &lt;solution&gt;/Model.dnaml. It is only checked for existence by
        /// OldDnAMLModelExists.
        /// </summary>
        private string _oldDnaMLModelFile;
        /// <summary>
        /// Fixed name of the model subdirectory that the constructor combines with the solution
        /// path.
        /// </summary>
        private readonly string _DnAMLFolder = "DnAML-Model";
        /// <summary>
        /// Metadata.xml sits directly in the solution folder, not inside the model subdirectory.
        /// </summary>
        private string _metadataXmlFilePath;
        /// <summary>
        /// Same path as the XML file with a .json extension. WriteMetadata writes both files
        /// together.
        /// </summary>
        private string _metadataJsonFilePath;
        /// <summary>
        /// Replaced as a whole by InitializeIndex and RefreshIndex. Callers that edit files outside
        /// the index must rebuild it before they resolve ids again.
        /// </summary>
        private DnamlIndex _index;

        /// <summary>
        /// Initializes a new instance of the <see cref="DnAMLRepositoryDataService"/> class
        /// with the specified main solution path. If the path is not null,
        /// it sets up the root directory for DnAML models and the path for
        /// the old DnAML model file within that directory.
        /// </summary>
        /// <param name="mainSolutionPath">The path to the main solution directory.</param>
        public DnAMLRepositoryDataService(string mainSolutionPath)
        {
            // A blank path returns early and leaves every path field null. RepoDirExists then
            // reports false, and any method that combines _root with a subpath cannot run.
            if (string.IsNullOrWhiteSpace(mainSolutionPath))
                return;

            // Model files go below the solution in DnAML-Model, while Metadata.xml, Metadata.json
            // and Model.dnaml sit beside it. For example, /sln gives /sln/DnAML-Model/dnaml.cache
            // and /sln/Metadata.json.
            this._root = Path.Combine(mainSolutionPath, this._DnAMLFolder);
            this._cacheFilePath = Path.Combine(this._root, "dnaml.cache");
            this._metadataXmlFilePath = Path.Combine(mainSolutionPath, "Metadata.xml");
            // ChangeExtension swaps .xml for .json, so /sln/Metadata.xml becomes
            // /sln/Metadata.json.
            this._metadataJsonFilePath = Path.ChangeExtension(this._metadataXmlFilePath, ".json");
            this._oldDnaMLModelFile = Path.Combine(mainSolutionPath, "Model.dnaml");
        }

        /// <summary>
        /// Passing true forces a fresh scan of the model root. Otherwise the current index is
        /// reused unless it holds no objects.
        /// </summary>
        public IReadOnlyList<DnAMLTreeNode> GetTree(bool reBuild = false)
        {
            // The index must be ready before ToTreeNodes is called, so initialization comes first.
            this.InitializeIndex(reBuild);
            return this._index.ToTreeNodes();
        }

        /// <summary>
        /// Returns the newest write time the index knows about. Both compose methods compare the
        /// cache and Metadata.xml timestamps against this value.
        /// </summary>
        public DateTime GetLastModified()
        {
            // Builds the index first, so the timestamp reflects the files found at the time of the
            // last build.
            this.InitializeIndex();

            return this._index.GetLatestLastModified();
        }

        public bool RepoDirExists()
        {
            // Only checks that the directory exists. It does not build the index.
            return Directory.Exists(this._root);
        }

        /// <summary>
        /// True when the repository holds a source of that name (or id "Source.&lt;name&gt;"),
        /// compared ignoring case.
        /// </summary>
        public bool SourceNameExists(string sourceName)
        {
            // A blank name returns false before any index is built.
            if (string.IsNullOrWhiteSpace(sourceName))
                return false;

            this.InitializeIndex();
            // Reduces the input to a source key. The test below then matches it against either the
            // source's Name or its Id form, so "Crm" and the Id form of Crm both find the same
            // source.
            string key = DnamlUtilities.NormalizeSourceKey(DnamlUtilities.GetSourceNameFromId(sourceName));
            // A linear scan over every source in the index on each call, compared ignoring case.
            return this._index.GetSources().Any(s =>
                string.Equals(s.Name, key, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(s.Id, DnamlUtilities.NormalizeSourceNameToId(key), StringComparison.OrdinalIgnoreCase));
        }

        public bool OldDnAMLModelExists()
        {
            // Only the single-file Model.dnaml is checked, not the DnAML-Model directory.
            return FileHelper.IsFileAndExists(this._oldDnaMLModelFile);
        }

        /// <summary>
        /// Relies on an index that already exists. Call GetTree, any compose method or RefreshIndex
        /// first, because this method does not initialize it.
        /// </summary>
        public IReadOnlyList<RenameReference> FindReferences(string id, bool exactMatch)
        {
            // exactMatch is passed through unchanged. DeleteObjectAndReferences calls the index
            // directly with exactMatch true.
            return this._index.FindReferences(id, exactMatch);
        }

        /// <summary>
        /// the current index will be forgotten and rebuild. this will be necessary after each change to the repoDir contents
        /// </summary>
        public void RefreshIndex()
        {
            // Rebuilds unconditionally, unlike InitializeIndex. The merge code calls it after
            // creating source or folder files, so ResolveIdToIndexElement can see the new entries.
            this._index = DnamlIndex.Build(this._root);
        }

        /// <summary>
        /// Disposes the current index but leaves the field pointing at the disposed instance.
        /// </summary>
        public void DisposeIndex()
        {
            // Does nothing when no index has been built yet.
            if (this._index != null)
                this._index.Dispose();
        }

        private void InitializeIndex(bool reBuild = false)
        {
            // Builds in three cases: there is no index yet, the index holds zero objects (for
            // example when the repository was empty at the last build), or a rebuild is requested.
            // An index that has objects is never refreshed here.
            if ((this._index == null || this._index.GetObjects().Any() == false) || reBuild == true)
            {
                // Logs the model root before building so slow scans can be traced.
                LogHelper.Debug($"Starting Build for root '{this._root}'");

                // The index reads everything below _root. If _root is null, this call receives a
                // null path.
                this._index = DnamlIndex.Build(this._root);

                LogHelper.Debug($"Build finished");
            }
        }

        /// <summary>
        /// Creates a new folder with the given name structure and returns true
        /// if successful. It constructs the appropriate file path, writes the
        /// folder definition to a DnAML file, compiles it, and logs any
        /// errors encountered during creation.
        /// </summary>
        /// <param name="folderName">The name of the folder to create.</param>
        /// <returns>True if the folder is successfully created; otherwise, false.</returns>
        public bool CreateFolderAsync(string folderName)
        {
            try
            {
                // A blank name returns false before any directory is created.
                if (string.IsNullOrWhiteSpace(folderName))
                    return (false);

                // Folder definitions are flat files at <root>/Folders/<name>.dnaml.
                // CreateDirectory does nothing when the directory already exists.
                string sourcesDir = Path.Combine(this._root, "Folders");

                Directory.CreateDirectory(sourcesDir);

                // The folder name becomes the file name as it is, so "Sales" gives
                // Folders/Sales.dnaml.
                string filePath = Path.Combine(sourcesDir, $"{folderName}.dnaml");

                // An existing folder file is reported as false and is not overwritten.
                // ProcessSingleFolder turns this false into an exception.
                if (File.Exists(filePath))
                    return (false);

                // Builds the minimal body. For example, "Sales" yields the line "Folder Sales {"
                // followed by a line holding "}".
                var sb = new StringBuilder(256);
                
                sb.Append("Folder ");
                sb.Append(folderName);
                sb.AppendLine(" {");
                sb.AppendLine("}");

                var grammarType = MetadataCompiler.SupportedGrammarType.DnAML;
                // The text is compiled before any file is written, so a name the grammar rejects
                // leaves nothing on disk.
                var compiler    = new MetadataCompiler.MetadataCompiler(sb.ToString(), grammarType);
                var xmlString   = compiler.GetMetadataAsXmlString();

                // The compiler reports grammar problems through its Error property, not by
                // throwing, so that property has to be checked here.
                if (!string.IsNullOrWhiteSpace(compiler.Error))
                {
                    LogHelper.Warn($"Errors found in DnAML-String while creating folder '{folderName}': {compiler.Error}");
                    return (false);
                }

                // The .dnaml source and its compiled .xml are written with the same base name. The
                // rest of this class finds the XML by changing the extension.
                File.WriteAllText(filePath, sb.ToString(), Encoding.UTF8);
                File.WriteAllText(Path.ChangeExtension(filePath, ".xml"), xmlString, Encoding.UTF8);

                // The new folder makes any cached composition stale, so the cache is removed.
                this.DeleteDnAMLCache();

                LogHelper.Debug($"new folder '{folderName}' was created");

                // The index is not rebuilt here. Callers that need to resolve the new folder call
                // RefreshIndex themselves.
                return (true);
            }
            catch
            {
                // Any IO or compiler exception is swallowed without logging and reported as false.
                return (false);
            }
        }

        /// <summary>
        /// Creates a new source with the specified name and type, and returns true
        /// if successful. It constructs the appropriate file path, writes the
        /// source definition to a DnAML file, compiles it, and logs any
        /// errors encountered during creation.
        /// </summary>
        /// <param name="sourceName">The name of the source to create.</param>
        /// <param name="sourceType">The type of the source to create.</param>
        /// <returns>True if the source is successfully created; otherwise, false.</returns>
        public bool CreateSourceAsync(string sourceName, string sourceType)
        {
            try
            {
                // Both a name and a type are required. Either one blank returns false.
                if (String.IsNullOrWhiteSpace(sourceName) || String.IsNullOrWhiteSpace(sourceType))
                    return (false);

                string sourcesDir = Path.Combine(this._root, "Sources");

                Directory.CreateDirectory(sourcesDir);

                // Source files are named Source.<name>.dnaml under Sources. For example, "Crm"
                // gives Sources/Source.Crm.dnaml, and DeleteSourceRecursive rebuilds the same path
                // from DisplayName.
                string filePath = Path.Combine(sourcesDir, $"Source.{sourceName}.dnaml");

                if (File.Exists(filePath))
                    return (false);

                var sb = new StringBuilder(256);

                // Unlike folders, the source name is written in double quotes and followed by a
                // SourceType attribute. For example, name Crm with type Db yields Source "Crm"
                // [SourceType:Db] followed by an empty brace block.
                sb.Append("Source \"");
                sb.Append(sourceName);
                sb.Append("\" [SourceType:");
                sb.Append(sourceType);
                sb.AppendLine("] {");
                sb.AppendLine("}");

                var grammarType = MetadataCompiler.SupportedGrammarType.DnAML;
                // The compiler validates the generated text before anything is written, so an
                // invalid type leaves no files on disk.
                var compiler = new MetadataCompiler.MetadataCompiler(sb.ToString(), grammarType);
                var xmlString = compiler.GetMetadataAsXmlString();

                if (!string.IsNullOrWhiteSpace(compiler.Error))
                {
                    LogHelper.Warn($"Errors found in DnAML-String while creating source '{sourceName}': {compiler.Error}");
                    return (false);
                }

                // The source text and its compiled XML are written as a pair with the same base
                // name.
                File.WriteAllText(filePath, sb.ToString(), Encoding.UTF8);
                File.WriteAllText(Path.ChangeExtension(filePath, ".xml"), xmlString, Encoding.UTF8);

                // The cache is removed because the composed Sources block now lacks this source.
                this.DeleteDnAMLCache();

                LogHelper.Debug($"new source '{sourceName}' was created");

                return (true);
            }
            catch
            {
                // Exceptions are swallowed and reported as false. ProcessSingleSource turns this
                // false into an exception.
                return (false);
            }
        }

        public bool CreateObjectUnderFolderAsync(string folderName, string schema, string objectName) 
        {
            try
            {
                // Object creation is handed to the index. The folder name becomes the parent,
                // while catalog, source name and source type stay null.
                this.InitializeIndex();
                // Null when nothing was created, e.g. for a blank object name.
                return (this._index.CreateNewObject(folderName, null, schema, objectName, null, null) != null);
            }
            catch
            {
                return (false);
            }
        }

        public bool CreateObjectUnderSourceAsync(string sourceName, string sourceType, string catalog, string schema, string objectName)
        {
            try
            {
                // Objects under a source use the literal parent "Source" plus the source name and
                // type. BuildParentNameFromRepoElement and DeleteOrphanedObjectsFromXml test for
                // this same literal.
                this.InitializeIndex();
                // Null when nothing was created, e.g. for a blank object name.
                return (this._index.CreateNewObject("Source", catalog, schema, objectName, sourceName, sourceType) != null);
            }
            catch
            {
                // Any failure inside the index is swallowed and reported as false.
                return (false);
            }
        }

        public void DeleteFolderRecursive(DnAMLFolderNode folder)
        {
            // A null node is ignored without logging.
            if (folder == null)
                return;

            try
            {
                string root = this._root;

                // The node's own FilePath is used when set. Otherwise the path is rebuilt from
                // DisplayName, matching the layout CreateFolderAsync writes.
                string folderFilePath = folder.FilePath ?? Path.Combine(root, "Folders", folder.DisplayName + ".dnaml");

                /////////////////////
                // delete folderFilePath and the xml aquivalent

                if (File.Exists(folderFilePath))
                {
                    // The cache is only invalidated when the .dnaml file actually existed.
                    File.Delete(folderFilePath);

                    LogHelper.Debug($"Deleted folder file: {folderFilePath}");

                    this.DeleteDnAMLCache();
                }

                // The XML file is removed even when no .dnaml file was found, so a leftover
                // compiled file does not stay behind.
                string folderXmlFilePath = Path.ChangeExtension(folderFilePath, ".xml");

                if (File.Exists(folderXmlFilePath))
                {
                    File.Delete(folderXmlFilePath);

                    LogHelper.Debug($"Deleted folder XML file: {folderXmlFilePath}");
                }

                /////////////////////
                // delete Objects/<folder name>

                string objectsFolderPath = Path.Combine(root, "Objects", folder.FolderName);

                // Folder objects live in <root>/Objects/<FolderName>. This directory uses
                // FolderName, while the definition file above uses DisplayName or FilePath.
                if (Directory.Exists(objectsFolderPath))
                {
                    // Deletes recursively, which removes every object file and subdirectory of the
                    // folder.
                    Directory.Delete(objectsFolderPath, true);

                    LogHelper.Debug($"Deleted folder objects directory: {objectsFolderPath}");
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed. A failure partway leaves the later files in
                // place, and the index is not rebuilt here in any case.
                LogHelper.Error(ex);
            }
        }

        public void DeleteSchemaRecursive(DnAMLSchemaNode schema)
        {
            if (schema == null)
                return;

            try
            {
                string root = this._root;

                // Schema objects are looked up directly at Objects/<SchemaName>, at the same level
                // as folder object directories.
                string objectsSchemaPath = Path.Combine(root, "Objects", schema.SchemaName);

                if (Directory.Exists(objectsSchemaPath))
                {
                    // Deletes recursively. Only this directory is removed, and no definition file
                    // is involved for schemas.
                    Directory.Delete(objectsSchemaPath, true);

                    LogHelper.Debug($"Deleted schema objects directory: {objectsSchemaPath}");

                    // The cache is invalidated only when the directory existed and was deleted.
                    this.DeleteDnAMLCache();
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex);
            }
        }

        public void DeleteSourceRecursive(DnAMLSourceNode source)
        {
            if (source == null)
                return;

            try
            {
                string root = this._root;

                /////////////////////
                // delete <root>/Source/Source.<source.DisplayName>.dnaml and the xml-form

                string sourceFilePath = Path.Combine(root, "Sources", $"Source.{source.DisplayName}.dnaml");

                if (File.Exists(sourceFilePath))
                {
                    File.Delete(sourceFilePath);

                    LogHelper.Debug($"Deleted source file: {sourceFilePath}");

                    // The cache is cleared only when the source definition existed.
                    this.DeleteDnAMLCache();
                }

                // The XML file of the source definition is removed whether or not the .dnaml file
                // was found.
                string sourceXmlFilePath = Path.ChangeExtension(sourceFilePath, ".xml");

                if (File.Exists(sourceXmlFilePath))
                {
                    File.Delete(sourceXmlFilePath);

                    LogHelper.Debug($"Deleted source XML file: {sourceXmlFilePath}");
                }

                /////////////////////
                // delete <root>/Objects/Source/<source.DisplayName>

                string objectsSourcePath = Path.Combine(root, "Objects", "Source", source.DisplayName);

                // Objects of a source live in Objects/Source/<DisplayName>, one level deeper than
                // folder objects.
                if (Directory.Exists(objectsSourcePath))
                {
                    // Deletes recursively, removing all objects of the source.
                    Directory.Delete(objectsSourcePath, true);

                    LogHelper.Debug($"Deleted source objects directory: {objectsSourcePath}");
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, and the index is left as it was.
                LogHelper.Error(ex);
            }
        }

        public void DeleteObject(DnAMLObjectNode obj)
        {
            if (obj == null)
                return;

            try
            {
                // Only the path recorded on the node is used. Nothing is rebuilt from names.
                string filePath = obj.FilePath;

                /////////////////////
                // delete the object file and the xml form

                if (!string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath))
                {
                    // The .dnaml file goes first. Its XML file and the cache are only handled when
                    // the .dnaml file existed.
                    File.Delete(filePath);

                    LogHelper.Debug($"Deleted Object-DnAML file: {filePath}");

                    // The XML file is located by changing the extension of the object file.
                    string xmlPath = Path.ChangeExtension(filePath, ".xml");

                    if (File.Exists(xmlPath))
                    {
                        File.Delete(xmlPath);

                        LogHelper.Debug($"Deleted Object-XML file: {xmlPath}");
                    }

                    // The cache is cleared after both files are gone, so the next composition
                    // leaves this object out.
                    this.DeleteDnAMLCache();
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, and the index is not updated.
                LogHelper.Error(ex);
            }
        }

        public string GetParentNameByFileName(string fileName)
        {
            this.InitializeIndex();
            // The mapping from file to parent name comes from the index, so the index is built
            // first.
            return this._index.ResolveFileToParentName(fileName);
        }

        public RenamePreview PreviewRename(string oldId, string newId)
        {
            // Like FindReferences, this uses the index without building it.
            return this._index.PreviewRename(oldId, newId);
        }

        public void ApplyRename(RenamePreview preview)
        {
            try
            {
                // Whatever file changes the rename makes are done by the index. This wrapper only
                // adds logging.
                this._index.ApplyRename(preview);
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex);
                // Rethrows the same exception after logging, so callers still see the original
                // failure.
                throw;
            }
        }

        public string WriteContentToTreeNode(string id, string dnamlContent, string xmlContent)
        {
            try
            {
                this.InitializeIndex();
                // Resolves the id through the index. An unknown id gives null and ends with an
                // empty result.
                var indexElement = this._index.ResolveIdToIndexElement(id);

                // Returns what TryWriteContentToIndexElement reports. The merge methods log that
                // value as the written file.
                if (indexElement != null)
                    return (this._index.TryWriteContentToIndexElement(indexElement, dnamlContent, xmlContent));
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex);
                // The exception is logged here and then thrown again to the caller.
                throw ex;
            }

            // An empty string means no element matched the id.
            return (string.Empty);
        }

        /// <summary>
        /// Composes the metadata XML string from the repository and returns it
        /// along with any compilation errors.
        /// 
        /// This method ensures that the metadata is generated from the
        /// current repository state, either by reading the existing metadata file
        /// or by composing it in memory if needed.
        /// </summary>
        /// <param name="dnaml">An optional string containing the DnAML definition.
        /// If provided, this string is used to compose the metadata XML.
        /// </param>
        /// <param name="forceRegenerate">A boolean flag indicating whether
        /// to force regeneration of the metadata even if a cache is
        /// available and valid.
        /// </param>
        /// <returns>A tuple containing the composed metadata XML string and
        /// any compilation errors encountered during the process.
        /// </returns>
        public async Task<(string Xml, string Errors)> ComposeMetadataXmlAsync(string dnaml = null, bool forceRegenerate = false)
        {
            // The index must exist because GetLastModified below is read from it.
            this.InitializeIndex();

            string compilationError = string.Empty;
            // Preallocates 8388608 characters for the whole metadata document.
            var sbXml = new StringBuilder(8388608);
            string dnaMlString = string.Empty;

            /////////////////////
            // Try reading from existing Metadata.xml

            var xmlLastWriteTime = FileHelper.GetLastWriteTime(this._metadataXmlFilePath);
            // The cache file's write time also counts. A cache written after Metadata.xml means
            // the XML may describe an older composition.
            var cacheLastWriteTime = FileHelper.GetLastWriteTime(this._cacheFilePath);
            var latestSourceChangeTime = this.GetLastModified(); // max write time of all DnAML objects
            // Metadata.xml is reused only when it is not older than the newest repository change
            // or the cache. For example, XML at 10:05, newest object at 10:03 and cache at 10:04
            // means it is read from disk, even if a dnaml string was passed.
            if (forceRegenerate == false && xmlLastWriteTime >= latestSourceChangeTime && xmlLastWriteTime >= cacheLastWriteTime)
            {
                LogHelper.Debug($"Reading Metadata.xml file (up-to-date)");

                // The file is read as-is and not validated. A null result becomes empty XML with
                // no error text.
                var xml = FileHelper.ReadFile(this._metadataXmlFilePath);
                sbXml.Append(xml ?? string.Empty);

                return (sbXml.ToString(), compilationError);
            }

            /////////////////////
            // get DnAML from cache or from scratch

            if (!string.IsNullOrWhiteSpace(dnaml))
            {
                // A caller-supplied DnAML string bypasses both the repository and the cache file.
                LogHelper.Debug($"Using passed DnAML string");
                dnaMlString = dnaml;
            }
            else
            {
                LogHelper.Debug($"Reading DnAML string from repository");

                // forceRegenerate is passed on, so a forced compile also recomposes instead of
                // reading the cache.
                dnaMlString = await this.ComposeDnamlInMemoryAsync(forceRegenerate);
            }

            /////////////////////
            // Compile into XML

            var grammar = SupportedGrammarType.DnAML;
            // The whole composed text is compiled in one pass with "Metadata" as the third
            // constructor argument.
            var comp = new MetadataCompiler.MetadataCompiler(dnaMlString, grammar, "Metadata");

            try
            {
                LogHelper.Debug($"Compiling DnAML to XML metadata");
                // Grammar errors come back through comp.Error, not as exceptions. They are
                // returned to the caller, not thrown.
                sbXml.Append(comp.GetMetadataAsXmlString());

                compilationError = comp.Error;
                if (!string.IsNullOrWhiteSpace(compilationError))
                {
                    LogHelper.Debug($"Compilation errors found: {compilationError}");
                }
            }
            catch (DnamlCompilationException dcex)
            {
                // This value is never returned, because the exception is rethrown below after
                // logging.
                compilationError = dcex.Message;

                LogHelper.Error(dcex);

                // Compilation exceptions reach the caller, which can hand them to
                // WriteDnAMLCompilationErrorFile.
                throw;
            }
            catch (Exception ex)
            {
                // Other exceptions are swallowed. The error text prefers what the compiler
                // recorded and falls back to the exception message, and the XML may be empty.
                compilationError = comp.Error ?? ex.Message;

                LogHelper.Error(ex);
            }

            return (sbXml.ToString(), compilationError);
        }

        public async Task<(string, string)> ComposeAndWriteMetadataXmlAsync(string dnaml = null, bool forceRegenerate = false)
        {
            // When Metadata.xml was current and simply read back, the same content is written
            // again below, and the JSON is regenerated from it.
            var (xml, errors) = await this.ComposeMetadataXmlAsync(dnaml, forceRegenerate);

            // Only a result with no errors and non-empty XML is saved. Empty XML with no errors is
            // neither written nor logged.
            if (string.IsNullOrWhiteSpace(errors) && !string.IsNullOrWhiteSpace(xml))
            {
                this.WriteMetadata(xml);
            }
            else if (!string.IsNullOrWhiteSpace(errors))
            {
                // On errors the previous Metadata.xml and JSON stay untouched. The caller still
                // receives the failed XML and the errors.
                LogHelper.Debug($"Skipping metadata write due to errors: {errors}");
            }

            return (xml, errors);
        }

        public async Task<(string filePath, string errorFilePath)> WriteDnAMLCompilationErrorFile(DnamlCompilationException dnaex)
        {
            try
            {
                // The error dump goes beside the running application, not into the repository.
                var baseDir = AppContext.BaseDirectory;
                var errorDir = Path.Combine(baseDir, "error");

                Directory.CreateDirectory(errorDir);

                var stage = $"{dnaex.Stage}";
                // The name combines a UTC timestamp at second precision with the exception's
                // stage. Two dumps of the same stage within one second get the same name.
                var baseFileName = $"{DateTime.UtcNow:yyyyMMdd_HHmmss}_{stage}.dnaml";
                var filePath = Path.Combine(errorDir, baseFileName);
                // The .error file shares the base name of the .dnaml dump, so the pair can be
                // matched.
                var errorFilePath = Path.ChangeExtension(filePath, ".error");

                // The payload is the DnAML text that failed. Callers such as the merge methods put
                // the offending text or input XML there.
                File.WriteAllText(filePath, dnaex.Payload);
                LogHelper.Debug($"DnAML-File was written to {filePath}");

                // ToString on the exception includes the message, the stack trace and any inner
                // exceptions.
                File.WriteAllText(errorFilePath, dnaex.ToString());
                LogHelper.Debug($"Error-File was written to {errorFilePath}");

                return (filePath, errorFilePath);
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex);
                // IO failures are logged and thrown again to the caller.
                throw ex;
            }
        }


        /// <summary>
        /// Asynchronously composes the DnAML string in memory, either by reading
        /// from an existing cache file or by generating a new composition
        /// from the repository files.
        /// 
        /// This method decides whether to read from the cache based on the
        /// forced regeneration flag and the relative last modified times of
        /// the cache file and the repository itself. If regeneration is
        /// necessary, it reads the files belonging to the repository and
        /// constructs the DnAML string from them.
        /// </summary>
        /// <param name="forceRegeneration">A boolean flag indicating whether
        /// to force regeneration of the DnAML string even if a cache is
        /// available and valid.</param>
        /// <returns>A task that resolves to the composed DnAML string.</returns>
        public async Task<string> ComposeDnamlInMemoryAsync(bool forceRegeneration = false)
        {
            // Builds the index if needed, because the timestamp comparison below reads from it.
            this.InitializeIndex();

            // Preallocates 8388608 characters for the composed text.
            var sb = new StringBuilder(8388608);

            // Despite the variable name, this is the write time of the cache file.
            var serviceLastWriteTime = FileHelper.GetLastWriteTime(this._cacheFilePath);
            // The newest write time among the indexed files, used as the freshness threshold for
            // the cache.
            var latestSourceChangeTime = this.GetLastModified(); // max write time of all DnAML objects

            /////////////////////
            // if availabe read content from cachefile

            if (forceRegeneration == false && serviceLastWriteTime >= latestSourceChangeTime)
            {
                // The cache is reused when it is not older than the newest repository change. The
                // create and delete methods remove it, so their changes are not hidden by an old
                // cache.
                LogHelper.Debug($"Reading cache file (up-to-date)");

                // The cached text is returned without reparsing. A null read becomes an empty
                // string.
                string text = FileHelper.ReadFile(this._cacheFilePath);

                sb.Clear();
                sb.Append(text ?? string.Empty);

                return (sb.ToString());
            }

            /////////////////////
            // read content from all files belonging to this repository and compose the DnAML-String

            LogHelper.Debug($"Composing new DnAML string from repository");

            // Rebuilds the index before composing, so files added or removed since the last build
            // are included.
            this.RefreshIndex();

            // Sources.dnaml, when present, supplies only the header of the sources wrapper block.
            // Its body is discarded and the header defaults to "Sources".
            string sourcesFilePath = Path.Combine(this._root, "Sources", $"Sources.dnaml");
            string sourcesBlockHeader = "Sources";

            if (File.Exists(sourcesFilePath))
            {
                string sourcesRaw = SafeReadAllText(sourcesFilePath);
                // Only the text before the first brace is kept from Sources.dnaml.
                var (rootHeader, rootChildrenRaw, _) = SplitFirstBlock(sourcesRaw);

                // A blank header from that file keeps the default "Sources".
                if (!string.IsNullOrWhiteSpace(rootHeader))
                    sourcesBlockHeader = rootHeader.TrimEnd();
            }

            //////////////////////
            // Sources (include only Source.*.dnaml; skip the header file Sources.dnaml)

            var sourceNodes = _index.GetSources()
                .Where(s => !string.Equals(Path.GetFileNameWithoutExtension(s.File), "Sources", StringComparison.OrdinalIgnoreCase))
                .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Each entry is a complete top-level block of text. The loop below joins them with
            // commas.
            var topLevelBlocks = new List<string>();

            /////////////////////
            // Sources-Header
            var sourcesFragment = ComposeBlockWithChildrenToString(sourcesBlockHeader, sourceNodes.Select(BuildSourceBlockText).ToList());
            // The sources block always comes first, even with no sources. In that case it renders
            // as the header followed by an empty brace block.
            topLevelBlocks.Add(sourcesFragment);

            /////////////////////
            // Objects whose parent is a folder (use folder *header* from its own file)
            foreach (var fld in _index.GetFolders()
                                .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
            {
                // Each folder file contributes only its header. Its body is ignored, and the
                // children come from the index instead.
                string folderRaw = SafeReadAllText(fld.File);
                var (folderHeader, _, _) = SplitFirstBlock(folderRaw);
                // Trailing whitespace is removed from the header so that " {" follows it directly.
                folderHeader = folderHeader?.TrimEnd();
                if (folderHeader == null)
                    folderHeader = string.Empty;

                // The children are the raw object files of this folder, sorted by the
                // catalog.schema.alias key ignoring case, and each file is read in full.
                var children = _index.GetObjectsForFolder(fld.Name)
                                .OrderBy(o => ComputeObjectSortKey(o), StringComparer.OrdinalIgnoreCase)
                                .Select(o => SafeReadAllText(o.File))
                                .ToList();

                // The children are reindented one level under the folder header and separated by
                // commas.
                var folderFragment = ComposeBlockWithChildrenToString(folderHeader, children);
                topLevelBlocks.Add(folderFragment);
            }

            // Global Glossary.dnaml as a verbatim subtree
            string glossaryText = SafeReadAllText(_index.GetGlossary().File);
            // The glossary file is read and appended as the last block without changes. That file
            // must exist, because the read throws otherwise and nothing here catches it.
            topLevelBlocks.Add(glossaryText);

            /////////////////////
            // compose final dnaml

            for (int i = 0; i < topLevelBlocks.Count; i++)
            {
                // A null block counts as empty text, so the separators below still line up.
                string f = topLevelBlocks[i] ?? string.Empty;
                sb.Append(f);

                if (i != topLevelBlocks.Count - 1)
                {
                    // Every block except the last loses one trailing newline before the comma, so
                    // "}" plus a newline becomes "}," plus a newline and the comma sits on the
                    // closing-brace line.
                    RemoveTrailingNewlines(sb);
                    sb.Append(",");
                    sb.Append('\n');
                }
                else
                {
                    // The last block gets no comma and one added newline.
                    sb.Append('\n');
                }
            }

            //////////////////////////
            // result is available, so write it into the cachefile

            this.WriteDnAMLCache(sb.ToString());

            // Returns the same text that was just written to the cache.
            return (sb.ToString());
        }

        private void WriteDnAMLCache(string content)
        {
            // FileHelper writes the text to the cache. Its new write time is what lets the next
            // call reuse the cache.
            FileHelper.WriteFile(this._cacheFilePath, content);

            LogHelper.Debug($"DnaML cache file '{this._cacheFilePath}' was updated");
        }

        private void DeleteDnAMLCache()
        {
            // Deleting the cache is how every create, delete and merge marks the composed text as
            // stale.
            FileHelper.DeleteFile(this._cacheFilePath);

            LogHelper.Debug($"DnAML cache file '{this._cacheFilePath}' was delete");
        }

        private void WriteMetadata(string content)
        {
            /////////////////////
            // Check if we have valid XML content

            if (string.IsNullOrWhiteSpace(content))
            {
                // Empty content leaves both existing metadata files untouched.
                LogHelper.Debug($"Cannot write metadata: XML content is empty");
                return;
            }

            /////////////////////
            // Write as XML

            FileHelper.WriteFile(this._metadataXmlFilePath, content);

            // The XML file is written before the JSON is produced from the same string.
            LogHelper.Debug($"Metadata written as XML: {this._metadataXmlFilePath}");

            /////////////////////
            // Write as Json

            var jsonString = new XmlTransformation().ConvertXmlStringToJsonString(content);
            // The JSON is converted from the XML string passed in, not read back from disk.
            FileHelper.WriteFile(this._metadataJsonFilePath, jsonString);

            LogHelper.Debug($"Metadata written as JSON: {this._metadataJsonFilePath}");
        }

        #region private helper methods

        /// <summary>
        /// Takes the tuple shape that GetSources returns. dnamlPath supplies the header, and name
        /// selects the objects to render as children.
        /// </summary>
        private string BuildSourceBlockText((string name, string dnamlPath, string xmlPath, string kind, string type, DateTime lastModified) s)
        {
            // Reads the source file in full. A missing file throws and stops the whole
            // composition.
            string raw = SafeReadAllText(s.dnamlPath);
            // Only the text before the first brace is kept as the header. Any children written
            // inside the source file itself are not used.
            var (header, childrenRaw, _) = SplitFirstBlock(raw);
            header = header?.TrimEnd();
            // A file with no header text still produces a block, starting with " {".
            if (header == null)
                header = string.Empty;

            // Children for this source (objects whose parent is this source)
            var children = _index.GetObjectsForSourceName(s.name)
                            .OrderBy(o => ComputeObjectSortKey(o), StringComparer.OrdinalIgnoreCase)
                            .Select(o => SafeReadAllText(o.File))
                            .ToList();

            // The source block is rendered at indent level 0, and the sources wrapper then
            // reindents it one level deeper.
            return ComposeBlockWithChildrenToString(header, children);
        }

        // "All attributes" as verbatim block: header + children.
        // Always emits: "BlockHeader {" + children + "}"
        private static string ComposeBlockWithChildrenToString(string header, IList<string> childrenRaw, int indentLevel = 0)
        {
            // The capacity is estimated at 2048 characters per child. Zero children give capacity
            // 0, which StringBuilder accepts.
            var sb = new StringBuilder(childrenRaw.Count * 2048);
            sb.Append(Indent(indentLevel));
            // The header is written as given. Callers have already removed trailing whitespace
            // from it.
            sb.Append(header);
            sb.AppendLine(" {");

            for (int i = 0; i < childrenRaw.Count; i++)
            {
                // Each child loses a trailing comma and then trailing whitespace, so commas come
                // only from the separator step below. For example, "}," followed by a newline
                // becomes "}".
                string child = TrimTrailingWhitespace(TrimTrailingComma(childrenRaw[i] ?? string.Empty));
                // Children are rebuilt at one level deeper than the header, so nested wrappers
                // keep adding one tab per level.
                string reindented = ReindentBlockAccordingToBraces(child, indentLevel + 1);
                sb.AppendLine(reindented);

                if (i != childrenRaw.Count - 1)
                {
                    // Separate blocks with a comma on the last line
                    RemoveTrailingNewlines(sb);
                    // The comma is attached to the child's last line after its newline is removed,
                    // so the next child starts on a fresh line.
                    sb.Append(",");
                    sb.Append('\n');
                }
            }

            // The closing brace lines up with the header at the same indent level.
            sb.Append(Indent(indentLevel));
            sb.AppendLine("}");

            return sb.ToString();
        }

        // Recompute indentation for every line in a block so its children sit at baseLevel+1,
        // their closing '}' align with children, and the block's final '}' aligns with the given baseLevel.
        private static string ReindentBlockAccordingToBraces(string block, int baseLevel)
        {
            // Null or empty input gives an empty string, so an empty child still produces an empty
            // line.
            if (string.IsNullOrEmpty(block)) return string.Empty;

            // Windows line endings are normalized first, so splitting on '\n' leaves no stray '\r'
            // characters.
            var lines = block.Replace("\r\n", "\n").Split('\n');
            var sb = new StringBuilder(block.Length + lines.Length * 2);

            // Worked example with baseLevel 1 and the lines "Object A {", "Name: x", "}". The
            // first is rendered at 1 tab and depth becomes 2. "Name: x" is rendered at 2 tabs. "}"
            // has one leading closer, so it is rendered at 1 tab and depth returns to 1.
            int depth = baseLevel; // expected indent for the next non-empty code line

            foreach (var raw in lines)
            {
                // Only leading spaces and tabs are removed, so any other leading characters stay
                // as they are.
                string trimmed = RemoveLeadingWhitespace(raw);

                // If this line starts with one or more '}', it belongs to an outer level: render it
                // at (depth - closersAtStart) BEFORE changing depth for the rest of the line.
                var codeOnly = trimmed.TrimStart();
                // A line such as "} else {" counts one leading closer. It is rendered one level
                // out, and the following lines go back one level in.
                int closersAtStart = CountLeadingClosers(codeOnly);
                int renderIndent = depth - closersAtStart;
                // Extra closers can never produce negative indentation.
                if (renderIndent < 0) renderIndent = 0;

                // newline formatting
                sb.Append(Indent(renderIndent));
                // AppendLine uses Environment.NewLine, so the output line endings follow the
                // platform even though the input was normalized to '\n'.
                sb.AppendLine(trimmed);

                // simple brace counting (naive across strings/comments)
                int opens  = CountChar(codeOnly, '{');
                int closes = CountChar(codeOnly, '}');
                // We already rendered closers at the old depth; now apply net change post-line
                depth += opens;
                // The net brace change of the whole line sets the depth for the next line. For
                // example, "{ }" on one line leaves the depth unchanged.
                depth -= closes;

                // Limits the depth at 0, so unbalanced closers cannot push later lines left of
                // column zero.
                if (depth < 0) depth = 0; // safety
            }

            // Avoid double trailing blank line from the input
            RemoveTrailingNewlines(sb);
            // Only one trailing line ending is removed. The caller's AppendLine then ends the
            // child with exactly one newline.
            return sb.ToString();
        }

        private static int CountLeadingClosers(string s)
        {
            // Counts only consecutive '}' at the very start. "}}" gives 2, while " }" gives 0, so
            // callers pass text that is already trimmed.
            int i = 0, c = 0;
            while (i < s.Length && s[i] == '}') { c++; i++; }
            return c;
        }

        private static int CountChar(string s, char ch)
        {
            // Counts every occurrence of the character, including ones inside quoted text.
            int c = 0;
            for (int i = 0; i < s.Length; i++)
                if (s[i] == ch) c++;
            return c;
        }

        // Child ordering: catalog -> schema -> alias, falling back to the uid
        private static string ComputeObjectSortKey((string uid, string file, string xml, string parent,
                                                    string catalog, string schema, string alias, string sourceId, DateTime lastMod) o)
        {
            // Null parts are treated as empty so the blank tests below treat them the same way.
            string catalog = o.catalog ?? string.Empty;
            string schema  = o.schema  ?? string.Empty;
            string alias   = o.alias   ?? string.Empty;

            var parts = new List<string>(3);
            if (!string.IsNullOrWhiteSpace(catalog)) parts.Add(catalog);
            if (!string.IsNullOrWhiteSpace(schema))  parts.Add(schema);
            if (!string.IsNullOrWhiteSpace(alias))   parts.Add(alias);
            // Only non-blank parts are joined. Catalog "Db1", schema "sales" and alias "Orders"
            // give "Db1.sales.Orders", and a lone schema gives "sales".
            if (parts.Count > 0) return string.Join(".", parts);

            // When all three parts are blank, objects are ordered by uid instead.
            return o.uid ?? string.Empty;
        }

        private static string RemoveLeadingWhitespace(string s)
        {
            // Null and empty strings both come back as empty.
            if (string.IsNullOrEmpty(s)) return string.Empty;

            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                // Only spaces and tabs count. Other whitespace characters stay at the start of the
                // line.
                if (c != ' ' && c != '\t')
                    break;

                i++;
            }

            // Returns the rest of the line from the first character that is not a space or tab.
            return s.Substring(i);
        }

        private static void RemoveTrailingNewlines(StringBuilder sb)
        {
            // An empty builder is left unchanged.
            if (sb.Length == 0) return;

            // Removes at most one line ending, either "\n" or "\r\n". A bare trailing '\r' is
            // kept.
            if (sb[sb.Length - 1] == '\n')
            {
                sb.Remove(sb.Length - 1, 1);
                if (sb.Length > 0 && sb[sb.Length - 1] == '\r')
                    sb.Remove(sb.Length - 1, 1);
            }
        }

        private static string SafeReadAllText(string path)
        {
            // Reads as UTF-8 with plain File.ReadAllText. A missing file or null path throws to
            // the caller.
            return (File.ReadAllText(path, Encoding.UTF8));
        }

        /// <summary>
        /// Extract header, children-raw, and rest-of-text for the FIRST brace block.
        /// Brace counting is naive (no string/comment parsing).
        /// </summary>
        private static (string headerText, string childrenRaw, string restText) SplitFirstBlock(string text)
        {
            // Null or empty text gives three empty parts.
            if (string.IsNullOrEmpty(text)) return (string.Empty, string.Empty, string.Empty);

            // Only the first '{' counts. Any text in front of it, such as a keyword, name or
            // attributes, becomes the header.
            int open = text.IndexOf('{');
            if (open < 0)
                return (text.TrimEnd(), string.Empty, string.Empty);

            int depth = 0, close = -1;
            for (int i = open; i < text.Length; i++)
            {
                char ch = text[i];
                if (ch == '{') depth++;
                else if (ch == '}')
                {
                    depth--;
                    // Stops at the brace that brings the depth back to zero. For "Folder A { x { }
                    // } tail" that is the second '}', giving header "Folder A", children "x { }"
                    // and rest " tail".
                    if (depth == 0) { close = i; break; }
                }
            }

            if (close < 0)
                return (text.Substring(0, open).TrimEnd(), string.Empty, string.Empty);

            string header = text.Substring(0, open).TrimEnd();
            // The children text is trimmed at both ends, so the inner whitespace of the block is
            // not preserved.
            string children = text.Substring(open + 1, close - open - 1).Trim();
            // The rest starts right after the closing brace and keeps its leading whitespace.
            string rest = (close + 1 < text.Length) ? text.Substring(close + 1) : string.Empty;

            return (header, children, rest);
        }

        private static string TrimTrailingWhitespace(string text)
        {
            // Null text becomes an empty string here, so the reindent step never receives null.
            if (text == null)
                return string.Empty;

            int end = text.Length;
            while (end > 0 && Char.IsWhiteSpace(text[end - 1])) end--;
            return (text.Substring(0, end));
        }

        private static string TrimTrailingComma(string text)
        {
            // Whitespace-only text is returned unchanged, and null becomes an empty string.
            if (string.IsNullOrWhiteSpace(text)) return text ?? string.Empty;

            string t = text.TrimEnd();
            // Removes a single comma only. "x,," becomes "x,".
            if (t.Length > 0 && t[t.Length - 1] == ',')
                t = t.Substring(0, t.Length - 1).TrimEnd();

            return (t);
        }

        private static string Indent(int level)
        {
            // Zero or negative levels give no indentation.
            if (level <= 0) return string.Empty;

            // Indentation is one tab per level.
            return new string('\t', level);
        }

        #endregion

        #region methods contributed from MetadataCompilationDbContext

        /// <summary>
        /// Merges one object from external XML into its repository files. It finds or creates the
        /// object, merges the external XML with the stored XML into DnAML, compiles that, and
        /// writes both files back.
        /// </summary>
        public void MergeRepoObjectFromUnsupervisedMetadata(string unsuperMetadataAsXmlString,
                                                             XmlDocument existingMetadata,
                                                             XmlDocument originMetadata)
        {
            try
            {
                // Blank input throws ArgumentNullException. The catch below logs it and throws it
                // again.
                if (string.IsNullOrWhiteSpace(unsuperMetadataAsXmlString))
                    throw new ArgumentNullException(nameof(unsuperMetadataAsXmlString));

                string repoXmlString = string.Empty;
                string unsuperXmlString = unsuperMetadataAsXmlString;
                string repoParentName = string.Empty;

                // Extract Id from unsupervised metadata
                var objectId = XmlExtractor.ExtractObjectId(unsuperXmlString);
                // Without an object id there is nothing to resolve or create, so the merge stops.
                if (string.IsNullOrEmpty(objectId))
                    throw new ArgumentException("No object-Id could be found in the provided unsupervised metadata.");

                LogHelper.Debug($"objectId '{objectId}' extracted from unsupervised metadata");

                LogHelper.Debug($"InitializeIndex called from MergeRepoObjectFromUnsupervisedMetadata for objectId '{objectId}'");

                // The index must be current, because the lookup and the create call below use it.
                this.InitializeIndex();

                LogHelper.Debug($"Try to find an existing repoElement for '{objectId}'");

                // Try to find existing repository element
                var repoElement = this._index.ResolveIdToIndexElement(objectId);

                // A resolved element only counts as found when it carries a non-blank Id.
                if (repoElement != null && !string.IsNullOrWhiteSpace(repoElement.Id))
                {
                    // get supervised metadata xml from the already existing element
                    repoXmlString = this._index.TryReadXmlContentFromIndexElement(repoElement);
                    // The stored XML of the existing element becomes the supervised side of the
                    // merge.
                    LogHelper.Debug($"existing repoElement with id '{repoElement.Id}' found and supervised metadata xml read");
                }
                else
                {
                    LogHelper.Debug($"No existing object found for '{objectId}', try to create one");

                    // Create new object if not found
                    repoElement = this._index.CreateNewObject(unsuperMetadataAsXmlString);
                    // When the object is created here, its freshly written XML serves as the
                    // supervised side.
                    if (repoElement != null)
                    {
                        // get supervised metadata xml from the new created element
                        repoXmlString = this._index.TryReadXmlContentFromIndexElement(repoElement);
                        LogHelper.Debug($"new repoElement created with id '{repoElement.Id}' and supervised metadata xml read");
                    }
                    else
                    {
                        // A null result from CreateNewObject aborts the merge before any file is
                        // written.
                        throw new Exception($"After creation, no matching repository element was found for objectId '{objectId}'. Typically, in unsupervised metadata XML, the ObjectId does not match the composite single attributes. For example, the schema name is missing from the ObjectId, even though the single attribute for the schema is present.");
                    }
                }

                // Ensure Metadata root element is present for both XML strings
                if (!String.IsNullOrEmpty(repoXmlString))
                    repoXmlString = XmlHelper.EnsureMetadataRoot(repoXmlString);

                // Both inputs are wrapped in a Metadata root before merging. An empty supervised
                // string stays empty.
                if (!String.IsNullOrEmpty(unsuperXmlString))
                    unsuperXmlString = XmlHelper.EnsureMetadataRoot(unsuperXmlString);

                // set the parent name from the repoElement
                if (repoElement != null)
                {
                    // The parent name lets the compiler place the object. For example, folder
                    // "Source" with source "Crm" gives "Source.Crm", and folder "Sales" gives
                    // "Sales".
                    repoParentName = BuildParentNameFromRepoElement(repoElement);
                    LogHelper.Debug($"set parentname for repoElement with id '{repoElement.Id}' to '{repoParentName}'");
                }

                // Merge supervised and unsupervised metadata
                var mergeFromTotalUnsupervised = new MergeMetadataXmlDnaML(unsuperXmlString, repoXmlString);
                string mergedDnamlString = string.Empty;
                // The merge produces DnAML text, not XML. That text is what gets compiled and
                // written as the .dnaml file.
                mergedDnamlString = mergeFromTotalUnsupervised.GetMergedDnaMLStringFromTotalUnsupervisedMetadata(repoParentName);

                // An empty merge result throws at the bottom of this method.
                if (!string.IsNullOrEmpty(mergedDnamlString))
                {
                    LogHelper.Debug($"DnAML-Merge completed for repoElement with id '{repoElement.Id}'");

                    // Compile merged DnAML to XML
                    var compiler = new MetadataCompiler.MetadataCompiler(
                        source: mergedDnamlString,
                        grammarType: SupportedGrammarType.DnAML,
                        parentName: repoParentName,
                        existingMetadata: existingMetadata,
                        originMetadata: originMetadata
                    );

                    // existingMetadata and originMetadata are passed to the compiler.
                    // ProcessSingleObject passes null for both.
                    string xmlString = compiler.GetMetadataAsXmlString();

                    // Check for compilation errors
                    if (string.IsNullOrWhiteSpace(compiler.Error))
                    {
                        // On success the merged text and the compiled XML are written together
                        // below.
                        LogHelper.Debug($"compilation from DnAML-String to XML Metadata for repoElement with id '{repoElement.Id}' was successful");

                        // Write results back only if we have a valid element
                        if (repoElement != null &&
                            !string.IsNullOrWhiteSpace(repoElement.Id) &&
                            !string.IsNullOrWhiteSpace(repoElement.File) &&
                            !string.IsNullOrWhiteSpace(repoElement.XmlFile))
                        {
                            // Files are written only when the element has an id, a DnAML path and
                            // an XML path. Otherwise the compiled XML is dropped without error.
                            LogHelper.Debug($"Write DnAML- and Xml-File for repoElement with id '{repoElement.Id}'");
                            // The result of the write is not checked here.
                            this._index.TryWriteContentToIndexElement(repoElement, mergedDnamlString, xmlString);
                        }
                    }
                    else
                    {
                        string errorMessage = $"unable to compile DnAML-String to XML Metadata for repoElement with id '{repoElement.Id}': {compiler.Error}";
                        LogHelper.Debug(errorMessage);
                        // A compile error throws before anything is written, so the object's files
                        // keep their previous content.
                        throw new Exception(errorMessage);
                    }
                }
                else
                {
                    // An empty merge result is treated as failure, not as a deletion.
                    throw new Exception("dnaMLString is empty");
                }
            }
            catch (DnamlCompilationException dcex)
            {
                LogHelper.Error(dcex);
                // Compilation exceptions are logged again at this level and rethrown to the
                // caller.
                throw dcex;
            }
            catch (System.Exception ex)
            {
                LogHelper.Error(ex);
                // All other failures are logged and rethrown to the caller.
                throw ex;
            }
        }

        private string BuildParentNameFromRepoElement(IndexElement repoElement)
        {
            // A null element has no parent name.
            if (repoElement == null)
                return string.Empty;

            var parentParts = new List<string>();

            // Convert folder structure to parent name
            if (!string.IsNullOrWhiteSpace(repoElement.Folder))
            {
                // Objects under a source use "Source.<SourceName>", all others the folder name
                if (repoElement.Folder.Equals("Source", StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(repoElement.SourceName))
                {
                    // Objects under a source use "Source.<SourceName>". A "Source" folder without
                    // a source name falls through and gives just "Source".
                    parentParts.Add("Source");
                    parentParts.Add(repoElement.SourceName);
                }
                else
                {
                    // Any other folder value is used as the parent name as it is.
                    parentParts.Add(repoElement.Folder);
                }
            }

            if (parentParts.Count > 0)
                return string.Join(".", parentParts);

            // An element without a folder gives an empty parent name.
            return string.Empty;
        }

        /// <summary>
        /// Syncs a whole or partial metadata XML into the repository. It handles sources, folders
        /// and objects in that order, removes objects the input no longer lists unless
        /// syncSingleFile is set, then recomposes and writes Metadata.xml.
        /// </summary>
        public void MergeRepoFromPartialUnsupervisedMetadata(string unsuperMetadataAsXmlString, bool syncSingleFile = false)
        {
            // This check sits outside the try, so a blank input throws ArgumentNullException
            // directly and is not wrapped.
            if (string.IsNullOrWhiteSpace(unsuperMetadataAsXmlString))
                throw new ArgumentNullException(nameof(unsuperMetadataAsXmlString));

            try
            {
                // Wraps the input in a Metadata root, so a fragment holding a single object can be
                // parsed.
                var normalizedUnsuperXml = XmlHelper.EnsureMetadataRoot(unsuperMetadataAsXmlString);

                // The later steps resolve ids against this index and rebuild it after each new
                // source or folder.
                this.InitializeIndex();

                // Malformed XML throws here, and the catch below wraps it as a merge failure.
                var unsuperDoc = XDocument.Parse(normalizedUnsuperXml);
                var root = unsuperDoc.Root;
                if (root == null)
                    throw new ArgumentException("Invalid XML: No root element found");

                // 1. Process Sources first (needed by objects)
                this.ProcessSourcesFromXml(root);

                // 2. Process Folders
                this.ProcessFoldersFromXml(root);

                // 3. Process Objects (both top-level and nested)
                this.ProcessObjectsFromXml(root);

                // 4. Delete orphaned objects from repo that are not in XML
                if (syncSingleFile == false)
                    this.DeleteOrphanedObjectsFromXml(root);

                // 5. Refresh index to get updated state
                this.RefreshIndex();

                // 6. delete cache
                this.DeleteDnAMLCache();

                // 7. Write the metadataXml
                this.ComposeAndWriteMetadataXmlAsync(null, true).GetAwaiter().GetResult();
            }
            catch (DnamlCompilationException dcex)
            {
                // Compilation errors from any step are rethrown as they are, with the stage and
                // payload set by the step that failed.
                LogHelper.Error(dcex);
                throw dcex;
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex);
                // Other failures are wrapped with this stage name and the complete input XML as
                // payload, so WriteDnAMLCompilationErrorFile can dump it.
                throw new DnamlCompilationException(
                    "Failed to merge repository from partial unsupervised metadata",
                    "MergeRepoFromPartialUnsupervisedMetadata",
                    unsuperMetadataAsXmlString,
                    ex);
            }
        }

        private void ProcessSourcesFromXml(XElement root)
        {
            // Only the first top-level Sources element is used, matched by name ignoring case.
            // Sources elements nested deeper are not searched.
            var sourcesElem = root.Elements()
                .FirstOrDefault(e => e.Name.LocalName.Equals("Sources", StringComparison.OrdinalIgnoreCase));

            if (sourcesElem == null)
                return;

            // Only direct Source children count, and their nested elements are not examined.
            var sourceElements = sourcesElem.Elements()
                .Where(e => e.Name.LocalName.Equals("Source", StringComparison.OrdinalIgnoreCase));

            foreach (var sourceElement in sourceElements)
            {
                // Sources are handled one by one, and the first failure stops the rest.
                this.ProcessSingleSource(sourceElement);
            }
        }

        private void ProcessSingleSource(XElement sourceElement)
        {
            try
            {
                string id = sourceElement.AttributeIgnoreCase("Id")?.Value;
                string name = sourceElement.AttributeIgnoreCase("Name")?.Value;
                string sourceType = sourceElement.AttributeIgnoreCase("SourceType")?.Value;

                // A Source element without an Id is skipped, because it cannot be resolved or
                // written back.
                if (string.IsNullOrWhiteSpace(id))
                {
                    LogHelper.Debug("Skipping Source element without Id attribute");
                    return;
                }

                // Create minimal unsupervised XML for this source
                var unsuperElement = new XElement(sourceElement.Name, sourceElement.Attributes());
                // Only the attributes of the element are copied and child elements are dropped.
                // The merge therefore sees a Metadata root holding one bare Source element.
                var unsuperXmlDoc = new XDocument(new XElement("Metadata", unsuperElement));
                var unsuperXml = unsuperXmlDoc.ToString();

                // Resolve existing element
                var existingElement = this._index.ResolveIdToIndexElement(id);
                // Stays null for a source that is created but cannot be resolved afterwards. The
                // merge then runs against nothing stored.
                string supervisedXml = null;

                // An id that resolves to an element of another kind is treated as not found, so a
                // new source file is created.
                if (existingElement != null && existingElement.ElementKind == "Source")
                {
                    supervisedXml = this._index.TryReadXmlContentFromIndexElement(existingElement);
                    if (!string.IsNullOrWhiteSpace(supervisedXml))
                        supervisedXml = XmlHelper.EnsureMetadataRoot(supervisedXml);

                    LogHelper.Debug($"existing source with id '{existingElement.Id}' found and supervised metadata xml read");
                }
                else
                {
                    // A new source needs both a name and a SourceType, because CreateSourceAsync
                    // returns false when either is blank.
                    LogHelper.Debug($"Creating new source: {name} (Type: {sourceType})");

                    // Create new source
                    if (!this.CreateSourceAsync(name, sourceType))
                        throw new Exception($"Failed to create source: {name}");

                    // Refresh to resolve new element
                    this.RefreshIndex();
                    // After creation the index is rebuilt and the id resolved again. If the new
                    // file's id does not match the incoming id, the element stays null and nothing
                    // is written below.
                    existingElement = this._index.ResolveIdToIndexElement(id);

                    // The new file's compiled XML becomes the supervised side of the merge.
                    if (existingElement != null)
                    {
                        supervisedXml = this._index.TryReadXmlContentFromIndexElement(existingElement);
                        if (!string.IsNullOrWhiteSpace(supervisedXml))
                            supervisedXml = XmlHelper.EnsureMetadataRoot(supervisedXml);

                        LogHelper.Debug($"new source created with id '{existingElement.Id}' and supervised metadata xml read");
                    }
                }

                // Merge and compile
                var mergeService = new MergeMetadataXmlDnaML(unsuperXml, supervisedXml);
                // Uses the partial merge variant, unlike objects, which go through the full merge
                // with a parent name.
                var mergedDnaml = mergeService.GetMergedDnaMLStringFromPartialUnsupervisedMetadata();

                // An empty merge result throws, so an empty file is never written.
                if (string.IsNullOrWhiteSpace(mergedDnaml))
                    throw new Exception($"Merge resulted in empty DnAML for source: {id}");

                if (existingElement != null)
                    LogHelper.Debug($"DnAML-Merge completed for repoElement with id '{existingElement.Id}'");

                // Compile
                var parentName = "Sources";
                // Sources compile under the parent name "Sources". Folders, in contrast, compile
                // with no parent name.
                var compiler = new MetadataCompiler.MetadataCompiler(
                    source: mergedDnaml,
                    grammarType: SupportedGrammarType.DnAML,
                    parentName: parentName);

                // The compile output is only written when the compiler reports no error.
                var compiledXml = compiler.GetMetadataAsXmlString();

                if (!string.IsNullOrWhiteSpace(compiler.Error))
                {
                    // The exception carries the merged DnAML as payload, so the exact text that
                    // failed can be dumped.
                    throw new DnamlCompilationException(
                        $"Failed to compile Source {id}: {compiler.Error}",
                        "CompileSource",
                        mergedDnaml);
                }

                if (existingElement != null)
                    LogHelper.Debug($"compilation from DnAML-String to XML Metadata for repoElement with id '{existingElement.Id}' was successful");

                // Write
                if (existingElement != null)
                {
                    // Writes the merged DnAML and the compiled XML to the resolved element's
                    // files.
                    var writtenFile = this._index.TryWriteContentToIndexElement(
                        repoElement: existingElement,
                        dnamlContent: mergedDnaml,
                        xmlContent: compiledXml);
                    // Logs the value that TryWriteContentToIndexElement returned.
                    LogHelper.Debug($"Updated source: {id} -> {writtenFile}");
                }
            }
            catch (DnamlCompilationException dcex)
            {
                LogHelper.Error(dcex);
                // Compilation exceptions are rethrown after logging, which stops the remaining
                // sources.
                throw dcex;
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex);
                // Other failures, including a false result from CreateSourceAsync, are wrapped
                // with the source element as payload.
                throw new DnamlCompilationException(
                    $"Failed to process Source element: {ex.Message}",
                    "ProcessSingleSource",
                    sourceElement.ToString(),
                    ex);
            }
        }

        private void ProcessFoldersFromXml(XElement root)
        {
            // Find all Folder elements (root itself or its direct children)
            var folderElements = new List<XElement>();

            // Check if root itself is a Folder
            var rootIsFolderAttr = root.AttributeIgnoreCase("IsFolder");
            // Only the exact value "1" marks a folder. Values such as "true" or "01" do not.
            if (rootIsFolderAttr != null && rootIsFolderAttr.Value == "1")
            {
                // The root itself counts as a folder when it carries IsFolder="1", for example
                // when a single folder element is passed in.
                folderElements.Add(root);
            }

            // Find nested Folder elements
            var nestedFolders = root.Elements()
                .Where(e =>
                {
                    // Only direct children of the root are checked, so folders nested deeper are
                    // not processed.
                    var isFolderAttr = e.AttributeIgnoreCase("IsFolder");
                    return isFolderAttr != null && isFolderAttr.Value == "1";
                });

            // If the root and one of its children are both folders, both are processed.
            folderElements.AddRange(nestedFolders);

            foreach (var folderElement in folderElements)
            {
                // Each folder is created or merged before any objects are processed, so objects
                // can find their parent folder.
                this.ProcessSingleFolder(folderElement);
            }
        }

        private void ProcessSingleFolder(XElement folderElement)
        {
            try
            {
                string id = folderElement.AttributeIgnoreCase("Id")?.Value;
                // A folder without a Name falls back to its Id, and CreateFolderAsync then names
                // the file after the id.
                string name = folderElement.AttributeIgnoreCase("Name")?.Value ?? id;

                // An element without an Id is skipped, even when it has a Name.
                if (string.IsNullOrWhiteSpace(id))
                {
                    LogHelper.Debug("Skipping Folder element without Id attribute");
                    return;
                }

                // Create minimal unsupervised XML for this folder
                var unsuperElement = new XElement(folderElement.Name, folderElement.Attributes());
                // Copies only the attributes of the folder. Child objects are handled separately
                // by ProcessObjectsFromXml.
                var unsuperXmlDoc = new XDocument(new XElement("Metadata", unsuperElement));
                var unsuperXml = unsuperXmlDoc.ToString();

                // Resolve existing element
                var existingElement = this._index.ResolveIdToIndexElement(id);
                string supervisedXml = null;

                // Only an element of kind "Folder" counts as existing. Any other kind triggers
                // creation.
                if (existingElement != null && existingElement.ElementKind == "Folder")
                {
                    supervisedXml = this._index.TryReadXmlContentFromIndexElement(existingElement);
                    if (!string.IsNullOrWhiteSpace(supervisedXml))
                        supervisedXml = XmlHelper.EnsureMetadataRoot(supervisedXml);

                    // The stored folder XML, now with a Metadata root, becomes the supervised side
                    // of the merge.
                    LogHelper.Debug($"existing folder with id '{existingElement.Id}' found and supervised metadata xml read");
                }
                else
                {
                    // A folder file that already exists but did not resolve makes
                    // CreateFolderAsync return false, which throws below.
                    LogHelper.Debug($"Creating new folder: {name}");

                    // Create new folder
                    if (!this.CreateFolderAsync(name))
                        throw new Exception($"Failed to create folder: {name}");

                    // Refresh to resolve new element
                    this.RefreshIndex();
                    // The index is rebuilt so the new folder file can be resolved. If the id still
                    // does not match, nothing is written.
                    existingElement = this._index.ResolveIdToIndexElement(id);

                    if (existingElement != null)
                    {
                        supervisedXml = this._index.TryReadXmlContentFromIndexElement(existingElement);
                        if (!string.IsNullOrWhiteSpace(supervisedXml))
                            supervisedXml = XmlHelper.EnsureMetadataRoot(supervisedXml);

                        LogHelper.Debug($"new folder created with id '{existingElement.Id}' and supervised metadata xml read");
                    }
                }

                // Merge and compile
                var mergeService = new MergeMetadataXmlDnaML(unsuperXml, supervisedXml);
                // Uses the partial merge, so only the folder's own attributes take part.
                var mergedDnaml = mergeService.GetMergedDnaMLStringFromPartialUnsupervisedMetadata();

                // An empty merge result throws and leaves the folder files unchanged.
                if (string.IsNullOrWhiteSpace(mergedDnaml))
                    throw new Exception($"Merge resulted in empty DnAML for folder: {id}");

                if (existingElement != null)
                    LogHelper.Debug($"DnAML-Merge completed for repoElement with id '{existingElement.Id}'");

                // Compile
                var compiler = new MetadataCompiler.MetadataCompiler(
                    source: mergedDnaml,
                    grammarType: SupportedGrammarType.DnAML);

                // Folders compile without a parent name, unlike sources, which compile under
                // "Sources".
                var compiledXml = compiler.GetMetadataAsXmlString();

                if (!string.IsNullOrWhiteSpace(compiler.Error))
                {
                    // The exception carries the merged DnAML as payload for the error dump.
                    throw new DnamlCompilationException(
                        $"Failed to compile Folder {id}: {compiler.Error}",
                        "CompileFolder",
                        mergedDnaml);
                }

                if (existingElement != null)
                    LogHelper.Debug($"compilation from DnAML-String to XML Metadata for repoElement with id '{existingElement.Id}' was successful");

                // Write
                if (existingElement != null)
                {
                    // The merged DnAML and the compiled XML are written to the folder's files.
                    var writtenFile = this._index.TryWriteContentToIndexElement(
                        repoElement: existingElement,
                        dnamlContent: mergedDnaml,
                        xmlContent: compiledXml);
                    // Logs the value that the write returned.
                    LogHelper.Debug($"Updated folder: {id} -> {writtenFile}");
                }
            }
            catch (DnamlCompilationException dcex)
            {
                LogHelper.Error(dcex);
                // Rethrown after logging, which stops the remaining folders.
                throw dcex;
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex);
                // Other failures are wrapped with the folder element as payload.
                throw new DnamlCompilationException(
                    $"Failed to process Folder element: {ex.Message}",
                    "ProcessSingleFolder",
                    folderElement.ToString(),
                    ex);
            }
        }

        /// <summary>
        /// Objects are found at any depth, under Sources, folders or the root. Objects nested
        /// inside another Object are skipped, so each is merged as part of its outer object.
        /// </summary>
        private void ProcessObjectsFromXml(XElement root)
        {
            // Find all Object elements, only at top-level
            var objectElements = root.Descendants("Object")
                .Where(o => o.Name.LocalName.Equals("Object", StringComparison.OrdinalIgnoreCase) &&
                           !o.Ancestors("Object").Any()); // Only top-level objects

            foreach (var objectElement in objectElements)
            {
                // Each object goes through the full single-object merge. The first failure stops
                // the rest.
                this.ProcessSingleObject(objectElement);
            }
        }

        private void ProcessSingleObject(XElement objectElement)
        {
            try
            {
                // The id may be replaced below by the corrected one.
                string id = objectElement.AttributeIgnoreCase("Id")?.Value;

                // An object without an Id is skipped without any error.
                if (string.IsNullOrWhiteSpace(id))
                {
                    LogHelper.Debug("Skipping Object element without Id attribute");
                    return;
                }

                /////////////
                // validate the id and repair, if needed
                string alias = objectElement.AttributeIgnoreCase("CatalogName")?.Value;
                string schema = objectElement.AttributeIgnoreCase("SchemaName")?.Value;
                // The SourceName attribute is used as the parent when the id is checked.
                string source = objectElement.AttributeIgnoreCase("SourceName")?.Value;
                // Converted to an XmlElement because ValidateAndCorrectObjectId works on that
                // type.
                var objectElem = XmlHelper.ToXmlElement(objectElement);
                // When the id was corrected, both the id and the element are taken from the
                // corrected copy, so the merge sees the repaired id.
                if (DnamlUtilities.ValidateAndCorrectObjectId(objectElem, source) == true)
                {
                    // Reads the corrected id back from the converted element.
                    id = objectElem.GetAttributeValueIgnoreCase("Id");
                    // Replaces the element with the corrected copy, so the repaired id is merged.
                    objectElement = XmlHelper.ToXElement(objectElem);
                }

                // Log for debugging
                if (!string.IsNullOrWhiteSpace(alias))
                {
                    // Logged only when a catalog is present.
                    LogHelper.Debug($"Processing object {id} with Catalog: {alias}, Schema: {schema}");
                }

                // Create XML document with just this object as unsupervised metadata
                var unsuperXmlDoc = new XDocument(new XElement("Metadata", new XElement(objectElement)));
                // Wraps a copy of the element, including its children, in a Metadata root. This is
                // the input form MergeRepoObjectFromUnsupervisedMetadata expects.
                var unsuperXml = unsuperXmlDoc.ToString();

                // Use the existing method that handles creation
                this.MergeRepoObjectFromUnsupervisedMetadata(unsuperXml, null, null);

                // Reached only when the merge did not throw.
                LogHelper.Debug($"Processed object: {id}");
            }
            catch (DnamlCompilationException dcex)
            {
                LogHelper.Error(dcex);
                // Rethrown after logging, which stops the remaining objects.
                throw dcex;
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex);
                // Other failures are wrapped with the object element as payload.
                throw new DnamlCompilationException(
                    $"Failed to process Object element: {ex.Message}",
                    "ProcessSingleObject",
                    objectElement.ToString(),
                    ex);
            }
        }

        /// <summary>
        /// Deletes repository objects whose source or folder appears in the input but which the
        /// input itself no longer lists. Objects under parents that the input does not mention are
        /// left alone.
        /// </summary>
        private void DeleteOrphanedObjectsFromXml(XElement root)
        {
            try
            {
                // Collect all Source IDs and Names from XML
                var xmlSourceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Find Sources element
                var sourcesElem = root.Elements().FirstOrDefault(e => e.Name.LocalName.Equals("Sources", StringComparison.OrdinalIgnoreCase));
                // Without a Sources element, no source-owned object can be considered orphaned.
                if (sourcesElem != null)
                {
                    // Only direct Source children of the first Sources element are collected,
                    // matching ProcessSourcesFromXml.
                    foreach (var sourceElem in sourcesElem.Elements().Where(e => e.Name.LocalName.Equals("Source", StringComparison.OrdinalIgnoreCase)))
                    {
                        string id = sourceElem.AttributeIgnoreCase("Id")?.Value;
                        string name = sourceElem.AttributeIgnoreCase("Name")?.Value;

                        // Source ids are collected so they can be compared with each object's
                        // source id.
                        if (!string.IsNullOrWhiteSpace(id))
                            xmlSourceIds.Add(id);

                        // The normalized name goes into the same set as the Id, so a repository
                        // source id equal to either form matches.
                        if (!string.IsNullOrWhiteSpace(name))
                            xmlSourceIds.Add(DnamlUtilities.NormalizeSourceKey(name));  // Also add normalized name
                    }
                }

                // Collect all Folder IDs from XML
                var xmlFolderIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Only direct children of the root count here. A root that is itself a folder is
                // handled by ProcessFoldersFromXml but does not enter this set.
                var folderElements = root.Elements().Where(e =>
                {
                    var isFolderAttr = e.AttributeIgnoreCase("IsFolder");
                    return isFolderAttr != null && isFolderAttr.Value == "1";
                });

                foreach (var folderElem in folderElements)
                {
                    // A folder without an Id cannot make its objects orphans.
                    string id = folderElem.AttributeIgnoreCase("Id")?.Value;
                    if (!string.IsNullOrWhiteSpace(id))
                        xmlFolderIds.Add(id);
                }

                // Collect all Object IDs from XML, and NormalizeId in case of object is under a source
                var xmlObjectIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Same top-level rule as ProcessObjectsFromXml, so ids of nested objects are not
                // collected.
                foreach (var objElem in root.Descendants()
                    .Where(e => e.Name.LocalName.Equals("Object", StringComparison.OrdinalIgnoreCase) &&
                               !e.Ancestors().Any(a => a.Name.LocalName.Equals("Object", StringComparison.OrdinalIgnoreCase))))
                {
                    string id = objElem.AttributeIgnoreCase("Id")?.Value;
                    string parentName = objElem.AttributeIgnoreCase("SourceName")?.Value;

                    // validate the id and repair, if needed
                    var objectElem = XmlHelper.ToXmlElement(objElem);
                    // Ids are corrected the same way ProcessSingleObject corrects them, so the set
                    // holds the ids the merge actually used.
                    if (DnamlUtilities.ValidateAndCorrectObjectId(objectElem, parentName) == true)
                    {
                        // Takes the corrected id in place of the original attribute value.
                        id = objectElem.GetAttributeValueIgnoreCase("Id");
                    }

                    // An object without an Id is not added, so the set has no blank entries.
                    if (!string.IsNullOrWhiteSpace(id))
                        xmlObjectIds.Add(id);
                }

                // Find orphaned objects in repo: objects of a source or folder contained in the XML
                var orphanedObjects = new List<(string uid, string file, string xml, string parent, string catalog, string schema, string alias, string sourceId, DateTime lastMod)>();

                // Checks every object in the index, including objects just created by
                // ProcessObjectsFromXml.
                foreach (var obj in this._index.GetObjects())
                {
                    // An object only becomes a candidate when its owning source or folder is in
                    // the input.
                    bool isOrphaned = false;

                    // Check if object belongs to a source contained in the XML
                    if (!string.IsNullOrWhiteSpace(obj.Rest.Item1) &&  // obj.SourceId
                        obj.Folder.Equals("Source", StringComparison.OrdinalIgnoreCase) &&
                        xmlSourceIds.Contains(obj.Rest.Item1))
                    {
                        // An object under a source counts only when the folder value is "Source"
                        // and its source id is among the input's sources.
                        isOrphaned = true;
                    }
                    // Check if object belongs to a folder contained in the XML
                    else if (!string.IsNullOrWhiteSpace(obj.Folder) &&
                        xmlFolderIds.Contains(obj.Folder))
                    {
                        // An object under a folder counts when that folder's id appears in the
                        // input.
                        isOrphaned = true;
                    }

                    // Check if object itself is not in XML
                    if (isOrphaned && !xmlObjectIds.Contains(obj.Id))
                    {
                        // For example, the input lists source Crm with objects A and B. Repository
                        // object C under Crm is deleted, while object D under an unlisted source
                        // stays.
                        orphanedObjects.Add(obj);
                        // The log entry names the object and its catalog, or "none" when it has no
                        // catalog.
                        LogHelper.Debug($"Marked for deletion: {obj.Id} (Catalog: {obj.Catalog ?? "none"}, not in XML)");
                    }
                }

                // Delete orphaned objects and their references
                foreach (var obj in orphanedObjects)
                {
                    // Deletions run after the scan finishes, so RemoveObjectFromIndex is not
                    // called while GetObjects is being enumerated.
                    this.DeleteObjectAndReferences(obj);
                }

                if (orphanedObjects.Count > 0)
                {
                    // Only logged when at least one object was removed.
                    LogHelper.Debug($"Deleted {orphanedObjects.Count} orphaned object(s)");
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex);
                // Any failure is wrapped with the whole input root as payload.
                throw new DnamlCompilationException(
                    "Failed to delete orphaned objects",
                    "DeleteOrphanedObjectsFromXml",
                    root.ToString(),
                    ex);
            }
        }

        private void DeleteObjectAndReferences((string uid, string file, string xml, string parent,
                                               string catalog, string schema, string alias, string sourceId, DateTime lastMod) obj)
        {
            try
            {
                // Find and clean up references from other objects
                var references = this._index.FindReferences(obj.uid, exactMatch: true);

                // Each referring file is cleaned on its own. Its XML has Origins and References
                // entries to the object removed, and its DnAML is remerged and recompiled.
                foreach (var reference in references)
                {
                    // The per-file try means one failing file is logged and skipped while the
                    // others are still cleaned.
                    try
                    {
                        // Skip if the reference is from the same file being deleted
                        if (string.Equals(reference.File, obj.file, StringComparison.OrdinalIgnoreCase))
                            continue;

                        // The cleanup works on the compiled XML next to the referring .dnaml file.
                        var xmlPath = Path.ChangeExtension(reference.File, ".xml");
                        if (!File.Exists(xmlPath))
                        {
                            LogHelper.Debug($"XML file not found for reference cleanup: {xmlPath}");
                            // A referring file without compiled XML is skipped and keeps its
                            // reference.
                            continue;
                        }

                        // Wrapped in a Metadata root so it has the same shape as the merge inputs
                        // elsewhere.
                        string currentXml = File.ReadAllText(xmlPath, Encoding.UTF8);
                        currentXml = XmlHelper.EnsureMetadataRoot(currentXml);
                        LogHelper.Debug($"supervised xml metadata read from the file '{xmlPath}'");

                        var doc = new XmlDocument();
                        // Loaded as an XmlDocument because the removal helpers use XPath queries.
                        doc.LoadXml(currentXml);

                        // Check and remove origin references from origins
                        bool hasChange = this.RemoveOriginReferencesFromXml(doc, obj.uid);

                        // Remove references block from xml, if it exists
                        hasChange |= this.RemoveReferenceBlocksFromXml(doc, obj.uid);

                        // Files that mention the id only in places the two helpers do not look are
                        // left unchanged.
                        if (hasChange == false)
                        {
                            LogHelper.Debug($"No references to {obj.uid} found in {reference.File}");
                            continue;
                        }
                        else
                        {
                            // Logged once per file, however many references were removed.
                            LogHelper.Debug($"Origin or references: The deleted object with ID '{obj.uid}' has been removed.");
                        }

                        /////////////
                        // Merge and write back

                        var mergeService = new MergeMetadataXmlDnaML(doc.OuterXml, currentXml);
                        // The cleaned document is the unsupervised side and the file's original
                        // XML the supervised side. The merge output is what is written back.
                        var mergedDnaml = mergeService.GetMergedDnaMLStringFromPartialUnsupervisedMetadata();

                        // An empty merge result only skips this log entry, and the compile below
                        // still runs.
                        if (!string.IsNullOrWhiteSpace(mergedDnaml))
                        {
                            LogHelper.Debug($"DnAML-Merge completed for file '{reference.File}'");
                        }

                        // Compile again after removing reference
                        var parentName = this._index.ResolveFileToParentName(reference.File);
                        // Compiled under the parent name the index derives for the referring file,
                        // so it stays in place.
                        var compiler = new MetadataCompiler.MetadataCompiler(
                            source: mergedDnaml,
                            grammarType: SupportedGrammarType.DnAML,
                            parentName: parentName);

                        var compiledXml = compiler.GetMetadataAsXmlString();

                        if (!string.IsNullOrWhiteSpace(compiler.Error))
                        {
                            // When recompiling fails, both files of the referring object stay
                            // untouched and it keeps the reference.
                            LogHelper.Debug($"Warning: Failed to recompile after removing reference in {reference.File}: {compiler.Error}");
                            continue;
                        }

                        LogHelper.Debug($"compilation from DnAML-String to XML Metadata for file '{reference.File}' was successful");

                        // The DnAML is written before the XML. A failure between the two writes is
                        // caught per reference and logged.
                        File.WriteAllText(reference.File, mergedDnaml, Encoding.UTF8);
                        File.WriteAllText(xmlPath, compiledXml, Encoding.UTF8);

                        LogHelper.Debug($"Removed references to {obj.uid} from {reference.File}");
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error(ex);
                    }
                }

                // Remove object from index
                this._index.RemoveObjectFromIndex(obj.uid);

                // Delete object DnAML file
                if (!string.IsNullOrWhiteSpace(obj.file) && File.Exists(obj.file))
                {
                    // The object's own files are deleted only after references to it are cleaned
                    // and it has left the index. The cache is cleared later by the calling merge.
                    File.Delete(obj.file);
                    LogHelper.Debug($"Deleted DnAML file: {obj.file}");
                }

                // Delete object XML file
                if (!string.IsNullOrWhiteSpace(obj.xml) && File.Exists(obj.xml))
                {
                    File.Delete(obj.xml);
                    // The XML path comes from the index entry, not from changing the extension.
                    LogHelper.Debug($"Deleted XML file: {obj.xml}");
                }

                // Clean up empty parent directories
                this.CleanupEmptyDirectories(obj.file);
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex);
                // Failures in the index or the file system are logged and rethrown, which stops
                // further deletions.
                throw;
            }
        }

        private void CleanupEmptyDirectories(string deletedFilePath)
        {
            // A blank path means there is no directory to clean.
            if (string.IsNullOrWhiteSpace(deletedFilePath))
                return;

            // Starts at the directory that held the deleted file.
            var directory = Path.GetDirectoryName(deletedFilePath);

            // Walks upward, deleting each directory that is now empty, and stops at the first one
            // that is not empty or is named Objects.
            while (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory))
            {
                // Don't delete the Objects folder
                if (Path.GetFileName(directory).Equals("Objects", StringComparison.OrdinalIgnoreCase))
                    break;

                try
                {
                    // Both files and subdirectories are counted, so a directory holding only empty
                    // subdirectories is kept.
                    var files = Directory.GetFiles(directory, "*.*", SearchOption.TopDirectoryOnly);
                    var subdirs = Directory.GetDirectories(directory, "*", SearchOption.TopDirectoryOnly);

                    // Delete directory only if it's empty
                    if (files.Length == 0 && subdirs.Length == 0)
                    {
                        // A non-recursive delete, so a directory that gained content since the
                        // check makes the call throw, and cleanup then stops.
                        Directory.Delete(directory, false);
                        LogHelper.Debug($"Deleted empty directory: {directory}");

                        // Move up to parent directory
                        directory = Path.GetDirectoryName(directory);
                    }
                    else
                    {
                        // Directory not empty, stop cleanup
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // Failures only end the cleanup and are logged at debug level, never thrown.
                    LogHelper.Debug($"Could not delete directory {directory}: {ex.Message}");
                    break;
                }
            }
        }

        /// <summary>
        /// Removes from one document every origin link to the given object id, both Object entries
        /// under Origins and OriginId attributes. Returns whether either was found.
        /// </summary>
        private bool RemoveOriginReferencesFromXml(XmlDocument xmlDoc, string objectIdToRemove)
        {
            bool hasChange = false;

            try
            {
                // Find and remove Origin references to the deleted object
                var originNodes = xmlDoc.SelectNodes($"//Origins/Object[@Id='{objectIdToRemove}']");
                // Matches Object entries with this Id under any Origins element in the document.
                if (originNodes != null)
                {
                    // Create a copy of the list to avoid modifying during iteration
                    var nodesToRemove = new List<XmlNode>();
                    foreach (XmlNode node in originNodes)
                    {
                        nodesToRemove.Add(node);
                    }

                    foreach (var node in nodesToRemove)
                    {
                        // Removing a node marks the document as changed.
                        node.ParentNode?.RemoveChild(node);
                        hasChange = true;
                        LogHelper.Debug($"Removed Origin reference to {objectIdToRemove}");
                    }

                    // If Origins block is now empty, remove it
                    var emptyOrigins = xmlDoc.SelectNodes("//Origins[not(Object)]");
                    // Removes every Origins element without Object children, including ones that
                    // were already empty. Such removals alone do not mark the document as changed.
                    if (emptyOrigins != null)
                    {
                        foreach (XmlNode origins in emptyOrigins)
                        {
                            origins.ParentNode?.RemoveChild(origins);
                            LogHelper.Debug($"Removed empty Origins block");
                        }
                    }
                }

                // Also check for OriginId attribute on any object
                var objectNodesWithOrigin = xmlDoc.SelectNodes($"//*[@OriginId='{objectIdToRemove}']");
                // Also covers elements that refer to the object through an OriginId attribute, not
                // an Origins block.
                if (objectNodesWithOrigin != null)
                {
                    foreach (XmlNode node in objectNodesWithOrigin)
                    {
                        if (node is XmlElement element)
                        {
                            // Only the attribute is removed. The element itself stays.
                            element.RemoveAttribute("OriginId");
                            hasChange = true;
                            LogHelper.Debug($"Removed OriginId attribute pointing to {objectIdToRemove}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not thrown. Removals made before the error stay, and the
                // flag reports them.
                LogHelper.Error(ex);
            }

            // The caller uses this flag to decide whether the referring file must be remerged and
            // rewritten.
            return (hasChange);
        }


        /// <summary>
        /// Removes Reference elements that name the object on either side, as PrimaryObjectId or
        /// ForeignObjectId, and returns whether any were found.
        /// </summary>
        private bool RemoveReferenceBlocksFromXml(XmlDocument xmlDoc, string objectIdToRemove)
        {
            bool hasChange = false;

            try
            {
                // Remove Reference blocks that reference the deleted object

                var referencesNodes = xmlDoc.SelectNodes($"//Reference[@PrimaryObjectId='{objectIdToRemove}' or @ForeignObjectId='{objectIdToRemove}']");

                // Every matching Reference is removed, wherever it sits in the document.
                if (referencesNodes != null)
                {
                    // Create a copy of the list to avoid modifying during iteration
                    var nodesToRemove = new List<XmlNode>();

                    foreach (XmlNode node in referencesNodes)
                    {
                        nodesToRemove.Add(node);
                    }

                    foreach (var node in nodesToRemove)
                    {
                        node.ParentNode?.RemoveChild(node);
                        // Each removed block marks the document as changed.
                        hasChange = true;
                        LogHelper.Debug($"Removed Reference block referencing {objectIdToRemove}");
                    }

                    /////////////
                    // If References block is now empty, remove it

                    var emptyReferences = xmlDoc.SelectNodes("//References[not(Reference)]");

                    // Removes every References element left without Reference children. On their
                    // own, such removals do not mark the document as changed.
                    if (emptyReferences != null)
                    {
                        foreach (XmlNode references in emptyReferences)
                        {
                            references.ParentNode?.RemoveChild(references);
                            LogHelper.Debug($"Removed empty References block");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not thrown. The flag still reports any blocks removed
                // before the error.
                LogHelper.Error(ex);
            }

            // Combined with the origin result by the caller to decide whether the file is
            // rewritten.
            return hasChange;
        }


        #endregion
    }
}
