/*
 * Keeps an in-memory index of DnAML files below one root: objects under Objects (each with a
 * same-named .xml), folders and sources under Folders and Sources, and one Glossary.dnaml. Build
 * scans the disk once. After that, changes go through its own methods, which create files, save
 * content with backup and restore, rename ids while patching references, and re-read entries.
 * Three case-insensitive lookups by folder, source name and catalog copy the object tuples and
 * must change whenever the object list does. Public methods take a reader/writer lock around
 * private Internal methods that assume it is held, and tree builders turn the index into display
 * nodes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using MetadataCompiler;
using Utilities;
using Utilities.Logging;
using JaldeDor.Models;

namespace JaldeDor.Data
{
    /// <summary>
    /// Every public method calls ThrowIfDisposed before touching the lock, so after Dispose each
    /// one throws ObjectDisposedException. Internal methods call one another freely under one write
    /// lock. A thread holding the read lock must not call a write-locking public method, because
    /// ReaderWriterLockSlim does not upgrade a read lock to a write lock, even with recursion
    /// enabled.
    /// </summary>
    public sealed class DnamlIndex : IDisposable
    {
        /// <summary>
        /// Root directory given to Build. Every path the index creates or looks up (Objects,
        /// Folders, Sources, Glossary.dnaml, dnaml.cache) is combined from it, so the stored file
        /// paths are absolute only when this value is.
        /// </summary>
        private readonly string _root;
        /// <summary>
        /// Main object list, one entry per object .dnaml file found by Build or created later. Each
        /// tuple holds the id, the .dnaml and .xml paths, the folder, catalog, schema and object
        /// name, and a nested pair of the normalized source name and the write time. Ids are
        /// compared case-insensitively everywhere, and lookups scan this list linearly. Tuples are
        /// value types, so replacing an entry here does not change the copies held in the three
        /// lookup dictionaries.
        /// </summary>
        private readonly List<(string id, string file, string xmlFile, string folder, string catalog, string schema, string objectName, (string sourceName, DateTime lastWriteTime) rest)> _objects = new();
        private readonly List<(string id, string file, string xmlFile, string folderName, DateTime lastWriteTime)> _folders = new();
        private readonly List<(string id, string file, string xmlFile, string sourceName, string sourceType, DateTime lastWriteTime)> _sources = new();
        /// <summary>
        /// Objects grouped by their folder value, ignoring case. Build adds every object with a
        /// non-blank folder, including those in folder "Source", and AddObjectToRelationsInternal
        /// adds both kinds as well. BuildFoldersTree reads it with a folder entry's id as key, so
        /// an object shows under a folder only when its folder value matches that id.
        /// </summary>
        private readonly Dictionary<string, List<(string id, string file, string xmlFile, string folder, string catalog, string schema, string objectName, (string sourceName, DateTime lastWriteTime) rest)>> _objectsByFolder = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Objects grouped by normalized source name. Build fills it only for objects whose folder
        /// is "Source" and whose source name is set. AddObjectToRelationsInternal adds any object
        /// with a source name. GetObjectsForSourceNameInternal and BuildSourcesTree read it.
        /// </summary>
        private readonly Dictionary<string, List<(string id, string file, string xmlFile, string folder, string catalog, string schema, string objectName, (string sourceName, DateTime lastWriteTime) rest)>> _objectsBySourceName = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Objects grouped by catalog. The key is "sourceName.catalog" when the object has a source
        /// name and the bare catalog otherwise: source Crm with catalog Sales gives "Crm.Sales",
        /// and catalog Sales alone gives "Sales". Every writer, remover and
        /// GetObjectsForCatalogInternal must build the key the same way, or entries are not found
        /// or not removed.
        /// </summary>
        private readonly Dictionary<string, List<(string id, string file, string xmlFile, string folder, string catalog, string schema, string objectName, (string sourceName, DateTime lastWriteTime) rest)>> _objectsByCatalog = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The single glossary entry. It stays the default tuple (null strings, default time) until
        /// Build indexes Glossary.dnaml, which Build creates when missing. Renames and refreshes
        /// replace it as a whole.
        /// </summary>
        private (string id, string file, string xmlFile, string name, DateTime lastWriteTime) _glossary;
        /// <summary>
        /// Path of dnaml.cache under the root. The shown code only deletes this file: when a folder
        /// or source file is auto-created, and when DeleteDnAMLCache is called.
        /// </summary>
        private readonly string _cacheFilePath;
        /// <summary>
        /// Set once by Dispose and checked by ThrowIfDisposed at the start of each public method.
        /// It is read and written outside the lock.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Guards every collection above. Recursion is allowed, so a thread already holding the
        /// write lock may enter it again. Public read methods take the read lock; methods that
        /// create, rename, remove, refresh or save take the write lock.
        /// </summary>
        private readonly System.Threading.ReaderWriterLockSlim _lock = new(System.Threading.LockRecursionPolicy.SupportsRecursion);

        /// <summary>
        /// Private, so Build is the only way to get an instance. It stores the root and derives the
        /// cache path, but reads nothing from disk.
        /// </summary>
        private DnamlIndex(string root)
        {
            _root = root;
            _cacheFilePath = Path.Combine(_root, "dnaml.cache");
        }

        /// <summary>
        /// Builds a snapshot of objects, folders, sources and the glossary from *.dnaml files.
        /// </summary>
        public static DnamlIndex Build(string root)
        {
            // Null, empty and whitespace-only roots are all rejected with ArgumentNullException.
            // Build runs without the lock because no other thread can see the instance until it is
            // returned.
            if (string.IsNullOrWhiteSpace(root))
                throw new ArgumentNullException(nameof(root));

            var idx = new DnamlIndex(root);

            // ---- Build Objects ----
            var objects = Path.Combine(root, "Objects");
            // A missing Objects directory leaves the object list empty rather than failing. The
            // same holds for Folders and Sources below.
            if (Directory.Exists(objects))
            {
                // Objects are searched recursively because they sit in nested folder, schema,
                // source and catalog directories, for example Objects/Finance/dbo/Customer.dnaml
                // as laid out by CreateObjectUnderFolderInternal.
                foreach (var dnamlFile in Directory.EnumerateFiles(objects, "*.dnaml", SearchOption.AllDirectories))
                {
                    // The metadata file is the sibling with the same name and an .xml extension.
                    // It may be absent, in which case the fields come from the path alone.
                    var xmlFile = Path.ChangeExtension(dnamlFile, ".xml");
                    string id = null;
                    string folder = null, catalog = null, schema = null, objectName = null, sourceName = null;

                    // Try to read from Xml first
                    if (File.Exists(xmlFile))
                    {
                        // Metadata from the XML wins over the path. A read or parse exception is
                        // only logged at debug level. Fields assigned before the exception keep
                        // their values, and a blank id sends the entry to the path parse below.
                        try
                        {
                            var xmlContent = File.ReadAllText(xmlFile, Encoding.UTF8);
                            var xmlInfo = DnamlUtilities.ExtractObjectInfoFromXmlString(xmlContent);
                            id = xmlInfo.Id;
                            folder = xmlInfo.Folder;
                            catalog = xmlInfo.Catalog;
                            schema = xmlInfo.Schema;
                            objectName = xmlInfo.ObjectName;
                            sourceName = DnamlUtilities.NormalizeSourceKey(DnamlUtilities.TryReadObjectSourceNameFromXmlString(xmlContent));
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Debug($"Failed to read XML for {dnamlFile}: {ex.Message}");
                        }
                    }

                    // Fallback am Path if Xml not filled
                    if (string.IsNullOrWhiteSpace(id))
                    {
                        // Runs only when the XML gave no usable id. The id then always comes from
                        // the path, but each other field is taken from the path only when the XML
                        // left it null. An empty string from the XML is kept, because ?? tests for
                        // null only.
                        var pathInfo = DnamlUtilities.ParseObjectIdFromPath(dnamlFile);
                        id = pathInfo.Id;
                        folder = folder ?? pathInfo.Folder;
                        catalog = catalog ?? pathInfo.Catalog;
                        schema = schema ?? pathInfo.Schema;
                        objectName = objectName ?? pathInfo.ObjectName;
                    }

                    // A file for which neither the XML nor the path yields an id is left out of
                    // the index entirely, so ResolveIdToFile, renames and the tree never see it.
                    if (!string.IsNullOrWhiteSpace(id))
                    {
                        // Get last write time from both dnaml and xml files (use most recent)
                        var lastWriteTime = FileHelper.GetLastWriteTime(dnamlFile, xmlFile);
                        idx._objects.Add((id, dnamlFile, xmlFile, folder, catalog, schema, objectName, (sourceName, lastWriteTime)));
                    }
                }
            }

            // ---- Build Folders ----
            var foldersDir = Path.Combine(root, "Folders");
            if (Directory.Exists(foldersDir))
            {
                // Folders are flat: only files directly in Folders are indexed, and subdirectories
                // are ignored. Sources below follow the same rule.
                foreach (var dnamlFile in Directory.EnumerateFiles(foldersDir, "*.dnaml", SearchOption.TopDirectoryOnly))
                {
                    var xmlFile = Path.ChangeExtension(dnamlFile, ".xml");
                    // Use filename as fallback ID
                    var fileId = Path.GetFileNameWithoutExtension(dnamlFile);
                    // The id comes from the XML when one can be read, otherwise from the file
                    // name. For Folders/Finance.dnaml without XML, the id and the stored folder
                    // name are both "Finance".
                    var id = DnamlUtilities.TryExtractIdFromXmlFile(xmlFile) ?? fileId;
                    // Get last write time from both dnaml and xml files (use most recent)
                    var lastWriteTime = FileHelper.GetLastWriteTime(dnamlFile, xmlFile);
                    idx._folders.Add((id, dnamlFile, xmlFile, id, lastWriteTime));
                }
            }

            // ---- Build Sources ----
            var sourcesDir = Path.Combine(root, "Sources");
            if (Directory.Exists(sourcesDir))
            {
                foreach (var dnamlFile in Directory.EnumerateFiles(sourcesDir, "*.dnaml", SearchOption.TopDirectoryOnly))
                {
                    var xmlFile = Path.ChangeExtension(dnamlFile, ".xml");
                    // Use filename as fallback ID
                    var fileId = Path.GetFileNameWithoutExtension(dnamlFile);
                    var id = DnamlUtilities.TryExtractIdFromXmlFile(xmlFile) ?? fileId;
                    // The source type is read from the XML file and may be null. The source name
                    // on the next line is whatever GetSourceNameFromId returns for the id, and it
                    // is stored without NormalizeSourceKey, unlike object source names.
                    var sourceType = DnamlUtilities.TryExtractSourceTypeFromXmlFile(xmlFile);
                    // Source is, for now, Folder / SourceName (since SOURCE uses Folder grammar in DNAML)
                    var sourceName = DnamlUtilities.GetSourceNameFromId(id);
                    // Get last write time from both dnaml and xml files (use most recent)
                    var lastWriteTime = FileHelper.GetLastWriteTime(dnamlFile, xmlFile);
                    idx._sources.Add((id, dnamlFile, xmlFile, sourceName, sourceType, lastWriteTime));
                }
            }

            // ---- Ensure Glossary.dnaml exists ----
            var glossaryFile = Path.Combine(root, "Glossary.dnaml");
            // A missing glossary is created before indexing: an empty GLOSSARY block is compiled
            // to XML, and both files are written. Any exception from the compiler or the write
            // escapes Build, so no index is returned.
            if (!File.Exists(glossaryFile))
            {
                // The doubled braces are escapes in the interpolated string. With a CRLF newline
                // the text is "GLOSSARY ", a line break, "{", a line break and "}".
                var defaultGlossaryContent = $"GLOSSARY {Environment.NewLine}{{{Environment.NewLine}}}";
                // The compiler is given the DNAML grammar and no folder or other context. Its XML
                // output is written beside the .dnaml by WriteContentToDnAMLFile.
                var compiler = new MetadataCompiler.MetadataCompiler(defaultGlossaryContent, MetadataCompiler.SupportedGrammarType.DNAML, null, null, null, null);
                var defaultXmlString = compiler.GetMetadataAsXmlString();
                DnamlUtilities.WriteContentToDnAMLFile(glossaryFile, defaultGlossaryContent, defaultXmlString);
            }

            // ---- Build Glossary ----
            if (File.Exists(glossaryFile))
            {
                // The glossary id comes from its XML, or else the file name "Glossary". The stored
                // name is always the file name.
                var xmlFile = Path.ChangeExtension(glossaryFile, ".xml");
                // Use filename as fallback ID
                var fileId = Path.GetFileNameWithoutExtension(glossaryFile);
                var id = DnamlUtilities.TryExtractIdFromXmlFile(xmlFile) ?? fileId;
                // Get last write time from both dnaml and xml files (use most recent)
                var lastWriteTime = FileHelper.GetLastWriteTime(glossaryFile, xmlFile);
                idx._glossary = (id, glossaryFile, xmlFile, fileId, lastWriteTime);
            }

            // Build lookups
            foreach (var obj in idx._objects)
            {
                // Second pass: the lookups are filled only after all objects are collected.
                // Objects with a blank folder appear in no folder group. An object in folder
                // "Source" is also grouped under that folder key here.
                if (!string.IsNullOrWhiteSpace(obj.folder))
                {
                    if (!idx._objectsByFolder.TryGetValue(obj.folder, out var folderList))
                    {
                        folderList = new List<(string id, string file, string xmlFile, string folder, string catalog, string schema, string objectName, (string sourceName, DateTime lastWriteTime) rest)>();
                        idx._objectsByFolder[obj.folder] = folderList;
                    }
                    folderList.Add(obj);
                }

                var objectSourceName = obj.rest.sourceName;

                // At build time only objects in folder "Source" that have a source name are
                // grouped by source. An object with a source name in another folder stays out of
                // this lookup until AddObjectToRelationsInternal files it.
                if (!string.IsNullOrEmpty(objectSourceName) &&
                    !string.IsNullOrWhiteSpace(obj.folder) &&
                    obj.folder.Equals("Source", StringComparison.OrdinalIgnoreCase))
                {
                    if (!idx._objectsBySourceName.TryGetValue(objectSourceName, out var sourceList))
                    {
                        sourceList = new List<(string id, string file, string xmlFile, string folder, string catalog, string schema, string objectName, (string sourceName, DateTime lastWriteTime) rest)>();
                        idx._objectsBySourceName[objectSourceName] = sourceList;
                    }
                    sourceList.Add(obj);
                }

                if (!string.IsNullOrEmpty(obj.catalog))
                {
                    // This is the catalog key rule shared with every other writer: source Crm and
                    // catalog Sales give "Crm.Sales", and no source name gives "Sales". Because
                    // the dictionary ignores case, "crm.sales" finds the same list.
                    var catalogKey = !string.IsNullOrEmpty(obj.rest.sourceName)
                        ? $"{obj.rest.sourceName}.{obj.catalog}"
                        : obj.catalog;
                    if (!idx._objectsByCatalog.TryGetValue(catalogKey, out var catalogList))
                    {
                        catalogList = new List<(string id, string file, string xmlFile, string folder, string catalog, string schema, string objectName, (string sourceName, DateTime lastWriteTime) rest)>();
                        idx._objectsByCatalog[catalogKey] = catalogList;
                    }
                    catalogList.Add(obj);
                }
            }

            return idx;
        }

        public DateTime GetLatestLastModified()
        {
            // Returns the newest write time across objects, folders, sources and the glossary.
            // Object times 10:00 and 10:05 with a folder at 10:02 give 10:05. With an empty index
            // and no glossary the result stays DateTime.MinValue.
            ThrowIfDisposed();
            _lock.EnterReadLock();
            try
            {
                var maxLastModified = DateTime.MinValue;

                // Calculate max from objects (dnaml + xml)
                if (_objects.Count > 0)
                {
                    // Max throws on an empty sequence, which is why each collection is checked for
                    // Count > 0 first.
                    var objectsMax = _objects
                        .Select(o => o.rest.lastWriteTime)
                        .Max();
                    if (objectsMax > maxLastModified)
                        maxLastModified = objectsMax;
                }

                // Calculate max from folders (dnaml + xml)
                if (_folders.Count > 0)
                {
                    var foldersMax = _folders
                        .Select(f => f.lastWriteTime)
                        .Max();
                    if (foldersMax > maxLastModified)
                        maxLastModified = foldersMax;
                }

                // Calculate max from sources (dnaml + xml)
                if (_sources.Count > 0)
                {
                    var sourcesMax = _sources
                        .Select(s => s.lastWriteTime)
                        .Max();
                    if (sourcesMax > maxLastModified)
                        maxLastModified = sourcesMax;
                }

                // Check glossary (dnaml + xml)
                if (_glossary.lastWriteTime != default(DateTime))
                {
                    // The glossary is skipped only while its time is still default, which happens
                    // when Build never set it.
                    if (_glossary.lastWriteTime > maxLastModified)
                        maxLastModified = _glossary.lastWriteTime;
                }

                return maxLastModified;
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        public IEnumerable<(string id, string file, string xmlFile, string folder, string catalog, string schema, string objectName, (string sourceName, DateTime lastWriteTime))> GetObjects()
        {
            ThrowIfDisposed();
            _lock.EnterReadLock();
            try
            {
                // ToList copies the list while the read lock is held, so callers can enumerate the
                // result after the lock is released without racing writers. The items are value
                // tuples, so changing them does not touch the index. The declared return type
                // leaves the nested pair unnamed, so callers reach it as Item8.
                return _objects.ToList();
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        public IEnumerable<(string id, string file, string xmlFile, string folderName, DateTime lastWriteTime)> GetFolders()
        {
            ThrowIfDisposed();
            _lock.EnterReadLock();
            try
            {
                // Copied under the read lock for the same reason as GetObjects.
                return _folders.ToList();
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        public IEnumerable<(string id, string file, string xmlFile, string sourceName, string sourceType, DateTime lastWriteTime)> GetSources()
        {
            ThrowIfDisposed();
            _lock.EnterReadLock();
            try
            {
                return _sources.ToList();
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        /// <summary>
        /// Gets the index elements for a specific folder using the internal lookup.
        /// </summary>
        public IReadOnlyList<(string id, string file, string xmlFile, string folder, string catalog, string schema, string objectName, (string sourceName, DateTime lastWriteTime) rest)> GetObjectsForFolder(string folderId)
        {
            // Returns a copy of the objects filed under folderId, ignoring case, or an empty array
            // when the folder has none. A null folderId makes the dictionary lookup in the
            // internal method throw ArgumentNullException.
            ThrowIfDisposed();
            _lock.EnterReadLock();
            try
            {
                return GetObjectsForFolderInternal(folderId);
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        /// <summary>
        /// Gets the index elements for a specific source name using the internal lookup.
        /// </summary>
        public IReadOnlyList<(string id, string file, string xmlFile, string folder, string catalog, string schema, string objectName, (string sourceName, DateTime lastWriteTime) rest)> GetObjectsForSourceName(string sourceName)
        {
            // Tries the argument as a source key and then the value derived from it; see
            // GetObjectsForSourceNameInternal for the order.
            ThrowIfDisposed();
            _lock.EnterReadLock();
            try
            {
                return GetObjectsForSourceNameInternal(sourceName);
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        /// <summary>
        /// Gets the index elements for a specific catalog (and optionally source name) using the internal lookup.
        /// </summary>
        public IReadOnlyList<(string id, string file, string xmlFile, string folder, string catalog, string schema, string objectName, (string sourceName, DateTime lastWriteTime) rest)> GetObjectsForCatalog(string sourceName, string catalogName)
        {
            // Both arguments form the catalog key the way Build does. A catalog that belongs to a
            // source is therefore found only when the same source name is passed. A blank catalog
            // name gives an empty array.
            ThrowIfDisposed();
            _lock.EnterReadLock();
            try
            {
                return GetObjectsForCatalogInternal(sourceName, catalogName);
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        /// <summary>
        /// Gets the glossary element
        /// </summary>
        public (string id, string file, string xmlFile, string name, DateTime lastWriteTime) GetGlossary()
        {
            ThrowIfDisposed();
            _lock.EnterReadLock();
            try
            {
                // The tuple is returned by value, so the caller gets a snapshot that later
                // refreshes or renames do not change.
                return _glossary;
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        /// <summary>
        /// Internal method that gets objects for a specific folder. Assumes lock is already held.
        /// </summary>
        private IReadOnlyList<(string id, string file, string xmlFile, string folder, string catalog, string schema, string objectName, (string sourceName, DateTime lastWriteTime) rest)> GetObjectsForFolderInternal(string folderId)
        {
            // The lock must already be held by the caller. The list is copied so callers never
            // hold a reference into the live lookup. Unknown folders get the shared Array.Empty
            // instance.
            if (!_objectsByFolder.TryGetValue(folderId, out var elements))
                return Array.Empty<(string, string, string, string, string, string, string, (string, DateTime))>();
            return elements.ToList();
        }

        /// <summary>
        /// Internal method that gets objects for a specific source name. Assumes lock is already held.
        /// </summary>
        private IReadOnlyList<(string id, string file, string xmlFile, string folder, string catalog, string schema, string objectName, (string sourceName, DateTime lastWriteTime) rest)> GetObjectsForSourceNameInternal(string sourceName)
        {
            // Two candidate keys are tried in order: the argument after NormalizeSourceKey, then
            // the GetSourceNameFromId result for the argument, also normalized. The first key
            // present in the lookup wins. A value stored as a key and a value whose derived name
            // is a key both reach the same list; BuildSourcesTree passes source ids here.
            string norNameSourcename = DnamlUtilities.NormalizeSourceKey(sourceName);
            string norNameobjectName = DnamlUtilities.NormalizeSourceKey(DnamlUtilities.GetSourceNameFromId(sourceName));

            // A normalized key that is null or empty is not looked up at all, since TryGetValue
            // throws on a null key.
            if (!string.IsNullOrEmpty(norNameSourcename) && _objectsBySourceName.TryGetValue(norNameSourcename, out var srcByName))
                return srcByName.ToList();

            if (!string.IsNullOrEmpty(norNameobjectName) && _objectsBySourceName.TryGetValue(norNameobjectName, out var srcById))
                return srcById.ToList();

            return Array.Empty<(string, string, string, string, string, string, string, (string, DateTime))>();
        }

        /// <summary>
        /// Internal method that gets objects for a specific catalog (and optionally source name). Assumes lock is already held.
        /// </summary>
        private IReadOnlyList<(string id, string file, string xmlFile, string folder, string catalog, string schema, string objectName, (string sourceName, DateTime lastWriteTime) rest)> GetObjectsForCatalogInternal(string sourceName, string catalogName)
        {
            // A blank catalog name returns an empty array without any lookup.
            if (string.IsNullOrWhiteSpace(catalogName))
                return Array.Empty<(string, string, string, string, string, string, string, (string, DateTime))>();

            // Build the catalog key to match the dictionary key format used in Build method
            // The dictionary uses key: $"{sourceName}.{catalog}" if sourceName exists, otherwise just "{catalog}"
            var catalogKey = !string.IsNullOrWhiteSpace(sourceName)
                ? $"{sourceName}.{catalogName}"
                : catalogName;

            // A sourceName of "Crm" with catalogName "Sales" looks up "Crm.Sales". A blank
            // sourceName looks up "Sales" alone, which finds only objects stored without a source
            // name.
            if (_objectsByCatalog.TryGetValue(catalogKey, out var catalogObjects))
                return catalogObjects.ToList();

            return Array.Empty<(string, string, string, string, string, string, string, (string, DateTime))>();
        }

        /// <summary>
        /// Creates a new object from its XML content and adds it to the index if it doesn't exist.
        /// Preferred method for creating new objects.
        /// </summary>
        public IndexElement CreateNewObject(string xmlContent)
        {
            // Everything runs under one write lock. The method reads id, folder, schema, object
            // name, source name, catalog and source type from the XML and returns null when there
            // is no id. It then checks the source, creates the object file and entry unless the
            // built id is already indexed, and looks up the XML id. The check splits ids such as
            // "Source.Crm.Orders": the part after the first dot, "Crm", must equal the source
            // name, ignoring case. Otherwise a plain Exception is thrown before anything is
            // written.
            ThrowIfDisposed();
            _lock.EnterWriteLock();
            try
            {
                var xmlInfo = DnamlUtilities.ExtractObjectInfoFromXmlString(xmlContent);
                if (xmlInfo.Id == null) return null;

                var id = xmlInfo.Id;

                // The source name is normalized with NormalizeSourceKey, matching how Build stores
                // object source names, so the lookups keyed by it stay consistent.
                var sourceName = DnamlUtilities.NormalizeSourceKey(DnamlUtilities.TryReadObjectSourceNameFromXmlString(xmlContent));
                var objectCatalog = DnamlUtilities.TryReadObjectCatalogNameFromXmlString(xmlContent);
                var sourceType = DnamlUtilities.TryExtractSourceTypeFromXmlString(xmlContent);
                var dnamlFilePath = DnamlUtilities.NormalizeIdToPath(_root, id, objectCatalog);
                var xmlFilePath = Path.ChangeExtension(dnamlFilePath, ".xml");

                // Kontrolle auf Inkonsistenzen
                if (!string.IsNullOrWhiteSpace(sourceName) &&
                    id.Contains('.') &&
                    id.Split('.')[0].Equals("Source", StringComparison.OrdinalIgnoreCase) &&
                    !sourceName.Equals(id.Split('.')[1], StringComparison.OrdinalIgnoreCase))
                    throw new Exception($"The Sourcename '{sourceName}' is different than in the ObjectId '{id}'");

                // Ensure object file exists (create if needed) and add to index
                EnsureObjectFileExistsInternal(xmlInfo.Folder, objectCatalog, xmlInfo.Schema, xmlInfo.ObjectName, sourceName, sourceType);

                // The element is resolved by the id from the XML, not by the id that
                // EnsureObjectFileExistsInternal builds. The result is null when no entry carries
                // it afterwards, for example when creation was skipped.
                return ResolveIdToIndexElementInternal(id);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Creates a new object by catalog/schema/objectName and adds it to the index if it doesn't exist.
        /// Generates the ID from catalog.schema.objectName automatically. Catalog and schema are optional.
        /// </summary>
        public IndexElement CreateNewObject(string folder, string catalog, string schema, string objectName, string sourceName, string sourceType)
        {
            ThrowIfDisposed();
            _lock.EnterWriteLock();
            try
            {
                // The id comes from the same BuildObjectId call that
                // EnsureObjectFileExistsInternal uses, so the existence check there and the lookup
                // here agree on one id. Catalog, schema and source may be null or empty.
                var id = DnamlUtilities.BuildObjectId(folder, catalog, schema, objectName, sourceName);

                // Ensure object file exists (create if needed) and add to index
                EnsureObjectFileExistsInternal(folder, catalog, schema, objectName, sourceName, sourceType);

                // Returns null when creation was skipped, for example for a blank objectName or a
                // compile error, because those paths log instead of throwing.
                return ResolveIdToIndexElementInternal(id);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Resolves an ID to a file path (object, folder, source, or glossary).
        /// </summary>
        public string ResolveIdToFile(string id)
        {
            ThrowIfDisposed();
            _lock.EnterReadLock();
            try
            {
                // An unknown id throws FileNotFoundException instead of returning null.
                // ResolveIdToIndexElement returns null for the same case.
                return ResolveIdToFileInternal(id);
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        /// <summary>
        /// Internal method that resolves an ID to a file path. Assumes lock is already held.
        /// </summary>
        private string ResolveIdToFileInternal(string id)
        {
            // The search order is objects, folders, sources, then the glossary, and the first list
            // with a match wins. When nothing matches, FirstOrDefault on a tuple list returns the
            // default tuple with a null file, which is why the file rather than the tuple is
            // tested.
            var obj = _objects.FirstOrDefault(x => string.Equals(x.id, id, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(obj.file))
                return obj.file;

            var folder = _folders.FirstOrDefault(x => string.Equals(x.id, id, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(folder.file))
                return folder.file;

            var source = _sources.FirstOrDefault(x => string.Equals(x.id, id, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(source.file))
                return source.file;

            // The glossary is matched last and only when it has an id.
            if (!string.IsNullOrEmpty(_glossary.id) && string.Equals(_glossary.id, id, StringComparison.OrdinalIgnoreCase))
                return _glossary.file;

            // No match in any list ends here. PreviewRenameInternal relies on this exception to
            // stop a rename of an unknown id.
            throw new FileNotFoundException($"No file found for id '{id}'.");
        }

        /// <summary>
        /// Resolves an ID to an IndexElement (object, folder, source, or glossary).
        /// </summary>
        public IndexElement ResolveIdToIndexElement(string id)
        {
            ThrowIfDisposed();
            _lock.EnterReadLock();
            try
            {
                return ResolveIdToIndexElementInternal(id);
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        /// <summary>
        /// Internal method that resolves an ID to an IndexElement. Assumes lock is already held.
        /// </summary>
        private IndexElement ResolveIdToIndexElementInternal(string id)
        {
            // Uses the same search order as ResolveIdToFileInternal, but returns null when nothing
            // matches; each block logs and rethrows any exception. ElementKind ("Object",
            // "Folder", "Source", "Glossary") tells callers which fields are filled. Objects carry
            // folder, catalog, schema, object and source names. Folders and the glossary carry
            // Name, and sources add Type.
            try
            {
                // Try object first
                var obj = _objects.FirstOrDefault(x => string.Equals(x.id, id, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrEmpty(obj.file))
                {
                    return new IndexElement
                    {
                        Id = obj.id,
                        File = obj.file,
                        XmlFile = obj.xmlFile,
                        Folder = obj.folder,
                        Catalog = obj.catalog,
                        Schema = obj.schema,
                        ObjectName = obj.objectName,
                        SourceName = obj.rest.sourceName,
                        ElementKind = "Object"
                    };
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex);
                throw;
            }

            try
            {
                // Try folder
                var folder = _folders.FirstOrDefault(x => string.Equals(x.id, id, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrEmpty(folder.file))
                {
                    return new IndexElement
                    {
                        Id = folder.id,
                        File = folder.file,
                        XmlFile = folder.xmlFile,
                        Name = folder.folderName,
                        ElementKind = "Folder"
                    };
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex);
                throw;
            }

            try
            {
                // Try source
                var source = _sources.FirstOrDefault(x => string.Equals(x.id, id, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrEmpty(source.file))
                {
                    return new IndexElement
                    {
                        Id = source.id,
                        File = source.file,
                        XmlFile = source.xmlFile,
                        Name = source.sourceName,
                        Type = source.sourceType,
                        ElementKind = "Source"
                    };
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex);
                throw;
            }

            try
            {
                // Try glossary
                var glossary = _glossary;
                // The id test comes first. A default glossary has a null id and file, so it never
                // matches a non-null id.
                if (string.Equals(glossary.id, id, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(glossary.file))
                {
                    return new IndexElement
                    {
                        Id = glossary.id,
                        File = glossary.file,
                        XmlFile = glossary.xmlFile,
                        Name = glossary.name,
                        ElementKind = "Glossary"
                    };
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex);
                throw;
            }

            // Null means the id is unknown. CreateNewObject passes this result through to its
            // caller unchanged.
            return null;
        }

        public string ResolveFileToParentName(string fileName)
        {
            // Maps a .dnaml path back to the name of its container. The path must equal a stored
            // path apart from case, so relative or differently normalized paths do not match.
            // Objects get the dotted name from BuildParentNameFromObject and folder files get an
            // empty string. The Sources container and the glossary get null, other sources get
            // "Source", and an unknown path throws FileNotFoundException.
            ThrowIfDisposed();
            _lock.EnterReadLock();
            try
            {
                // The id rather than the file is tested, because the default tuple returned on no
                // match has a null id.
                var obj = _objects.FirstOrDefault(x => string.Equals(x.file, fileName, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrWhiteSpace(obj.id))
                    return BuildParentNameFromObject(obj);

                var folder = _folders.FirstOrDefault(x => string.Equals(x.file, fileName, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrEmpty(folder.id))
                    return string.Empty;

                var source = _sources.FirstOrDefault(x => string.Equals(x.file, fileName, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrEmpty(source.id))
                {
                    var folderName = source.id;
                    // The source whose id is "Sources" is the container and has no parent. Every
                    // other source file reports "Source" as its parent.
                    if (folderName.Equals("Sources", StringComparison.OrdinalIgnoreCase))
                        return null;
                    return "Source";
                }

                var glossary = _glossary;
                if (glossary.file.Equals(fileName, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                throw new FileNotFoundException($"No ParentName found for File '{fileName}'.");
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        private string BuildParentNameFromObject((string id, string file, string xmlFile, string folder, string catalog, string schema, string objectName, (string sourceName, DateTime lastWriteTime) rest) obj)
        {
            // Folder "Source" with source name "Crm" and catalog "Sales" gives "Source.Crm.Sales";
            // without a catalog it gives "Source.Crm". Folder "Finance" gives "Finance", and no
            // folder gives an empty string. A "Source" folder without a source name takes the
            // plain folder branch and yields "Source".
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(obj.folder) && obj.folder.Equals("Source", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(obj.rest.sourceName))
            {
                parts.Add("Source");
                parts.Add(obj.rest.sourceName);
                if (!string.IsNullOrWhiteSpace(obj.catalog))
                    parts.Add(obj.catalog);
            }
            else if (!string.IsNullOrWhiteSpace(obj.folder))
                parts.Add(obj.folder);
            return parts.Count == 0 ? string.Empty : string.Join(".", parts);
        }

        public bool RemoveObjectFromIndex(string objectId)
        {
            // Only object entries can be removed. Folder, source and glossary entries are
            // untouched, and no file on disk is deleted.
            ThrowIfDisposed();
            _lock.EnterWriteLock();
            try
            {
                return RemoveObjectFromIndexInternal(objectId);
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        private bool RemoveObjectFromIndexInternal(string objectId)
        {
            // A blank id, or one with no object entry, returns false and changes nothing.
            if (string.IsNullOrWhiteSpace(objectId))
                return false;

            // Remove from main list
            var objToRemove = _objects.FirstOrDefault(o => string.Equals(o.id, objectId, StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrEmpty(objToRemove.id))
                return false;

            // List.Remove uses the tuple's value equality, so it removes the first entry equal in
            // every field, which is the one just found.
            _objects.Remove(objToRemove);
            var removed = true;

            // Remove from folder lookup
            if (!string.IsNullOrWhiteSpace(objToRemove.folder) && _objectsByFolder.TryGetValue(objToRemove.folder, out var folderList))
            {
                // Each lookup is searched only under the key computed from the removed entry's own
                // fields. A copy filed under another key, for instance after the fields changed
                // without a refresh, is not reached here. RemoveObjectsFromIndex scans every key
                // instead.
                var itemToRemove = folderList.FirstOrDefault(o => string.Equals(o.id, objectId, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrEmpty(itemToRemove.id))
                {
                    folderList.Remove(itemToRemove);
                    // An emptied list is removed together with its key, so the dictionaries hold
                    // no empty groups.
                    if (folderList.Count == 0)
                        _objectsByFolder.Remove(objToRemove.folder);
                }
            }

            // Remove from source lookup
            if (!string.IsNullOrWhiteSpace(objToRemove.rest.sourceName) && _objectsBySourceName.TryGetValue(objToRemove.rest.sourceName, out var sourceList))
            {
                var itemToRemove = sourceList.FirstOrDefault(o => string.Equals(o.id, objectId, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrEmpty(itemToRemove.id))
                {
                    sourceList.Remove(itemToRemove);
                    if (sourceList.Count == 0)
                        _objectsBySourceName.Remove(objToRemove.rest.sourceName);
                }
            }

            // Remove from catalog lookup
            if (!string.IsNullOrWhiteSpace(objToRemove.catalog))
            {
                // The catalog key is rebuilt with the shared rule, either "source.catalog" or the
                // catalog alone, so it matches the key the entry was filed under.
                var catalogKey = !string.IsNullOrWhiteSpace(objToRemove.rest.sourceName)
                    ? $"{objToRemove.rest.sourceName}.{objToRemove.catalog}"
                    : objToRemove.catalog;
                if (_objectsByCatalog.TryGetValue(catalogKey, out var catalogList))
                {
                    var itemToRemove = catalogList.FirstOrDefault(o => string.Equals(o.id, objectId, StringComparison.OrdinalIgnoreCase));
                    if (!string.IsNullOrEmpty(itemToRemove.id))
                    {
                        catalogList.Remove(itemToRemove);
                        if (catalogList.Count == 0)
                            _objectsByCatalog.Remove(catalogKey);
                    }
                }
            }

            LogHelper.Debug($"Removed object {objectId} from index");
            // This point is reached only after the main-list removal succeeded, so the result is
            // always true here.
            return removed;
        }

        /// <summary>
        /// Removes multiple objects from the index efficiently.
        /// </summary>
        public int RemoveObjectsFromIndex(IEnumerable<string> objectIds)
        {
            ThrowIfDisposed();
            // A null sequence removes nothing and returns 0. It is checked before the lock is
            // taken.
            if (objectIds == null) return 0;

            _lock.EnterWriteLock();
            try
            {
                // A case-insensitive set lets each id be tested in constant time and merges
                // duplicates, so passing "A" and "a" removes that object once.
                var idsToRemove = new HashSet<string>(objectIds, StringComparer.OrdinalIgnoreCase);
                var removed = 0;

                // Remove from main list
                foreach (var obj in _objects.Where(o => idsToRemove.Contains(o.id)).ToList())
                {
                    // Each Where is materialized with ToList first, because a List cannot be
                    // modified while it is being enumerated. The count returned is the number of
                    // main-list entries removed; lookup removals are not counted.
                    _objects.Remove(obj);
                    removed++;
                }

                // Remove from folder lookup
                var foldersToClear = new List<string>();
                // Every key of every lookup is scanned, so copies are removed wherever they were
                // filed, even under keys that no longer match the object's fields. Emptied keys
                // are gathered and removed after each loop.
                foreach (var kvp in _objectsByFolder)
                {
                    var folderList = kvp.Value;
                    foreach (var obj in folderList.Where(o => idsToRemove.Contains(o.id)).ToList())
                    {
                        folderList.Remove(obj);
                    }
                    if (folderList.Count == 0)
                        foldersToClear.Add(kvp.Key);
                }
                foreach (var folder in foldersToClear)
                    _objectsByFolder.Remove(folder);

                // Remove from source lookup
                var sourcesToClear = new List<string>();
                foreach (var kvp in _objectsBySourceName)
                {
                    var sourceList = kvp.Value;
                    foreach (var obj in sourceList.Where(o => idsToRemove.Contains(o.id)).ToList())
                    {
                        sourceList.Remove(obj);
                    }
                    if (sourceList.Count == 0)
                        sourcesToClear.Add(kvp.Key);
                }
                foreach (var source in sourcesToClear)
                    _objectsBySourceName.Remove(source);

                // Remove from catalog lookup
                var catalogsToClear = new List<string>();
                foreach (var kvp in _objectsByCatalog)
                {
                    var catalogList = kvp.Value;
                    foreach (var obj in catalogList.Where(o => idsToRemove.Contains(o.id)).ToList())
                    {
                        catalogList.Remove(obj);
                    }
                    if (catalogList.Count == 0)
                        catalogsToClear.Add(kvp.Key);
                }
                foreach (var catalog in catalogsToClear)
                    _objectsByCatalog.Remove(catalog);

                LogHelper.Debug($"Removed {removed} object(s) from index");
                return removed;
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Read XML content for a document. If not given, this may simulate a save/undo scenario
        /// or file content not in XML format. Returns null on error.
        /// </summary>
        public string TryReadXmlContentFromIndexElement(IndexElement repoElement)
        {
            ThrowIfDisposed();
            // Takes no lock and uses only the element's XmlFile path, so it works for elements
            // that are not in the index. Returns null when the file does not exist or reading
            // fails for any reason. Only a null element or a disposed index throws.
            if (repoElement == null)
                throw new ArgumentNullException(nameof(repoElement), "No IndexElement given");

            try
            {
                var xmlPath = repoElement.XmlFile;
                if (File.Exists(xmlPath))
                {
                    return File.ReadAllText(xmlPath, System.Text.Encoding.UTF8);
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Writes content to a document file and updates the document if ID was renamed.
        /// If content contains the document reference identifier (ID), moves the document
        /// including subdocuments and changes all references in all .dnaml files.
        /// </summary>
        public string TryWriteContentToIndexElement(IndexElement repoElement, string dnamlContent, string xmlContent)
        {
            ThrowIfDisposed();
            // Saves new DnAML and XML text for an element. When the new XML carries a different
            // id, the element is renamed through the rename methods. Returns the id the element
            // has afterwards: the new id after a rename, otherwise the old one, which is null when
            // neither the element nor its old XML had one.
            if (repoElement == null) throw new ArgumentNullException(nameof(repoElement));

            _lock.EnterWriteLock();
            try
            {
                return TryWriteContentToIndexElementInternal(repoElement, dnamlContent, xmlContent);
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Internal method that writes content to a document file. Assumes lock is already held.
        /// </summary>
        private string TryWriteContentToIndexElementInternal(IndexElement repoElement, string dnamlContent, string xmlContent)
        {
            string updatedId = string.Empty;
            try
            {
                // Missing paths become empty strings. Backup and temp names only append ".backup"
                // and ".tmp", for example Customer.dnaml.backup and Customer.xml.tmp, in the same
                // directory as the originals.
                var filePath = repoElement.File ?? string.Empty;
                var xmlPath = repoElement.XmlFile ?? string.Empty;
                var dnamlBackupPath = filePath + ".backup";
                var xmlBackupPath = xmlPath + ".backup";
                var directory = Path.GetDirectoryName(filePath);

                // Create temp-file and old-files with temp extension
                var tempDnamlPath = filePath + ".tmp";
                // The XML temp path mirrors the DnAML one. The old id read next, from the element
                // or else from the XML still on disk, has to be taken before step 2 overwrites
                // that XML. Otherwise the comparison in step 3 would see the new id on both sides.
                var tempXmlPath = xmlPath + ".tmp";

                // Old ID (before save)
                var oldId = repoElement.Id ?? DnamlUtilities.TryExtractIdFromXmlFile(xmlPath);

                // 1. Backup old-files for undo
                if (File.Exists(filePath))
                {
                    // Step 1 copies the current files to the .backup names. Only existing files
                    // get a backup, so a first save of a new element has nothing to restore.
                    var originalDnamlContent = File.ReadAllText(filePath, System.Text.Encoding.UTF8);
                    File.WriteAllText(dnamlBackupPath, originalDnamlContent, System.Text.Encoding.UTF8);
                    LogHelper.Debug("Created DnAML backup: " + dnamlBackupPath);
                }

                if (File.Exists(xmlPath))
                {
                    var originalXmlContent = File.ReadAllText(xmlPath, System.Text.Encoding.UTF8);
                    File.WriteAllText(xmlBackupPath, originalXmlContent, System.Text.Encoding.UTF8);
                    LogHelper.Debug("Created XML backup: " + xmlBackupPath);
                }

                // 2. Write new content to temp files
                try
                {
                    // Create directory
                    Directory.CreateDirectory(directory!);

                    // Write new DNAML content to temp file
                    File.WriteAllText(tempDnamlPath, dnamlContent ?? string.Empty, System.Text.Encoding.UTF8);
                    LogHelper.Debug("Write Temp-file: " + tempDnamlPath);

                    // Atomically move temp files to overwrite original DNAML files
                    if (File.Exists(filePath))
                        File.Delete(filePath);
                    LogHelper.Debug("Rename Temp-file: " + tempDnamlPath + " to " + filePath);
                    // File.Move without an overwrite flag fails when the target exists, which is
                    // why the original is deleted first. Between the delete and the move the
                    // original path holds no file; if the move fails, the catch below restores the
                    // file from its backup.
                    File.Move(tempDnamlPath, filePath);

                    // Write new XML content to temp file
                    File.WriteAllText(tempXmlPath, xmlContent ?? string.Empty, System.Text.Encoding.UTF8);
                    // The XML is written only after the DnAML is in place. A failure here leaves
                    // the new DnAML and the old XML until the catch below restores both from their
                    // backups.
                    LogHelper.Debug("Write Temp-file: " + tempXmlPath);

                    // Atomically move temp files to overwrite original XML files
                    if (File.Exists(xmlPath))
                        File.Delete(xmlPath);
                    LogHelper.Debug("Rename Temp-file: " + tempXmlPath + " to " + xmlPath);
                    File.Move(tempXmlPath, xmlPath);

                    // 3. Check consistency and get new ID
                    updatedId = oldId;
                    // Step 3 compares the id in the saved XML with the old id, ignoring case. A
                    // rename is assumed only when both are non-blank and differ, so a missing id
                    // on either side counts as no rename. Old id Customer and new id Client take
                    // the rename branch; Customer and customer do not.
                    var newId = DnamlUtilities.TryExtractIdFromXmlString(xmlContent);
                    if (!string.IsNullOrWhiteSpace(oldId) && !string.IsNullOrWhiteSpace(newId) &&
                        !string.Equals(oldId, newId, StringComparison.OrdinalIgnoreCase))
                    {
                        LogHelper.Debug("Detected rename: " + oldId + " -> " + newId);

                        try
                        {
                            // Rename preview/apply internally here
                            var preview = PreviewRenameInternal(oldId, newId);
                            if (preview == null)
                                throw new Exception("No files affected by rename");

                            // The rename runs after the new content is already on disk at the old
                            // path. The preview resolves the old id to that path, and
                            // ApplyRenameInternal copies the saved files to the path for the new
                            // id, patches the referencing files and re-indexes the entry.
                            ApplyRenameInternal(preview);
                            LogHelper.Debug("Rename completed successfully");
                            // The backups are deleted only after the rename has succeeded.
                            updatedId = newId;

                            // Cleanup old backups after successful rename (both old and new files have been updated)
                            if (File.Exists(dnamlBackupPath))
                                File.Delete(dnamlBackupPath);

                            if (File.Exists(xmlBackupPath))
                                File.Delete(xmlBackupPath);
                        }
                        catch (Exception innerEx)
                        {
                            // Rollback: Restore original files from backups
                            LogHelper.Debug("Rolling back: Restoring original files from backups");
                            try
                            {
                                // Rename rollback replaces the saved files at the old path with
                                // the backups, deletes the backups and rethrows the rename
                                // exception. The DnAML backup is copied without an existence
                                // check, unlike the XML backup.
                                if (File.Exists(filePath))
                                    File.Delete(filePath);

                                File.Copy(dnamlBackupPath, filePath, true);
                                LogHelper.Debug("Restored DnAML file from backup");

                                if (File.Exists(xmlPath))
                                    File.Delete(xmlPath);

                                if (File.Exists(xmlBackupPath))
                                {
                                    File.Copy(xmlBackupPath, xmlPath, true);
                                    LogHelper.Debug("Restored XML file from backup");
                                }

                                // Cleanup backups after rollback
                                if (File.Exists(dnamlBackupPath))
                                    File.Delete(dnamlBackupPath);
                                if (File.Exists(xmlBackupPath))
                                    File.Delete(xmlBackupPath);

                                LogHelper.Debug("Rollback completed: Original files restored");
                            }
                            catch (Exception rollbackEx)
                            {
                                throw rollbackEx;
                            }

                            // Rethrow the original exception after rollback
                            throw innerEx;
                        }
                    }
                    else
                    {
                        // 4. No rename: Delete backups (save succeeded)
                        if (File.Exists(dnamlBackupPath))
                            File.Delete(dnamlBackupPath);

                        // When there is no rename the save is complete, and both backups are
                        // deleted. On this path the index entry itself is not refreshed, so its
                        // stored metadata and time stay as they were until Refresh is called.
                        if (File.Exists(xmlBackupPath))
                            File.Delete(xmlBackupPath);
                    }
                }
                catch (Exception)
                {
                    // If write failed, try to restore from backup
                    try
                    {
                        // This catch handles failures in steps 2 and 3. Each file that has a
                        // backup is restored and its backup deleted, and then the original
                        // exception is rethrown. A file without a backup keeps whatever was
                        // written.
                        if (File.Exists(dnamlBackupPath))
                        {
                            if (File.Exists(filePath))
                                File.Delete(filePath);

                            File.Copy(dnamlBackupPath, filePath, true);
                            File.Delete(dnamlBackupPath);
                            LogHelper.Debug("Restored DnAML file after failed save");
                        }

                        if (File.Exists(xmlBackupPath))
                        {
                            if (File.Exists(xmlPath))
                                File.Delete(xmlPath);

                            File.Copy(xmlBackupPath, xmlPath, true);
                            File.Delete(xmlBackupPath);
                            LogHelper.Debug("Restored XML file after failed save");
                        }
                    }
                    catch (Exception restoreEx)
                    {
                        throw restoreEx;
                    }

                    // Rethrow the original exception
                    throw;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return updatedId;
        }

        public RenamePreview PreviewRename(string oldId, string newId)
        {
            // Computes what a rename would touch without changing any file or the index.
            // ApplyRename performs it.
            ThrowIfDisposed();
            _lock.EnterReadLock();
            try
            {
                return PreviewRenameInternal(oldId, newId);
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        private RenamePreview PreviewRenameInternal(string oldId, string newId)
        {
            // Throws FileNotFoundException when the old id is in no list, which stops a
            // save-triggered rename before anything moves.
            var oldFile = ResolveIdToFileInternal(oldId);
            // The catalog of the existing object feeds the path layout for the new id. Folders,
            // sources and the glossary match no object, so the default tuple gives a null catalog.
            var existingCatalog = _objects.FirstOrDefault(o => string.Equals(o.id, oldId, StringComparison.OrdinalIgnoreCase)).catalog;
            var newFile = DnamlUtilities.NormalizeIdToPath(_root, newId, existingCatalog);

            // Only exact references are collected (exactMatch true), so substring hits are never
            // patched during a rename.
            var references = FindReferencesInternal(oldId, true);

            return new RenamePreview(oldFile, newFile, references, oldId, newId);
        }

        public void ApplyRename(RenamePreview preview)
        {
            ThrowIfDisposed();
            // The preview may come from an earlier PreviewRename call under a separate read lock,
            // so it describes the index as it was at that time.
            _lock.EnterWriteLock();
            try
            {
                ApplyRenameInternal(preview);
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        private void ApplyRenameInternal(RenamePreview preview)
        {
            // The order of steps matters. New files are written before anything old is deleted,
            // then references are patched, then the old files and an empty old directory are
            // removed, and only then does the index move to the new id. A failure part way is
            // logged and rethrown, and steps already done are not undone here.
            try
            {
                // Move file unternal (DNAML)
                var oldContent = File.ReadAllText(preview.OldFile);
                var oldXmlPath = Path.ChangeExtension(preview.OldFile, ".xml");
                var newXmlPath = Path.ChangeExtension(preview.NewFile, ".xml");

                // Create target directory if not existing
                Directory.CreateDirectory(Path.GetDirectoryName(preview.NewFile)!);

                // Write to temp file first
                var tempPath = preview.NewFile + ".tmp";
                // Copying goes through a temp file next to the target. An existing target is
                // deleted first because File.Move will not overwrite. The old text is read with
                // File.ReadAllText's default encoding detection and written back as UTF-8.
                File.WriteAllText(tempPath, oldContent, System.Text.Encoding.UTF8);

                // Atomically move temp file to final location
                if (File.Exists(preview.NewFile))
                    File.Delete(preview.NewFile);
                File.Move(tempPath, preview.NewFile);

                LogHelper.Debug("Moved DnAML file: " + preview.OldFile + " -> " + preview.NewFile);

                // Move XML (if exits)
                if (File.Exists(oldXmlPath))
                {
                    // The XML is moved only if it exists. An element without XML still gets the
                    // new XML path stored in its index entry.
                    var xmlContent = File.ReadAllText(oldXmlPath, System.Text.Encoding.UTF8);

                    // Write to temp XML file
                    var tempXmlPath = newXmlPath + ".tmp";
                    File.WriteAllText(tempXmlPath, xmlContent, System.Text.Encoding.UTF8);

                    // Atomically move temp file
                    if (File.Exists(newXmlPath))
                        File.Delete(newXmlPath);
                    File.Move(tempXmlPath, newXmlPath);

                    LogHelper.Debug("Moved XML file: " + oldXmlPath + " -> " + newXmlPath);
                }

                // Change Referenzen In Text- und DnAML-Files 
                foreach (var reference in preview.References)
                {
                    // Each referencing file is rewritten in full with the text DnamlTextPatcher
                    // returns for the old and new id; the occurrence count is not used here. The
                    // references are always .dnaml paths, because FindReferencesInternal maps XML
                    // hits to their DnAML file. The XML files themselves are left as they are.
                    var text = File.ReadAllText(reference.File);
                    var replaced = DnamlTextPatcher.ReplaceReference(text, preview.OldId, preview.NewId);
                    File.WriteAllText(reference.File, replaced, System.Text.Encoding.UTF8);
                }

                // Delete old DnAML file
                if (File.Exists(preview.OldFile))
                    File.Delete(preview.OldFile);

                // Delete old Xml file
                if (File.Exists(oldXmlPath))
                    File.Delete(oldXmlPath);

                // Try to delete old directory if it's empty
                var oldDirectory = Path.GetDirectoryName(preview.OldFile);
                // The old directory is removed only when it holds no files at its top level.
                // Directory.Delete with recursive false still fails if subdirectories remain, and
                // that failure is only logged.
                if (!string.IsNullOrWhiteSpace(oldDirectory) && Directory.Exists(oldDirectory))
                {
                    try
                    {
                        // Check if directory contains no files
                        var files = Directory.GetFiles(oldDirectory, "*.*", SearchOption.TopDirectoryOnly);
                        if (files.Length == 0)
                        {
                            Directory.Delete(oldDirectory, false);
                            LogHelper.Debug("Deleted empty directory: " + oldDirectory);
                        }
                        else
                        {
                            LogHelper.Debug($"Old directory still contains {files.Length} file(s), keeping it: {oldDirectory}");
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Debug("Could not delete old directory " + oldDirectory + ": " + ex.Message);
                    }
                }

                // Move the index entry from the old id to the new id, then refresh it
                var objIdx = _objects.FindIndex(o => string.Equals(o.id, preview.OldId, StringComparison.OrdinalIgnoreCase));
                // Positions are found before any change so the branches below know which kind of
                // entry is renamed: objects first, then folders, sources and the glossary.
                var folderIdx = _folders.FindIndex(f => string.Equals(f.id, preview.OldId, StringComparison.OrdinalIgnoreCase));
                var sourceIdx = _sources.FindIndex(s => string.Equals(s.id, preview.OldId, StringComparison.OrdinalIgnoreCase));
                // Folders and sources are replaced in place, keeping their position and write
                // time. A folder's name becomes the new id, and a source's name is derived from
                // the new id. Objects keep their stored folder and source-name values.
                if (objIdx >= 0)
                {
                    var oldObj = _objects[objIdx];
                    // The object is taken out of the list and all lookups. A tuple with the new id
                    // and paths is then appended without lookup entries. The RefreshInternal call
                    // for the new id below finds it missing from the lookups and files it through
                    // AddObjectToRelationsInternal, after re-reading the metadata from the moved
                    // XML.
                    RemoveObjectFromIndexInternal(preview.OldId);
                    _objects.Add((preview.NewId, preview.NewFile, newXmlPath, oldObj.folder, oldObj.catalog, oldObj.schema, oldObj.objectName, oldObj.rest));
                }
                else if (folderIdx >= 0)
                    _folders[folderIdx] = (preview.NewId, preview.NewFile, newXmlPath, preview.NewId, _folders[folderIdx].lastWriteTime);
                else if (sourceIdx >= 0)
                    _sources[sourceIdx] = (preview.NewId, preview.NewFile, newXmlPath, DnamlUtilities.GetSourceNameFromId(preview.NewId), _sources[sourceIdx].sourceType, _sources[sourceIdx].lastWriteTime);
                else if (!string.IsNullOrWhiteSpace(_glossary.id) && string.Equals(_glossary.id, preview.OldId, StringComparison.OrdinalIgnoreCase))
                    _glossary = (preview.NewId, preview.NewFile, newXmlPath, _glossary.name, _glossary.lastWriteTime);

                // Refresh Index internal
                RefreshInternal(preview.OldId);
                // The call for the old id just before this finds no entry any more and returns
                // without effect. This call re-reads the metadata and write time of the renamed
                // entry.
                RefreshInternal(preview.NewId);
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex);
                throw;
            }
        }


        /// <summary>
        /// Tries to find references to the given id based on index lookups.
        /// If exactMatch is false, also searches for partial matches (case-insensitive substring search).
        /// </summary>
        public IReadOnlyList<RenameReference> FindReferences(string id, bool exactMatch)
        {
            // Returns at most one RenameReference per referencing .dnaml file, with the number of
            // matches and whether they were exact. When exactMatch is false, files with only
            // substring hits are included as well, marked as not exact.
            ThrowIfDisposed();
            _lock.EnterReadLock();
            try
            {
                return FindReferencesInternal(id, exactMatch);
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        private IReadOnlyList<RenameReference> FindReferencesInternal(string id, bool exactMatch)
        {
            // A blank id returns an empty result without reading any file.
            if (string.IsNullOrWhiteSpace(id))
                return Array.Empty<RenameReference>();

            var results = new List<RenameReference>();

            // Collect all *.dnaml paths
            var allFiles = _objects.Select(x => x.file)
                    .Concat(_folders.Select(x => x.file))
                    .Concat(_sources.Select(x => x.file))
                    .Distinct().ToList();

            // In the exact pattern the escaped id must follow a line start or a delimiter
            // (whitespace, =, quotes, parentheses, comma, semicolon, square brackets) and be
            // followed by a character from the lookahead class. Escaping makes dots literal: for
            // id dbo.Customer the text ref="dbo.Customer" matches, while dbo.Customers does not.
            var exactPattern = new Regex(
                    $@"(?<=^|[\s=""'(),;\[\]]){Regex.Escape(id)}(?=[$\s=""'(),;\[\]])",
                    RegexOptions.IgnoreCase | RegexOptions.Multiline);
            // This pattern for the non-exact mode matches the escaped id anywhere, ignoring case,
            // so dbo.Customer is also found inside dbo.Customers.
            var anyPattern = new Regex(
                    $"{Regex.Escape(id) ?? ""}",
                    RegexOptions.IgnoreCase | RegexOptions.Multiline);

            // Search the DnAML files as text
            foreach (var file in allFiles)
            {
                // A listed file that is missing on disk aborts the whole search with an exception
                // rather than being skipped.
                if (!File.Exists(file))
                {
                    var errMsg = "Try to read file " + file + " in FindReferences but it does not exists";
                    LogHelper.Debug(errMsg);
                    throw new Exception(errMsg);
                }
                // Files are read as text with the default encoding detection. The glossary is not
                // part of the search, since only object, folder and source paths are collected.
                var content = File.ReadAllText(file);

                // Search for pattern using Regex
                var exactMatches = exactPattern.Matches(content);
                // Each file is listed at most once, and an exact entry blocks a later substring
                // entry for the same file. A file where the id occurs twice on its own and once
                // inside a longer name is reported once, as exact, with count 2.
                var existingEntry = results.FirstOrDefault(x => string.Equals(x.File, file, StringComparison.OrdinalIgnoreCase));
                if (exactMatches.Count > 0 && existingEntry == null)
                {
                    results.Add(new RenameReference { File = file, OccurrenceCount = exactMatches.Count, ExcatMatch = true });
                }

                if (!exactMatch)
                {
                    var anyMatch = anyPattern.Matches(content);
                    existingEntry = results.FirstOrDefault(x => string.Equals(x.File, file, StringComparison.OrdinalIgnoreCase));
                    if (anyMatch.Count > 0 && existingEntry == null)
                    {
                        results.Add(new RenameReference { File = file, OccurrenceCount = anyMatch.Count, ExcatMatch = false });
                    }
                }
            }

            // Collect all *.xml paths
            allFiles = _objects.Select(x => x.xmlFile)
                    .Concat(_folders.Select(x => x.xmlFile))
                    .Concat(_sources.Select(x => x.xmlFile))
                    .Distinct().ToList();

            // Map each XML file to its DnAML file
            var dnamlFileByXmlFile = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The XML pass reports hits under the .dnaml file of the same entry, so this map leads
            // from each XML path back to its DnAML path, ignoring case.
            foreach (var obj in _objects)
                dnamlFileByXmlFile[obj.xmlFile] = obj.file;
            foreach (var folder in _folders)
                dnamlFileByXmlFile[folder.xmlFile] = folder.file;
            foreach (var source in _sources)
                dnamlFileByXmlFile[source.xmlFile] = source.file;

            foreach (var file in allFiles)
            {
                if (!File.Exists(file))
                {
                    var errMsg = "Try to read file " + file + " in FindReferences but it does not exists";
                    LogHelper.Debug(errMsg);
                    throw new Exception(errMsg);
                }

                // The counter is reused. It first counts exact hits and then, only when that count
                // is zero and exactMatch is false, the substring hits.
                var exactXmlMatchCount = 0;
                try
                {
                    var xmlContent = File.ReadAllText(file);
                    // The XML is parsed rather than searched as text, so only whole attribute
                    // values and leaf element texts count as exact hits. Elements with child
                    // elements are skipped, because their Value is the concatenated text of all
                    // descendants.
                    var xmlDoc = XDocument.Parse(xmlContent);

                    // Exact matches on attribute values and leaf element values
                    exactXmlMatchCount += xmlDoc.Descendants()
                    .SelectMany(e => e.Attributes())
                    .Where(a => string.Equals(a.Value, id, StringComparison.OrdinalIgnoreCase))
                    .Count();

                    exactXmlMatchCount += xmlDoc.Descendants()
                    .Where(e => !e.HasElements && string.Equals(e.Value, id, StringComparison.OrdinalIgnoreCase))
                    .Count();

                    // An XML hit is attributed to the matching DnAML file and added only when the
                    // text pass did not already list that file. Where both passes found something,
                    // the DnAML count is kept.
                    if (exactXmlMatchCount > 0)
                    {
                        if (dnamlFileByXmlFile.TryGetValue(file, out var dnamlFile))
                        {
                            var existingEntry = results.FirstOrDefault(x => string.Equals(x.File, dnamlFile, StringComparison.OrdinalIgnoreCase));
                            if (existingEntry == null)
                            {
                                results.Add(new RenameReference { File = dnamlFile, OccurrenceCount = exactXmlMatchCount, ExcatMatch = true });
                            }
                        }
                        else
                            LogHelper.Debug("No corresponding dnaml file found for " + file);
                    }

                    // An exact XML hit, or exact-only mode, ends the work on this file. Otherwise
                    // substring hits inside attribute values and leaf texts are counted and
                    // reported as not exact.
                    if (exactXmlMatchCount > 0 || exactMatch)
                        continue;

                    exactXmlMatchCount += xmlDoc.Descendants()
                    .SelectMany(e => e.Attributes())
                    .Where(a => !string.IsNullOrWhiteSpace(a.Value) && a.Value.Contains(id, StringComparison.OrdinalIgnoreCase))
                    .Count();

                    exactXmlMatchCount += xmlDoc.Descendants()
                    .Where(e => !e.HasElements && !string.IsNullOrWhiteSpace(e.Value) && e.Value.Contains(id, StringComparison.OrdinalIgnoreCase))
                    .Count();

                    if (exactXmlMatchCount > 0)
                    {
                        if (dnamlFileByXmlFile.TryGetValue(file, out var dnamlFile))
                        {
                            var existingEntry = results.FirstOrDefault(x => string.Equals(x.File, dnamlFile, StringComparison.OrdinalIgnoreCase));
                            if (existingEntry == null)
                            {
                                results.Add(new RenameReference { File = dnamlFile, OccurrenceCount = exactXmlMatchCount, ExcatMatch = false });
                            }
                        }
                        else
                            LogHelper.Debug("No corresponding dnaml file found for " + file);
                    }
                }
                catch (Exception ex)
                {
                    // Any read, parse or lookup error for this file is wrapped with the file name
                    // and rethrown, which aborts the whole search.
                    var xerrMsg = $"Error parsing XML file {file}: {ex.Message}";
                    LogHelper.Debug(xerrMsg);
                    throw new Exception(xerrMsg, ex);
                }
            }

            return results;
        }


        public IReadOnlyList<DnAMLTreeNode> ToTreeNodes()
        {
            // Builds the navigation tree under the read lock. The roots come in a fixed order:
            // Folders, Sources, the Objects overview and the glossary. The Objects overview lists
            // the same objects again, grouped by their folder value.
            ThrowIfDisposed();
            _lock.EnterReadLock();
            try
            {
                var treeNodes = new List<DnAMLTreeNode>();

                // Add Folders node with hierarchical structure
                var foldersNode = BuildFoldersTree();
                treeNodes.Add(foldersNode);

                // Add Sources node with hierarchical structure
                var sourcesNode = BuildSourcesTree();
                treeNodes.Add(sourcesNode);

                // Add Objects overview as normal folder (not pseudo)
                var objectsOverviewNode = BuildObjectsOverviewTree();
                treeNodes.Add(objectsOverviewNode);

                // Add Glossary node
                var glossaryNode = new DnAMLGlossaryNode
                {
                    Id = _glossary.id,
                    DisplayName = _glossary.name,
                    FilePath = _glossary.file,
                    FAIcon = "book"
                };
                // The glossary node is added even when Build never set the glossary; its id, name
                // and path are then null.
                treeNodes.Add(glossaryNode);

                return treeNodes;
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        private DnAMLFolderNode BuildFoldersTree()
        {
            // A pseudo root with no file. Indexed folders become children in list order, not
            // sorted, while the schemas and objects below them are sorted ignoring case.
            var foldersNode = new DnAMLFolderNode
            {
                Id = "Folders",
                DisplayName = "Folders",
                FilePath = null, // Pseudo node
                FAIcon = "Folder",
                ToolTipp = "Foldergroup"
            };

            // Build hierarchy
            foreach (var folder in _folders)
            {
                var folderNode = new DnAMLFolderNode
                {
                    Id = folder.id,
                    DisplayName = folder.folderName,
                    FilePath = folder.file,
                    FolderName = folder.folderName,
                    FAIcon = "Folder",
                    ToolTipp = $"Folder: {folder.folderName}"
                };

                // Group objects by schema within folder - Sort consistently
                var objectsInFolder = GetObjectsForFolderInternal(folder.id);
                // Objects come from the folder lookup keyed by the folder's id. A null schema
                // forms its own group, whose key becomes an empty segment in the node id, for
                // example "Finance.".
                var objectsBySchema = objectsInFolder
                    .GroupBy(o => o.schema, StringComparer.OrdinalIgnoreCase)
                    .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase);

                foreach (var schemaGroup in objectsBySchema)
                {
                    // Schema ids join the folder id and schema with a dot, as in "Finance.dbo".
                    // SchemaName uses a backslash instead, as in Finance\dbo.
                    var schemaNode = new DnAMLSchemaNode
                    {
                        Id = $"{folder.id}.{schemaGroup.Key}",
                        DisplayName = schemaGroup.Key,
                        FilePath = null, // Pseudo node
                        SchemaName = $"{folder.id}\\{schemaGroup.Key}",
                        ToolTipp = $"Schema: {schemaGroup.Key}",
                        FAIcon = "sitemap"
                    };

                    // Add individual objects in schema folder - Sort consistently
                    foreach (var o in schemaGroup.OrderBy(x => x.objectName, StringComparer.OrdinalIgnoreCase))
                    {
                        AddObjectNodeToParent(schemaNode, o);
                    }

                    folderNode.Children.Add(schemaNode);
                }

                foldersNode.Children.Add(folderNode);
            }

            return foldersNode;
        }

        private DnAMLSourceNode BuildSourcesTree()
        {
            // The Sources root gets a file path only when Sources/Sources.dnaml exists; otherwise
            // it is a pseudo node.
            var sourcesFilePath = Path.Combine(_root, "Sources", "Sources.dnaml");
            var sourcesNode = new DnAMLSourceNode
            {
                Id = "Sources",
                DisplayName = "Sources",
                FilePath = File.Exists(sourcesFilePath) ? sourcesFilePath : null,
                FAIcon = "plug",
                ToolTipp = "Sourcegroup"
            };

            // Build hierarchy but exclude container "Sources"
            foreach (var src in _sources)
            {
                // The container source is not added as a child, because the root node stands for
                // it.
                if (src.id.Equals("Sources", StringComparison.OrdinalIgnoreCase))
                    continue;

                var sourceNode = new DnAMLSourceNode
                {
                    Id = src.id,
                    DisplayName = src.sourceName,
                    FilePath = src.file,
                    SourceName = src.sourceName,
                    SourceType = src.sourceType,
                    ToolTipp = $"Source: {src.sourceName} ({src.sourceType})",
                    FAIcon = "plug"
                };

                // Group objects by catalog within source - Sort consistently
                var objectsInSource = GetObjectsForSourceNameInternal(src.id);
                // Objects for each source are fetched by source id through
                // GetObjectsForSourceNameInternal, which also tries the name derived from the id.
                // A null catalog is grouped under the empty key.
                var objectsByCatalog = objectsInSource
                    .GroupBy(o => o.catalog ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                    .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase);

                foreach (var catalogGroup in objectsByCatalog)
                {
                    // If no catalog (empty element), add schema groups directly to source
                    if (string.IsNullOrWhiteSpace(catalogGroup.Key))
                    {
                        // Objects without a catalog skip the catalog level: their schema groups,
                        // or the objects themselves if they also lack a schema, attach to the
                        // source node.
                        AddSchemaGroupsToNode(sourceNode, catalogGroup);
                    }
                    else
                    {
                        // Create catalog group node
                        var catalogNode = new DnAMLCatalogNode
                        {
                            Id = $"{src.id}.{catalogGroup.Key}",
                            DisplayName = catalogGroup.Key,
                            FilePath = null, // Pseudo node
                            CatalogName = catalogGroup.Key,
                            SourceName = src.sourceName,
                            ToolTipp = $"Catalog: {catalogGroup.Key}",
                            FAIcon = "database"
                        };

                        AddSchemaGroupsToNode(catalogNode, catalogGroup);
                        sourceNode.Children.Add(catalogNode);
                    }
                }

                sourcesNode.Children.Add(sourceNode);
            }

            return sourcesNode;
        }

        private DnAMLFolderNode BuildObjectsOverviewTree()
        {
            // Unlike the Folders root, this root points at the Objects directory itself. Its
            // children are the distinct folder values of all objects, sorted, and objects without
            // a folder are collected under an empty key.
            var objectsOverviewNode = new DnAMLFolderNode
            {
                Id = "Objects",
                DisplayName = "Objects",
                FilePath = Path.Combine(_root, "Objects"),
                FolderName = "Objects",
                FAIcon = "th",
                ToolTipp = "Objectsgroup"
            };

            // Group all objects by folder name - Sort consistently
            foreach (var folderGroup in _objects
                .GroupBy(o => o.folder ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            {
                // The folder value "Source", in any case, switches to the source, catalog and
                // schema hierarchy. Every other folder gets schema groups directly.
                var isSource = folderGroup.Key.Equals("Source", StringComparison.OrdinalIgnoreCase);
                var faIcon = isSource ? "plug" : "Folder";
                var strToolTip = isSource ? "Sourcegroup" : "Folder: " + folderGroup.Key;

                var folderNode = new DnAMLFolderNode
                {
                    Id = folderGroup.Key,
                    DisplayName = folderGroup.Key,
                    FilePath = null,
                    FolderName = folderGroup.Key,
                    FAIcon = faIcon,
                    ToolTipp = strToolTip
                };

                if (isSource)
                {
                    // For Source folders: rebuild the same hierarchy as BuildSourcesTree
                    BuildSourceFolderHierarchy(folderNode, folderGroup);
                }
                else
                {
                    // For regular folders: group by schema
                    BuildRegularFolderHierarchy(folderNode, folderGroup);
                }

                objectsOverviewNode.Children.Add(folderNode);
            }

            return objectsOverviewNode;
        }

        private void BuildRegularFolderHierarchy(
            DnAMLFolderNode folderNode,
            IEnumerable<(string id, string file, string xmlFile, string folder, string catalog,
                         string schema, string objectName, (string sourceName, DateTime lastWriteTime) rest)> objects)
        {
            // The key is not coalesced here, so null and empty schemas form separate groups, both
            // shown as "(no schema)".
            foreach (var schemaGroup in objects
                .GroupBy(o => o.schema, StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            {
                var schemaName = string.IsNullOrWhiteSpace(schemaGroup.Key) ? "(no schema)" : schemaGroup.Key;
                // Ids chain with dots from the parent's id, as in "Finance.dbo", and FolderName
                // chains with backslashes. A blank schema leaves a trailing separator.
                var schemaNode = new DnAMLFolderNode
                {
                    Id = $"{folderNode.Id}.{schemaGroup.Key}",
                    DisplayName = schemaName,
                    FilePath = null,
                    FolderName = $"{folderNode.Id}\\{schemaGroup.Key}",
                    FAIcon = "sitemap",
                    ToolTipp = $"Schema: {schemaName}"
                };

                foreach (var o in schemaGroup.OrderBy(x => x.objectName, StringComparer.OrdinalIgnoreCase))
                {
                    AddObjectNodeToParent(schemaNode, o);
                }

                folderNode.Children.Add(schemaNode);
            }
        }

        private void BuildSourceFolderHierarchy(
            DnAMLFolderNode folderNode,
            IEnumerable<(string id, string file, string xmlFile, string folder, string catalog,
                         string schema, string objectName, (string sourceName, DateTime lastWriteTime) rest)> objects)
        {
            // Group by sourceName first, then by catalog, then by schema — mirroring BuildSourcesTree
            foreach (var sourceGroup in objects
                .GroupBy(o => o.rest.sourceName ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            {
                // The source entry is matched by its source name so the tooltip can show the type.
                // Without a match, the default tuple has a null type and the tooltip shows only
                // the group key.
                var sourceInfo = _sources.FirstOrDefault(s => s.sourceName.Equals(sourceGroup.Key, StringComparison.OrdinalIgnoreCase));
                var strToolTipSource = !string.IsNullOrWhiteSpace(sourceInfo.sourceType)
                    ? $"Source: {sourceInfo.sourceName} ({sourceInfo.sourceType})"
                    : "Source: " + sourceGroup.Key;

                var sourceNode = new DnAMLFolderNode
                {
                    Id = $"{folderNode.Id}.{sourceGroup.Key}",
                    DisplayName = sourceGroup.Key,
                    FilePath = null,
                    FolderName = $"{folderNode.Id}\\{sourceGroup.Key}",
                    FAIcon = "plug",
                    ToolTipp = strToolTipSource
                };

                // Group by catalog within the source — Sort consistently
                foreach (var catalogGroup in sourceGroup
                    .GroupBy(o => o.catalog ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                    .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
                {
                    // Objects without a catalog hang their schema groups directly from the source
                    // node, as BuildSourcesTree does.
                    if (string.IsNullOrWhiteSpace(catalogGroup.Key))
                    {
                        // No catalog: schema groups directly under source
                        BuildSchemaHierarchyUnderParent(sourceNode, catalogGroup);
                    }
                    else
                    {
                        // The catalog node extends the source node's id and FolderName. Source Crm
                        // with catalog Sales gives "Source.Crm.Sales" and Source\Crm\Sales.
                        var catalogNode = new DnAMLFolderNode
                        {
                            Id = $"{sourceNode.Id}.{catalogGroup.Key}",
                            DisplayName = catalogGroup.Key,
                            FilePath = null,
                            FolderName = $"{sourceNode.FolderName}\\{catalogGroup.Key}",
                            FAIcon = "database",
                            ToolTipp = $"Catalog: {catalogGroup.Key}"
                        };

                        // Group by schema within the catalog — Sort consistently
                        BuildSchemaHierarchyUnderParent(catalogNode, catalogGroup);

                        sourceNode.Children.Add(catalogNode);
                    }
                }

                folderNode.Children.Add(sourceNode);
            }
        }

        private void BuildSchemaHierarchyUnderParent(
            DnAMLFolderNode parentNode,
            IEnumerable<(string id, string file, string xmlFile, string folder, string catalog,
                         string schema, string objectName, (string sourceName, DateTime lastWriteTime) rest)> objects)
        {
            // The schema is coalesced to empty here, so schema-less objects attach straight to the
            // parent instead of to a "(no schema)" node.
            foreach (var schemaGroup in objects
                .GroupBy(o => o.schema ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(schemaGroup.Key))
                {
                    // No schema: add objects directly to parent — Sort consistently
                    foreach (var o in schemaGroup.OrderBy(x => x.objectName, StringComparer.OrdinalIgnoreCase))
                    {
                        AddObjectNodeToParent(parentNode, o);
                    }
                }
                else
                {
                    // The node's id and FolderName extend the parent's, adding the schema after a
                    // dot and after a backslash respectively.
                    var schemaNode = new DnAMLFolderNode
                    {
                        Id = $"{parentNode.Id}.{schemaGroup.Key}",
                        DisplayName = schemaGroup.Key,
                        FilePath = null,
                        FolderName = $"{parentNode.FolderName}\\{schemaGroup.Key}",
                        FAIcon = "sitemap",
                        ToolTipp = $"Schema: {schemaGroup.Key}"
                    };

                    // Add objects to schema — Sort consistently
                    foreach (var o in schemaGroup.OrderBy(x => x.objectName, StringComparer.OrdinalIgnoreCase))
                    {
                        AddObjectNodeToParent(schemaNode, o);
                    }

                    parentNode.Children.Add(schemaNode);
                }
            }
        }

        private void AddObjectNodeToParent(DnAMLTreeNode parentNode, (
            string id,
            string file,
            string xmlFile,
            string folder,
            string catalog,
            string schema,
            string objectName,
            (string sourceName, DateTime lastWriteTime) rest
        ) o)
        {
            // The tooltip shows the dotted name made of the non-blank parts, for example "Table:
            // Sales.dbo.Orders".
            var fqName = BuildFullyQualifiedName(o.catalog, o.schema, o.objectName);
            // The type is read with the object's file path for every node built. Only "Table",
            // ignoring case, gets the table icon; any other value, including null, gets the eye
            // icon.
            var objectType = DnamlUtilities.TryReadObjectType(o.file);

            var objNode = new DnAMLObjectNode
            {
                Id = o.id,
                DisplayName = o.objectName,
                FilePath = o.file,
                Folder = o.folder,
                Catalog = o.catalog,
                Schema = o.schema,
                ObjectName = o.objectName,
                ObjectType = objectType,
                HasReferences = DnamlUtilities.TryDetectHasReferences(o.xmlFile, o.file),
                ToolTipp = objectType + ": " + fqName,
                FAIcon = (objectType != null && objectType.Equals("Table", StringComparison.OrdinalIgnoreCase)) ? "table" : "eye"
            };

            parentNode.Children.Add(objNode);
        }

        private static string BuildFullyQualifiedName(string catalog, string schema, string objectName)
        {
            // Optional toolTip: catalog.schema.object
            var parts = new List<string>();

            // Only non-blank parts are joined. (null, "dbo", "Customer") gives "dbo.Customer", and
            // all blank parts give an empty string.
            if (!string.IsNullOrWhiteSpace(catalog)) parts.Add(catalog);
            if (!string.IsNullOrWhiteSpace(schema)) parts.Add(schema);
            if (!string.IsNullOrWhiteSpace(objectName)) parts.Add(objectName);

            return string.Join(".", parts);
        }

        private void AddSchemaGroupsToNode(DnAMLTreeNode parentNode, IEnumerable<(string id, string file, string xmlFile, string folder, string catalog, string schema, string objectName, (string sourceName, DateTime lastWriteTime) rest)> objects)
        {
            // BuildSourcesTree uses this method. It works like BuildSchemaHierarchyUnderParent,
            // but creates DnAMLSchemaNode children whose SchemaName is the bare schema rather than
            // a backslash path.
            foreach (var schemaGroup in objects
                .GroupBy(o => o.schema ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            {
                // If no schema (empty element), add objects directly to parent - Sort consistently
                if (string.IsNullOrWhiteSpace(schemaGroup.Key))
                {
                    foreach (var o in schemaGroup.OrderBy(x => x.objectName, StringComparer.OrdinalIgnoreCase))
                    {
                        AddObjectNodeToParent(parentNode, o);
                    }
                }
                else
                {
                    var schemaNode = new DnAMLSchemaNode
                    {
                        Id = $"{parentNode.Id}.{schemaGroup.Key}",
                        DisplayName = schemaGroup.Key,
                        FilePath = null,
                        SchemaName = schemaGroup.Key,
                        ToolTipp = $"Schema: {schemaGroup.Key}",
                        FAIcon = "sitemap"
                    };

                    // Add objects to schema - Sort consistently
                    foreach (var o in schemaGroup.OrderBy(x => x.objectName, StringComparer.OrdinalIgnoreCase))
                    {
                        AddObjectNodeToParent(schemaNode, o);
                    }

                    parentNode.Children.Add(schemaNode);
                }
            }
        }

        /// <summary>
        /// Refreshes a specific index entry by ID, updating metadata and timestamps.
        /// Handles relationship updates.
        /// </summary>
        public void Refresh(string id)
        {
            // Re-reads one entry of any kind from disk under the write lock and, for objects,
            // keeps the lookups in step. A blank or unknown id does nothing.
            ThrowIfDisposed();
            _lock.EnterWriteLock();
            try
            {
                RefreshInternal(id);
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        private void RefreshInternal(string id)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(id))
                    return;

                // Try to find in objects
                var objIndex = _objects.FindIndex(o => string.Equals(o.id, id, StringComparison.OrdinalIgnoreCase));
                if (objIndex >= 0)
                {
                    // Starts from the stored values, so anything the XML lacks, or an unreadable
                    // XML, leaves the old value in place.
                    var oldValue = _objects[objIndex];
                    var xmlFilePath = oldValue.xmlFile;
                    var folder = oldValue.folder;
                    var catalog = oldValue.catalog;
                    var schema = oldValue.schema;
                    var objectName = oldValue.objectName;
                    var sourceName = oldValue.rest.sourceName;

                    // Try to read XML to update metadata (folder, catalog, schema, objectName, sourceName)
                    try
                    {
                        // Any exception while reading or parsing is swallowed and the old metadata
                        // stays. The write time below is still refreshed.
                        if (!string.IsNullOrWhiteSpace(xmlFilePath) && File.Exists(xmlFilePath))
                        {
                            var xmlContent = File.ReadAllText(xmlFilePath, System.Text.Encoding.UTF8);
                            var xmlInfo = DnamlUtilities.ExtractObjectInfoFromXmlString(xmlContent);
                            if (!string.IsNullOrWhiteSpace(xmlInfo.Folder))
                                folder = xmlInfo.Folder;
                            // Fields are replaced only by non-blank XML values, with one exception
                            // for the catalog: a null XML catalog clears a stored one, while an
                            // empty or whitespace XML catalog keeps the old value. A blank folder,
                            // schema, object name or source name in the XML never clears the
                            // stored value.
                            if (!string.IsNullOrWhiteSpace(xmlInfo.Catalog))
                                catalog = xmlInfo.Catalog;
                            else if (xmlInfo.Catalog == null && oldValue.catalog != null)
                                catalog = null; // Catalog was removed
                            if (!string.IsNullOrWhiteSpace(xmlInfo.Schema))
                                schema = xmlInfo.Schema;
                            if (!string.IsNullOrWhiteSpace(xmlInfo.ObjectName))
                                objectName = xmlInfo.ObjectName;
                            var newSourceName = DnamlUtilities.NormalizeSourceKey(DnamlUtilities.TryReadObjectSourceNameFromXmlString(xmlContent));
                            if (!string.IsNullOrWhiteSpace(newSourceName))
                                sourceName = newSourceName;
                        }
                    }
                    catch { }

                    // Update main list with new object tuple
                    var lastWriteTime = FileHelper.GetLastWriteTime(oldValue.file, oldValue.xmlFile);
                    // If the timestamp helper returns DateTime.MinValue or earlier, the previous
                    // time is kept instead of falling back to the minimum.
                    if (lastWriteTime <= DateTime.MinValue)
                        lastWriteTime = oldValue.rest.lastWriteTime;

                    var newValue = (
                        oldValue.id,
                        oldValue.file,
                        oldValue.xmlFile,
                        folder,
                        catalog,
                        schema,
                        objectName,
                        (sourceName, lastWriteTime)
                    );
                    // The main list is updated first. The lookups still hold copies of the old
                    // tuple and are brought in line below.
                    _objects[objIndex] = newValue;

                    // Check if folder, catalog, or source changed
                    var folderChanged = !string.Equals(oldValue.folder, folder, StringComparison.OrdinalIgnoreCase);
                    // Changes are judged ignoring case, and for the catalog a null and an empty
                    // value count as equal. Edits that only change case therefore do not move an
                    // entry between keys, which matches the case-insensitive dictionaries.
                    var catalogChanged = !string.Equals(oldValue.catalog ?? string.Empty, catalog ?? string.Empty, StringComparison.OrdinalIgnoreCase);
                    var sourceChanged = !string.Equals(oldValue.rest.sourceName, sourceName, StringComparison.OrdinalIgnoreCase);

                    // Check if old value exists in any lookup
                    var existsInFolder = !string.IsNullOrWhiteSpace(oldValue.folder) &&
                                        _objectsByFolder.TryGetValue(oldValue.folder, out var folderCheck) &&
                                        folderCheck.Any(o => string.Equals(o.id, id, StringComparison.OrdinalIgnoreCase));

                    // Presence is checked under the old keys. An object found under none of them,
                    // such as one just re-added by a rename, is treated as new and filed by
                    // AddObjectToRelationsInternal, which also ensures its folder or source file
                    // exists.
                    var existsInSource = !string.IsNullOrWhiteSpace(oldValue.rest.sourceName) &&
                                        _objectsBySourceName.TryGetValue(oldValue.rest.sourceName, out var sourceCheck) &&
                                        sourceCheck.Any(o => string.Equals(o.id, id, StringComparison.OrdinalIgnoreCase));

                    var existsInCatalog = false;
                    if (!string.IsNullOrWhiteSpace(oldValue.catalog))
                    {
                        var catalogKey = !string.IsNullOrWhiteSpace(oldValue.rest.sourceName)
                            ? $"{oldValue.rest.sourceName}.{oldValue.catalog}"
                            : oldValue.catalog;
                        existsInCatalog = _objectsByCatalog.TryGetValue(catalogKey, out var catalogCheck) &&
                                         catalogCheck.Any(o => string.Equals(o.id, id, StringComparison.OrdinalIgnoreCase));
                    }

                    // If any key part changed, the entry moves between keys; if none changed, the
                    // copies under the current keys are replaced in place. Source Crm with catalog
                    // Sales changed to Ops moves the entry from "Crm.Sales" to "Crm.Ops".
                    if (existsInFolder || existsInSource || existsInCatalog)
                    {
                        // Object exists in lookups, update relations with both old and new values
                        if (folderChanged || catalogChanged || sourceChanged)
                        {
                            // Values changed, update both keys
                            UpdateObjectRelationsOnRefreshInternal(oldValue, newValue, folderChanged, catalogChanged, sourceChanged);
                        }
                        else
                        {
                            // Only update values within existing keys
                            UpdateObjectInRelationsInternal(newValue);
                        }
                    }
                    else
                    {
                        // Object doesn't exist in lookups, add it
                        AddObjectToRelationsInternal(newValue);
                    }

                    return;
                }

                // Try to find in folders
                var folderIndex = _folders.FindIndex(f => string.Equals(f.id, id, StringComparison.OrdinalIgnoreCase));
                // Folders keep their id and paths, and only the name and the write time change;
                // the name becomes the id when the XML exists. Objects are not touched, because
                // they hold the folder as a plain string.
                if (folderIndex >= 0)
                {
                    var oldValue = _folders[folderIndex];
                    var folderName = oldValue.folderName;

                    // If XML file exists, take the folder name from the id
                    try
                    {
                        if (!string.IsNullOrWhiteSpace(oldValue.xmlFile) && File.Exists(oldValue.xmlFile))
                        {
                            folderName = oldValue.id;
                        }
                    }
                    catch { }

                    var fnewLastWriteTime = FileHelper.GetLastWriteTime(oldValue.file, oldValue.xmlFile);
                    _folders[folderIndex] = (oldValue.id, oldValue.file, oldValue.xmlFile, folderName, fnewLastWriteTime);
                    // Note: Folder changes don't affect relations stored in object elements
                    return;
                }

                // Try to find in sources
                var sourceIndex = _sources.FindIndex(s => string.Equals(s.id, id, StringComparison.OrdinalIgnoreCase));
                if (sourceIndex >= 0)
                {
                    var oldValue = _sources[sourceIndex];
                    var sourceName = oldValue.sourceName;
                    var sourceType = oldValue.sourceType;

                    // If XML file exists, try to update source metadata
                    try
                    {
                        if (!string.IsNullOrWhiteSpace(oldValue.xmlFile) && File.Exists(oldValue.xmlFile))
                        {
                            var xmlContent = File.ReadAllText(oldValue.xmlFile, System.Text.Encoding.UTF8);
                            // The source name is derived from the id, not read from the XML, but
                            // only when the XML file exists. The source type is taken from the XML
                            // when it is non-blank, and read errors keep the old values.
                            sourceName = DnamlUtilities.GetSourceNameFromId(oldValue.id);
                            var newSourceType = DnamlUtilities.TryExtractSourceTypeFromXmlString(xmlContent);
                            if (!string.IsNullOrWhiteSpace(newSourceType))
                                sourceType = newSourceType;
                        }
                    }
                    catch { }

                    var snewLastWriteTime = FileHelper.GetLastWriteTime(oldValue.file, oldValue.xmlFile);
                    _sources[sourceIndex] = (oldValue.id, oldValue.file, oldValue.xmlFile, sourceName, sourceType, snewLastWriteTime);
                    // Note: Source changes don't affect relations stored in object elements
                    return;
                }

                // Try glossary
                if (!string.IsNullOrWhiteSpace(_glossary.id) && string.Equals(_glossary.id, id, StringComparison.OrdinalIgnoreCase))
                {
                    // The glossary keeps its id and paths. Its name is reset from the file name,
                    // and its write time is re-read.
                    var oldValue = _glossary;
                    var name = oldValue.name;

                    // Take the name from the file path
                    try
                    {
                        name = Path.GetFileNameWithoutExtension(oldValue.file);
                    }
                    catch { }

                    var gnewLastWriteTime = FileHelper.GetLastWriteTime(oldValue.file, oldValue.xmlFile);
                    _glossary = (oldValue.id, oldValue.file, oldValue.xmlFile, name, gnewLastWriteTime);
                    // Note: Glossary changes don't affect relations
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Ensures that an object file exists for the given object, creating it if it doesn't.
        /// </summary>
        private void EnsureObjectFileExistsInternal(string folder, string catalog, string schema, string objectName, string sourceName = null, string sourceType = null)
        {
            try
            {
                // Creates the object's file and index entry unless an object with the same built
                // id is already indexed. Only the index is checked here. The create methods leave
                // an unindexed file that already exists on disk alone, without indexing it.
                if (string.IsNullOrWhiteSpace(objectName))
                {
                    LogHelper.Debug("Cannot ensure object exists: objectName is required");
                    return;
                }

                // Check if this is a Source/SourceName combination (sources and folders are mutually exclusive)
                bool hasSourceName = !string.IsNullOrWhiteSpace(sourceName);
                // Only folder "Source" together with a source name takes the source layout. Every
                // other combination, including a source name with another folder, is created under
                // Objects/{folder}, and the catalog and source name are not passed on.
                bool isSourceFolder = !string.IsNullOrWhiteSpace(folder) &&
                                     folder.Equals("Source", StringComparison.OrdinalIgnoreCase);

                // The id is built first so it can be compared with the ids already indexed,
                // ignoring case.
                string expectedId = DnamlUtilities.BuildObjectId(folder, catalog, schema, objectName, sourceName);

                // Check if object already exists in the index (access internal collections directly, lock already held)
                var existsInIndex = _objects.Any(o => string.Equals(o.id, expectedId, StringComparison.OrdinalIgnoreCase));

                if (existsInIndex)
                {
                    LogHelper.Debug($"Object already exists: {expectedId}");
                    return;
                }

                // Create new object file under appropriate container
                if (hasSourceName && isSourceFolder)
                {
                    // Sources are mutually exclusive with folders
                    CreateObjectUnderSourceInternal(sourceName, sourceType, catalog, schema, objectName);
                }
                else
                {
                    CreateObjectUnderFolderInternal(folder, schema, objectName);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Creates a new object file under a Folder and adds it to the index.
        /// </summary>
        private void CreateObjectUnderFolderInternal(string folderName, string schema, string objectName)
        {
            try
            {
                // Unlike most Internal methods, this one logs and swallows exceptions. A failure
                // here leaves no index entry, and the caller sees no error.
                if (string.IsNullOrWhiteSpace(objectName))
                {
                    LogHelper.Debug("Cannot create object: objectName is required");
                    return;
                }

                // Ensure folder file exists before creating objects under it
                if (!string.IsNullOrWhiteSpace(folderName))
                {
                    // The folder entry is ensured first, so the folder exists in Folders before
                    // any object is filed under it. A blank folder name skips this and puts the
                    // object directly under Objects.
                    EnsureFolderFileExistsInternal(folderName);
                }

                // Build the file path: _root/Objects/{folderName}/{schema}/{objectName}.dnaml
                var objectsDirectory = Path.Combine(_root, "Objects", folderName ?? string.Empty);
                // The layout is Objects/{folder}/{schema}/{objectName}.dnaml, or
                // Objects/{folder}/{objectName}.dnaml without a schema, for example
                // Objects/Finance/dbo/Customer.dnaml. The object name is used unchanged as the
                // file name.
                var targetDirectory = string.IsNullOrWhiteSpace(schema)
                    ? objectsDirectory
                    : Path.Combine(objectsDirectory, schema);

                // Create directory if it doesn't exist
                Directory.CreateDirectory(targetDirectory);

                // Build file name (no special characters for folder objects)
                var fileName = objectName + ".dnaml";
                var targetFilePath = Path.Combine(targetDirectory, fileName);

                // Check if file already exists
                if (File.Exists(targetFilePath))
                {
                    // An existing file is left alone and is not indexed.
                    LogHelper.Debug($"Object file already exists: {targetFilePath}");
                    return;
                }

                // Create the DNAML content
                var dnamlContentBuilder = new StringBuilder(256);
                // The generated text declares a Table with quoted schema and name, for example
                // Table "dbo"."Customer" followed by an empty block over two lines. No catalog,
                // source or type is written for folder objects.
                dnamlContentBuilder.Append("Table ");
                if (!string.IsNullOrWhiteSpace(schema))
                {
                    dnamlContentBuilder.Append('"');
                    dnamlContentBuilder.Append(schema);
                    dnamlContentBuilder.Append('"');
                    dnamlContentBuilder.Append('.');
                }
                dnamlContentBuilder.Append('"');
                dnamlContentBuilder.Append(objectName);
                dnamlContentBuilder.Append('"');
                dnamlContentBuilder.AppendLine(" {");
                dnamlContentBuilder.AppendLine("}");

                var dnamlContent = dnamlContentBuilder.ToString();

                // Compile metadata
                var compiler = new MetadataCompiler.MetadataCompiler(dnamlContent, MetadataCompiler.SupportedGrammarType.DNAML, null, folderName, null, null);
                // The folder name is passed to the compiler. A non-blank compiler Error stops
                // before any file is written, so nothing exists on disk or in the index
                // afterwards.
                var xmlString = compiler.GetMetadataAsXmlString();

                if (!string.IsNullOrWhiteSpace(compiler.Error))
                {
                    LogHelper.Debug($"Failed to compile object metadata: {compiler.Error}");
                    return;
                }

                // Write the file
                DnamlUtilities.WriteContentToDnAMLFile(targetFilePath, dnamlContent, xmlString);
                LogHelper.Debug($"Created object under folder: {folderName}/{schema}/{objectName}");

                // Extract ID from XML and add to index
                var objectId = DnamlUtilities.TryExtractIdFromXmlString(xmlString);
                // The index id is whatever the compiled XML contains, which need not equal the id
                // built by BuildObjectId. If the XML has no id, the files are written but not
                // indexed.
                if (!string.IsNullOrWhiteSpace(objectId))
                {
                    var xmlFilePath = Path.ChangeExtension(targetFilePath, ".xml");
                    var fileLastWriteTime = FileHelper.GetLastWriteTime(targetFilePath, xmlFilePath);
                    // The entry stores no catalog and no source name, stores a blank folder or
                    // schema as an empty string, and takes its time from FileHelper for the two
                    // new files.
                    var newTuple = (objectId, targetFilePath, xmlFilePath, folderName ?? string.Empty, (string)null, schema ?? string.Empty, objectName, ((string)null, fileLastWriteTime));
                    _objects.Add(newTuple);
                    AddObjectToRelationsInternal(newTuple);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex);
            }
        }

        /// <summary>
        /// Creates a new object file under Source/{SourceName}/{Catalog?}/{ObjectName} and adds it to the index.
        /// </summary>
        private void CreateObjectUnderSourceInternal(string sourceName, string sourceType, string catalog, string schema, string objectName)
        {
            try
            {
                // Both sourceName and objectName are required; otherwise nothing is created.
                // Exceptions are logged and swallowed, as in CreateObjectUnderFolderInternal.
                if (string.IsNullOrWhiteSpace(sourceName) || string.IsNullOrWhiteSpace(objectName))
                {
                    LogHelper.Debug("Cannot create object: sourceName and objectName are required");
                    return;
                }

                // Ensure Source file exists before creating any object under it
                EnsureSourceFileExistsInternal(sourceName);

                // Build directory: Objects/Source/{SourceName}[/SafeCatalog]
                var sourceDirectory = Path.Combine(_root, "Objects", "Source", sourceName);
                // The layout is Objects/Source/{sourceName}/{safe catalog}/{safe name}.dnaml, with
                // the catalog level left out when it is blank. The catalog and the file name pass
                // through ToSafeFileName and BuildSafeFileName, while the source name is used as
                // given.
                if (!string.IsNullOrWhiteSpace(catalog))
                {
                    var safeUnderscoreFolderName = DnamlUtilities.ToSafeFileName(catalog);
                    sourceDirectory = Path.Combine(_root, "Objects", "Source", sourceName, safeUnderscoreFolderName);
                }

                Directory.CreateDirectory(sourceDirectory);

                // File name
                var safeObjectOrSchemaName = DnamlUtilities.BuildSafeFileName(schema, objectName);

                var targetFilePath = Path.Combine(sourceDirectory, safeObjectOrSchemaName + ".dnaml");
                if (File.Exists(targetFilePath))
                {
                    LogHelper.Debug($"Object file already exists: {targetFilePath}");
                    return;
                }

                // Content
                var dnamlContentBuilder = new StringBuilder(256);
                // For source Crm, type Sql, catalog Sales, schema dbo and name Orders, the text is
                // Table "Sales"."dbo"."Orders" [SourceName:'Crm', SourceType:'Sql',
                // CatalogName:'Sales', SchemaName:'dbo'] followed by an empty block. A blank type,
                // catalog or schema drops its part.
                dnamlContentBuilder.Append("Table ");
                if (!string.IsNullOrWhiteSpace(catalog))
                {
                    dnamlContentBuilder.Append('"');
                    dnamlContentBuilder.Append(catalog);
                    dnamlContentBuilder.Append('"');
                    dnamlContentBuilder.Append('.');
                }
                if (!string.IsNullOrWhiteSpace(schema))
                {
                    dnamlContentBuilder.Append('"');
                    dnamlContentBuilder.Append(schema);
                    dnamlContentBuilder.Append('"');
                    dnamlContentBuilder.Append('.');
                }
                dnamlContentBuilder.Append('"');
                dnamlContentBuilder.Append(objectName);
                dnamlContentBuilder.Append('"');
                dnamlContentBuilder.Append(" [");
                dnamlContentBuilder.Append($"SourceName:'{sourceName}'");
                if (!string.IsNullOrWhiteSpace(sourceType))
                    dnamlContentBuilder.Append($", SourceType:'{sourceType}'");
                if (!string.IsNullOrWhiteSpace(catalog))
                    dnamlContentBuilder.Append($", CatalogName:'{catalog}'");
                if (!string.IsNullOrWhiteSpace(schema))
                    dnamlContentBuilder.Append($", SchemaName:'{schema}'");
                dnamlContentBuilder.Append(']');
                dnamlContentBuilder.AppendLine(" {");
                dnamlContentBuilder.AppendLine("}");

                var dnamlContent = dnamlContentBuilder.ToString();

                // Compile metadata
                var folder = "Source" + (string.IsNullOrWhiteSpace(sourceName) ? string.Empty : "." + sourceName);
                // The compiler receives "Source." plus the source name as its folder, for example
                // "Source.Crm". A compile error stops before writing.
                var compiler = new MetadataCompiler.MetadataCompiler(dnamlContent, MetadataCompiler.SupportedGrammarType.DNAML, null, folder, null, null);
                var xmlString = compiler.GetMetadataAsXmlString();
                if (!string.IsNullOrWhiteSpace(compiler.Error))
                {
                    LogHelper.Debug($"Failed to compile object metadata: {compiler.Error}");
                    return;
                }

                // Write files
                DnamlUtilities.WriteContentToDnAMLFile(targetFilePath, dnamlContent, xmlString);
                LogHelper.Debug($"Created object under source: {sourceName}/{catalog}/{schema}/{objectName} -> {targetFilePath}");

                // Extract ID from XML and add to index
                var objectId = DnamlUtilities.TryExtractIdFromXmlString(xmlString);
                if (!string.IsNullOrWhiteSpace(objectId))
                {
                    var xmlFilePath = Path.ChangeExtension(targetFilePath, ".xml");
                    var fileLastWriteTime = FileHelper.GetLastWriteTime(targetFilePath, xmlFilePath);
                    // The entry's folder is "Source", and its source name is the argument as
                    // passed. AddObjectToRelationsInternal files it under that source name and,
                    // because the folder is set, under folder "Source" as well.
                    var newTuple = (objectId, targetFilePath, xmlFilePath, "Source", catalog ?? string.Empty, schema ?? string.Empty, objectName, (sourceName, fileLastWriteTime));
                    _objects.Add(newTuple);
                    AddObjectToRelationsInternal(newTuple);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex);
            }
        }

        /// <summary>
        /// Ensures that a folder file exists for the given folder, creating it if it doesn't.
        /// </summary>
        public void EnsureFolderFileExists(string folderId)
        {
            ThrowIfDisposed();
            _lock.EnterWriteLock();
            try
            {
                // The public entry point creates and registers a folder file under the write lock.
                EnsureFolderFileExistsInternal(folderId);
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Internal method that ensures folder file exists. Assumes lock is already held.
        /// </summary>
        private void EnsureFolderFileExistsInternal(string folderId)
        {
            try
            {
                // Does nothing for a blank id or a folder already in the index. Otherwise it
                // writes Folders/{id}.dnaml and .xml when missing, and always registers the
                // folder.
                if (string.IsNullOrWhiteSpace(folderId))
                    return;

                // Check if folder already exists in index (access directly, lock already held)
                if (_folders.Any(f => string.Equals(f.id, folderId, StringComparison.OrdinalIgnoreCase)))
                    return;

                // Create folder according to convention: Folders/{folderName}.dnaml + .xml
                var folderFilePath = Path.Combine(_root, "Folders", folderId + ".dnaml");
                var folderXmlPath = Path.ChangeExtension(folderFilePath, ".xml");

                // Check if folder file exists on disk (might exist even if not in index)
                if (!File.Exists(folderFilePath))
                {
                    // Create minimal folder file with minimal valid FOLDER content
                    try
                    {
                        var directoryPath = Path.GetDirectoryName(folderFilePath);
                        if (!string.IsNullOrWhiteSpace(directoryPath))
                        {
                            Directory.CreateDirectory(directoryPath);
                        }

                        var folderContentBuilder = new StringBuilder(256);
                        folderContentBuilder.Append("Folder ");
                        folderContentBuilder.Append(folderId);
                        folderContentBuilder.AppendLine(" {");
                        folderContentBuilder.AppendLine("}");

                        var dnamlContent = folderContentBuilder.ToString();
                        // The text is "Folder " plus the unquoted id and an empty block, compiled
                        // without folder context.
                        var xmlString = new MetadataCompiler.MetadataCompiler(dnamlContent, MetadataCompiler.SupportedGrammarType.DNAML, null, null, null, null).GetMetadataAsXmlString();

                        DnamlUtilities.WriteContentToDnAMLFile(folderFilePath, dnamlContent, xmlString);
                        // The cache file is deleted whenever a folder file is created here.
                        DeleteDnAMLCacheInternal();
                        LogHelper.Debug($"Auto-created folder: {folderId}");
                    }
                    catch (Exception ex)
                    {
                        // A failed write is only logged. The folder is still registered below,
                        // with DateTime.Now as its time when no file exists.
                        LogHelper.Error(ex);
                    }
                }

                // Register folder in index (even if it already existed on disk)
                var folderLastWriteTime = File.Exists(folderFilePath)
                    ? FileHelper.GetLastWriteTime(folderFilePath, folderXmlPath)
                    : DateTime.Now;
                // The id also serves as the folder name, matching how Build registers folders.
                _folders.Add((folderId, folderFilePath, folderXmlPath, folderId, folderLastWriteTime));
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Ensures that a source file exists for the given source name, creating it if it doesn't.
        /// </summary>
        public void EnsureSourceFileExists(string sourceName)
        {
            ThrowIfDisposed();
            _lock.EnterWriteLock();
            try
            {
                EnsureSourceFileExistsInternal(sourceName);
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Internal method that ensures source file exists. Assumes lock is already held.
        /// </summary>
        private void EnsureSourceFileExistsInternal(string sourceName)
        {
            try
            {
                // Does nothing for a blank name or for a source already indexed by id or by name.
                // Otherwise it creates Sources/{id}.dnaml and .xml when missing and registers the
                // source.
                if (string.IsNullOrWhiteSpace(sourceName))
                    return;

                // The file name comes from NormalizeSourceNameToId, while the SOURCE text below
                // uses the name exactly as given.
                var sourceId = DnamlUtilities.NormalizeSourceNameToId(sourceName);

                // Check if source already exists in index (access directly, lock already held)
                if (_sources.Any(s => string.Equals(s.id, sourceId, StringComparison.OrdinalIgnoreCase) ||
                                      string.Equals(s.sourceName, sourceName, StringComparison.OrdinalIgnoreCase)))
                    return;

                // Create source according to convention: Sources/{sourceId}.dnaml + .xml
                var sourceFilePath = Path.Combine(_root, "Sources", sourceId + ".dnaml");
                var sourceXmlPath = Path.ChangeExtension(sourceFilePath, ".xml");

                // Check if source file exists on disk (might exist even if not in index)
                if (!File.Exists(sourceFilePath))
                {
                    // Create minimal source file with minimal valid SOURCE content
                    try
                    {
                        var directoryPath = Path.GetDirectoryName(sourceFilePath);
                        if (!string.IsNullOrWhiteSpace(directoryPath))
                        {
                            Directory.CreateDirectory(directoryPath);
                        }

                        // The text is "SOURCE " plus the name, a line break, "{", a line break and
                        // "}".
                        var sourceContentBuilder = $"SOURCE {sourceName}" + Environment.NewLine + "{" + Environment.NewLine + "}";

                        var dnamlContent = sourceContentBuilder.ToString();
                        var xmlString = new MetadataCompiler.MetadataCompiler(dnamlContent, MetadataCompiler.SupportedGrammarType.DNAML, null, null, null, null).GetMetadataAsXmlString();

                        DnamlUtilities.WriteContentToDnAMLFile(sourceFilePath, dnamlContent, xmlString);
                        // The cache file is deleted whenever a source file is created here.
                        DeleteDnAMLCacheInternal();
                        LogHelper.Debug($"Auto-created source: {sourceName} (ID: {sourceId})");
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error(ex);
                    }
                }

                // Register source in index (even if it already existed on disk)
                string sourceType = null;
                if (File.Exists(sourceXmlPath))
                {
                    sourceType = DnamlUtilities.TryExtractSourceTypeFromXmlFile(sourceXmlPath);
                }
                // The source is registered even when creation failed, with DateTime.Now as its
                // time. The source type comes from the XML when that file exists and stays null
                // otherwise.
                var sourceLastWriteTime = File.Exists(sourceFilePath)
                    ? FileHelper.GetLastWriteTime(sourceFilePath, sourceXmlPath)
                    : DateTime.Now;
                _sources.Add((sourceId, sourceFilePath, sourceXmlPath, sourceName, sourceType, sourceLastWriteTime));
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex);
                throw;
            }
        }

        public void DeleteDnAMLCache()
        {
            // Deletes dnaml.cache under the root if it is present. Errors are logged and not
            // rethrown.
            ThrowIfDisposed();
            _lock.EnterWriteLock();
            try
            {
                DeleteDnAMLCacheInternal();
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        private void DeleteDnAMLCacheInternal()
        {
            try
            {
                // Always delete cache file when called
                if (File.Exists(_cacheFilePath))
                {
                    File.Delete(_cacheFilePath);
                    LogHelper.Debug($"Deleted DnAML cache file: {_cacheFilePath}");
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex);
            }
        }

        /// <summary>
        /// Adds an object to the relational lookups (_objectsByFolder, _objectsBySourceName, _objectsByCatalog).
        /// Creates folder or source files as needed.
        /// Should be called when a new object is added to the index.
        /// </summary>
        public void AddObjectToRelations((string id, string file, string xmlFile, string folder, string catalog, string schema, string objectName, (string sourceName, DateTime lastWriteTime) rest) obj)
        {
            // Wraps AddObjectToRelationsInternal under the write lock. The tuple is not added to
            // the main object list.
            ThrowIfDisposed();
            _lock.EnterWriteLock();
            try
            {
                AddObjectToRelationsInternal(obj);
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Internal method that adds an object to relational lookups. Assumes lock is already held.
        /// </summary>
        private void AddObjectToRelationsInternal((string id, string file, string xmlFile, string folder, string catalog, string schema, string objectName, (string sourceName, DateTime lastWriteTime) rest) obj)
        {
            // Adds copies of the tuple without checking for existing entries, so calling it twice
            // for one object duplicates it in each lookup. RefreshInternal checks for presence
            // before calling it. Folder or source files may be created through the ensure methods.
            try
            {
                // Add to folder lookup (objects without a source name)
                if (!string.IsNullOrWhiteSpace(obj.folder) && string.IsNullOrWhiteSpace(obj.rest.sourceName))
                {
                    // The folder branch is only for objects without a source name, and only this
                    // branch ensures a folder file.
                    EnsureFolderFileExistsInternal(obj.folder);
                    if (!_objectsByFolder.TryGetValue(obj.folder, out var folderList))
                    {
                        folderList = new List<(string id, string file, string xmlFile, string folder, string catalog, string schema, string objectName, (string sourceName, DateTime lastWriteTime) rest)>();
                        _objectsByFolder[obj.folder] = folderList;
                    }
                    folderList.Add(obj);
                }

                // Add to source lookup
                if (!string.IsNullOrWhiteSpace(obj.rest.sourceName))
                {
                    // Objects with a source name go into the source group whatever their folder,
                    // unlike Build, which requires folder "Source". The source file is ensured
                    // first.
                    EnsureSourceFileExistsInternal(obj.rest.sourceName);
                    if (!_objectsBySourceName.TryGetValue(obj.rest.sourceName, out var sourceList))
                    {
                        sourceList = new List<(string id, string file, string xmlFile, string folder, string catalog, string schema, string objectName, (string sourceName, DateTime lastWriteTime) rest)>();
                        _objectsBySourceName[obj.rest.sourceName] = sourceList;
                    }
                    sourceList.Add(obj);

                    // Also add to the folder lookup of the object's folder
                    if (!string.IsNullOrWhiteSpace(obj.folder))
                    {
                        // The same objects are also put into their folder group, without ensuring
                        // a folder file, so source objects appear under folder "Source" in the
                        // folder lookup.
                        if (!_objectsByFolder.TryGetValue(obj.folder, out var sourceFolderList))
                        {
                            sourceFolderList = new List<(string id, string file, string xmlFile, string folder, string catalog, string schema, string objectName, (string sourceName, DateTime lastWriteTime) rest)>();
                            _objectsByFolder[obj.folder] = sourceFolderList;
                        }
                        sourceFolderList.Add(obj);
                    }
                }

                // Add to catalog lookup
                if (!string.IsNullOrWhiteSpace(obj.catalog))
                {
                    // Key format: $"{sourceName}.{catalog}" if sourceName exists, otherwise just "{catalog}"
                    var catalogKey = !string.IsNullOrWhiteSpace(obj.rest.sourceName)
                        ? $"{obj.rest.sourceName}.{obj.catalog}"
                        : obj.catalog;
                    // The catalog key follows the shared rule, giving "Crm.Sales" or "Sales".
                    if (!_objectsByCatalog.TryGetValue(catalogKey, out var catalogList))
                    {
                        catalogList = new List<(string id, string file, string xmlFile, string folder, string catalog, string schema, string objectName, (string sourceName, DateTime lastWriteTime) rest)>();
                        _objectsByCatalog[catalogKey] = catalogList;
                    }
                    catalogList.Add(obj);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Updates an object in the relational lookups (_objectsByFolder, _objectsBySourceName, _objectsByCatalog).
        /// Updates the corresponding entries in lookups without removing/re-adding.
        /// </summary>
        public void UpdateObjectInRelations((string id, string file, string xmlFile, string folder, string catalog, string schema, string objectName, (string sourceName, DateTime lastWriteTime) rest) obj)
        {
            ThrowIfDisposed();
            _lock.EnterWriteLock();
            try
            {
                // Replaces the stored copies in place and never moves an object between keys.
                UpdateObjectInRelationsInternal(obj);
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Internal method that updates an object in relational lookups. Assumes lock is already held.
        /// </summary>
        private void UpdateObjectInRelationsInternal((string id, string file, string xmlFile, string folder, string catalog, string schema, string objectName, (string sourceName, DateTime lastWriteTime) rest) obj)
        {
            // Uses the tuple's current folder, source name and catalog key, and matches entries by
            // id, ignoring case. If the object is filed under different keys, nothing is replaced
            // there.
            try
            {
                // Update in folder lookup (direct key – plain Update, no remove)
                if (!string.IsNullOrWhiteSpace(obj.folder) && _objectsByFolder.TryGetValue(obj.folder, out var folderList))
                {
                    var index = folderList.FindIndex(o => string.Equals(o.id, obj.id, StringComparison.OrdinalIgnoreCase));
                    if (index >= 0)
                    {
                        folderList[index] = obj;
                    }
                }

                // Update in source lookup
                if (!string.IsNullOrWhiteSpace(obj.rest.sourceName) && _objectsBySourceName.TryGetValue(obj.rest.sourceName, out var sourceList))
                {
                    var index = sourceList.FindIndex(o => string.Equals(o.id, obj.id, StringComparison.OrdinalIgnoreCase));
                    if (index >= 0)
                    {
                        sourceList[index] = obj;
                    }
                }

                // Update in catalog lookup
                if (!string.IsNullOrWhiteSpace(obj.catalog))
                {
                    // Key format: $"{sourceName}.{catalog}" if sourceName exists, otherwise just "{catalog}"
                    var catalogKey = !string.IsNullOrWhiteSpace(obj.rest.sourceName)
                    ? $"{obj.rest.sourceName}.{obj.catalog}"
                    : obj.catalog;
                    if (_objectsByCatalog.TryGetValue(catalogKey, out var catalogList))
                    {
                        var index = catalogList.FindIndex(o => string.Equals(o.id, obj.id, StringComparison.OrdinalIgnoreCase));
                        if (index >= 0)
                        {
                            catalogList[index] = obj;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Updates object relations when folder, source, or catalog has changed during refresh.
        /// Removes object from old lookups and adds to new lookups based on what changed.
        /// </summary>
        public void UpdateObjectRelationsOnRefresh((string id, string file, string xmlFile, string folder, string catalog, string schema, string objectName, (string sourceName, DateTime lastWriteTime) rest) oldValue, (string id, string file, string xmlFile, string folder, string catalog, string schema, string objectName, (string sourceName, DateTime lastWriteTime) rest) newValue, bool folderChanged, bool catalogChanged, bool sourceChanged)
        {
            ThrowIfDisposed();
            _lock.EnterWriteLock();
            try
            {
                // The flags decide which lookups move, so they must match how oldValue and
                // newValue differ, as RefreshInternal computes them.
                UpdateObjectRelationsOnRefreshInternal(oldValue, newValue, folderChanged, catalogChanged, sourceChanged);
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Internal method that updates object relations on refresh. Assumes lock is already held.
        /// </summary>
        private void UpdateObjectRelationsOnRefreshInternal((string id, string file, string xmlFile, string folder, string catalog, string schema, string objectName, (string sourceName, DateTime lastWriteTime) rest) oldValue, (string id, string file, string xmlFile, string folder, string catalog, string schema, string objectName, (string sourceName, DateTime lastWriteTime) rest) newValue, bool folderChanged, bool catalogChanged, bool sourceChanged)
        {
            // For each lookup, a changed key removes the entry under the old key, dropping the key
            // when its list empties, and adds it under the new key. An unchanged key replaces the
            // entry in place. The catalog key contains the source name, so a source change also
            // moves the catalog entry: source Crm changed to Erp with catalog Sales moves it from
            // "Crm.Sales" to "Erp.Sales".
            try
            {
                // Update folder lookup
                if (folderChanged)
                {
                    // Remove from old folder
                    if (!string.IsNullOrWhiteSpace(oldValue.folder) && _objectsByFolder.TryGetValue(oldValue.folder, out var oldFolderList))
                    {
                        var index = oldFolderList.FindIndex(o => string.Equals(o.id, oldValue.id, StringComparison.OrdinalIgnoreCase));
                        if (index >= 0)
                        {
                            oldFolderList.RemoveAt(index);
                            if (oldFolderList.Count == 0)
                                _objectsByFolder.Remove(oldValue.folder);
                        }
                    }

                    // Add to new folder
                    if (!string.IsNullOrWhiteSpace(newValue.folder))
                    {
                        // Adding under the new key does not check for an entry that is already
                        // there.
                        if (!_objectsByFolder.TryGetValue(newValue.folder, out var newFolderList))
                        {
                            newFolderList = new List<(string id, string file, string xmlFile, string folder, string catalog, string schema, string objectName, (string sourceName, DateTime lastWriteTime) rest)>();
                            _objectsByFolder[newValue.folder] = newFolderList;
                        }
                        newFolderList.Add(newValue);
                    }
                }
                else
                {
                    // Update in same folder (values changed but folder key is the same)
                    if (!string.IsNullOrWhiteSpace(newValue.folder) && _objectsByFolder.TryGetValue(newValue.folder, out var sameFolderList))
                    {
                        // The folder key is unchanged, so the copy is replaced where it is, found
                        // by the old id.
                        var index = sameFolderList.FindIndex(o => string.Equals(o.id, oldValue.id, StringComparison.OrdinalIgnoreCase));
                        if (index >= 0)
                        {
                            sameFolderList[index] = newValue;
                        }
                    }
                }

                // Update source lookups
                if (sourceChanged)
                {
                    // Remove from old source name
                    if (!string.IsNullOrWhiteSpace(oldValue.rest.sourceName) && _objectsBySourceName.TryGetValue(oldValue.rest.sourceName, out var oldSourceList))
                    {
                        var index = oldSourceList.FindIndex(o => string.Equals(o.id, oldValue.id, StringComparison.OrdinalIgnoreCase));
                        if (index >= 0)
                        {
                            oldSourceList.RemoveAt(index);
                            if (oldSourceList.Count == 0)
                                _objectsBySourceName.Remove(oldValue.rest.sourceName);
                        }
                    }

                    // Add to new source name
                    if (!string.IsNullOrWhiteSpace(newValue.rest.sourceName))
                    {
                        if (!_objectsBySourceName.TryGetValue(newValue.rest.sourceName, out var newSourceList))
                        {
                            newSourceList = new List<(string id, string file, string xmlFile, string folder, string catalog, string schema, string objectName, (string sourceName, DateTime lastWriteTime) rest)>();
                            _objectsBySourceName[newValue.rest.sourceName] = newSourceList;
                        }
                        newSourceList.Add(newValue);
                    }
                }
                else
                {
                    // Update in same source name lookup (values changed but key is the same)
                    if (!string.IsNullOrWhiteSpace(newValue.rest.sourceName) && _objectsBySourceName.TryGetValue(newValue.rest.sourceName, out var sameSourceList))
                    {
                        var index = sameSourceList.FindIndex(o => string.Equals(o.id, oldValue.id, StringComparison.OrdinalIgnoreCase));
                        if (index >= 0)
                        {
                            sameSourceList[index] = newValue;
                        }
                    }
                }

                // Update catalog lookups
                if (catalogChanged || sourceChanged)
                {
                    // Remove from old catalog
                    if (!string.IsNullOrWhiteSpace(oldValue.catalog))
                    {
                        // The old key is built from the old source name and catalog, and the new
                        // key below from the new ones.
                        var oldCatalogKey = !string.IsNullOrWhiteSpace(oldValue.rest.sourceName)
                        ? $"{oldValue.rest.sourceName}.{oldValue.catalog}"
                        : oldValue.catalog;
                        if (_objectsByCatalog.TryGetValue(oldCatalogKey, out var oldCatalogList))
                        {
                            var index = oldCatalogList.FindIndex(o => string.Equals(o.id, oldValue.id, StringComparison.OrdinalIgnoreCase));
                            if (index >= 0)
                            {
                                oldCatalogList.RemoveAt(index);
                                if (oldCatalogList.Count == 0)
                                    _objectsByCatalog.Remove(oldCatalogKey);
                            }
                        }
                    }

                    // Add to new catalog
                    if (!string.IsNullOrWhiteSpace(newValue.catalog))
                    {
                        var newCatalogKey = !string.IsNullOrWhiteSpace(newValue.rest.sourceName)
                        ? $"{newValue.rest.sourceName}.{newValue.catalog}"
                        : newValue.catalog;
                        if (!_objectsByCatalog.TryGetValue(newCatalogKey, out var newCatalogList))
                        {
                            newCatalogList = new List<(string id, string file, string xmlFile, string folder, string catalog, string schema, string objectName, (string sourceName, DateTime lastWriteTime) rest)>();
                            _objectsByCatalog[newCatalogKey] = newCatalogList;
                        }
                        newCatalogList.Add(newValue);
                    }
                }
                else if (!string.IsNullOrWhiteSpace(newValue.catalog))
                {
                    // Update in same catalog (values changed but key is the same)
                    var catalogKey = !string.IsNullOrWhiteSpace(newValue.rest.sourceName)
                        ? $"{newValue.rest.sourceName}.{newValue.catalog}"
                        : newValue.catalog;
                    // Neither the catalog nor the source changed, so the entry is replaced in
                    // place under its unchanged key.
                    if (_objectsByCatalog.TryGetValue(catalogKey, out var catalogList))
                    {
                        var index = catalogList.FindIndex(o => string.Equals(o.id, oldValue.id, StringComparison.OrdinalIgnoreCase));
                        if (index >= 0)
                        {
                            catalogList[index] = newValue;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex);
                throw;
            }
        }
        /// <summary>
        /// Disposes the ReaderWriterLockSlim.
        /// </summary>
        public void Dispose()
        {
            // Disposes the lock and marks the index as disposed. A second call does nothing.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (_disposed) return;

            if (disposing)
            {
                // After this, every public method throws ObjectDisposedException from
                // ThrowIfDisposed.
                _lock?.Dispose();
            }

            _disposed = true;
        }

        private void ThrowIfDisposed()
        {
            // The check runs before the lock is entered, so callers get ObjectDisposedException
            // naming this class rather than an error from the disposed lock.
            if (_disposed)
                throw new ObjectDisposedException(nameof(DnamlIndex));
        }
    }
}
