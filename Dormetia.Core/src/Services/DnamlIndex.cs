/*
 * Keeps an in-memory index of a repository tree of paired .dnaml and .xml files, split into
 * objects, folders, sources and one glossary entry. Build scans the Objects, Folders and Sources
 * directories once, prefers metadata read from each .xml sibling, then files every object into
 * three case-insensitive dictionaries. Each public instance method checks disposal, takes the
 * shared ReaderWriterLockSlim and delegates to a private *Internal method that assumes the lock is
 * held. Mutations write to disk first, then update the flat lists and the dictionaries, whose
 * separate tuple copies every path must keep in step.
 */
using MetadataCompiler;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Utilities;
using Utilities.Logging;
using Dormetia.Core.Models;

namespace Dormetia.Core.Services
{
    /// <summary>
    /// Index über die DnAML-Repository-Dateien (.dnaml + .xml Paare).
    /// 
    /// 👉 INHALT:
    /// Flache Listen für Objekte, Folders, Sources und das Glossary,
    /// plus Dictionaries für schnellen Zugriff nach Folder, SourceName und Catalog.
    /// 
    /// 👉 THREAD-SAFE:
    /// Alle öffentlichen Methoden verwenden einen ReaderWriterLockSlim.
    /// Die *Internal-Methoden setzen voraus, dass der Aufrufer den Lock hält.
    /// </summary>
    public sealed class DnamlIndex : IDisposable
    {
        /// <summary>
        /// Repository root that every scanned directory, created file path and the cache file path
        /// are combined from; it is fixed for the lifetime of the index.
        /// </summary>
        private readonly string _root;
        /// <summary>
        /// Recursion is allowed, so a thread that already holds the lock may enter it again; the
        /// public wrappers themselves only call *Internal methods, which take no lock, so no public
        /// method should be called from inside an *Internal method without keeping this in mind.
        /// </summary>
        private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        /// <summary>
        /// Flat list of every indexed object in scan order, with created and renamed entries
        /// appended at the end. The elements are value tuples, so the dictionaries below hold
        /// independent copies; replacing an element here does not change those copies, which is why
        /// Refresh and the relation helpers rewrite the dictionary entries separately.
        /// </summary>
        private readonly List<(string Id, string File, string XmlFile, string Folder, string Catalog, string Schema, string ObjectName, string SourceName, DateTime LastWrite)> _objects = new();
        /// <summary>
        /// Folder entries from the top level of Folders; in Build and in
        /// EnsureFolderFileExistsInternal the Name is set to the Id itself.
        /// </summary>
        private readonly List<(string Id, string File, string XmlFile, string Name, DateTime LastWrite)> _folders = new();
        /// <summary>
        /// Source entries from the top level of Sources; Name is derived from the Id with
        /// GetSourceNameFromId, and Type comes from the .xml file and may be null when none was
        /// found.
        /// </summary>
        private readonly List<(string Id, string File, string XmlFile, string Name, string Type, DateTime LastWrite)> _sources = new();
        /// <summary>
        /// Single glossary entry. Until Build finds the glossary file it is the default tuple, with
        /// null strings and DateTime.MinValue, which is what the null and MinValue checks in the
        /// lookup and refresh methods guard against.
        /// </summary>
        private (string Id, string File, string XmlFile, string Name, DateTime LastWrite) _glossary;

        // 👉 Pre-built dictionaries for O(1) lookup by folder name, source name, and catalog name
        private readonly Dictionary<string, List<(string Id, string File, string XmlFile, string Folder, string Catalog, string Schema, string ObjectName, string SourceName, DateTime LastWrite)>> _objectsByFolder = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by the normalized source name stored on each object. Build only files objects
        /// whose Folder is "Source"; AddObjectToRelationsInternal files any object that has a
        /// SourceName.
        /// </summary>
        private readonly Dictionary<string, List<(string Id, string File, string XmlFile, string Folder, string Catalog, string Schema, string ObjectName, string SourceName, DateTime LastWrite)>> _objectsBySourceName = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Key is "SourceName.Catalog" when the object has a SourceName, otherwise just the
        /// Catalog; for example source "erp" with catalog "Sales" gives "erp.Sales", and a folder
        /// object with catalog "Sales" gives "Sales". The same formula is repeated in every add,
        /// remove and update path and in GetObjectsForCatalogInternal, so all of them must change
        /// together.
        /// </summary>
        private readonly Dictionary<string, List<(string Id, string File, string XmlFile, string Folder, string Catalog, string Schema, string ObjectName, string SourceName, DateTime LastWrite)>> _objectsByCatalog = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// 👉 Pfad der Cache-Datei "dnaml.cache" im Repository-Verzeichnis
        /// </summary>
        private readonly string _cacheFilePath;

        /// <summary>
        /// Set once by Dispose; ThrowIfDisposed checks it at the start of every other public
        /// instance method.
        /// </summary>
        private bool _disposed = false;

        /// <summary>
        /// 👉 Privater Konstruktor: Nutze Build() Factory-Methode um Index zu erstellen
        /// </summary>
        private DnamlIndex(string root)
        {
            _root = root;
            // The cache file sits directly in the repository root; it is deleted whenever a folder
            // or source file is auto-created, so anything built from it must be rebuilt after
            // those changes.
            _cacheFilePath = Path.Combine(_root, "dnaml.cache");
        }

        /// <summary>
        /// 👉 Factory-Methode: Erstelle neuen DnamlIndex durch Scannen des Dateisystems
        /// 
        /// Ablauf:
        /// 1. Scanne alle .dnaml Dateien unter Objects, Folders und Sources
        /// 2. Paare jeweils mit .xml Datei
        /// 3. Extrahiere ID + Metadaten aus der XML-Datei (Fallback: Dateipfad)
        /// 4. Erstelle Glossary falls nicht vorhanden
        /// 5. Baue flache Listen und Lookup-Dictionaries auf
        /// </summary>
        public static DnamlIndex Build(string root)
        {
            // A whitespace-only root is rejected too, reported with the same ArgumentNullException
            // type as a null root.
            if (string.IsNullOrWhiteSpace(root))
                throw new ArgumentNullException(nameof(root));

            // The lists are filled directly without taking the lock, which is possible because the
            // instance is not visible to any other thread until Build returns it.
            var idx = new DnamlIndex(root);

            string objectsRoot = Path.Combine(root, "Objects");
            if (Directory.Exists(objectsRoot))
            {
                // Objects are searched recursively, unlike Folders and Sources which only read
                // their top directory, so nested layouts such as Objects/Source/erp/Sales/x.dnaml
                // are picked up.
                foreach (var file in Directory.EnumerateFiles(objectsRoot, "*.dnaml", SearchOption.AllDirectories))
                {
                    // The .xml sibling is found by swapping the extension; it may not exist, in
                    // which case every metadata field below stays null until the path fallback
                    // runs.
                    string xml = Path.ChangeExtension(file, ".xml");
                    string? id = null;
                    string? folder = null;
                    string? catalog = null;
                    string? schema = null;
                    string? objName = null;
                    string? sourceName = null;

                    // Extrahiere ID, Folder, Catalog, Schema, Object aus XML (Source of Truth)
                    if (File.Exists(xml))
                    {
                        try
                        {
                            string xmlContent = File.ReadAllText(xml, Encoding.UTF8);
                            // The XML is the preferred source of the Id and the folder, catalog,
                            // schema and object name; the file path is only consulted when no Id
                            // comes out of it.
                            var xmlInfo = DnamlUtilities.ExtractObjectInfoFromXmlString(xmlContent);
                            id = xmlInfo.Id;
                            folder = xmlInfo.Folder;
                            catalog = xmlInfo.Catalog;
                            schema = xmlInfo.Schema;
                            objName = xmlInfo.ObjectName;
                            
                            // Extract SourceName from XML for overview
                            var rawSourceName = DnamlUtilities.TryReadObjectSourceNameFromXmlString(xmlContent);
                            // The raw source name is normalized with NormalizeSourceKey so it
                            // matches the keys that GetObjectsForSourceNameInternal computes from
                            // its argument with the same helper.
                            sourceName = DnamlUtilities.NormalizeSourceKey(rawSourceName);
                        }
                        catch (Exception ex)
                        {
                            // A read or parse failure is only logged at debug level, so one broken
                            // .xml does not abort Build; the object then goes through the
                            // path-based fallback below.
                            Utilities.Logging.LogHelper.Debug($"Failed to read XML for {file}: {ex.Message}");
                        }
                    }

                    // Fallback: Extract info from filename (legacy support)
                    if (string.IsNullOrWhiteSpace(id))
                    {
                        // Fallback when the XML gave no Id: the Id comes from the path, while the
                        // other fields are only filled where the XML left them null. Because ??
                        // only tests for null, a field the XML returned as an empty string is kept
                        // as empty rather than replaced from the path; the source name is never
                        // taken from the path.
                        var meta = DnamlUtilities.ParseObjectIdFromPath(file);
                        id = meta.Id;
                        folder = folder ?? meta.Folder;
                        catalog = catalog ?? meta.Catalog;
                        schema = schema ?? meta.Schema;
                        objName = objName ?? meta.ObjectName;
                    }

                    // Files for which neither the XML nor the path yields an Id are skipped
                    // without any log entry and never appear in the index.
                    if (!string.IsNullOrWhiteSpace(id))
                    {
                        // The timestamp covers both files of the pair as
                        // FileHelper.GetLastWriteTime reports it; GetLatestLastModified compares
                        // these values later.
                        var ft = Utilities.FileHelper.GetLastWriteTime(file, xml);
                        // The null-forgiving operators only silence compiler warnings; any field
                        // may still be null inside the tuple, which is why later code tests fields
                        // with IsNullOrWhiteSpace or applies ?? string.Empty before using them.
                        idx._objects.Add((id!, file, xml, folder!, catalog!, schema!, objName!, sourceName!, ft));
                    }
                }
            }

            string foldersRoot = Path.Combine(root, "Folders");
            if (Directory.Exists(foldersRoot))
            {
                // Only the top directory of Folders is read, so folder files in subdirectories are
                // not indexed.
                foreach (var file in Directory.EnumerateFiles(foldersRoot, "*.dnaml", SearchOption.TopDirectoryOnly))
                {
                    string xml = Path.ChangeExtension(file, ".xml");
                    string filenameNameWithoutExtension = Path.GetFileNameWithoutExtension(file);

                    // Extract ID and Name from XML (Source of Truth)
                    string id = DnamlUtilities.TryExtractIdFromXmlFile(xml) ?? filenameNameWithoutExtension;
                    // Folders have no separate display name: for Folders/Sales.dnaml whose XML
                    // yields no Id, both the Id and the Name become "Sales".
                    string folderName = id; // Folders have simple names

                    var ft = Utilities.FileHelper.GetLastWriteTime(file, xml);
                    idx._folders.Add((id!, file, xml, folderName!, ft));
                }
            }

            string sourcesRoot = Path.Combine(root, "Sources");
            if (Directory.Exists(sourcesRoot))
            {
                foreach (var file in Directory.EnumerateFiles(sourcesRoot, "*.dnaml", SearchOption.TopDirectoryOnly))
                {
                    string xml = Path.ChangeExtension(file, ".xml");
                    string filenameNameWithoutExtension = Path.GetFileNameWithoutExtension(file);

                    // Extract ID and Type from XML (Source of Truth)
                    string id = DnamlUtilities.TryExtractIdFromXmlFile(xml) ?? filenameNameWithoutExtension;
                    // The source type is read from the XML only and stays null when the helper
                    // finds none; there is no path-based fallback for it.
                    string sourceType = DnamlUtilities.TryExtractSourceTypeFromXmlFile(xml);
                    // The display name is derived from the Id, not from the file name, so renaming
                    // a source's Id changes its name too.
                    string sourceName = DnamlUtilities.GetSourceNameFromId(id); // Extract name from ID

                    var ft = Utilities.FileHelper.GetLastWriteTime(file, xml);
                    idx._sources.Add((id!, file, xml, sourceName!, sourceType!, ft));
                }
            }

            string gloss = Path.Combine(root, "Glossary.dnaml");
            // A missing glossary is created with an empty GLOSSARY body and compiled into its XML,
            // so a repository always gets a glossary pair on its first Build unless writing fails.
            if (!File.Exists(gloss))
            {
                // Create glossary with empty body (like other DnAML files)
                string dnamlContent = $"GLOSSARY {Environment.NewLine}{{{Environment.NewLine}}}";

                // Build metadata via MetadataCompiler
                var compiler = new MetadataCompiler.MetadataCompiler(dnamlContent, SupportedGrammarType.DnAML, null, null, null, null);
                // The XML is produced by compiling the generated DnAML text, so both files are
                // written together by WriteContentToDnAMLFile.
                string xmlContent = compiler.GetMetadataAsXmlString();

                DnamlUtilities.WriteContentToDnAMLFile(gloss, dnamlContent, xmlContent);
            }
            // File existence is tested again independently of the creation step; if the file is
            // still absent, _glossary keeps its default value with null strings and MinValue.
            if (File.Exists(gloss))
            {
                string xml = Path.ChangeExtension(gloss, ".xml");
                string filenameNameWithoutExtension = Path.GetFileNameWithoutExtension(gloss);

                // Extract ID from XML, fallback to filename
                string id = DnamlUtilities.TryExtractIdFromXmlFile(xml) ?? filenameNameWithoutExtension;

                var ft = Utilities.FileHelper.GetLastWriteTime(gloss, xml);
                // The Name is the file name without extension, so the glossary entry is named
                // "Glossary" regardless of its Id.
                idx._glossary = (id!, gloss, xml, filenameNameWithoutExtension, ft);
            }

            // 👉 Build lookup structures (O(1) lookups)
            foreach (var objTuple in idx._objects)
            {
                // The same tuple value is added to up to three dictionaries below; each addition
                // stores its own copy.
                var obj = objTuple;

                // Index by folder (works for both regular folders and System folder like "Source")
                if (!string.IsNullOrWhiteSpace(obj.Folder))
                {
                    // Every object with a non-blank Folder is filed here, including objects under
                    // the system folder "Source", so GetObjectsForFolder("Source") returns all
                    // source objects.
                    if (!idx._objectsByFolder.TryGetValue(obj.Folder, out var folderList))
                    {
                        folderList = new List<(string Id, string File, string XmlFile, string Folder, string Catalog, string Schema, string ObjectName, string SourceName, DateTime LastWrite)>();
                        idx._objectsByFolder[obj.Folder] = folderList;
                    }
                    folderList.Add(obj);
                }

                // Index by source name (for objects under Source.SourceName)
                if (!string.IsNullOrEmpty(obj.SourceName) &&
                    !string.IsNullOrWhiteSpace(obj.Folder) &&
                    obj.Folder.Equals("Source", StringComparison.OrdinalIgnoreCase))
                {
                    // Only objects in the "Source" folder that carry a SourceName are filed by
                    // source; an object with a SourceName under any other folder is not reachable
                    // through GetObjectsForSourceName after Build.
                    if (!idx._objectsBySourceName.TryGetValue(obj.SourceName, out var sourceList))
                    {
                        sourceList = new List<(string Id, string File, string XmlFile, string Folder, string Catalog, string Schema, string ObjectName, string SourceName, DateTime LastWrite)>();
                        idx._objectsBySourceName[obj.SourceName] = sourceList;
                    }
                    sourceList.Add(obj);
                }

                // Index by catalog (for filtering under sources)
                if (!string.IsNullOrEmpty(obj.Catalog))
                {
                    // Example: SourceName "erp" and Catalog "Sales" give the key "erp.Sales"; an
                    // object with Catalog "Sales" and no SourceName is filed under "Sales", so the
                    // two never collide.
                    string catalogKey = !string.IsNullOrEmpty(obj.SourceName) 
                        ? $"{obj.SourceName}.{obj.Catalog}" 
                        : obj.Catalog;
                    if (!idx._objectsByCatalog.TryGetValue(catalogKey, out var catalogList))
                    {
                        catalogList = new List<(string Id, string File, string XmlFile, string Folder, string Catalog, string Schema, string ObjectName, string SourceName, DateTime LastWrite)>();
                        idx._objectsByCatalog[catalogKey] = catalogList;
                    }
                    catalogList.Add(obj);
                }
            }

            return idx;
        }

        /// <summary>
        /// 👉 Gibt letzte Modifikationszeit aus allen indizierten Einträgen zurück
        /// 
        /// 👉 THREAD-SAFE:
        /// Verwendet ReadLock um sicherzustellen, dass Index während der Prüfung nicht verändert wird
        /// 
        /// 👉 WICHTIG - Glossary-Behandlung:
        /// Glossary-DateTime kann MinValue sein (wenn Datei beim Laden fehlt),
        /// daher wird das Glossary nur berücksichtigt, wenn sein Zeitstempel gesetzt ist
        /// </summary>
        public DateTime GetLatestLastModified()
        {
            ThrowIfDisposed();

            _lock.EnterReadLock();
            try
            {
                // Starting at MinValue means an index with no entries and no glossary returns
                // DateTime.MinValue.
                DateTime latest = DateTime.MinValue;

                // Max throws on an empty sequence, so each list is only measured when it has
                // elements.
                if (_objects.Count > 0)
                {
                    var maxObjects = _objects.Max(o => o.LastWrite);
                    if (maxObjects > latest) latest = maxObjects;
                }
                if (_folders.Count > 0)
                {
                    var maxFolders = _folders.Max(f => f.LastWrite);
                    if (maxFolders > latest) latest = maxFolders;
                }
                if (_sources.Count > 0)
                {
                    var maxSources = _sources.Max(s => s.LastWrite);
                    if (maxSources > latest) latest = maxSources;
                }

                // Glossary nur einbeziehen wenn sein LastWrite nicht MinValue ist
                if (_glossary.LastWrite > DateTime.MinValue && _glossary.LastWrite > latest)
                {
                    latest = _glossary.LastWrite;
                }

                return latest;
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        // -----------------------
        // Getter
        // -----------------------

        public IEnumerable<(string Id, string File, string XmlFile, string Folder, string Catalog, string Schema, string ObjectName, string SourceName, DateTime LastWrite)> GetObjects()
        {
            ThrowIfDisposed();
            _lock.EnterReadLock();
            try
            {
                // ToList takes a snapshot while the read lock is held, so the caller can enumerate
                // after the lock is released without seeing later changes; the tuples in it are
                // value copies.
                return _objects.ToList();
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        public IEnumerable<(string Id, string File, string XmlFile, string Name, DateTime LastWrite)> GetFolders()
        {
            ThrowIfDisposed();
            _lock.EnterReadLock();
            try
            {
                return _folders.ToList();
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        public IEnumerable<(string Id, string File, string XmlFile, string Name, string Type, DateTime LastWrite)> GetSources()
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
        /// 👉 O(1) Lookup der Objekte für einen bestimmten Folder
        /// </summary>
        public IReadOnlyList<(string Id, string File, string XmlFile, string Folder, string Catalog, string Schema, string ObjectName, string SourceName, DateTime LastWrite)> GetObjectsForFolder(string folderId)
        {
            ThrowIfDisposed();
            _lock.EnterReadLock();
            try
            {
                // The Internal method already returns a copied list, so the caller cannot change
                // the dictionary list through the result.
                return GetObjectsForFolderInternal(folderId);
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        /// <summary>
        /// 👉 O(1) Lookup der Objekte unter Source.SourceName
        /// </summary>
        public IReadOnlyList<(string Id, string File, string XmlFile, string Folder, string Catalog, string Schema, string ObjectName, string SourceName, DateTime LastWrite)> GetObjectsForSourceName(string sourceName)
        {
            ThrowIfDisposed();
            _lock.EnterReadLock();
            try
            {
                // The argument may be either a plain source name or a source Id; both forms are
                // tried in GetObjectsForSourceNameInternal.
                return GetObjectsForSourceNameInternal(sourceName);
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        /// <summary>
        /// 👉 O(1) Lookup der Objekte unter Source.SourceName.CatalogName
        /// </summary>
        public IReadOnlyList<(string Id, string File, string XmlFile, string Folder, string Catalog, string Schema, string ObjectName, string SourceName, DateTime LastWrite)> GetObjectsForCatalog(string sourceName, string catalogName)
        {
            ThrowIfDisposed();
            _lock.EnterReadLock();
            try
            {
                // sourceName and catalogName are combined into the same key form used when objects
                // were filed.
                return GetObjectsForCatalogInternal(sourceName, catalogName);
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        public (string Id, string File, string XmlFile, string Name, DateTime LastWrite) GetGlossary()
        {
            ThrowIfDisposed();
            _lock.EnterReadLock();
            try
            {
                // Returned by value; when no glossary was indexed this is the default tuple with
                // null strings and MinValue.
                return _glossary;
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        /// <summary>
        /// Interne Methode zum Abrufen von Objekten für einen Folder (ohne Lock).
        /// Aufgerufen von GetObjectsForFolder() und von BuildFoldersTree().
        /// </summary>
        private IReadOnlyList<(string Id, string File, string XmlFile, string Folder, string Catalog, string Schema, string ObjectName, string SourceName, DateTime LastWrite)> GetObjectsForFolderInternal(string folderId)
        {
            // The lookup ignores case because the dictionary uses OrdinalIgnoreCase; a found list
            // is copied and an unknown folder yields an empty array, never null.
            if (_objectsByFolder.TryGetValue(folderId, out var folderObjects))
                return folderObjects.ToList();
            return Array.Empty<(string Id, string File, string XmlFile, string Folder, string Catalog, string Schema, string ObjectName, string SourceName, DateTime LastWrite)>();
        }

        /// <summary>
        /// Interne Methode zum Abrufen von Objekten unter Source.SourceName (ohne Lock).
        /// Aufgerufen von GetObjectsForSourceName() und von BuildSourcesTree().
        /// </summary>
        private IReadOnlyList<(string Id, string File, string XmlFile, string Folder, string Catalog, string Schema, string ObjectName, string SourceName, DateTime LastWrite)> GetObjectsForSourceNameInternal(string sourceName)
        {
            // Two candidate keys are built: the normalized argument itself, and the normalized
            // name part extracted from it as if it were an Id, so a source Id such as
            // BuildSourcesTree passes resolves as well as a bare name.
            string normalized = DnamlUtilities.NormalizeSourceKey(sourceName);
            string secondary = DnamlUtilities.NormalizeSourceKey(DnamlUtilities.GetSourceNameFromId(sourceName));

            // The direct key is tried first; the Id-derived key is only used when the first is
            // empty or not found.
            if (!string.IsNullOrEmpty(normalized) && _objectsBySourceName.TryGetValue(normalized, out var sourceObjects))
                return sourceObjects.ToList();

            if (!string.IsNullOrEmpty(secondary) && _objectsBySourceName.TryGetValue(secondary, out var secondaryObjects))
                return secondaryObjects.ToList();

            return Array.Empty<(string Id, string File, string XmlFile, string Folder, string Catalog, string Schema, string ObjectName, string SourceName, DateTime LastWrite)>();
        }

        /// <summary>
        /// Interne Methode zum Abrufen von Objekten unter Source.SourceName.CatalogName (ohne Lock).
        /// Aufgerufen von GetObjectsForCatalog().
        /// </summary>
        private IReadOnlyList<(string Id, string File, string XmlFile, string Folder, string Catalog, string Schema, string ObjectName, string SourceName, DateTime LastWrite)> GetObjectsForCatalogInternal(string sourceName, string catalogName)
        {
            // A blank catalog name yields an empty result without any lookup.
            if (string.IsNullOrWhiteSpace(catalogName))
                return Array.Empty<(string Id, string File, string XmlFile, string Folder, string Catalog, string Schema, string ObjectName, string SourceName, DateTime LastWrite)>();

            // sourceName is used as given, so it has to be the same normalized form that is stored
            // in the objects' SourceName for the combined key to match.
            string catalogKey = !string.IsNullOrWhiteSpace(sourceName)
                ? $"{sourceName}.{catalogName}"
                : catalogName;
            if (_objectsByCatalog.TryGetValue(catalogKey, out var catalogObjects))
                return catalogObjects.ToList();
            
            return Array.Empty<(string Id, string File, string XmlFile, string Folder, string Catalog, string Schema, string ObjectName, string SourceName, DateTime LastWrite)>();
        }

        // -----------------------
        // Erstellen von Objekten  
        // -----------------------
        public IndexElement? CreateNewObject(string xmlContent)
        {
            ThrowIfDisposed();
            // A write lock is taken because the call may create files and add entries to the lists
            // and dictionaries.
            _lock.EnterWriteLock();
            try
            {
                // 1. Lade Id aus XML-Content
                var objInfo = DnamlUtilities.ExtractObjectInfoFromXmlString(xmlContent);
                // Without an Id in the XML the call ends with null before anything is written to
                // disk.
                if (objInfo.Id == null)
                    return null;
                string objectId = objInfo.Id;

                // 2. Prüfe SourceName Konsistenz
                var sourceName = DnamlUtilities.NormalizeSourceKey(DnamlUtilities.TryReadObjectSourceNameFromXmlString(xmlContent));
                var catalogName = DnamlUtilities.TryReadObjectCatalogNameFromXmlString(xmlContent);
                var sourceType = DnamlUtilities.TryExtractSourceTypeFromXmlString(xmlContent);

                string objFile = Path.ChangeExtension(DnamlUtilities.NormalizeIdToPath(_root, objectId, catalogName), ".xml");
                //check for SourceName if objectId contains Sourcename
                if (!string.IsNullOrWhiteSpace(sourceName))
                {
                    // Consistency check for Ids of the form Source.<name>...: for Id
                    // "Source.erp.Orders" the second segment is "erp", so a SourceName of "crm" in
                    // the XML throws, while "ERP" passes because the comparison ignores case. Ids
                    // that do not start with "Source." skip this check.
                    if (objectId.Contains('.') && objectId.Split('.')[0].Equals("Source", System.StringComparison.OrdinalIgnoreCase) && !sourceName.Equals(objectId.Split('.')[1], System.StringComparison.OrdinalIgnoreCase))
                        throw new Exception($"The Sourcename '{sourceName}' is different than in the ObjectId '{objectId}'");
                }

                // 3. Erstelle File falls nötig
                EnsureObjectFileExistsInternal(objInfo.Folder, catalogName, objInfo.Schema, objInfo.ObjectName, sourceName, sourceType);

                // 4. Add to Index
                return ResolveIdToIndexElementInternal(objectId);
            }
            catch (System.Exception)
            {
                throw;
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }
        /// <summary>
        /// Builds the Id from the given parts with BuildObjectId, which
        /// EnsureObjectFileExistsInternal also uses to decide whether the object already exists; an
        /// existing object is not rewritten, only resolved.
        /// </summary>
        public IndexElement? CreateNewObject(string folder, string? catalog, string? schema, string objectName, string? sourceName, string? sourceType)
        {
            ThrowIfDisposed();
            _lock.EnterWriteLock();
            try
            {
                // 1. BuildObjectId
                string objectId = DnamlUtilities.BuildObjectId(folder, catalog, schema, objectName, sourceName);

                // 2. Erstelle File falls nötig
                EnsureObjectFileExistsInternal(folder, catalog, schema, objectName, sourceName, sourceType);

                // 3. Add to Index
                return ResolveIdToIndexElementInternal(objectId);
            }
            catch (System.Exception)
            {
                throw;
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        // -----------------------
        // Auflösen von Ressourcen
        // -----------------------
        public string ResolveIdToFile(string id)
        {
            ThrowIfDisposed();
            _lock.EnterReadLock();
            try
            {
                return ResolveIdToFileInternal(id);
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        /// <summary>
        /// Searches objects, then folders, then sources, then the glossary, comparing Ids
        /// case-insensitively; the first match wins. Unlike ResolveIdToIndexElementInternal, which
        /// returns null, an unknown Id throws FileNotFoundException here.
        /// </summary>
        private string ResolveIdToFileInternal(string id)
        {
            // 👉 SUCHE in allen Listen: Objects, Folders, Sources, Glossary
            // case-insensitive match

            var o = _objects.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
            // FirstOrDefault on a list of value tuples returns the default tuple when nothing
            // matches, whose File is null, so the empty test is how a miss is recognised.
            if (!string.IsNullOrEmpty(o.File)) return o.File;

            var f = _folders.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(f.File)) return f.File;

            var s = _sources.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(s.File)) return s.File;

            // The Id test keeps an unset glossary with a null Id from matching.
            if (!string.IsNullOrEmpty(_glossary.Id) && string.Equals(_glossary.Id, id, StringComparison.OrdinalIgnoreCase))
                return _glossary.File;

            throw new FileNotFoundException($"No file found for id '{id}'.");
        }

        /// <summary>
        /// 👉 Gibt vollständige IndexElement-Informationen für ID zurück
        /// Erstellt neue IndexElement-Instanz bei jedem Aufruf
        /// </summary>
        public IndexElement? ResolveIdToIndexElement(string id)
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
        /// Same search order as ResolveIdToFileInternal; each hit produces a new IndexElement whose
        /// ElementKind is "Object", "Folder", "Source" or "Glossary". Each step logs any exception
        /// before rethrowing it.
        /// </summary>
        private IndexElement? ResolveIdToIndexElementInternal(string id)
        {
            // 👉 Versuche verschiedene Quellen aufzulösen
            try
            {
                // Only object hits carry Folder, Catalog, Schema, ObjectName and SourceName;
                // folder, source and glossary hits fill Name and, for sources, Type instead.
                var obj = _objects.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrEmpty(obj.File))
                {
                    return new IndexElement
                    {
                        Id = obj.Id,
                        File = obj.File,
                        XmlFile = obj.XmlFile,
                        Folder = obj.Folder,
                        Catalog = obj.Catalog,
                        Schema = obj.Schema,
                        ObjectName = obj.ObjectName,
                        SourceName = obj.SourceName,
                        ElementKind = "Object"
                    };
                }
            }
            catch (Exception ex)
            {
                Utilities.Logging.LogHelper.Error(ex);
                throw;
            }
            try
            {
                var folder = _folders.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrEmpty(folder.File))
                {
                    return new IndexElement
                    {
                        Id = folder.Id,
                        File = folder.File,
                        XmlFile = folder.XmlFile,
                        Name = folder.Name,
                        ElementKind = "Folder"
                    };
                }
            }
            catch (Exception ex)
            {
                Utilities.Logging.LogHelper.Error(ex);
                throw;
            }
            try
            {
                var source = _sources.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrEmpty(source.File))
                {
                    return new IndexElement
                    {
                        Id = source.Id,
                        File = source.File,
                        XmlFile = source.XmlFile,
                        Name = source.Name,
                        Type = source.Type,
                        ElementKind = "Source"
                    };
                }
            }
            catch (Exception ex)
            {
                Utilities.Logging.LogHelper.Error(ex);
                throw;
            }
            try
            {
                var glossary = _glossary;
                // string.Equals(null, null) is true, so the File test stops a null id from
                // matching an unset glossary.
                if (string.Equals(glossary.Id, id, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(glossary.File))
                {
                    return new IndexElement
                    {
                        Id = glossary.Id,
                        File = glossary.File,
                        XmlFile = glossary.XmlFile,
                        Name = glossary.Name,
                        ElementKind = "Glossary"
                    };
                }
            }
            catch (Exception ex)
            {
                Utilities.Logging.LogHelper.Error(ex);
                throw;
            }

            // null means the Id is in none of the four collections.
            return null;
        }

        /// <summary>
        /// 👉 Ermittelt den ParentName eines TreeNodes aus dem Dnaml Dateinamen
        /// - Objekt: ParentName aus Folder bzw. Source.SourceName[.CatalogName]
        /// - Folder: "" (keine Parent ID)
        /// - Source: "Source" (bzw. null für die Sources-Datei)
        /// - Glossary: null
        /// Wirft FileNotFoundException wenn die Datei unbekannt ist.
        /// </summary>
        public string ResolveFileToParentName(string fileName)
        {
            ThrowIfDisposed();
            _lock.EnterReadLock();
            try
            {
                // Suche Objekt mit passender Datei
                (string Id, string File, string XmlFile, string Folder, string Catalog, string Schema, string ObjectName, string SourceName, DateTime LastWrite) obj = _objects.FirstOrDefault(x => string.Equals(x.File, fileName, StringComparison.OrdinalIgnoreCase));
                // The file path is compared case-insensitively against the stored full path, so
                // callers must pass paths in the same form the index recorded from its scans and
                // creations.
                if (!string.IsNullOrWhiteSpace(obj.Id))
                {
                    // For source objects, generate ParentName with source name
                    return BuildParentNameFromObject(obj);
                }

                // Folders
                (string Id, string File, string XmlFile, string Name, DateTime LastWrite) f = _folders.FirstOrDefault(x => string.Equals(x.File, fileName, StringComparison.OrdinalIgnoreCase));
                // Folders sit at the top level and have no parent name, so an empty string is
                // returned.
                if (!string.IsNullOrEmpty(f.Id))
                    return string.Empty;

                // Sources
                (string Id, string File, string XmlFile, string Name, string Type, DateTime LastWrite) s = _sources.FirstOrDefault(x => string.Equals(x.File, fileName, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrEmpty(s.Id))
                {
                    // The Sources group file, whose Id is "Sources", has no parent; every other
                    // source file is a child of "Source".
                    if (s.Id.Equals("Sources", StringComparison.OrdinalIgnoreCase))
                        return null;
                    else
                        return "Source";
                }

                // In case of Glossary, there is no Parent
                if (_glossary.File.Equals(fileName, StringComparison.OrdinalIgnoreCase))
                    return null;

                // A file that matches none of the indexed entries throws rather than returning a
                // value.
                throw new FileNotFoundException($"No ParentName found for File '{fileName}'.");
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        /// <summary>
        /// 👉 Hilfsmethode: Baut ParentName aus Objekt-Kategorisierung
        ///
        /// Beispiele:
        /// - Folder-Objekt: ParentName = FolderName
        /// - Source-Objekt: ParentName = "Source.SourceName" bzw. "Source.SourceName.CatalogName"
        /// - Ohne Folder: ""
        /// </summary>
        private string BuildParentNameFromObject(
            (string Id, string File, string XmlFile, string Folder, string Catalog, string Schema, string ObjectName, string SourceName, DateTime LastWrite) obj)
        {
            // Traces: Folder "Source", SourceName "erp", Catalog "Sales" gives "Source.erp.Sales";
            // Folder "Sales" gives "Sales" whatever the catalog; Folder "Source" with a blank
            // SourceName falls into the second branch and gives "Source".
            var parts = new List<string>();

            // Für Source-Objekte: Source.SourceName[.CatalogName]
            if (!string.IsNullOrWhiteSpace(obj.Folder) && obj.Folder.Equals("Source", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(obj.SourceName))
            {
                parts.Add("Source");
                parts.Add(obj.SourceName);
                if (!string.IsNullOrWhiteSpace(obj.Catalog))
                    parts.Add(obj.Catalog);
            }
            else if (!string.IsNullOrWhiteSpace(obj.Folder))
            {
                // Für Folder-Objekte: FolderName
                parts.Add(obj.Folder);
            }

            // An object without any folder has no parent name and returns an empty string.
            if (parts.Count <= 0)
                return string.Empty;

            return string.Join(".", parts);
        }

        /// <summary>
        /// 👉 Entfernt Objekt aus Index
        /// Gibt true zurück wenn Objekt gefunden und entfernt wurde, false sonst
        /// </summary>
        public bool RemoveObjectFromIndex(string objectId)
        {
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
            // 👉 Validierung: Leere IDs nicht verarbeiten
            if (string.IsNullOrWhiteSpace(objectId))
            {
                // Blank Ids are rejected before any search, so they always report false.
                return false;
            }

            // 👉 SUCHE in der Objekt-Liste (case-insensitive)

            var obj = _objects.FirstOrDefault(o => string.Equals(o.Id, objectId, StringComparison.OrdinalIgnoreCase));
            // A miss returns the default tuple whose Id is null, so nothing is removed and false
            // is returned.
            if (string.IsNullOrEmpty(obj.Id))
            {
                return false;
            }

            // 👉 ENTFERNE aus _objects
            _objects.Remove(obj);
            // Once the object has been found in the flat list the result is true, whether or not
            // it was also present in the dictionaries.
            bool removed = true;

            // REMOVE from folder-specific dictionary
            if (!string.IsNullOrWhiteSpace(obj.Folder) && _objectsByFolder.TryGetValue(obj.Folder, out var folderList))
            {
                // The dictionary copy is searched by Id rather than by tuple equality, so it is
                // found even when its other fields differ from the copy that was in _objects.
                var folderItem = folderList.FirstOrDefault(o => string.Equals(o.Id, objectId, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrEmpty(folderItem.Id))
                {
                    folderList.Remove(folderItem);
                    // Empty lists are dropped so that a missing key always means no objects, which
                    // the GetObjectsFor* methods turn into an empty array.
                    if (folderList.Count == 0)
                        _objectsByFolder.Remove(obj.Folder);
                }
            }

            // REMOVE from source-specific dictionary
            if (!string.IsNullOrWhiteSpace(obj.SourceName) && _objectsBySourceName.TryGetValue(obj.SourceName, out var sourceList))
            {
                var sourceItem = sourceList.FirstOrDefault(o => string.Equals(o.Id, objectId, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrEmpty(sourceItem.Id))
                {
                    sourceList.Remove(sourceItem);
                    if (sourceList.Count == 0)
                        _objectsBySourceName.Remove(obj.SourceName);
                }
            }

            // REMOVE from catalog-specific dictionary
            if (!string.IsNullOrWhiteSpace(obj.Catalog))
            {
                // The key is rebuilt from the stored fields with the same formula used when the
                // object was filed, so the entry is only found if SourceName and Catalog still
                // match what was filed.
                string catalogKey = !string.IsNullOrWhiteSpace(obj.SourceName) 
                    ? $"{obj.SourceName}.{obj.Catalog}" 
                    : obj.Catalog;
                if (_objectsByCatalog.TryGetValue(catalogKey, out var catalogList))
                {
                    var catalogItem = catalogList.FirstOrDefault(o => string.Equals(o.Id, objectId, StringComparison.OrdinalIgnoreCase));
                    if (!string.IsNullOrEmpty(catalogItem.Id))
                    {
                        catalogList.Remove(catalogItem);
                        if (catalogList.Count == 0)
                            _objectsByCatalog.Remove(catalogKey);
                    }
                }
            }

            Utilities.Logging.LogHelper.Debug($"Removed object {objectId} from index");
            return removed;
        }

        /// <summary>
        /// 👉 Entfernt mehrere Objekte aus Index (Batch-Löschvorgang)
        /// Gibt Anzahl entfernter Objekte zurück
        /// </summary>
        public int RemoveObjectsFromIndex(IEnumerable<string> objectIds)
        {
            ThrowIfDisposed();
            // A null sequence is treated as nothing to remove and returns 0 without taking the
            // lock.
            if (objectIds == null)
                return 0;

            _lock.EnterWriteLock();
            try
            {
                int removedCount = 0;
                // The set ignores case and removes duplicates, so ["a", "A"] removes object "a"
                // once and counts 1; Ids that match nothing add 0 to the count.
                var idsToRemove = new HashSet<string>(objectIds, StringComparer.OrdinalIgnoreCase);

                // Entferne aus _objects-Hauptliste
                foreach (var obj in _objects.Where(o => idsToRemove.Contains(o.Id)).ToList())
                {
                    // The matches were copied with ToList first because removing from a List<T>
                    // while enumerating it throws InvalidOperationException.
                    _objects.Remove(obj);
                    removedCount++;
                }

                // REMOVE from _objectsByFolder
                var foldersToClean = new List<string>();
                // Every list in the dictionary is scanned instead of computing keys from the
                // removed objects, so copies are found under whatever key they were filed.
                foreach (var kvp in _objectsByFolder)
                {
                    foreach (var obj in kvp.Value.Where(o => idsToRemove.Contains(o.Id)).ToList())
                    {
                        kvp.Value.Remove(obj);
                    }
                    if (kvp.Value.Count == 0)
                        foldersToClean.Add(kvp.Key);
                }
                // Empty keys are removed after the loop because changing a Dictionary while a
                // foreach enumerates it throws.
                foreach (var key in foldersToClean)
                    _objectsByFolder.Remove(key);

                // REMOVE from _objectsBySourceName
                var sourcesToClean = new List<string>();
                foreach (var kvp in _objectsBySourceName)
                {
                    foreach (var obj in kvp.Value.Where(o => idsToRemove.Contains(o.Id)).ToList())
                    {
                        kvp.Value.Remove(obj);
                    }
                    if (kvp.Value.Count == 0)
                        sourcesToClean.Add(kvp.Key);
                }
                // Same collect-then-remove pattern for the source dictionary.
                foreach (var key in sourcesToClean)
                    _objectsBySourceName.Remove(key);

                // REMOVE from _objectsByCatalog
                var catalogsToClean = new List<string>();
                foreach (var kvp in _objectsByCatalog)
                {
                    foreach (var obj in kvp.Value.Where(o => idsToRemove.Contains(o.Id)).ToList())
                    {
                        kvp.Value.Remove(obj);
                    }
                    if (kvp.Value.Count == 0)
                        catalogsToClean.Add(kvp.Key);
                }
                // Same collect-then-remove pattern for the catalog dictionary.
                foreach (var key in catalogsToClean)
                    _objectsByCatalog.Remove(key);

                Utilities.Logging.LogHelper.Debug($"Removed {removedCount} object(s) from index");
                return removedCount;
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// 👉 Öffnet die XML-Datei und gibt sie als String zurück
        /// </summary>
        public string? TryReadXmlContentFromIndexElement(IndexElement repoElement)
        {
            // No lock is taken here; the read uses only the path carried in the element, not the
            // index lists.
            ThrowIfDisposed();
            if (repoElement == null)
                throw new ArgumentNullException(nameof(repoElement), "No IndexElement given");

            try
            {
                var xmlFile = repoElement.XmlFile;
                if (File.Exists(xmlFile))
                {
                    return File.ReadAllText(xmlFile, System.Text.Encoding.UTF8);
                }
                return null;
            }
            catch
            {
                // Any I/O failure returns null, the same value as a missing file, so callers
                // cannot tell the two apart.
                return null;
            }
        }

        public string? TryWriteContentToIndexElement(
            IndexElement repoElement,
            string? dnamlContent,
            string? xmlContent)
        {
            ThrowIfDisposed();
            if (repoElement == null)
                throw new ArgumentNullException(nameof(repoElement));

            // A write lock covers the whole save, including a rename that moves files and rewrites
            // index entries.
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

        private string? TryWriteContentToIndexElementInternal(
            IndexElement repoElement,
            string? dnamlContent,
            string? xmlContent)
        {
            // ✅ ARCHITEKTUR: Wenn XML-Metadaten geändert wurden, ändern sich auch Dateipfade!
            // Dies ist normal und geschieht wenn:
            // - Schema wird geändert (anderer Ordner)
            // - Object wird umbenannt (neuer Dateiname)
            // - Folder ändert sich (anderer übergeordneter Ordner)
            // 
            // Deswegen gibt WriteContentToIndexElement die finale Id zurück,
            // und der Aufrufer muss sie verwenden!
            //
            // Vorgang:
            // 1. Schreibe Backup der DnAML-Datei und der XML-Datei
            // 2. Schreibe DnAML-Datei in eine Temp-Datei
            // 3. Lösche die DnAML-Datei
            // 4. Benenne Temp-Datei in die DnAML-Datei um
            // 5. Schreibe XML in eine Temp-Datei
            // 6. Lösche die XML-Datei
            // 7. Benenne Temp-Datei in die XML-Datei um
            // 8. Verwende BACKUP-Metadaten (repoElement) um Pfad-Änderung zu erkennen:
            //    - Wenn repoElement.Id == XML.Id: Kein Pfadwechsel (einfaches Speichern)
            //    - Wenn repoElement.Id != XML.Id: Pfadwechsel erkannt -> Rename
            // 9. Return neue XML-Id falls Pfadwechsel geschehen ist, ansonsten die ursprüngliche Id
            
            string returnId = string.Empty;

            try
            {
                string file = repoElement.File ?? string.Empty;
                string xmlfile = repoElement.XmlFile ?? string.Empty;
                
                // Backup-Dateipfade
                string fileBackup = file + ".backup";
                // Backups sit next to each original with a ".backup" suffix and are removed once
                // the save, or the rollback, completes.
                string xmlfileBackup = xmlfile + ".backup";
                
                // Temp-Dateipfade
                string zielordner = Path.GetDirectoryName(file);
                // Temp files sit beside their targets, so the final Move is a rename within the
                // same directory.
                string fileTemp = file + ".tmp";
                string xmlfileTemp = xmlfile + ".tmp";

                // The old Id must be read before step 5 overwrites the XML; it is the baseline for
                // the rename detection below.
                string repoElementId = repoElement.Id ?? DnamlUtilities.TryExtractIdFromXmlFile(xmlfile);

                // SCHRITT 1: Erstelle Backups der originalen Dateien
                if (System.IO.File.Exists(file))
                {
                    // Lese originale DnAML-Datei und schreibe Backup
                    var originalDnamlContent = System.IO.File.ReadAllText(file, Encoding.UTF8);
                    // A full copy of the original is written before anything is changed; an
                    // original that does not exist yet gets no backup.
                    System.IO.File.WriteAllText(fileBackup, originalDnamlContent, Encoding.UTF8);
                    Utilities.Logging.LogHelper.Debug($"Created DnAML backup: {fileBackup}");
                }
                if (System.IO.File.Exists(xmlfile))
                {
                    // Lese originale XML-Datei und schreibe Backup
                    var originalXmlContent = System.IO.File.ReadAllText(xmlfile, Encoding.UTF8);
                    System.IO.File.WriteAllText(xmlfileBackup, originalXmlContent, Encoding.UTF8);
                    Utilities.Logging.LogHelper.Debug($"Created XML backup: {xmlfileBackup}");
                }

                try
                {
                    // SCHRITT 2: Schreibe DnAML-Datei in eine Temp-Datei
                    try
                    {
                        Directory.CreateDirectory(zielordner);
                        // A null content is written as an empty file rather than skipped.
                        System.IO.File.WriteAllText(fileTemp, dnamlContent ?? string.Empty, System.Text.Encoding.UTF8);
                        Utilities.Logging.LogHelper.Debug("Write Temp-file: " + fileTemp);

                        // SCHRITT 3: Lösche modifizierte DnAML-Datei
                        if (System.IO.File.Exists(file))
                        {
                            // File.Move with two arguments throws when the target exists, so the
                            // original is deleted just before the temp file is moved into its
                            // place.
                            System.IO.File.Delete(file);
                        }
                        Utilities.Logging.LogHelper.Debug("Rename Temp-file: " + fileTemp + " to " + file);

                        // SCHRITT 4: Benenne Temp-Datei in modifizierte DnAML-Datei
                        System.IO.File.Move(fileTemp, file);

                        // SCHRITT 5: Schreibe XML in eine Temp-Datei
                        System.IO.File.WriteAllText(xmlfileTemp, xmlContent ?? string.Empty, System.Text.Encoding.UTF8);
                        Utilities.Logging.LogHelper.Debug("Write Temp-file: " + xmlfileTemp);

                        // SCHRITT 6: Lösche modifizierte XML-Datei
                        if (System.IO.File.Exists(xmlfile))
                        {
                            // Same delete-then-move step for the XML file.
                            System.IO.File.Delete(xmlfile);
                        }
                        Utilities.Logging.LogHelper.Debug("Rename Temp-file: " + xmlfileTemp + " to " + xmlfile);

                        // SCHRITT 7: Benenne Temp-Datei in modifizierte XML-Datei
                        System.IO.File.Move(xmlfileTemp, xmlfile);
                        
                        // SCHRITT 8 & 9: Pfadwechsel-Erkennung
                        returnId = repoElementId;
                        // The new Id is read from the content just written, not from the file on
                        // disk.
                        string newId = DnamlUtilities.TryExtractIdFromXmlString(xmlContent);

                        // Use BACKUP-Metadata to detect path changes
                        if (!string.IsNullOrWhiteSpace(repoElementId) && !string.IsNullOrWhiteSpace(newId) && !string.Equals(repoElementId, newId, System.StringComparison.OrdinalIgnoreCase))
                        {
                            // Path changed: Id in XML is different from original
                            Utilities.Logging.LogHelper.Debug($"Detected rename: {repoElementId} -> {newId}");
                            
                            try
                            {
                                // The preview resolves the old file, computes the new path from
                                // the new Id and the old catalog, and collects exact-match
                                // references that will be rewritten.
                                var preview = PreviewRenameInternal(repoElementId, newId);
                                if (preview == null)
                                    throw new Exception($"No files affected by rename");
                                // Applying the rename moves the file pair, patches references,
                                // deletes the old files and refreshes the index under the new Id.
                                ApplyRenameInternal(preview);

                                Utilities.Logging.LogHelper.Debug("Rename completed successfully");
                                // The caller gets the new Id and must use it from now on, because
                                // the old Id no longer resolves in the index.
                                returnId = newId;

                                // Delete backups on success
                                if (System.IO.File.Exists(fileBackup)) System.IO.File.Delete(fileBackup);
                                // Backups are removed only after the rename has completed.
                                if (System.IO.File.Exists(xmlfileBackup)) System.IO.File.Delete(xmlfileBackup);
                            }
                            catch (Exception renameEx)
                            {
                                // Rename failed: ROLLBACK
                                // Restore original files from backups
                                Utilities.Logging.LogHelper.Debug($"Rolling back: Restoring original files from backups");
                                
                                try
                                {
                                    // Delete the modified files
                                    if (System.IO.File.Exists(file))
                                        System.IO.File.Delete(file);
                                    // The modified DnAML is replaced by the backup with overwrite
                                    // enabled, restoring the state from before step 2.
                                    System.IO.File.Copy(fileBackup, file, true);
                                    Utilities.Logging.LogHelper.Debug("Restored DnAML file from backup");

                                    // Restore original XML file
                                    if (System.IO.File.Exists(xmlfile))
                                        System.IO.File.Delete(xmlfile);
                                    if (System.IO.File.Exists(xmlfileBackup))
                                    {
                                        System.IO.File.Copy(xmlfileBackup, xmlfile, true);
                                        Utilities.Logging.LogHelper.Debug("Restored XML file from backup");
                                    }

                                    // Delete backups after rollback
                                    if (System.IO.File.Exists(fileBackup)) System.IO.File.Delete(fileBackup);
                                    // Backups are deleted after a successful rollback, so the
                                    // outer handler below finds none and only rethrows.
                                    if (System.IO.File.Exists(xmlfileBackup)) System.IO.File.Delete(xmlfileBackup);

                                    Utilities.Logging.LogHelper.Debug($"Rollback completed: Original files restored");
                                }
                                catch (Exception rollbackEx)
                                {
                                    // Rollback failed: propagate rollback error
                                    throw rollbackEx;
                                }
                                
                                // Re-throw the original exception to propagate to UI
                                throw renameEx;
                            }
                        }
                        else
                        {
                            // Path not changed: Simple update
                            // Delete backups since save was successful
                            if (System.IO.File.Exists(fileBackup)) System.IO.File.Delete(fileBackup);
                            // This branch covers an unchanged Id as well as a case where either Id
                            // is blank; the save is then final and the backups are no longer
                            // needed.
                            if (System.IO.File.Exists(xmlfileBackup)) System.IO.File.Delete(xmlfileBackup);
                        }
                    }
                    catch (Exception tempWriteEx)
                    {
                        // Error in SCHRITT 2-9: Restore backup if modifications failed
                        try
                        {
                            // Restore DnAML file
                            if (System.IO.File.Exists(fileBackup))
                            {
                                // Restores whichever backups still exist after a failure in steps
                                // 2 to 9; when the rename branch already rolled back and deleted
                                // its backups, nothing is restored here and the exception just
                                // continues.
                                if (System.IO.File.Exists(file))
                                    System.IO.File.Delete(file);
                                System.IO.File.Copy(fileBackup, file, true);
                                // The backup is deleted after it has been copied back, so a later
                                // save starts without leftovers.
                                System.IO.File.Delete(fileBackup);
                                Utilities.Logging.LogHelper.Debug("Restored DnAML file after failed save");
                            }

                            // Restore XML file
                            if (System.IO.File.Exists(xmlfileBackup))
                            {
                                if (System.IO.File.Exists(xmlfile))
                                    System.IO.File.Delete(xmlfile);
                                System.IO.File.Copy(xmlfileBackup, xmlfile, true);
                                System.IO.File.Delete(xmlfileBackup);
                                Utilities.Logging.LogHelper.Debug("Restored XML file after failed save");
                            }
                        }
                        catch (Exception backupEx)
                        {
                            throw backupEx;
                        }
                        
                        // Re-throw write exception
                        throw tempWriteEx;
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            catch (Exception ex) 
            { 
                throw ex; 
            }

            // Either the original Id, for a plain save, or the new Id after a successful rename.
            return returnId;
        }

        // -----------------------
        // Rename mit Previews und Anwendung
        // -----------------------
        public RenamePreview PreviewRename(string oldId, string newId)
        {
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
            // Throws FileNotFoundException when oldId is not indexed, which ends the preview
            // before any path is computed.
            var oldFile = ResolveIdToFileInternal(oldId);
            // The old object's catalog feeds the new path; for a folder, source or glossary Id the
            // default tuple gives a null catalog.
            var oldCatalogName = _objects.FirstOrDefault(o => string.Equals(o.Id, oldId, StringComparison.OrdinalIgnoreCase)).Catalog;
            var newFile = DnamlUtilities.NormalizeIdToPath(_root, newId, oldCatalogName);
            // Only exact delimiter-bounded matches are collected, so substring occurrences inside
            // longer Ids are not rewritten by a rename.
            var references = FindReferencesInternal(oldId, true);
            return new RenamePreview(oldFile, newFile, references, oldId, newId);
        }

        /// <summary>
        /// 👉 RENAME OPERATION - Verschiebt Dateien und aktualisiert Referenzen
        ///
        /// Ablauf:
        /// 1. Erstelle Ordner für neue ID (falls nötig)
        /// 2. Verschiebe .dnaml Datei zum neuen Ort
        /// 3. Verschiebe .xml Datei zum neuen Ort
        /// 4. Ersetze die alte ID in allen referenzierenden Dateien
        /// 5. Lösche alte Dateien und ggf. den leeren alten Ordner
        /// 6. Aktualisiere die Index-Einträge für alte und neue ID
        /// </summary>
        public void ApplyRename(RenamePreview preview)
        {
            ThrowIfDisposed();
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

        /// <summary>
        /// Order matters: the files are copied to the new location and references patched before
        /// the old files are deleted, so a failure part-way leaves the old pair on disk; the index
        /// is only changed at the end.
        /// </summary>
        private void ApplyRenameInternal(RenamePreview preview)
        {
            try
            {
                // Dateipfade
                string oldDnamlFile = preview.OldFile;
                // Read without an explicit encoding, so the default UTF-8 detection of
                // File.ReadAllText applies; the copy is written as UTF-8.
                string dnamlContent = System.IO.File.ReadAllText(oldDnamlFile);
                // The XML paths are derived from the DnAML paths by swapping the extension.
                string oldXmlFile = Path.ChangeExtension(oldDnamlFile, ".xml");

                string newDnamlFile = preview.NewFile;
                string newXmlFile = Path.ChangeExtension(newDnamlFile, ".xml");

                // Stelle sicher dass Ziel-Verzeichnis existiert
                Directory.CreateDirectory(Path.GetDirectoryName(newDnamlFile)!);

                // 👉 Verschiebe DnAML durch temp Datei (Write-to-Temp-Then-Rename)
                string tempDnamlFile = newDnamlFile + ".tmp";
                // Write-to-temp-then-rename: the new file only appears under its final name once
                // its content has been fully written.
                File.WriteAllText(tempDnamlFile, dnamlContent, System.Text.Encoding.UTF8);
                if (File.Exists(newDnamlFile))
                {
                    // File.Move with two arguments throws when the target exists, so an existing
                    // file at the new path is deleted first.
                    File.Delete(newDnamlFile);
                }
                File.Move(tempDnamlFile, newDnamlFile);
                
                Utilities.Logging.LogHelper.Debug($"Moved DnAML file: {oldDnamlFile} -> {newDnamlFile}");

                // 👉 Verschiebe XML durch temp Datei (Write-to-Temp-Then-Rename)
                if (File.Exists(oldXmlFile))
                {
                    // The XML is only moved when the old one exists; a DnAML file without XML is
                    // moved alone.
                    string xmlContent = File.ReadAllText(oldXmlFile, System.Text.Encoding.UTF8);
                    string tempXmlFile = newXmlFile + ".tmp";
                    File.WriteAllText(tempXmlFile, xmlContent, System.Text.Encoding.UTF8);
                    if (File.Exists(newXmlFile))
                    {
                        File.Delete(newXmlFile);
                    }
                    File.Move(tempXmlFile, newXmlFile);
                    
                    Utilities.Logging.LogHelper.Debug($"Moved XML file: {oldXmlFile} -> {newXmlFile}");
                }

                // Aktualisiere andere Dateien die referenziert sind
                foreach (var reference in preview.References)
                {
                    // Each referencing file is read, patched by ReplaceReference and written back
                    // whole as UTF-8.
                    string content = DnamlTextPatcher.ReplaceReference(
                        File.ReadAllText(reference.File),
                        preview.OldId,
                        preview.NewId
                    );
                    System.IO.File.WriteAllText(reference.File, content, Encoding.UTF8);
                }

                // 👉 CLEANUP: Delete old files
                if (File.Exists(preview.OldFile))
                {
                    // Old files are deleted only after the new copies exist and references were
                    // patched.
                    File.Delete(preview.OldFile);
                }
                if (File.Exists(oldXmlFile))
                {
                    File.Delete(oldXmlFile);
                }

                // 👉 CLEANUP: Remove old empty directory (if no longer needed)
                string oldDirectory = Path.GetDirectoryName(preview.OldFile);
                if (!string.IsNullOrWhiteSpace(oldDirectory) && Directory.Exists(oldDirectory))
                {
                    try
                    {
                        // Only files in the top directory are counted; a directory that holds no
                        // files but still has subdirectories makes the non-recursive Delete throw,
                        // which is caught and logged below.
                        var filesInDir = Directory.GetFiles(oldDirectory, "*.*", SearchOption.TopDirectoryOnly);
                        if (filesInDir.Length == 0)
                        {
                            Directory.Delete(oldDirectory, false);
                            Utilities.Logging.LogHelper.Debug($"Deleted empty directory: {oldDirectory}");
                        }
                        else
                        {
                            Utilities.Logging.LogHelper.Debug($"Old directory still contains {filesInDir.Length} file(s), keeping it: {oldDirectory}");
                        }
                    }
                    catch (Exception ex)
                    {
                        Utilities.Logging.LogHelper.Debug($"Could not delete old directory {oldDirectory}: {ex.Message}");
                    }
                }
                
                // 👉 Refresh die entsprechenden Index-Einträge für alte und neue ID
                var renamedObject = _objects.FirstOrDefault(o => string.Equals(o.Id, preview.OldId, StringComparison.OrdinalIgnoreCase));
                // The old tuple is captured first; removing it clears the list and the
                // dictionaries, and the re-added entry keeps the old metadata and timestamp with
                // the new Id and paths. For a folder or source Id no object matches, removal
                // returns false and nothing is added.
                if (RemoveObjectFromIndexInternal(preview.OldId))
                    _objects.Add((preview.NewId, newDnamlFile, newXmlFile, renamedObject.Folder, renamedObject.Catalog, renamedObject.Schema, renamedObject.ObjectName, renamedObject.SourceName, renamedObject.LastWrite));
                // Refreshing the new Id re-reads its XML and, finding it in none of the
                // dictionaries, files it through AddObjectToRelationsInternal; refreshing the old
                // Id only updates a folder, source or glossary that still carries it.
                RefreshInternal(preview.OldId);
                RefreshInternal(preview.NewId);
            }
            catch (Exception ex)
            {
                // Errors are logged and rethrown so the save in
                // TryWriteContentToIndexElementInternal can roll back.
                Utilities.Logging.LogHelper.Error(ex);
                throw;
            }
        }

        public IReadOnlyList<RenameReference> FindReferences(string id, bool exactMatch)
        {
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
            // A blank Id yields an empty list without reading any file.
            if (string.IsNullOrWhiteSpace(id))
                return Array.Empty<RenameReference>();

            var references = new List<RenameReference>();

            // Sammle alle .dnaml-Dateien aus dem Index
            var dnamlFiles = _objects.Select(x => x.File)
                .Concat(_folders.Select(x => x.File))
                .Concat(_sources.Select(x => x.File))
                .Distinct()
                .ToList();

            // Regex für exakten Match - delimiter-basiert um IDs in DnAML-Dateien zu erkennen
            // Escape Sonderzeichen in der ID damit sie als Text behandelt wird
            string escapedId = System.Text.RegularExpressions.Regex.Escape(id);
            
            // Exact-Match: ID von DnAML-Delimitern umgeben
            // (?<=^|[\s=\"'(),;\[\]])  = Lookbehind ist Line-Start oder DnAML-Delimiter
            // (?=[$\s=\"'(),;\[\]])    = Lookahead ist DnAML-Delimiter
            // DnAML-Delimiter: = " ' ( ) , ; [ ]
            // Verhindert False Positives bei Substring-Matches
            string exactPattern = @"(?<=^|[\s=\""'(),;\[\]])" + escapedId + @"(?=[$\s=\""'(),;\[\]])";
            
            // Wildcard-Match: Basis-ID ohne Delimiter (für Reference-Suche)
            string wildcardPattern = escapedId;

            // Multiline makes ^ match at each line start. Example for Id "Sales.Orders": "ref =
            // Sales.Orders;" matches because "=" plus a space precede and ";" follows, while
            // "Sales.OrdersArchive" does not because "A" is no delimiter.
            var exactRegex = new System.Text.RegularExpressions.Regex(exactPattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline);
            // The wildcard pattern matches any case-insensitive substring, so "Sales.Orders" is
            // found inside "Sales.OrdersArchive" as well.
            var wildcardRegex = new System.Text.RegularExpressions.Regex(wildcardPattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline);

            // Phase 1: Suche in .dnaml-Dateien
            foreach (var file in dnamlFiles)
            {
                // A missing indexed file aborts the whole search with an exception instead of
                // being skipped.
                if (!File.Exists(file))
                {
                    string errorMessage = $"Try to read file {file} in FindReferences but it does not exists";
                    Utilities.Logging.LogHelper.Debug(errorMessage);
                    throw new Exception(errorMessage);
                }

                var content = File.ReadAllText(file);
                var exactMatches = exactRegex.Matches(content);
                // Each file appears at most once in the result; the first phase or kind that finds
                // it decides its count and flag.
                var existing = references.FirstOrDefault(x => string.Equals(x.File, file, StringComparison.OrdinalIgnoreCase));

                if (exactMatches.Count > 0 && existing == null)
                {
                    references.Add(new RenameReference
                    {
                        File = file,
                        OccurrenceCount = exactMatches.Count,
                        ExcatMatch = true
                    });
                }

                // Example: a file with 2 exact and 1 extra substring hit is listed with count 2 as
                // exact; a file with no exact hit but 3 substring hits is listed with count 3 as
                // non-exact. Wildcard counts include exact occurrences.
                if (!exactMatch)
                {
                    var wildcardMatches = wildcardRegex.Matches(content);
                    existing = references.FirstOrDefault(x => string.Equals(x.File, file, StringComparison.OrdinalIgnoreCase));

                    if (wildcardMatches.Count > 0 && existing == null)
                    {
                        references.Add(new RenameReference
                        {
                            File = file,
                            OccurrenceCount = wildcardMatches.Count,
                            ExcatMatch = false
                        });
                    }
                }
            }

            // Phase 2: Durchsuche XML-Dateien
            dnamlFiles = _objects.Select(x => x.XmlFile)
                .Concat(_folders.Select(x => x.XmlFile))
                .Concat(_sources.Select(x => x.XmlFile))
                .Distinct()
                .ToList();

            // Mapping von XML zu dnaml files erstellen
            var dnamlFileMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Maps each .xml file to its .dnaml partner so XML hits are reported under the DnAML
            // path the user edits; later duplicates overwrite earlier ones.
            foreach (var obj in _objects) dnamlFileMap[obj.XmlFile] = obj.File;
            foreach (var folder in _folders) dnamlFileMap[folder.XmlFile] = folder.File;
            foreach (var source in _sources) dnamlFileMap[source.XmlFile] = source.File;

            // Glossary files are not among the files searched in either phase.
            foreach (var xmlFile in dnamlFiles)
            {
                // As in the first phase, a missing indexed .xml aborts the search.
                if (!File.Exists(xmlFile))
                {
                    string errorMessage = $"Try to read file {xmlFile} in FindReferences but it does not exists";
                    Utilities.Logging.LogHelper.Debug(errorMessage);
                    throw new Exception(errorMessage);
                }

                var xmlContent = File.ReadAllText(xmlFile);
                int xmlMatchCount = 0;

                try
                {
                    // Lade XML mit LINQ to XML
                    var doc = XDocument.Parse(xmlContent);
                    
                    // Suche nach exakten ObjectId-Matches in XML-Werten
                    xmlMatchCount += doc.Descendants()
                        .SelectMany(e => e.Attributes())
                        .Where(a => string.Equals(a.Value, id, StringComparison.OrdinalIgnoreCase))
                        .Count();

                    // Leaf elements are compared by their whole text, in addition to attributes
                    // above: for <Ref Target="X">X</Ref> and Id "X" the count is 2.
                    xmlMatchCount += doc.Descendants()
                        .Where(e => !e.HasElements && string.Equals(e.Value, id, StringComparison.OrdinalIgnoreCase))
                        .Count();

                    // A DnAML file already listed from the first phase keeps its earlier entry;
                    // only files not yet listed are added from XML hits.
                    if (xmlMatchCount > 0)
                    {
                        // Mapping zu zugehöriger dnaml-Datei
                        if (dnamlFileMap.TryGetValue(xmlFile, out var dnamlFile))
                        {
                            // Stelle sicher dass die .dnaml-Datei im Dialog angezeigt wird
                            var existingRef = references.FirstOrDefault(x => string.Equals(x.File, dnamlFile, StringComparison.OrdinalIgnoreCase));
                            if (existingRef == null)
                            {
                                references.Add(new RenameReference
                                {
                                    File = dnamlFile,
                                    OccurrenceCount = xmlMatchCount,
                                    ExcatMatch = true
                                });
                            }
                        }
                        else
                        {
                            Utilities.Logging.LogHelper.Debug($"No corresponding dnaml file found for {xmlFile}");
                        }
                    }

                    // Exact XML hits or exact-only mode end the work for this file before any
                    // substring search.
                    if (xmlMatchCount > 0 || exactMatch)
                        continue;

                    // Suche nach Wildcard-Matches in XML-Werten
                    xmlMatchCount += doc.Descendants()
                        .SelectMany(e => e.Attributes())
                        .Where(a => !string.IsNullOrWhiteSpace(a.Value) && a.Value.Contains(id, StringComparison.OrdinalIgnoreCase))
                        .Count();

                    // The count is still 0 here because of the continue above, so this number
                    // reflects substring hits only.
                    xmlMatchCount += doc.Descendants()
                        .Where(e => !e.HasElements && !string.IsNullOrWhiteSpace(e.Value) && e.Value.Contains(id, StringComparison.OrdinalIgnoreCase))
                        .Count();

                    if (xmlMatchCount > 0)
                    {
                        // Mapping zu zugehöriger dnaml-Datei
                        if (dnamlFileMap.TryGetValue(xmlFile, out var dnamlFile))
                        {
                            // Stelle sicher dass die .dnaml-Datei im Dialog angezeigt wird
                            var existingRef = references.FirstOrDefault(x => string.Equals(x.File, dnamlFile, StringComparison.OrdinalIgnoreCase));
                            if (existingRef == null)
                            {
                                references.Add(new RenameReference
                                {
                                    File = dnamlFile,
                                    OccurrenceCount = xmlMatchCount,
                                    ExcatMatch = false
                                });
                            }
                        }
                        else
                        {
                            Utilities.Logging.LogHelper.Debug($"No corresponding dnaml file found for {xmlFile}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any parse or lookup error is wrapped with the file name and rethrown, ending
                    // the whole search.
                    string errorMessage = $"Error parsing XML file {xmlFile}: {ex.Message}";
                    Utilities.Logging.LogHelper.Debug(errorMessage);
                    throw new Exception(errorMessage, ex);
                }
            }

            return references;
        }

        // -----------------------
        // TreeView
        // -----------------------
        public IReadOnlyList<DnAMLTreeNode> ToTreeNodes()
        {
            // The read lock is held for the whole build; the root nodes always come in this order:
            // Folders, Sources, the objects overview and the glossary. Each object node also calls
            // DnamlUtilities helpers with that object's file paths.
            ThrowIfDisposed();
            _lock.EnterReadLock();
            try
            {
                var rootNodes = new List<DnAMLTreeNode>();

                // Build Folders
                var foldersRoot = BuildFoldersTree();
                rootNodes.Add(foldersRoot);

                // Build Sources
                var sourcesRoot = BuildSourcesTree();
                rootNodes.Add(sourcesRoot);

                // Build Objects Overview (alle Objekte nach Folder gruppiert)
                var objectsOverview = BuildObjectsOverviewTree();
                rootNodes.Add(objectsOverview);

                // Glossary node at bottom
                var glossaryNode = new DnAMLGlossaryNode
                {
                    Id = _glossary.Id,
                    DisplayName = _glossary.Name,
                    FilePath = _glossary.File,
                    FAIcon = "book"
                };
                // The glossary node is built from _glossary as it is; when no glossary was indexed
                // its Id, name and path are null.
                rootNodes.Add(glossaryNode);

                return rootNodes;
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        /// <summary>
        /// 👉 Building TreeNodes für Dnaml Folders Section (Top-level "Folders" node).
        /// 1. "Folders" (Top-level group node)
        /// 2. Ein FolderNode pro Folder
        /// 3. SchemaNodes "FolderId.SchemaName" unter jedem Folder
        /// 4. Objekt-Nodes unter dem jeweiligen Schema
        /// </summary>
        private DnAMLFolderNode BuildFoldersTree()
        {
            // The group node has no file of its own, so FilePath is null.
            var foldersNode = new DnAMLFolderNode
            {
                Id = "Folders",
                DisplayName = "Folders",
                FilePath = null,
                FAIcon = "Folder",
                ToolTipp = "Foldergroup"
            };

            // Folders are added in list order, which is scan order plus later creations, not
            // sorted.
            foreach (var folder in _folders)
            {
                var folderNode = new DnAMLFolderNode
                {
                    Id = folder.Id,
                    DisplayName = folder.Name, // Show simple folder name without "Folder." prefix
                    FilePath = folder.File,
                    FolderName = folder.Name,
                    FAIcon = "Folder",
                    ToolTipp = $"Folder: {folder.Name}"
                };

                // Objects are found by the folder's Id, so only objects whose Folder equals that
                // Id, ignoring case, appear under it.
                var objects = GetObjectsForFolderInternal(folder.Id);

                // SchemaName-Gruppen: "FolderId.SchemaName"
                foreach (var schemaGroup in objects
                    .GroupBy(x => x.Schema, StringComparer.OrdinalIgnoreCase)
                    .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
                {
                    // Example: folder "Sales" and schema "dbo" give Id "Sales.dbo" and SchemaName
                    // "Sales\dbo".
                    var schemaNode = new DnAMLSchemaNode
                    {
                        Id = folder.Id + "." + schemaGroup.Key,
                        DisplayName = schemaGroup.Key,
                        FilePath = null,
                        SchemaName = folder.Id + "\\" + schemaGroup.Key,
                        ToolTipp = $"Schema: {schemaGroup.Key}",
                        FAIcon = "sitemap"
                    };

                    // Objekte unter SchemaName
                    foreach (var o in schemaGroup.OrderBy(x => x.ObjectName, StringComparer.OrdinalIgnoreCase))
                    {
                        AddObjectNodeToParent(schemaNode, o);
                    }

                    folderNode.Children.Add(schemaNode);
                }

                foldersNode.Children.Add(folderNode);
            }

            return foldersNode;
        }

        /// <summary>
        /// 👉 Building TreeNodes für Dnaml Sources Section (Top-level "Sources" node).
        /// 1. "Sources" (Top-level group node)
        /// 2. Ein SourceNode pro Source (ohne die Sources-Datei selbst)
        /// 3. Objekte gruppiert nach CatalogName:
        ///    - Ohne CatalogName: Schema-Gruppen direkt unter dem SourceNode
        ///    - Mit CatalogName: CatalogNode als Wrapper, darunter Schema-Gruppen
        /// 4. Objekt-Nodes unter dem jeweiligen Schema
        /// </summary>
        private DnAMLSourceNode BuildSourcesTree()
        {
            // The group node gets the Sources group file's path only if the file exists.
            string sourcesGroupFile = Path.Combine(_root, "Sources", "Sources.dnaml");
            // The group node gets the Sources/Sources.dnaml path only when that file exists.
            var sourcesNode = new DnAMLSourceNode
            {
                Id = "Sources",
                DisplayName = "Sources",
                FilePath = File.Exists(sourcesGroupFile) ? sourcesGroupFile : null,
                FAIcon = "plug",
                ToolTipp = "Sourcegroup"
            };

            foreach (var source in _sources)
            {   
                // The Sources group file's own entry is skipped, so it is not shown as a child of
                // itself.
                if (!source.Id.Equals("Sources", StringComparison.OrdinalIgnoreCase))
                {
                    var sourceNode = new DnAMLSourceNode
                    {
                        Id = source.Id,
                        DisplayName = source.Name, // Display just the name without prefix
                        FilePath = source.File,
                        SourceName = source.Name,
                        SourceType = source.Type,
                        ToolTipp = $"Source: {source.Name} ({source.Type})",
                        FAIcon = "plug"
                    };

                    // Alle Objekte unter Source.SourceName holen, gruppiert nach CatalogName
                    var sourceObjects = GetObjectsForSourceNameInternal(source.Id).ToList();
                    
                    // Hierarchie: SourceName → (CatalogName) → Schema → ObjectNodes
                    foreach (var catalogGroup in sourceObjects
                        .GroupBy(x => x.Catalog ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                        .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
                    {
                        // Groups are sorted by catalog, so objects without a catalog, under key
                        // "", are added first, directly as schema groups, before any catalog
                        // wrapper nodes.
                        if (string.IsNullOrWhiteSpace(catalogGroup.Key))
                        {
                            // Kein CatalogName - zeige Schema direkt
                            AddSchemaGroupsToNode(sourceNode, catalogGroup);
                        }
                        else
                        {
                            // CatalogName ist vorhanden - erstelle CatalogNode als Wrapper, dann Schema als Kinder
                            var catalogNode = new DnAMLCatalogNode
                            {
                                Id = source.Id + "." + catalogGroup.Key,
                                DisplayName = catalogGroup.Key,
                                FilePath = null,
                                CatalogName = catalogGroup.Key,
                                SourceName = source.Name,
                                ToolTipp = $"Catalog: {catalogGroup.Key}",
                                FAIcon = "database"
                            };
                            
                            // Zeige Schema-Gruppen unter CatalogNode
                            AddSchemaGroupsToNode(catalogNode, catalogGroup);
                            
                            // A catalog node's Id is the source Id, a dot and the catalog name.
                            sourceNode.Children.Add(catalogNode);
                        }
                    }

                    sourcesNode.Children.Add(sourceNode);
                }
            }

            return sourcesNode;
        }

        /// <summary>
        /// 👉 Building TreeNodes für Dnaml Objects Overview Section
        /// 1. "Objects" (Top-level group node)
        /// 2. Ein Knoten pro FolderName
        ///    - FolderName == "Source": Gruppierung nach SourceName → Catalog → Schema
        ///    - Sonst: Schemas als direkte Kinder des Ordners
        /// </summary>
        private DnAMLFolderNode BuildObjectsOverviewTree()
        {
            // Unlike the other group nodes, this one points at the Objects directory itself.
            var objectsNode = new DnAMLFolderNode
            {
                Id = "Objects",
                DisplayName = "Objects",
                FilePath = System.IO.Path.Combine(_root, "Objects"),
                FolderName = "Objects",
                FAIcon = "th",
                ToolTipp = "Objectsgroup"
            };

            // Gruppiere alle Objects nach FolderName
            foreach (var folderGroup in _objects
                .GroupBy(x => x.Folder ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            {
                // The system folder "Source" gets the three-level source hierarchy; every other
                // folder lists schemas directly.
                var isSourceGroup = folderGroup.Key.Equals("Source", StringComparison.OrdinalIgnoreCase);
                var icon = isSourceGroup ? "plug" : "Folder";
                var sourceTooltip = isSourceGroup ? "Sourcegroup" : $"Folder: {folderGroup.Key}";

                var sourceNode = new DnAMLFolderNode
                {
                    Id = folderGroup.Key,
                    DisplayName = folderGroup.Key,
                    FilePath = null,
                    FolderName = folderGroup.Key,
                    FAIcon = icon,
                    ToolTipp = sourceTooltip
                };

                if (isSourceGroup)
                {
                    // Source-Objekte: gruppiert nach SourceName, dann Catalogs, dann Schemas
                    BuildSourceFolderHierarchy(sourceNode, folderGroup);
                }
                else
                {
                    // Für normale Ordner: Schema als direkte Kinder des Ordners
                    BuildRegularFolderHierarchy(sourceNode, folderGroup);
                }

                objectsNode.Children.Add(sourceNode);
            }

            return objectsNode;
        }

        /// <summary>
        /// 👉 Build hierarchy für normale Ordner: Schema als direkte Kinder
        /// </summary>
        private void BuildRegularFolderHierarchy(DnAMLFolderNode folderNode, IEnumerable<(string Id, string File, string XmlFile, string Folder, string Catalog, string Schema, string ObjectName, string SourceName, DateTime LastWrite)> objects)
        {
            // Gruppiere nach Schema
            foreach (var schemaGroup in objects
                .GroupBy(x => x.Schema, StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            {
                // A blank schema is shown as "(no schema)" while the Id keeps the raw key: folder
                // "Sales" and schema "" give Id "Sales." and DisplayName "(no schema)". Objects
                // without schema still get a schema node here.
                var schemaName = string.IsNullOrWhiteSpace(schemaGroup.Key) ? "(no schema)" : schemaGroup.Key;
                var schemaNode = new DnAMLFolderNode
                {
                    Id = folderNode.Id + "." + schemaGroup.Key,
                    DisplayName = schemaName,
                    FilePath = null,
                    FolderName = folderNode.Id + "\\" + schemaGroup.Key,
                    FAIcon = "sitemap",
                    ToolTipp = $"Schema: {schemaName}"
                };

                // Objekte unter Schema
                foreach (var obj in schemaGroup.OrderBy(x => x.ObjectName, StringComparer.OrdinalIgnoreCase))
                {
                    AddObjectNodeToParent(schemaNode, obj);
                }

                folderNode.Children.Add(schemaNode);
            }
        }

        /// <summary>
        /// 👉 Build hierarchy für den Source-Ordner: Gruppierung nach SourceName → Catalog → Schema
        /// </summary>
        private void BuildSourceFolderHierarchy(DnAMLFolderNode folderNode, IEnumerable<(string Id, string File, string XmlFile, string Folder, string Catalog, string Schema, string ObjectName, string SourceName, DateTime LastWrite)> objects)
        {
            // Gruppiere alle Objekte nach SourceName
            // Jeder SourceName ist ein eigener Knoten
            foreach (var sourceGroup in objects
                .GroupBy(x => x.SourceName ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            {
                // Finde die entsprechende Source-Info für Tooltip
                var sourceInfo = _sources.FirstOrDefault(s => s.Name.Equals(sourceGroup.Key, StringComparison.OrdinalIgnoreCase));
                // The type appears in the tooltip only when a _sources entry with the same Name
                // has a non-blank Type; a miss returns the default tuple, whose null Type selects
                // the plain tooltip.
                var sourceTooltip = !string.IsNullOrWhiteSpace(sourceInfo.Type)
                    ? $"Source: {sourceInfo.Name} ({sourceInfo.Type})"
                    : $"Source: {sourceGroup.Key}";
                
                // Example: folder node "Source" and source "erp" give Id "Source.erp" and
                // FolderName "Source\erp".
                var sourceNodeFromFolder = new DnAMLFolderNode
                {
                    Id = folderNode.Id + "." + sourceGroup.Key,
                    DisplayName = sourceGroup.Key,
                    FilePath = null,
                    FolderName = folderNode.Id + "\\" + sourceGroup.Key,
                    FAIcon = "plug",
                    ToolTipp = sourceTooltip
                };

                // Jetzt gruppiere nach CatalogName innerhalb des sourceGroup
                // Hierarchie: SourceName → (CatalogName als Wrapper) → Schema → ObjectNodes
                foreach (var catalogGroup in sourceGroup
                    .GroupBy(x => x.Catalog ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                    .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
                {
                    // Objects without a catalog hang schema groups directly under the source node.
                    if (string.IsNullOrWhiteSpace(catalogGroup.Key))
                    {
                        // Kein CatalogName - zeige Schema + Objects direkt unter sourceNodeFromFolder
                        BuildSchemaHierarchyUnderParent(sourceNodeFromFolder, catalogGroup);
                    }
                    else
                    {
                        // CatalogName ist vorhanden - erstelle CatalogNode als Wrapper, dann Schema als Kinder
                        var catalogNodeFromFolder = new DnAMLFolderNode
                        {
                            Id = sourceNodeFromFolder.Id + "." + catalogGroup.Key,
                            DisplayName = catalogGroup.Key,
                            FilePath = null,
                            FolderName = sourceNodeFromFolder.FolderName + "\\" + catalogGroup.Key,
                            FAIcon = "database",
                            ToolTipp = $"Catalog: {catalogGroup.Key}"
                        };
                        
                        // Continuing the example, catalog "Sales" gives Id "Source.erp.Sales" and
                        // FolderName "Source\erp\Sales", which the schema level extends further.
                        BuildSchemaHierarchyUnderParent(catalogNodeFromFolder, catalogGroup);
                        
                        sourceNodeFromFolder.Children.Add(catalogNodeFromFolder);
                    }
                }

                folderNode.Children.Add(sourceNodeFromFolder);
            }
        }

        /// <summary>
        /// 👉 Hilfsmethode: Baut Schema → Objects unter spezifischem Parent-Knoten
        /// </summary>
        private void BuildSchemaHierarchyUnderParent(DnAMLFolderNode parentNode, IEnumerable<(string Id, string File, string XmlFile, string Folder, string Catalog, string Schema, string ObjectName, string SourceName, DateTime LastWrite)> objects)
        {
            // Gruppiere nach Schema
            foreach (var schemaGroup in objects
                .GroupBy(x => x.Schema ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            {
                // Objects without a schema attach directly to the parent instead of getting a
                // schema node.
                if (string.IsNullOrWhiteSpace(schemaGroup.Key))
                {
                    // Kein Schema, Objekte direkt unter Parent
                    foreach (var obj in schemaGroup.OrderBy(x => x.ObjectName, StringComparer.OrdinalIgnoreCase))
                    {
                        AddObjectNodeToParent(parentNode, obj);
                    }
                }
                else
                {
                    // Mit Schema: Schema + Objects
                    var schemaNode = new DnAMLFolderNode
                    {
                        Id = parentNode.Id + "." + schemaGroup.Key,
                        DisplayName = schemaGroup.Key,
                        FilePath = null,
                        FolderName = parentNode.FolderName + "\\" + schemaGroup.Key,
                        FAIcon = "sitemap",
                        ToolTipp = $"Schema: {schemaGroup.Key}"
                    };

                    foreach (var obj in schemaGroup.OrderBy(x => x.ObjectName, StringComparer.OrdinalIgnoreCase))
                    {
                        AddObjectNodeToParent(schemaNode, obj);
                    }

                    // The schema FolderName extends the parent's path, e.g.
                    // "Source\erp\Sales\dbo".
                    parentNode.Children.Add(schemaNode);
                }
            }
        }

        /// <summary>
        /// 👉 Hilfsmethode: Fügt DnAMLObjectNode zu Parent hinzu
        /// </summary>
        private void AddObjectNodeToParent(DnAMLTreeNode parentNode, (string Id, string File, string XmlFile, string Folder, string Catalog, string Schema, string ObjectName, string SourceName, DateTime LastWrite) obj)
        {
            // Used only in the tooltip; the node's DisplayName is the bare ObjectName. Example:
            // catalog "Sales", no schema, object "Orders" gives "Sales.Orders".
            var displayName = BuildFullyQualifiedName(obj.Catalog, obj.Schema, obj.ObjectName);
            // The type is read per object from its DnAML file each time the tree is built.
            var type = DnamlUtilities.TryReadObjectType(obj.File); // Get object type from DnAML

            // The icon is "table" only for a type equal to "Table" ignoring case; any other type,
            // including null, gets "eye".
            parentNode.Children.Add(new DnAMLObjectNode
            {
                Id = obj.Id,
                DisplayName = obj.ObjectName,
                FilePath = obj.File,
                Folder = obj.Folder,
                Catalog = obj.Catalog,
                Schema = obj.Schema,
                ObjectName = obj.ObjectName,
                ObjectType = type,
                HasReferences = DnamlUtilities.TryDetectHasReferences(obj.XmlFile, obj.File),
                ToolTipp = $"{type}: {displayName}",
                FAIcon = (type != null && type.Equals("Table", StringComparison.OrdinalIgnoreCase)) ? "table" : "eye"
            });
        }

        /// <summary>
        /// 👉 Build fully qualified name from components (skip null/empty)
        /// </summary>
        private static string BuildFullyQualifiedName(string? catalog, string? schema, string? objectName)
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(catalog)) parts.Add(catalog);
            if (!string.IsNullOrWhiteSpace(schema)) parts.Add(schema);
            if (!string.IsNullOrWhiteSpace(objectName)) parts.Add(objectName);
            // Blank parts are skipped, so all-blank input returns an empty string rather than
            // dots.
            return string.Join(".", parts);
        }

        /// <summary>
        /// 👉 Hilfsmethode: Fügt Schema-Gruppen mit Objekten zu Parent hinzu
        /// </summary>
        private void AddSchemaGroupsToNode(DnAMLTreeNode parentNode, IEnumerable<(string Id, string File, string XmlFile, string Folder, string Catalog, string Schema, string ObjectName, string SourceName, DateTime LastWrite)> objects)
        {
            // Unlike BuildSchemaHierarchyUnderParent, schema nodes here are DnAMLSchemaNode and
            // their SchemaName holds only the schema key, not a path.
            foreach (var schemaGroup in objects
                .GroupBy(x => x.Schema ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(schemaGroup.Key))
                {
                    // Keine Schema-Gruppe anzeigen, nur Objekte direkt unter Parent
                    foreach (var obj in schemaGroup.OrderBy(x => x.ObjectName, StringComparer.OrdinalIgnoreCase))
                    {
                        AddObjectNodeToParent(parentNode, obj);
                    }
                }
                else
                {
                    // Schema-Gruppe anzeigen
                    var schemaNode = new DnAMLSchemaNode
                    {
                        Id = parentNode.Id + "." + schemaGroup.Key,
                        DisplayName = schemaGroup.Key,
                        FilePath = null,
                        SchemaName = schemaGroup.Key,
                        ToolTipp = $"Schema: {schemaGroup.Key}",
                        FAIcon = "sitemap"
                    };

                    foreach (var obj in schemaGroup.OrderBy(x => x.ObjectName, StringComparer.OrdinalIgnoreCase))
                    {
                        AddObjectNodeToParent(schemaNode, obj);
                    }

                    parentNode.Children.Add(schemaNode);
                }
            }
        }

        /// <summary>
        /// 👉 SINGLE-ITEM REFRESH - Aktualisiert nur einen Eintrag im Index.
        /// WICHTIG: Nur den Eintrag mit passender ID aktualisieren.
        /// Alle anderen Einträge bleiben unverändert.
        /// </summary>
        public void Refresh(string id)
        {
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

        /// <summary>
        /// Searches objects, then folders, then sources, then the glossary; the first match is
        /// updated and the method returns, so an Id present in more than one collection only
        /// updates the first.
        /// </summary>
        private void RefreshInternal(string id)
        {
            try
            {
                // A blank Id does nothing.
                if (string.IsNullOrWhiteSpace(id))
                    return;

                // 👉 SUCHE EINTRAG in _objects nach Id (eindeutiger Schlüssel)
                int objectIndex = _objects.FindIndex(o => string.Equals(o.Id, id, StringComparison.OrdinalIgnoreCase));
                if (objectIndex >= 0)
                {
                    // Starts from the stored values; XML fields only replace them when non-blank,
                    // so a refresh cannot blank out a folder, schema or object name.
                    var oldValue = _objects[objectIndex];
                    string xmlFile = oldValue.XmlFile;
                    string folder = oldValue.Folder;
                    string? catalog = oldValue.Catalog;
                    string schema = oldValue.Schema;
                    string objName = oldValue.ObjectName;
                    string sourceName = oldValue.SourceName;

                    // 👉 LESE aktualisierte Metadaten aus .xml-Datei
                    try
                    {
                        if (!string.IsNullOrWhiteSpace(xmlFile) && File.Exists(xmlFile))
                        {
                            string xmlContent = File.ReadAllText(xmlFile, Encoding.UTF8);
                            var xmlInfo = DnamlUtilities.ExtractObjectInfoFromXmlString(xmlContent);
                            if (!string.IsNullOrWhiteSpace(xmlInfo.Folder))
                                folder = xmlInfo.Folder;
                            // Catalog is the one field the XML can clear: old "Sales" with XML
                            // null gives null, while an empty-string catalog from the XML leaves
                            // "Sales" in place.
                            if (!string.IsNullOrWhiteSpace(xmlInfo.Catalog))
                                catalog = xmlInfo.Catalog;
                            else if (xmlInfo.Catalog == null && oldValue.Catalog != null)
                                catalog = null; // Ensure XML null-Rücksetzen
                            if (!string.IsNullOrWhiteSpace(xmlInfo.Schema))
                                schema = xmlInfo.Schema;
                            if (!string.IsNullOrWhiteSpace(xmlInfo.ObjectName))
                                objName = xmlInfo.ObjectName;
                            
                            // Update SourceName from XML if it has changed
                            var newSourceName = DnamlUtilities.NormalizeSourceKey(DnamlUtilities.TryReadObjectSourceNameFromXmlString(xmlContent));
                            // SourceName is only replaced by a non-blank value, so a refresh never
                            // removes it.
                            if (!string.IsNullOrWhiteSpace(newSourceName))
                                sourceName = newSourceName;
                        }
                    }
                    catch
                    {
                        // Ignoriere Fehler beim Lesen der Datei
                    }

                    // Keep File and XmlFile (file paths don't change on content update)
                    // Fallback auf alten Zeitstempel, falls keiner ermittelt werden kann
                    var newFileTime = Utilities.FileHelper.GetLastWriteTime(oldValue.File, oldValue.XmlFile);
                    // When no timestamp can be read, the previous one is kept instead of MinValue.
                    if (newFileTime <= DateTime.MinValue) newFileTime = oldValue.LastWrite;
                    var newValue = (oldValue.Id, oldValue.File, oldValue.XmlFile, folder, catalog, schema, objName, sourceName, newFileTime);
                    // Only the flat list is updated here; the dictionary copies are handled by one
                    // of the three branches below.
                    _objects[objectIndex] = newValue;
                    
                    // Update all dictionaries if any key changed
                    bool folderChanged = !string.Equals(oldValue.Folder, folder, StringComparison.OrdinalIgnoreCase);
                    // Null and empty catalogs count as equal, so switching between them is not a
                    // change.
                    bool catalogChanged = !string.Equals(oldValue.Catalog ?? string.Empty, catalog ?? string.Empty, StringComparison.OrdinalIgnoreCase);
                    bool sourceChanged = !string.Equals(oldValue.SourceName, sourceName, StringComparison.OrdinalIgnoreCase);
                    
                    // Check if object already exists in relations (it may be a new object created via CreateNewObject)
                    bool existsInFolder = !string.IsNullOrWhiteSpace(oldValue.Folder) &&
                        _objectsByFolder.TryGetValue(oldValue.Folder, out var folderObjects) &&
                        folderObjects.Any(o => string.Equals(o.Id, id, StringComparison.OrdinalIgnoreCase));

                    // Presence is checked under the keys of the old value; an object filed under
                    // none of them is treated as new.
                    bool existsInSource = !string.IsNullOrWhiteSpace(oldValue.SourceName) &&
                        _objectsBySourceName.TryGetValue(oldValue.SourceName, out var sourceObjects) &&
                        sourceObjects.Any(o => string.Equals(o.Id, id, StringComparison.OrdinalIgnoreCase));

                    bool existsInCatalog = false;
                    if (!string.IsNullOrWhiteSpace(oldValue.Catalog))
                    {
                        string catalogKey = !string.IsNullOrWhiteSpace(oldValue.SourceName)
                            ? $"{oldValue.SourceName}.{oldValue.Catalog}"
                            : oldValue.Catalog;
                        existsInCatalog = _objectsByCatalog.TryGetValue(catalogKey, out var catalogObjects) &&
                            catalogObjects.Any(o => string.Equals(o.Id, id, StringComparison.OrdinalIgnoreCase));
                    }

                    bool alreadyInRelations = existsInFolder || existsInSource || existsInCatalog;

                    // This branch serves entries that are in the flat list but in no dictionary,
                    // such as the entry ApplyRenameInternal re-adds under the new Id.
                    if (!alreadyInRelations)
                    {
                        // Object doesn't exist yet - add it to relations (new object creation)
                        AddObjectToRelationsInternal(newValue);
                    }
                    else if (folderChanged || catalogChanged || sourceChanged)
                    {
                        // Object exists but relations changed - update dictionaries
                        UpdateObjectRelationsOnRefreshInternal(oldValue, newValue, folderChanged, catalogChanged, sourceChanged);
                    }
                    else
                    {
                        // Object exists and relations haven't changed - just update in place
                        UpdateObjectInRelationsInternal(newValue);
                    }
                    return;
                }

                // 👉 SUCHE EINTRAG in _folders nach Id
                int folderIndex = _folders.FindIndex(f => string.Equals(f.Id, id, StringComparison.OrdinalIgnoreCase));
                if (folderIndex >= 0)
                {
                    var oldValue = _folders[folderIndex];
                    // A folder's name is reset to its Id whenever the .xml exists; otherwise the
                    // previous name stays.
                    string fileName = oldValue.Name;

                    // 👉 Name aus der Id übernehmen, wenn die .xml-Datei existiert
                    try
                    {
                        if (!string.IsNullOrWhiteSpace(oldValue.XmlFile) && File.Exists(oldValue.XmlFile))
                        {
                            // Display name is just the ID
                            fileName = oldValue.Id;
                        }
                    }
                    catch
                    {
                        // Ignoriere Fehler beim Lesen der Datei
                    }

                    var newFolderFileTime = Utilities.FileHelper.GetLastWriteTime(oldValue.File, oldValue.XmlFile);
                    // File paths and Id are kept; only the name and timestamp change.
                    _folders[folderIndex] = (oldValue.Id, oldValue.File, oldValue.XmlFile, fileName, newFolderFileTime);
                    return;
                }

                // 👉 SUCHE EINTRAG in _sources nach Id
                int sourceIndex = _sources.FindIndex(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase));
                if (sourceIndex >= 0)
                {
                    // The name is derived from the Id again, and the type only changes when the
                    // XML yields a non-blank one.
                    var oldValue = _sources[sourceIndex];
                    string nameOnly = oldValue.Name;
                    string sourceType = oldValue.Type;

                    // 👉 LESE aktualisierte Metadaten aus .xml-Datei
                    try
                    {
                        if (!string.IsNullOrWhiteSpace(oldValue.XmlFile) && File.Exists(oldValue.XmlFile))
                        {
                            string xmlContent = File.ReadAllText(oldValue.XmlFile, Encoding.UTF8);

                            // SourceName kommt von der ID, der SourceType aus dem XML-Content
                            nameOnly = DnamlUtilities.GetSourceNameFromId(oldValue.Id);
                            string extractedSourceType = DnamlUtilities.TryExtractSourceTypeFromXmlString(xmlContent);
                            if (!string.IsNullOrWhiteSpace(extractedSourceType))
                                sourceType = extractedSourceType;
                        }
                    }
                    catch
                    {
                        // Ignoriere Fehler beim Lesen der Datei
                    }

                    var newSourceFileTime = Utilities.FileHelper.GetLastWriteTime(oldValue.File, oldValue.XmlFile);
                    _sources[sourceIndex] = (oldValue.Id, oldValue.File, oldValue.XmlFile, nameOnly, sourceType, newSourceFileTime);
                    return;
                }

                // 👉 SUCHE EINTRAG in _glossary nach Id
                if (!string.IsNullOrWhiteSpace(_glossary.Id) && string.Equals(_glossary.Id, id, StringComparison.OrdinalIgnoreCase))
                {
                    var oldValue = _glossary;
                    string glossName = oldValue.Name;

                    // 👉 Name aus dem Dateinamen
                    try
                    {
                        // The glossary name is taken from the file name, so a refresh gives the
                        // same value Build set.
                        glossName = Path.GetFileNameWithoutExtension(oldValue.File);
                    }
                    catch
                    {
                        // Ignoriere Fehler beim Lesen der Datei
                    }

                    var newGlossFileTime = Utilities.FileHelper.GetLastWriteTime(oldValue.File, oldValue.XmlFile);
                    _glossary = (oldValue.Id, oldValue.File, oldValue.XmlFile, glossName, newGlossFileTime);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and rethrown, which lets ApplyRenameInternal and the save path
                // react.
                Utilities.Logging.LogHelper.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Stellt sicher dass eine Objekt-.dnaml-Datei existiert.
        /// Legt das Objekt unter dem Folder bzw. unter der Source an, falls es noch nicht im Index ist.
        /// </summary>
        private void EnsureObjectFileExistsInternal(string folder, string? catalog, string? schema, string objectName, string? sourceName = null, string? sourceType = null)
        {
            try
            {
                // A blank object name returns without creating anything; CreateNewObject then
                // resolves its Id and may get null.
                if (string.IsNullOrWhiteSpace(objectName))
                {
                    Utilities.Logging.LogHelper.Debug("Cannot ensure object exists: objectName is required");
                    return;
                }

                // Check wenn Object bereits im Index existiert
                bool isSourceObject = !string.IsNullOrWhiteSpace(sourceName) && !string.IsNullOrWhiteSpace(folder) && folder.Equals("Source", StringComparison.OrdinalIgnoreCase);
                // The object counts as a source object only when Folder is "Source" and sourceName
                // is set; Folder "Source" without a sourceName takes the folder path and lands
                // under Objects/Source/<schema>.
                string expectedId = DnamlUtilities.BuildObjectId(folder, catalog, schema, objectName, sourceName);
                
                // Existence is judged by the index only; a file on disk that is not indexed is
                // caught later by the File.Exists test in the create methods, which then return
                // without indexing it.
                bool exists = _objects.Any(o => string.Equals(o.Id, expectedId, StringComparison.OrdinalIgnoreCase));
                
                if (exists)
                {
                    Utilities.Logging.LogHelper.Debug($"Object already exists: {expectedId}");
                    return;
                }

                // Object existiert noch nicht - erstelle es
                if (isSourceObject)
                {
                    // Object ist ein Source-Objekt
                    CreateObjectUnderSourceInternal(sourceName, sourceType, catalog, schema, objectName);
                }
                else
                {
                    // Das Object ist ein lokales Objekt direkt unter Objects/FolderName/Schema
                    CreateObjectUnderFolderInternal(folder, schema, objectName);
                }
            }
            catch (Exception ex)
            {
                Utilities.Logging.LogHelper.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Erstellt ein neues Objekt direkt unter Objects/FolderName oder Objects/FolderName/Schema/.
        /// </summary>
        private void CreateObjectUnderFolderInternal(string folderName, string? schema, string objectName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(objectName))
                {
                    Utilities.Logging.LogHelper.Debug("Cannot create object: objectName is required");
                    return;
                }

                // Stelle sicher daß die Folder-Datei auch existiert (falls angegeben)
                if (!string.IsNullOrWhiteSpace(folderName))
                {
                    // The folder's own .dnaml is created and indexed before the object file, so
                    // the folder exists for the tree.
                    EnsureFolderFileExistsInternal(folderName);
                }

                // Baue den Pfad: Objects/FolderName/Schema/ oder Objects/FolderName/
                string safeFolderName = DnamlUtilities.ToSafeFileName(folderName);
                // Directory names pass through ToSafeFileName, while the stored Folder keeps the
                // name as given.
                string baseFolder = Path.Combine(_root, "Objects", safeFolderName ?? string.Empty);
                
                string schemaFolder;
                if (!string.IsNullOrWhiteSpace(schema))
                {
                    schemaFolder = Path.Combine(baseFolder, DnamlUtilities.ToSafeFileName(schema));
                }
                else
                {
                    schemaFolder = baseFolder;
                }

                // Erstelle Ordner falls noch nicht vorhanden
                Directory.CreateDirectory(schemaFolder);

                // Baue den Pfad zur .dnaml-Datei
                string safeFileName = DnamlUtilities.ToSafeFileName(objectName) + ".dnaml";
                string filePath = Path.Combine(schemaFolder, safeFileName);

                // Prüfe ob die Datei bereits existiert
                if (File.Exists(filePath))
                {
                    // An existing file ends the call without touching the index.
                    Utilities.Logging.LogHelper.Debug($"Object file already exists: {filePath}");
                    return;
                }

                // Erstelle den DnAML-Inhalt: Table "schema"."objectname" { }
                var bodyText = new System.Text.StringBuilder(256);
                // Example: schema "dbo" and object "Orders" produce the text Table "dbo"."Orders"
                // { followed by a closing brace line.
                bodyText.Append("Table ");
                
                if (!string.IsNullOrWhiteSpace(schema))
                {
                    bodyText.Append('"');
                    bodyText.Append(schema);
                    bodyText.Append('"');
                    bodyText.Append('.');
                }
                
                bodyText.Append('"');
                bodyText.Append(objectName);
                bodyText.Append('"');
                bodyText.AppendLine(" {");
                bodyText.AppendLine("}");

                string dnamlContent = bodyText.ToString();

                // Kompiliere in XML
                var compiler = new MetadataCompiler.MetadataCompiler(dnamlContent, SupportedGrammarType.DnAML, null, folderName, null, null);
                // folderName is passed as the fourth compiler argument; the folder, source and
                // glossary creations pass null there.
                string xmlContent = compiler.GetMetadataAsXmlString();

                // On a compile error nothing is written and the index is unchanged.
                if (!string.IsNullOrWhiteSpace(compiler.Error))
                {
                    Utilities.Logging.LogHelper.Debug($"Failed to compile object metadata: {compiler.Error}");
                    return;
                }

                // Schreibe atomar
                DnamlUtilities.WriteContentToDnAMLFile(filePath, dnamlContent, xmlContent);

                Utilities.Logging.LogHelper.Debug($"Created object under folder: {folderName}/{schema}/{objectName}");

                // Extrahiere die tatsächliche Id aus der erstellten XML
                string? createdObjectId = DnamlUtilities.TryExtractIdFromXmlString(xmlContent);
                
                // The indexed Id is the one compiled into the XML, not the expected Id; if they
                // differ, CreateNewObject's lookup by its own Id returns null.
                if (!string.IsNullOrWhiteSpace(createdObjectId))
                {
                    // Aktualisiere den Index nur mit dieser einen Datei
                    string newXmlFile = Path.ChangeExtension(filePath, ".xml");
                    
                    var newFileTime = Utilities.FileHelper.GetLastWriteTime(filePath, newXmlFile);
                    // Folder objects are indexed with a null Catalog and SourceName, then filed
                    // into the dictionaries right away.
                    var newIndexElement = (Id: createdObjectId, File: filePath, XmlFile: newXmlFile, Folder: folderName ?? string.Empty, Catalog: (string?)null, Schema: schema ?? string.Empty, ObjectName: objectName, SourceName: (string?)null, LastWrite: newFileTime);
                    
                    // Füge zum Index hinzu  
                    _objects.Add(newIndexElement);
                    
                    // Create Relations
                    AddObjectToRelationsInternal(newIndexElement);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged but not rethrown, so the caller sees no failure and finds
                // the object missing when it resolves the Id.
                Utilities.Logging.LogHelper.Error(ex);
            }
        }

        /// <summary>
        /// Erstellt ein neues Objekt unter Objects/Source/SourceName[/CatalogName]/&lt;xx&gt;.dnaml.
        /// Die Attribute SourceName, SourceType, CatalogName und SchemaName werden im DnAML gesetzt.
        /// </summary>
        private void CreateObjectUnderSourceInternal(string sourceName, string? sourceType, string? catalog, string? schema, string objectName)
        {
            try
            {
                // Both names are required; with either blank nothing is created.
                if (string.IsNullOrWhiteSpace(sourceName) || string.IsNullOrWhiteSpace(objectName))
                {
                    Utilities.Logging.LogHelper.Debug("Cannot create object: sourceName and objectName are required");
                    return;
                }

                // Stelle sicher daß die Source-Datei auch existiert
                EnsureSourceFileExistsInternal(sourceName);

                // Baue den Pfad: Objects/Source/SourceName[/CatalogName]/FileName.dnaml
                string safeFolderName = DnamlUtilities.ToSafeFileName(sourceName);
                
                string schemaFolder;
                // With a catalog the file goes under Objects/Source/<source>/<catalog>, otherwise
                // directly under Objects/Source/<source>; the schema is not a directory here.
                if (!string.IsNullOrWhiteSpace(catalog))
                {
                    // Mit CatalogName: Objects/Source/SourceName/CatalogName
                    string safeCatalogName = DnamlUtilities.ToSafeFileName(catalog);
                    schemaFolder = Path.Combine(_root, "Objects", "Source", safeFolderName, safeCatalogName);
                }
                else
                {
                    // Ohne CatalogName: Objects/Source/SourceName
                    schemaFolder = Path.Combine(_root, "Objects", "Source", safeFolderName);
                }

                // Erstelle Ordner falls noch nicht vorhanden
                Directory.CreateDirectory(schemaFolder);
                
                // Baue den Pfad zur .dnaml-Datei aus Schema und Objektname
                string safeFileName = DnamlUtilities.BuildSafeFileName(schema, objectName);
                // The schema and object name are combined into the file name by BuildSafeFileName,
                // unlike folder objects whose schema is a subdirectory.
                string filePath = Path.Combine(schemaFolder, safeFileName + ".dnaml");

                // Prüfe ob die Datei bereits existiert
                if (File.Exists(filePath))
                {
                    Utilities.Logging.LogHelper.Debug($"Object file already exists: {filePath}");
                    return;
                }

                // Erstelle den DnAML-Inhalt: Table "catalog"."schema"."objectname" [SourceName, SourceType, CatalogName, SchemaName] { }
                var bodyText = new System.Text.StringBuilder(256);
                // Example: catalog "Sales", schema "dbo", object "Orders", source "erp", type
                // "Sql" produce Table "Sales"."dbo"."Orders" [SourceName:'erp', SourceType:'Sql',
                // CatalogName:'Sales', SchemaName:'dbo'] { followed by a closing brace line.
                bodyText.Append("Table ");
                
                // Struktur: catalog.schema.objectname (mit Quoting für Bezeichner mit Sonderzeichen)
                if (!string.IsNullOrWhiteSpace(catalog))
                {
                    bodyText.Append('"');
                    bodyText.Append(catalog);
                    bodyText.Append('"');
                    bodyText.Append('.');
                }
                
                if (!string.IsNullOrWhiteSpace(schema))
                {
                    bodyText.Append('"');
                    bodyText.Append(schema);
                    bodyText.Append('"');
                    bodyText.Append('.');
                }
                
                bodyText.Append('"');
                bodyText.Append(objectName);
                bodyText.Append('"');
                bodyText.Append(" [");
                bodyText.Append($"SourceName:'{sourceName}'");
                
                if (!string.IsNullOrWhiteSpace(sourceType))
                {
                    bodyText.Append($", SourceType:'{sourceType}'");
                }
                
                if (!string.IsNullOrWhiteSpace(catalog))
                {
                    bodyText.Append($", CatalogName:'{catalog}'");
                }
                
                if (!string.IsNullOrWhiteSpace(schema))
                {
                    bodyText.Append($", SchemaName:'{schema}'");
                }
                
                bodyText.Append(']');
                bodyText.AppendLine(" {");
                bodyText.AppendLine("}");

                string dnamlContent = bodyText.ToString();


                // Kompiliere in XML
                string folderString = "Source" + (string.IsNullOrWhiteSpace(sourceName) ? string.Empty : "." + sourceName);
                // Blank source names returned earlier, so the folder argument is always "Source."
                // plus the name, e.g. "Source.erp".
                var compiler = new MetadataCompiler.MetadataCompiler(dnamlContent, SupportedGrammarType.DnAML, null, folderString, null, null);
                string xmlContent = compiler.GetMetadataAsXmlString();

                // On a compile error nothing is written and the index is unchanged.
                if (!string.IsNullOrWhiteSpace(compiler.Error))
                {
                    Utilities.Logging.LogHelper.Debug($"Failed to compile object metadata: {compiler.Error}");
                    return;
                }

                // Schreibe atomar
                DnamlUtilities.WriteContentToDnAMLFile(filePath, dnamlContent, xmlContent);

                Utilities.Logging.LogHelper.Debug($"Created object under source: {sourceName}/{catalog}/{schema}/{objectName} -> {filePath}");

                // Extrahiere die tatsächliche Id aus der erstellten XML
                string? createdObjectId = DnamlUtilities.TryExtractIdFromXmlString(xmlContent);
                
                if (!string.IsNullOrWhiteSpace(createdObjectId))
                {
                    // Aktualisiere den Index nur mit dieser einen Datei
                    string newXmlFile = Path.ChangeExtension(filePath, ".xml");
                    
                    var newFileTime = Utilities.FileHelper.GetLastWriteTime(filePath, newXmlFile);
                    // Source objects are indexed with Folder "Source", and a missing catalog or
                    // schema is stored as an empty string.
                    var newIndexElement = (Id: createdObjectId, File: filePath, XmlFile: newXmlFile, Folder: "Source", Catalog: catalog ?? string.Empty, Schema: schema ?? string.Empty, ObjectName: objectName, SourceName: sourceName, LastWrite: newFileTime);
                    
                    // Füge zum Index hinzu
                    _objects.Add(newIndexElement);

                    // Create Relations
                    AddObjectToRelationsInternal(newIndexElement);
                }
            }
            catch (Exception ex)
            {
                // As with folder objects, errors are logged and not rethrown.
                Utilities.Logging.LogHelper.Error(ex);
            }
        }

        /// <summary>
        /// Public-Methode: Stellt sicher dass eine folder .dnaml-Datei existiert.
        /// </summary>
        public void EnsureFolderFileExists(string folderId)
        {
            ThrowIfDisposed();
            _lock.EnterWriteLock();
            try
            {
                EnsureFolderFileExistsInternal(folderId);
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        private void EnsureFolderFileExistsInternal(string folderId)
        {
            try
            {
                // A blank Id creates nothing.
                if (string.IsNullOrWhiteSpace(folderId))
                {
                    return;
                }

                // Prüfe ob Folder-Datei bereits im Index
                if (_folders.Any(f => string.Equals(f.Id, folderId, StringComparison.OrdinalIgnoreCase)))
                {
                    // Presence is judged by the index; an indexed folder is left alone even when
                    // its file no longer exists.
                    return;
                }

                // Folder-Datei fehlt - erstelle sie
                string safeId = DnamlUtilities.ToSafeFileName(folderId);
                // The file name uses the safe form of the Id, while the index stores the Id as
                // given.
                string filePath = Path.Combine(_root, "Folders", safeId + ".dnaml");
                string xmlPath = Path.ChangeExtension(filePath, ".xml");

                // Prüfe ob .dnaml-Datei existiert, erstelle falls nötig
                if (!File.Exists(filePath))
                {
                    try
                    {
                        string directory = Path.GetDirectoryName(filePath);
                        if (!string.IsNullOrWhiteSpace(directory))
                        {
                            Directory.CreateDirectory(directory);
                        }

                        // Schreibe leere Folder in .dnaml
                        var bodyText = new StringBuilder(256);
                        // The Id is written unquoted: folder "Sales" gives Folder Sales { followed
                        // by a closing brace line.
                        bodyText.Append("Folder ");
                        bodyText.Append(folderId);
                        bodyText.AppendLine(" {");
                        bodyText.AppendLine("}");

                        string dnamlContent = bodyText.ToString();

                        // Kompiliere in XML (keine Metadaten)
                        var compiler = new MetadataCompiler.MetadataCompiler(dnamlContent, SupportedGrammarType.DnAML, null, null, null, null);
                        string xmlContent = compiler.GetMetadataAsXmlString();

                        // Schreibe atomar
                        DnamlUtilities.WriteContentToDnAMLFile(filePath, dnamlContent, xmlContent);
                        // The cache file is deleted once a new folder file exists.
                        DeleteDnAMLCacheInternal();
                        Utilities.Logging.LogHelper.Debug($"Auto-created folder: {folderId}");
                    }
                    catch (Exception ex)
                    {
                        // Write errors are logged and swallowed, so execution continues to the
                        // indexing step below.
                        Utilities.Logging.LogHelper.Error(ex);
                    }
                }

                // Füge Folder zum Index
                var fileTime = File.Exists(filePath)
                    ? Utilities.FileHelper.GetLastWriteTime(filePath, xmlPath)
                    : DateTime.Now;
                // The folder is indexed even when writing failed; a missing file is stamped with
                // DateTime.Now.
                _folders.Add((folderId, filePath, xmlPath, folderId, fileTime));
            }
            catch (Exception ex)
            {
                Utilities.Logging.LogHelper.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// 👉 Public-Methode: Stellt sicher dass eine source .dnaml-Datei existiert.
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

        private void EnsureSourceFileExistsInternal(string sourceName)
        {
            string sourceId;
            try
            {
                // A blank name creates nothing.
                if (string.IsNullOrWhiteSpace(sourceName))
                {
                    return;
                }

                // 👉 Normalisiere SourceName zur Source-Id
                sourceId = DnamlUtilities.NormalizeSourceNameToId(sourceName);

                // Prüfe ob bereits im Index
                if (_sources.Any(s => string.Equals(s.Id, sourceId, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(s.Name, sourceName, StringComparison.OrdinalIgnoreCase)))
                {
                    // A source counts as present when either its Id or its Name matches, ignoring
                    // case.
                    return;
                }

                // Source-Datei fehlt - erstelle sie
                string safeId = DnamlUtilities.ToSafeFileName(sourceId);
                // The file name uses the safe form of the normalized Id.
                string filePath = Path.Combine(_root, "Sources", safeId + ".dnaml");
                string xmlPath = Path.ChangeExtension(filePath, ".xml");

                // Prüfe ob .dnaml-Datei existiert, erstelle falls nötig
                if (!File.Exists(filePath))
                {
                    try
                    {
                        string directory = Path.GetDirectoryName(filePath);
                        if (!string.IsNullOrWhiteSpace(directory))
                        {
                            Directory.CreateDirectory(directory);
                        }

                        // Schreibe leere Source in .dnaml
                        string dnamlContent = $"SOURCE {sourceName}{Environment.NewLine}{{{Environment.NewLine}}}";

                        // Kompiliere in XML (keine Metadaten)
                        var compiler = new MetadataCompiler.MetadataCompiler(dnamlContent, SupportedGrammarType.DnAML, null, null, null, null);
                        // For name "erp" the text is SOURCE erp, then an opening and a closing
                        // brace on their own lines, which is compiled into the XML.
                        string xmlContent = compiler.GetMetadataAsXmlString();

                        // Schreibe atomar
                        DnamlUtilities.WriteContentToDnAMLFile(filePath, dnamlContent, xmlContent);
                        // The cache file is deleted once a new source file exists.
                        DeleteDnAMLCacheInternal();
                        Utilities.Logging.LogHelper.Debug($"Auto-created source: {sourceName} (ID: {sourceId})");
                    }
                    catch (Exception ex)
                    {
                        // Write errors are logged and swallowed; the source is still indexed
                        // below.
                        Utilities.Logging.LogHelper.Error(ex);
                    }
                }

                // Extrahiere SourceType aus XML falls vorhanden
                string? sourceType = null;
                if (File.Exists(xmlPath))
                {
                    // The type is only read when the XML exists and may stay null.
                    sourceType = DnamlUtilities.TryExtractSourceTypeFromXmlFile(xmlPath);
                }

                // Füge Source zum Index
                var fileTime = File.Exists(filePath)
                    ? Utilities.FileHelper.GetLastWriteTime(filePath, xmlPath)
                    : DateTime.Now;
                // The Name stored is sourceName as passed, and a missing file is stamped with
                // DateTime.Now.
                _sources.Add((sourceId, filePath, xmlPath, sourceName, sourceType, fileTime));
            }
            catch (Exception ex)
            {
                Utilities.Logging.LogHelper.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// 👉 Öffentliche Wrapper-Methode zum Löschen der Cache-Datei.
        /// Löscht dnaml.cache Datei aus Dateisystem (fehlertolerant).
        /// </summary>
        public void DeleteDnAMLCache()
        {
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
                // A missing cache file is fine, and delete errors are logged but not thrown.
                if (File.Exists(_cacheFilePath))
                {
                    File.Delete(_cacheFilePath);
                    Utilities.Logging.LogHelper.Debug($"Deleted DnAML cache file: {_cacheFilePath}");
                }
            }
            catch (Exception ex)
            {
                Utilities.Logging.LogHelper.Error(ex);
                // Fehler bei Cache-Löschung unterbrechen den eigentlichen Vorgang nicht
            }
        }

        // -----------------------
        // Object Relations Management
        // -----------------------

        /// <summary>
        /// 👉 Fügt ein neu erstelltes Objekt zu den Lookup-Dictionaries hinzu
        /// Erstellt die entsprechenden Folder-/Source-Dateien falls nötig
        /// </summary>
        public void AddObjectToRelations((string Id, string File, string XmlFile, string Folder, string Catalog, string Schema, string ObjectName, string SourceName, DateTime LastWrite) obj)
        {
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
        /// Unlike Build, any object with a SourceName is filed by source here, whatever its Folder.
        /// No list is checked for an existing entry with the same Id, so adding the same object
        /// twice files it twice.
        /// </summary>
        private void AddObjectToRelationsInternal((string Id, string File, string XmlFile, string Folder, string Catalog, string Schema, string ObjectName, string SourceName, DateTime LastWrite) obj)
        {
            try
            {
                // Index by folder (only for objects without source)
                if (!string.IsNullOrWhiteSpace(obj.Folder) && string.IsNullOrWhiteSpace(obj.SourceName))
                {
                    // Folder objects without a source also get their folder file created and
                    // indexed when it is missing.
                    EnsureFolderFileExistsInternal(obj.Folder);
                    
                    if (!_objectsByFolder.TryGetValue(obj.Folder, out var folderList))
                    {
                        folderList = new List<(string Id, string File, string XmlFile, string Folder, string Catalog, string Schema, string ObjectName, string SourceName, DateTime LastWrite)>();
                        _objectsByFolder[obj.Folder] = folderList;
                    }
                    folderList.Add(obj);
                }

                // Index by source name
                if (!string.IsNullOrWhiteSpace(obj.SourceName))
                {
                    // Source objects get their source file created and indexed when it is missing.
                    EnsureSourceFileExistsInternal(obj.SourceName);
                    
                    if (!_objectsBySourceName.TryGetValue(obj.SourceName, out var sourceList))
                    {
                        sourceList = new List<(string Id, string File, string XmlFile, string Folder, string Catalog, string Schema, string ObjectName, string SourceName, DateTime LastWrite)>();
                        _objectsBySourceName[obj.SourceName] = sourceList;
                    }
                    sourceList.Add(obj);

                    if (!string.IsNullOrWhiteSpace(obj.Folder))
                    {
                        // Source objects are also filed under their Folder, so
                        // GetObjectsForFolder("Source") and the folder tree include them.
                        if (!_objectsByFolder.TryGetValue(obj.Folder, out var folderList))
                        {
                            folderList = new List<(string Id, string File, string XmlFile, string Folder, string Catalog, string Schema, string ObjectName, string SourceName, DateTime LastWrite)>();
                            _objectsByFolder[obj.Folder] = folderList;
                        }
                        folderList.Add(obj);
                    }
                }

                // Index by catalog (for filtering under sources)
                if (!string.IsNullOrWhiteSpace(obj.Catalog))
                {
                    // Same key formula as in Build, e.g. "erp.Sales" for source "erp" and catalog
                    // "Sales".
                    string catalogKey = !string.IsNullOrWhiteSpace(obj.SourceName) 
                        ? $"{obj.SourceName}.{obj.Catalog}" 
                        : obj.Catalog;
                    if (!_objectsByCatalog.TryGetValue(catalogKey, out var catalogList))
                    {
                        catalogList = new List<(string Id, string File, string XmlFile, string Folder, string Catalog, string Schema, string ObjectName, string SourceName, DateTime LastWrite)>();
                        _objectsByCatalog[catalogKey] = catalogList;
                    }
                    catalogList.Add(obj);
                }
            }
            catch (Exception ex)
            {
                Utilities.Logging.LogHelper.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// 👉 Aktualisiert ein existierendes Objekt in den Lookup-Dictionaries
        /// </summary>
        public void UpdateObjectInRelations((string Id, string File, string XmlFile, string Folder, string Catalog, string Schema, string ObjectName, string SourceName, DateTime LastWrite) obj)
        {
            ThrowIfDisposed();
            _lock.EnterWriteLock();
            try
            {
                UpdateObjectInRelationsInternal(obj);
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Intended for values whose Folder, SourceName and Catalog are unchanged: entries are
        /// found under keys computed from obj and replaced by Id, and where no entry is found
        /// nothing is added.
        /// </summary>
        private void UpdateObjectInRelationsInternal((string Id, string File, string XmlFile, string Folder, string Catalog, string Schema, string ObjectName, string SourceName, DateTime LastWrite) obj)
        {
            try
            {
                // Update folder dictionary
                if (!string.IsNullOrWhiteSpace(obj.Folder) && _objectsByFolder.TryGetValue(obj.Folder, out var folderList))
                {
                    int index = folderList.FindIndex(o => string.Equals(o.Id, obj.Id, StringComparison.OrdinalIgnoreCase));
                    if (index >= 0)
                        folderList[index] = obj;
                }

                // Update source dictionary
                if (!string.IsNullOrWhiteSpace(obj.SourceName) && _objectsBySourceName.TryGetValue(obj.SourceName, out var sourceList))
                {
                    int index = sourceList.FindIndex(o => string.Equals(o.Id, obj.Id, StringComparison.OrdinalIgnoreCase));
                    if (index >= 0)
                        sourceList[index] = obj;
                }

                // Update catalog dictionary
                if (!string.IsNullOrWhiteSpace(obj.Catalog))
                {
                    string catalogKey = !string.IsNullOrWhiteSpace(obj.SourceName) 
                        ? $"{obj.SourceName}.{obj.Catalog}" 
                        : obj.Catalog;
                    if (_objectsByCatalog.TryGetValue(catalogKey, out var catalogList))
                    {
                        int index = catalogList.FindIndex(o => string.Equals(o.Id, obj.Id, StringComparison.OrdinalIgnoreCase));
                        if (index >= 0)
                            catalogList[index] = obj;
                    }
                }
            }
            catch (Exception ex)
            {
                Utilities.Logging.LogHelper.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// 👉 Aktualisiert ein Objekt nach einem Refresh
        /// Verwaltet die Dictionaries basierend auf geänderten Feldern:
        /// entfernt alte Einträge und fügt neue hinzu.
        /// </summary>
        public void UpdateObjectRelationsOnRefresh((string Id, string File, string XmlFile, string Folder, string Catalog, string Schema, string ObjectName, string SourceName, DateTime LastWrite) oldValue,
            (string Id, string File, string XmlFile, string Folder, string Catalog, string Schema, string ObjectName, string SourceName, DateTime LastWrite) newValue,
            bool folderChanged, bool catalogChanged, bool sourceChanged)
        {
            ThrowIfDisposed();
            _lock.EnterWriteLock();
            try
            {
                UpdateObjectRelationsOnRefreshInternal(oldValue, newValue, folderChanged, catalogChanged, sourceChanged);
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// For each of the three keys: when its flag is set, the entry is removed from the old
        /// list, dropping the list if it empties, and added under the new key; otherwise it is
        /// replaced in place. The flags come from the caller and are not recomputed here.
        /// </summary>
        private void UpdateObjectRelationsOnRefreshInternal((string Id, string File, string XmlFile, string Folder, string Catalog, string Schema, string ObjectName, string SourceName, DateTime LastWrite) oldValue,
            (string Id, string File, string XmlFile, string Folder, string Catalog, string Schema, string ObjectName, string SourceName, DateTime LastWrite) newValue,
            bool folderChanged, bool catalogChanged, bool sourceChanged)
        {
            try
            {
                // Handle folder changes
                if (folderChanged)
                {
                    // The old entry is looked up by Id under the old key, so a stale copy with
                    // other fields is still found.
                    if (!string.IsNullOrWhiteSpace(oldValue.Folder) && _objectsByFolder.TryGetValue(oldValue.Folder, out var oldFolderList))
                    {
                        int oldIndex = oldFolderList.FindIndex(o => string.Equals(o.Id, oldValue.Id, StringComparison.OrdinalIgnoreCase));
                        if (oldIndex >= 0)
                        {
                            oldFolderList.RemoveAt(oldIndex);
                            if (oldFolderList.Count == 0)
                                _objectsByFolder.Remove(oldValue.Folder);
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(newValue.Folder))
                    {
                        if (!_objectsByFolder.TryGetValue(newValue.Folder, out var newFolderList))
                        {
                            newFolderList = new List<(string Id, string File, string XmlFile, string Folder, string Catalog, string Schema, string ObjectName, string SourceName, DateTime LastWrite)>();
                            _objectsByFolder[newValue.Folder] = newFolderList;
                        }
                        // The new value is appended without checking for an existing entry with
                        // the same Id.
                        newFolderList.Add(newValue);
                    }
                }
                else
                {
                    // Folder hasn't changed, just update the object in place
                    if (!string.IsNullOrWhiteSpace(newValue.Folder) && _objectsByFolder.TryGetValue(newValue.Folder, out var folderList))
                    {
                        int index = folderList.FindIndex(o => string.Equals(o.Id, oldValue.Id, StringComparison.OrdinalIgnoreCase));
                        if (index >= 0)
                            folderList[index] = newValue;
                    }
                }

                // Handle source changes
                if (sourceChanged)
                {
                    if (!string.IsNullOrWhiteSpace(oldValue.SourceName) && _objectsBySourceName.TryGetValue(oldValue.SourceName, out var oldSourceList))
                    {
                        int oldIndex = oldSourceList.FindIndex(o => string.Equals(o.Id, oldValue.Id, StringComparison.OrdinalIgnoreCase));
                        if (oldIndex >= 0)
                        {
                            oldSourceList.RemoveAt(oldIndex);
                            if (oldSourceList.Count == 0)
                                _objectsBySourceName.Remove(oldValue.SourceName);
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(newValue.SourceName))
                    {
                        if (!_objectsBySourceName.TryGetValue(newValue.SourceName, out var newSourceList))
                        {
                            newSourceList = new List<(string Id, string File, string XmlFile, string Folder, string Catalog, string Schema, string ObjectName, string SourceName, DateTime LastWrite)>();
                            _objectsBySourceName[newValue.SourceName] = newSourceList;
                        }
                        newSourceList.Add(newValue);
                    }
                }
                else
                {
                    // Source hasn't changed, just update the object in place
                    if (!string.IsNullOrWhiteSpace(newValue.SourceName) && _objectsBySourceName.TryGetValue(newValue.SourceName, out var sourceList))
                    {
                        int index = sourceList.FindIndex(o => string.Equals(o.Id, oldValue.Id, StringComparison.OrdinalIgnoreCase));
                        if (index >= 0)
                            sourceList[index] = newValue;
                    }
                }

                // Handle catalog changes
                if (catalogChanged || sourceChanged) // Source changed implies catalog changed (catalogKey includes sourceName)
                {
                    // Example: old key "erp.Sales"; after SourceName changes to "crm" with the
                    // same catalog, the entry is removed from "erp.Sales" and added under
                    // "crm.Sales".
                    if (!string.IsNullOrWhiteSpace(oldValue.Catalog))
                    {
                        string oldKey = !string.IsNullOrWhiteSpace(oldValue.SourceName) 
                            ? $"{oldValue.SourceName}.{oldValue.Catalog}" 
                            : oldValue.Catalog;
                        if (_objectsByCatalog.TryGetValue(oldKey, out var oldCatalogList))
                        {
                            int oldIndex = oldCatalogList.FindIndex(o => string.Equals(o.Id, oldValue.Id, StringComparison.OrdinalIgnoreCase));
                            if (oldIndex >= 0)
                            {
                                oldCatalogList.RemoveAt(oldIndex);
                                if (oldCatalogList.Count == 0)
                                    _objectsByCatalog.Remove(oldKey);
                            }
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(newValue.Catalog))
                    {
                        string newKey = !string.IsNullOrWhiteSpace(newValue.SourceName) 
                            ? $"{newValue.SourceName}.{newValue.Catalog}" 
                            : newValue.Catalog;
                        if (!_objectsByCatalog.TryGetValue(newKey, out var newCatalogList))
                        {
                            newCatalogList = new List<(string Id, string File, string XmlFile, string Folder, string Catalog, string Schema, string ObjectName, string SourceName, DateTime LastWrite)>();
                            _objectsByCatalog[newKey] = newCatalogList;
                        }
                        newCatalogList.Add(newValue);
                    }
                }
                else if (!string.IsNullOrWhiteSpace(newValue.Catalog))
                {
                    // Catalog and source haven't changed, just update the object in place
                    string key = !string.IsNullOrWhiteSpace(newValue.SourceName) 
                        ? $"{newValue.SourceName}.{newValue.Catalog}" 
                        : newValue.Catalog;
                    // The key from the new value equals the old one because neither catalog nor
                    // source changed.
                    if (_objectsByCatalog.TryGetValue(key, out var catalogList))
                    {
                        int index = catalogList.FindIndex(o => string.Equals(o.Id, oldValue.Id, StringComparison.OrdinalIgnoreCase));
                        if (index >= 0)
                            catalogList[index] = newValue;
                    }
                }
            }
            catch (Exception ex)
            {
                Utilities.Logging.LogHelper.Error(ex);
                throw;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Repeated calls do nothing after the first.
            if (_disposed) return;

            if (disposing)
            {
                // After the lock is disposed, further public calls fail in ThrowIfDisposed instead
                // of on the lock.
                _lock?.Dispose();
            }

            _disposed = true;
        }

        /// <summary>
        /// Wirft ObjectDisposedException falls der Index bereits freigegeben ist.
        /// </summary>
        private void ThrowIfDisposed()
        {
            // The disposed flag is read without the lock, because the lock itself may already be
            // disposed.
            if (_disposed)
                throw new ObjectDisposedException(nameof(DnamlIndex));
        }
    }
}
