/*
 * Manages document templates that are packaged as an outer zip holding exactly two entries,
 * "metadata.json" and an inner "Template.zip". The service fetches an online catalog over HTTP,
 * downloads packages and unpacks the inner archive into a target folder. It also keeps a local
 * catalog file, Templates.json, in a templates folder under the application base directory. Every
 * local operation reads or rewrites that catalog, and most of them go through
 * GetLocalCatalogAsync. That method rebuilds the file from the zips on disk when it is missing.
 * Packages are built from a solution tree, imported or deleted, and the catalog is synchronized
 * afterwards. Each extraction checks every target path against the destination root before
 * writing.
 */
using JaldeDor.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

namespace JaldeDor.Data
{
    /// <summary>
    /// Owns one HttpClient for its lifetime, so callers should dispose the service when done. All
    /// file work is rooted at a folder next to the executable, not at the current working
    /// directory.
    /// </summary>
    public class TemplateDataService : IDisposable
    {
        /// <summary>
        /// One client serves the catalog request and every download, so connections can be reused.
        /// It is created once in the constructor and released in Dispose.
        /// </summary>
        private readonly HttpClient _http;
        private readonly Uri _baseUri;
        /// <summary>
        /// This folder name is combined with AppDomain.CurrentDomain.BaseDirectory by every local
        /// method. Changing it moves the catalog file and all template zips together.
        /// </summary>
        private string _localTemplateFolderName = "LocalTemplates";

        // API-Url — bei Bedarf an WordPress-Endpunkt anpassen.
        private string _onlineCatalogUrl = "/wp-json/dormetia/v1/catalog";

        /// <summary>
        /// The default base URL is used when no argument is given. Any path on it is discarded by
        /// the rooted catalog path used later.
        /// </summary>
        public TemplateDataService(string baseUrl = "https://templates.example")
        {
            // With AllowAutoRedirect, a download URL that answers with a redirect is followed
            // transparently, so the final body is what gets saved.
            var handler = new HttpClientHandler
            {
                AllowAutoRedirect = true
            };

            // The HttpClient takes ownership of the handler, so disposing the client also disposes
            // the handler.
            _http = new HttpClient(handler);
            // Trailing slashes are trimmed before parsing. The catalog path starts with "/", so
            // combining resolves it against the host root, and a base with a path segment loses
            // that segment.
            _baseUri = new Uri(baseUrl.TrimEnd('/'));
        }

        /// <summary>
        /// Holt die Liste der Online-Templates.
        /// </summary>
        public async Task<List<TemplateModel>> GetOnlineCatalogAsync()
        {
            // Relative resolution with a rooted path keeps only scheme, host and port from
            // _baseUri.
            Uri reqUri = new Uri(_baseUri, _onlineCatalogUrl);
            using HttpResponseMessage resp = await _http.GetAsync(reqUri);
            // A non-success status throws HttpRequestException here, so callers get an exception
            // rather than an empty list for a failed request.
            resp.EnsureSuccessStatusCode();

            string json = await resp.Content.ReadAsStringAsync();

            // Case-insensitive matching lets lowercase JSON keys such as "download_url" bind to
            // the DTO's Download_Url property.
            var jsonOptions = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };
            // The response must be a JSON array. An object at the root makes Deserialize throw a
            // JsonException.
            TemplateModelDto[]? dtos = JsonSerializer.Deserialize<TemplateModelDto[]>(json, jsonOptions);

            // A literal JSON "null" body deserializes to null. It is treated as an empty catalog,
            // so the method returns an empty list instead of throwing.
            if (dtos == null)
            {
                dtos = Array.Empty<TemplateModelDto>();
            }

            // Each DTO becomes a TemplateModel with null strings and tags replaced by empty
            // values, so consumers never see null there. IsLocal and LocalFolderPath keep their
            // TemplateModel defaults because the DTO has no such fields.
            List<TemplateModel> result = new List<TemplateModel>();
            foreach (TemplateModelDto dto in dtos)
            {
                result.Add(new TemplateModel
                {
                    Id = dto.Id,
                    Name = dto.Name ?? string.Empty,
                    Description = dto.Description ?? string.Empty,
                    Version = dto.Version ?? string.Empty,
                    Tags = dto.Tags ?? new List<string>(),
                    DownloadUrl = dto.Download_Url ?? string.Empty,
                    Downloads = dto.Downloads,
                    Partial = dto.Partial
                });
            }

            // The list keeps the server's order. Duplicates are not filtered.
            return result;
        }

        /// <summary>
        /// Lädt das Template-Zip herunter und speichert es als Datei.
        /// </summary>
        public async Task DownloadTemplateToFileAsync(string downloadUrl, string destinationFilePath)
        {
            // Whitespace-only URLs are rejected before any network call. The URL is passed as a
            // string, so it has to be absolute because the client has no BaseAddress.
            if (string.IsNullOrWhiteSpace(downloadUrl))
            {
                throw new ArgumentException("downloadUrl is empty");
            }

            using HttpResponseMessage resp = await _http.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead);
            // Read the response with ResponseHeadersRead so the body streams straight to disk
            // instead of being buffered in memory first. A failed status throws before any file is
            // created.
            resp.EnsureSuccessStatusCode();

            // The response stream is disposed when the method ends. That happens after the file
            // copy below has completed.
            await using Stream s = await resp.Content.ReadAsStreamAsync();

            // When the destination has no directory part, for example a bare root, the temp folder
            // is created instead, which already exists. The file itself is still written to
            // destinationFilePath.
            Directory.CreateDirectory(Path.GetDirectoryName(destinationFilePath) ?? Path.GetTempPath());

            // File.Create truncates an existing file, so a repeated download overwrites rather
            // than appends.
            await using (FileStream fs = File.Create(destinationFilePath))
            {
                await s.CopyToAsync(fs);
            }
        }

        /// <summary>
        /// Disposes the shared client and, through it, the handler. Calls made after this will
        /// fail.
        /// </summary>
        public void Dispose()
        {
            _http?.Dispose();
        }

        /// <summary>
        /// Downloads the package to a uniquely named temp file, validates the outer layout, copies
        /// the inner zip into memory and extracts it under destinationPath. The temp file is
        /// removed whether or not extraction succeeds.
        /// </summary>
        public async Task DownloadAndExtractOnlineTemplateAsync(TemplateModel metadata, string destinationPath)
        {
            if (metadata == null)
            {
                throw new ArgumentNullException(nameof(metadata));
            }

            if (string.IsNullOrWhiteSpace(metadata.DownloadUrl))
            {
                throw new ArgumentException("metadata.DownloadUrl must not be empty", nameof(metadata));
            }

            if (string.IsNullOrWhiteSpace(destinationPath))
            {
                throw new ArgumentException("destinationPath must not be empty", nameof(destinationPath));
            }

            // The destination is created up front. CreateDirectory is a no-op when it exists, and
            // existing files inside are overwritten entry by entry.
            Directory.CreateDirectory(destinationPath);

            // A GUID in "N" format, 32 hex digits without dashes, keeps parallel downloads from
            // colliding on the same temp name.
            string tempZip = Path.Combine(Path.GetTempPath(), $"tmpl_{Guid.NewGuid():N}.zip");
            try
            {
                // 1) Outer-Zip herunterladen
                await DownloadTemplateToFileAsync(metadata.DownloadUrl, tempZip);

                // 2) Outer-Zip öffnen und prüfen
                using (FileStream fsOuter = new FileStream(tempZip, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (ZipArchive outerArchive = new ZipArchive(fsOuter, ZipArchiveMode.Read, leaveOpen: false))
                {
                    // Muss exakt 2 Einträge haben
                    if (outerArchive.Entries.Count != 2)
                    {
                        // Any count other than two is rejected before names are checked, so an
                        // extra readme entry makes an otherwise valid package fail.
                        throw new InvalidDataException(
                            "Downloaded template is invalid: outer zip must contain exactly 'metadata.json' and 'Template.zip'.");
                    }

                    // Case-insensitive Lookup bauen (Namen ggf. trimmen)
                    Dictionary<string, ZipArchiveEntry> dict = outerArchive.Entries
                        .ToDictionary(e => e.FullName.Trim(), e => e, StringComparer.OrdinalIgnoreCase);

                    // Beide Pflichteinträge prüfen
                    if (!dict.ContainsKey("metadata.json") || !dict.ContainsKey("Template.zip"))
                    {
                        // Lookup keys are trimmed and compared case-insensitively, so
                        // "METADATA.JSON" qualifies. ToDictionary throws ArgumentException if the
                        // two entries collide after trimming, and that propagates to the caller.
                        throw new InvalidDataException(
                            "Downloaded template is invalid: missing 'metadata.json' or 'Template.zip'.");
                    }

                    // 3) Inner-Zip in Speicher laden
                    ZipArchiveEntry octerEntry = dict["Template.zip"];
                    // The inner archive is read from a MemoryStream, so the whole Template.zip is
                    // held in memory during extraction.
                    using (MemoryStream innerBuffer = new MemoryStream())
                    {
                        // The entry stream is closed before the inner archive is opened. The copy
                        // is complete at that point.
                        using (Stream entryStream = octerEntry.Open())
                        {
                            // After this copy the buffer position sits at its end.
                            await entryStream.CopyToAsync(innerBuffer);
                        }

                        // Rewinds so the inner ZipArchive reads the buffer from its first byte.
                        innerBuffer.Position = 0;

                        // 4) Inner-Zip öffnen und entpacken
                        using (ZipArchive innerArchive = new ZipArchive(innerBuffer, ZipArchiveMode.Read, leaveOpen: false))
                        {
                            // The resolved destination root is the reference for every containment
                            // check below.
                            string destRootFull = Path.GetFullPath(destinationPath);

                            // Entries are processed in archive order. A file entry whose parent
                            // folder had no explicit directory entry still works because its
                            // folder is created on demand.
                            foreach (ZipArchiveEntry entry in innerArchive.Entries)
                            {
                                // Verzeichnis-Eintrag? (kein Name, endet auf '/')
                                if (string.IsNullOrEmpty(entry.Name) && entry.FullName.EndsWith("/", StringComparison.Ordinal))
                                {
                                    // Forward slashes are converted to the platform separator
                                    // before combining. GetFullPath then collapses ".." segments,
                                    // so the check sees the real target.
                                    string dirPath = Path.GetFullPath(Path.Combine(destinationPath, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                                    // Throws InvalidOperationException for a directory that would
                                    // land outside the destination root, which aborts the whole
                                    // extraction.
                                    EnsureInsideRoot(dirPath, destRootFull);
                                    // Keeps empty folders from the archive, which would otherwise
                                    // vanish because only file entries create directories.
                                    Directory.CreateDirectory(dirPath);
                                    // Directory entries have no content to copy.
                                    continue;
                                }

                                // Datei-Eintrag
                                string destFilePath = Path.GetFullPath(Path.Combine(destinationPath, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                                // Files written before a blocked entry stay on disk, because
                                // extraction runs entry by entry.
                                EnsureInsideRoot(destFilePath, destRootFull);

                                // Parent folders are created on demand for entries listed without
                                // a directory entry.
                                string? dirName = Path.GetDirectoryName(destFilePath);
                                // This guard skips CreateDirectory when there is no parent part.
                                if (!string.IsNullOrEmpty(dirName))
                                {
                                    // Intermediate folders are created as needed.
                                    Directory.CreateDirectory(dirName);
                                }

                                // FileMode.Create replaces any existing file at the target.
                                // FileShare.None stops other handles from opening it while the
                                // copy runs.
                                using (Stream entryStream = entry.Open())
                                using (FileStream outFs = new FileStream(destFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                                {
                                    // Streams the decompressed entry straight into the target
                                    // file.
                                    await entryStream.CopyToAsync(outFs);
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                // Temp-Datei aufräumen
                try
                {
                    // Cleanup runs after both success and failure. Any exception from Delete is
                    // swallowed so that it cannot hide the original error.
                    if (File.Exists(tempZip))
                    {
                        // Only this temp file is removed. Extracted output is left in place.
                        File.Delete(tempZip);
                    }
                }
                catch
                {
                    // best effort
                }
            }
        }
        /// <summary>
        /// Checks reachability of the catalog endpoint rather than the bare host. Any exception is
        /// logged and reported as false, so this method does not throw.
        /// </summary>
        public async Task<bool> CheckConnectivity()
        {
            try
            {
                // The URI is built the same way as in GetOnlineCatalogAsync, so both target the
                // same endpoint.
                Uri uri = new Uri(_baseUri, _onlineCatalogUrl);
                // The result comes from NetworkChecker.CanReachHttpsUrlAsync.
                return await Utilities.NetworkChecker.CanReachHttpsUrlAsync(uri);
            }
            catch (Exception ex)
            {
                // Exceptions are logged and converted to a false result.
                Utilities.Logging.LogHelper.Error(ex);
                // A false result can mean either that the check failed or that it threw.
                return false;
            }
        }
        /// <summary>
        /// Lädt die Katalogdatei aus ./LocalTemplates/Templates.json.
        /// Falls nicht vorhanden, wird zuvor eine Synchronisierung ausgeführt.
        /// </summary>
        public async Task<List<TemplateModel>> GetLocalCatalogAsync()
        {
            // Returns fresh TemplateModel copies, not the deserialized instances. DownloadUrl is
            // always cleared because local entries have no download source.
            List<TemplateModel> result = new List<TemplateModel>();

            // Every local method repeats this base directory computation.
            string baseDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _localTemplateFolderName);
            if (!Directory.Exists(baseDir))
            {
                // The folder is created so the catalog sync can write into it.
                Directory.CreateDirectory(baseDir);
            }

            string localCatalogFile = Path.Combine(baseDir, "Templates.json");
            // A missing catalog triggers a full rescan of the zips in the folder. That rescan
            // always writes the file, so the read below has something to read.
            if (!File.Exists(localCatalogFile))
            {
                // After this call the catalog file exists.
                await SynchronizeLocalCatalogAsync();
            }

            // The catalog text is read through FileHelper.ReadFile.
            string json = Utilities.FileHelper.ReadFile(localCatalogFile);

            // Case-insensitive matching lets catalogs written with PascalCase names, as the
            // serializers in this class produce, bind to TemplateModel.
            var jsonOptions = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };

            // A JSON "null" yields an empty array. Malformed JSON throws JsonException, which
            // propagates to the caller.
            TemplateModel[] fromDisk = JsonSerializer.Deserialize<TemplateModel[]>(json, jsonOptions) ?? Array.Empty<TemplateModel>();

            // Each entry is copied with null strings and tags replaced by empty values.
            foreach (TemplateModel t in fromDisk)
            {
                // Always normalize strings
                result.Add(new TemplateModel
                {
                    Id = t.Id,
                    Name = t.Name ?? string.Empty,
                    Description = t.Description ?? string.Empty,
                    Version = t.Version ?? string.Empty,
                    Tags = t.Tags ?? new List<string>(),
                    DownloadUrl = string.Empty,
                    Downloads = t.Downloads,
                    IsLocal = t.IsLocal,
                    LocalFolderPath = t.LocalFolderPath,
                    Partial = t.Partial
                });
            }

            // Entry order matches the file.
            return result;
        }

        /// <summary>
        /// Rebuilds Templates.json from scratch by scanning top-level zips. Previous entries,
        /// including their original Id and Downloads, are lost unless the zip's own metadata.json
        /// carries them.
        /// </summary>
        public async Task SynchronizeLocalCatalogAsync()
        {
            // The catalog lives in the same folder as the zips it describes.
            string baseDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _localTemplateFolderName);
            if (!Directory.Exists(baseDir))
                Directory.CreateDirectory(baseDir);

            // This is the file that every rebuild overwrites.
            string localCatalogFile = Path.Combine(baseDir, "Templates.json");

            // The list starts empty, so the rebuilt catalog reflects only the zips found now.
            List<TemplateModel> localTemplateCatalog = new List<TemplateModel>();

            // Case-insensitive property matching is used when each zip's metadata.json is read.
            var jsonOptions = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };

            // 1) Alle ZIPs in ./LocalTemplates finden
            IEnumerable<string> zips;
            // Only zips directly in the folder are considered. Subfolders, such as the build
            // folders CreateTemplateFromSolutionAsync uses, are ignored.
            try
            {
                // A failure at this call falls back to an empty catalog.
                zips = Directory.EnumerateFiles(baseDir, "*.zip", SearchOption.TopDirectoryOnly);
            }
            catch (Exception)
            {
                // Verzeichnis nicht lesbar → leere Katalogdatei schreiben
                await File.WriteAllTextAsync(localCatalogFile, "[]");
                // Returns after writing "[]", so the catalog file still exists for later reads.
                return;
            }

            // 2) Jede ZIP auf Haupt-/Kind-ZIP prüfen und Metadaten auslesen
            foreach (string zipPath in zips)
            {
                // Errors from one zip, such as a corrupt archive or bad JSON, are caught inside
                // the loop. The remaining zips are still scanned.
                try
                {
                    // Returns null for zips that do not have exactly the two expected entries or
                    // whose metadata deserializes to null.
                    TemplateModel? meta = TryReadTemplateMetadata(zipPath, jsonOptions);
                    // Zips that are not valid template packages are skipped.
                    if (meta == null)
                        continue; // keine gültige Template-ZIP

                    // The metadata is rewritten as a local entry: no online Id, no URL, and the
                    // folder of the zip, which is always baseDir here because of TopDirectoryOnly.
                    meta.IsLocal = true;
                    meta.DownloadUrl = string.Empty;
                    // The Id is cleared for every local entry.
                    meta.Id = null;
                    // For a top-level scan this evaluates to baseDir.
                    meta.LocalFolderPath = Path.GetDirectoryName(zipPath) ?? baseDir;

                    // Entries keep enumeration order. Two zips with the same metadata name both
                    // appear.
                    localTemplateCatalog.Add(meta);
                }
                catch
                {
                    // Einzelne defekte ZIPs ignorieren
                }
            }

            // 3) Katalogdatei schreiben (immer)
            string output = JsonSerializer.Serialize(localTemplateCatalog, new JsonSerializerOptions { WriteIndented = true });

            // Written without a naming policy, so property names stay as declared on
            // TemplateModel. The readers here match them case-insensitively.
            await File.WriteAllTextAsync(localCatalogFile, output);
        }

        /// <summary>
        /// Aktualisiert die Katalogdatei.
        /// - remove == false: Katalog unverändert neu schreiben.
        /// - remove == true: Template(e) mit 'name' aus dem Katalog entfernen (idempotent).
        /// </summary>
        public async Task SynchronizeLocalCatalogAsync(string name, bool remove)
        {
            // A blank name is rejected even when remove is false.
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("name must not be empty", nameof(name));
            }

            // The base directory and catalog path are resolved the same way as in the other local
            // methods.
            string baseDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _localTemplateFolderName);
            if (!Directory.Exists(baseDir))
            {
                Directory.CreateDirectory(baseDir);
            }

            // This is the file that is rewritten below.
            string localCatalogFile = Path.Combine(baseDir, "Templates.json");

            // If the file is missing, this first rebuilds it from the zips.
            List<TemplateModel> catalog = await GetLocalCatalogAsync();

            // Only catalog entries are affected. Zip files and folders on disk stay untouched.
            if (remove)
            {
                // idempotent: entfernt einen oder mehrere Einträge mit exakt diesem Namen
                catalog.RemoveAll(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
            }
            // Indented output matches the format of the other catalog writers.
            string output = JsonSerializer.Serialize(catalog, new JsonSerializerOptions { WriteIndented = true });
            // The file is replaced as a whole.
            await File.WriteAllTextAsync(localCatalogFile, output);
        }

        /// <summary>
        /// Fügt der lokalen Katalogdatei ein neues Template hinzu bzw. aktualisiert ein vorhandenes
        /// (vergleich insensitiv über Name). Danach wird der Katalog als JSON gespeichert.
        /// Das neue Template wird immer als lokal (IsLocal = true) markiert.
        /// </summary>
        public async Task SynchronizeLocalCatalogAsync(TemplateModel metadata)
        {
            // Adds or updates by case-insensitive name. The caller's metadata object is modified
            // in place: it is marked local with Id and DownloadUrl cleared.
            if (metadata == null)
            {
                throw new ArgumentNullException(nameof(metadata));
            }

            // The name is the key for matching catalog entries.
            if (string.IsNullOrWhiteSpace(metadata.Name))
            {
                throw new ArgumentException("metadata.Name must not be empty", nameof(metadata));
            }

            // Immer als lokal markieren, unabhängig von der Eingangsangabe.
            metadata.IsLocal = true;
            // A local entry carries no Id.
            metadata.Id = null;
            // A local entry carries no download URL.
            metadata.DownloadUrl = string.Empty;

            // The base directory is resolved the same way as in the other local methods.
            string baseDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _localTemplateFolderName);
            if (!Directory.Exists(baseDir))
            {
                Directory.CreateDirectory(baseDir);
            }

            // The catalog file is rewritten at the end of this method.
            string localCatalogFile = Path.Combine(baseDir, "Templates.json");

            // Vorhandenen Katalog holen (aus Datei; falls noch nicht vorhanden, wird sie synchronisiert)
            List<TemplateModel> catalog = await GetLocalCatalogAsync();

            // Existierenden Eintrag per (case-insensitive) Name-Match finden
            TemplateModel? existing = catalog.FirstOrDefault(t =>
                string.Equals(t.Name, metadata.Name, StringComparison.OrdinalIgnoreCase));

            // An existing entry keeps its stored Name casing. All other fields are replaced from
            // metadata.
            if (existing != null)
            {
                // Aktualisieren: Felder übernehmen (fehlende Werte mit Fallback normalisieren)
                existing.Description = metadata.Description ?? string.Empty;
                // A null version is stored as an empty string.
                existing.Version = metadata.Version ?? string.Empty;
                // Null tags are stored as an empty list.
                existing.Tags = metadata.Tags ?? new List<string>();
                // A local entry carries no download URL.
                existing.DownloadUrl = string.Empty; // lokal → keine Download-URL
                // The download count is copied from the caller's metadata.
                existing.Downloads = metadata.Downloads;
                // The entry is marked local.
                existing.IsLocal = true;
                // A blank incoming path keeps the stored path, so updates that omit
                // LocalFolderPath do not erase it.
                existing.LocalFolderPath = string.IsNullOrWhiteSpace(metadata.LocalFolderPath)
                    ? existing.LocalFolderPath
                    : metadata.LocalFolderPath;
                // The Partial flag is copied from the caller's metadata.
                existing.Partial = metadata.Partial;
                // A local entry carries no Id.
                existing.Id = null;
            }
            else
            {
                // Neu anlegen
                TemplateModel newItem = new TemplateModel
                {
                    Id = null,
                    Name = metadata.Name,
                    Description = metadata.Description ?? string.Empty,
                    Version = metadata.Version ?? string.Empty,
                    Tags = metadata.Tags ?? new List<string>(),
                    DownloadUrl = string.Empty,
                    Downloads = metadata.Downloads,
                    IsLocal = true,
                    LocalFolderPath = metadata.LocalFolderPath ?? string.Empty,
                    Partial = metadata.Partial
                };

                // New entries are appended at the end of the catalog.
                catalog.Add(newItem);
            }

            // Katalog persistieren
            string output = JsonSerializer.Serialize(catalog, new JsonSerializerOptions { WriteIndented = true });
            // The file is replaced as a whole.
            await File.WriteAllTextAsync(localCatalogFile, output);
        }

        /// <summary>
        /// Removes top-level zips named after the template, removes a same-named subfolder, then
        /// drops the name from the catalog. File and folder delete errors are swallowed, so the
        /// catalog entry is removed even if files remain.
        /// </summary>
        public async Task DeleteLocalTemplateAsync(TemplateModel metadata)
        {
            // A null template is rejected.
            if (metadata == null)
                throw new ArgumentNullException(nameof(metadata));

            // The name drives both the file match and the folder removal.
            if (string.IsNullOrWhiteSpace(metadata.Name))
                throw new ArgumentException("metadata.Name must not be empty", nameof(metadata));

            // The base directory is created if it is missing.
            string baseDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _localTemplateFolderName);
            if (!Directory.Exists(baseDir))
                Directory.CreateDirectory(baseDir);

            // Matching ignores case on the file name without extension, so "report.zip" and
            // "Report.ZIP" both go for Name "Report". ToList materializes the matches before any
            // deletion starts.
            IEnumerable<string> candidateZips = Directory
                .EnumerateFiles(baseDir, "*.zip", SearchOption.TopDirectoryOnly)
                .Where(f =>
                    string.Equals(Path.GetFileNameWithoutExtension(f), metadata.Name, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Each matching file is deleted on its own.
            foreach (string file in candidateZips)
            {
                // A locked or read-only file is left behind silently.
                try { File.Delete(file); }
                catch { }
            }

            // Separators are trimmed so that appending exactly one separator below builds a clean
            // prefix.
            string baseDirFull = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // The combined path is resolved against the base folder.
            string targetFolder = Path.GetFullPath(Path.Combine(baseDir, metadata.Name));
            // Requiring the base path plus a separator means only real subfolders qualify. Names
            // such as "." or ".." resolve to the base or its parent and are skipped.
            if (targetFolder.StartsWith(baseDirFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
                Directory.Exists(targetFolder))
            {
                // Folder removal failures are ignored.
                try
                {
                    // Deletes the folder tree recursively.
                    Directory.Delete(targetFolder, recursive: true);
                }
                catch
                {
                }
            }

            // The catalog update runs even when nothing was found on disk.
            await SynchronizeLocalCatalogAsync(metadata.Name, remove: true);
        }

        /// <summary>
        /// Builds a package for the solution: it writes metadata.json and an inner Template.zip
        /// into a staging subfolder, wraps both into "&lt;sanitized name&gt;.zip" in the templates
        /// folder and deletes the staging folder. It then records the template in the catalog and
        /// returns the outer zip path.
        /// </summary>
        public async Task<string> CreateTemplateFromSolutionAsync(SolutionItem solution, TemplateModel metadata, bool includeAllFiles)
        {
            // Null arguments are rejected before any files are touched.
            if (solution == null)
            {
                throw new ArgumentNullException(nameof(solution));
            }

            if (metadata == null)
            {
                throw new ArgumentNullException(nameof(metadata));
            }

            // The solution root has to exist, because relative entry paths are computed from it.
            if (string.IsNullOrWhiteSpace(solution.MainSolutionPath) ||
                !Directory.Exists(solution.MainSolutionPath))
            {
                throw new DirectoryNotFoundException("MainSolutionPath not found: " + solution.MainSolutionPath);
            }

            // 1) LocalTemplates-Basis ermitteln/erstellen
            string localRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _localTemplateFolderName);
            if (!Directory.Exists(localRoot))
            {
                Directory.CreateDirectory(localRoot);
            }

            // 2) Zielordner = <LocalTemplates>/<TemplateName>
            string targetFolder = Path.GetFullPath(Path.Combine(localRoot, metadata.Name));
            // Throws for names that resolve outside the templates folder.
            EnsureInsideRoot(targetFolder, Path.GetFullPath(localRoot));
            // Without this, a name like "." would make the root the staging folder, and the
            // cleanup later would delete it recursively.
            if (string.Equals(
                    targetFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                    Path.GetFullPath(localRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase))
            {
                // This rejects names that resolve to the templates folder itself.
                throw new ArgumentException("metadata.Name must not resolve to the templates folder", nameof(metadata));
            }
            // The staging folder is created if it is missing.
            if (!Directory.Exists(targetFolder))
            {
                Directory.CreateDirectory(targetFolder);
            }

            // Both staging files sit inside the staging folder and are deleted together with it at
            // the end.
            string metadataFile = Path.Combine(targetFolder, "metadata.json");
            string zipFile = Path.Combine(targetFolder, "Template.zip");
            // The outer zip name is sanitized separately from the staging folder, so it can differ
            // from metadata.Name.
            string mainzipFileName = Utilities.FileHelper.SanitizeFileName(metadata.Name + ".zip");

            // These changes apply to the caller's metadata object and go into metadata.json.
            // LocalFolderPath holds the outer zip file name, not a folder.
            metadata.IsLocal = true;
            // The stored path is the outer zip's file name.
            metadata.LocalFolderPath = mainzipFileName;
            // The download count starts at zero.
            metadata.Downloads = 0;
            // A local template carries no Id.
            metadata.Id = null;
            // A local template carries no download URL.
            metadata.DownloadUrl = string.Empty;

            // 5) metadata.json schreiben (immer AUS DEM ÜBERGEBENEN METADATA OBJEKT)
            string json = JsonSerializer.Serialize(
                metadata,
                new JsonSerializerOptions
                {
                    WriteIndented = true
                });

            // The metadata is written to the staging folder first so it can be added to the outer
            // zip.
            await File.WriteAllTextAsync(metadataFile, json);

            // 6) Template.zip erzeugen
            // Falls bereits vorhanden, zuerst löschen, damit sauber durch-gezipped wird
            if (File.Exists(zipFile))
            {
                // The old staging zip is removed before the new one is created.
                File.Delete(zipFile);
            }

            // FileMode.Create would truncate on its own; the earlier delete only adds to that. The
            // archive is closed before the outer zip reads it.
            using (FileStream fs = new FileStream(zipFile, FileMode.Create))
            using (ZipArchive archive = new ZipArchive(fs, ZipArchiveMode.Create))
            {
                // The list stays empty when no file qualifies, and the inner zip then has no
                // entries.
                List<string> filesToInclude = new List<string>();

                // The first branch takes every non-hidden file under MainSolutionPath combined
                // with solution.Name. The second takes only script-like items from the solution
                // tree.
                if (includeAllFiles)
                {
                    // 1. Alle Dateien im Solution-Ordner (inkl. Unterordner)
                    filesToInclude = Directory
                        .EnumerateFiles(Path.Combine(solution.MainSolutionPath, solution.Name), "*.*", SearchOption.AllDirectories)
                        .Where(f => !IsHiddenOrSystem(f))
                        .ToList();
                }
                else
                {
                    // Walks the whole solution tree recursively and appends qualifying file paths.
                    CollectTemplateFiles(solution, filesToInclude);
                }

                // Files are re-checked here because the all-files branch and the collector may
                // list paths that vanished or changed attributes.
                foreach (string file in filesToInclude)
                {
                    // Paths that no longer exist are skipped.
                    if (!File.Exists(file))
                    {
                        continue;
                    }

                    // Hidden or system files are skipped, as are files whose attributes cannot be
                    // read.
                    if (IsHiddenOrSystem(file))
                    {
                        continue;
                    }

                    // Example: MainSolutionPath "D:\Sol" and file "D:\Sol\base\src\a.py" give
                    // "base\src\a.py".
                    string rel = Path.GetRelativePath(solution.MainSolutionPath, file);

                    // 'base' ggf. wegkürzen: Entry-Pfad immer OHNE 'base/…'
                    if (!string.IsNullOrEmpty(solution.MainSolutionName))
                    {
                        // Both slash styles are normalized so that a configured "base/" or "base\"
                        // builds the same prefix.
                        string prefix = solution.MainSolutionName.Trim()
                            .Replace('/', Path.DirectorySeparatorChar)
                            .Replace('\\', Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

                        // Continuing the example with MainSolutionName "base": the prefix "base\"
                        // is stripped, leaving "src\a.py".
                        if (rel.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        {
                            // The prefix is cut from the start of the relative path.
                            rel = rel.Substring(prefix.Length);
                        }
                    }

                    // A file that equals the solution root yields "." and falls back to its file
                    // name.
                    if (string.IsNullOrEmpty(rel) || rel == ".")
                    {
                        // The fallback entry name is the plain file name.
                        rel = Path.GetFileName(file);
                    }

                    // The entry name is the relative path with the platform separator. Two files
                    // mapping to the same relative path produce duplicate entries.
                    ZipArchiveEntry entry = archive.CreateEntryFromFile(file, rel, CompressionLevel.SmallestSize);
                }
            }

            // 7) Outer-ZIP bauen und mit metadata.json & Template.zip füllen
            string mainzipFile = Path.Combine(localRoot, mainzipFileName);

            // FileMode.Create overwrites an existing package of the same name.
            using (FileStream fsOuter = new FileStream(mainzipFile, FileMode.Create))
            using (ZipArchive archiveOuter = new ZipArchive(fsOuter, ZipArchiveMode.Create))
            {
                // If either staging file is missing, the outer zip is written with no entries and
                // fails validation in the readers here.
                if (File.Exists(metadataFile) && File.Exists(zipFile))
                {
                    // FileInfo supplies the bare file names used as entry names.
                    FileInfo metadataInfo = new FileInfo(metadataFile);
                    FileInfo zipInfo = new FileInfo(zipFile);

                    // The entry name "metadata.json" is what the readers look up.
                    ZipArchiveEntry jsonEntry = archiveOuter.CreateEntryFromFile(metadataFile, metadataInfo.Name, CompressionLevel.SmallestSize);
                    // The entry name "Template.zip" is what the readers look up.
                    ZipArchiveEntry zipEntry = archiveOuter.CreateEntryFromFile(zipFile, zipInfo.Name, CompressionLevel.SmallestSize);
                }
            }

            // Staging is removed after the outer zip is closed, so only the package remains.
            if (Directory.Exists(targetFolder))
            {
                // The staging folder is deleted recursively.
                Directory.Delete(targetFolder, true);
            }
            // The catalog gets the already normalized metadata, keyed by its unsanitized name.
            await SynchronizeLocalCatalogAsync(metadata);

            // The returned path points at the outer zip in the templates folder.
            return mainzipFile;
        }

        /// <summary>
        /// Finds the outer zip whose file name without extension equals metadata.Name, ignoring
        /// case. It unpacks that zip's inner Template.zip into destinationPath with the same
        /// containment checks as the online extraction.
        /// </summary>
        public async Task ExtractLocalTemplateAsync(TemplateModel metadata, string destinationPath)
        {
            // A null template is rejected.
            if (metadata == null)
                throw new ArgumentNullException(nameof(metadata));

            // The name is what selects the outer zip.
            if (string.IsNullOrWhiteSpace(metadata.Name))
                throw new ArgumentException("metadata.Name must not be empty", nameof(metadata));

            // A blank destination is rejected.
            if (string.IsNullOrWhiteSpace(destinationPath))
                throw new ArgumentException("destinationPath must not be empty", nameof(destinationPath));

            // Zielverzeichnis sicherstellen
            Directory.CreateDirectory(destinationPath);

            // Basisordner lokaler Templates
            string baseDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _localTemplateFolderName);
            // Unlike the other local methods, a missing templates folder throws here instead of
            // being created.
            if (!Directory.Exists(baseDir))
                throw new DirectoryNotFoundException("Local templates folder not found: " + baseDir);

            // Outer-ZIP finden: exakt {metadata.Name}.zip (Dateiname ohne .zip == Name)
            string? outerZipPath =
                Directory.EnumerateFiles(baseDir, "*.zip", SearchOption.TopDirectoryOnly)
                         .FirstOrDefault(f => string.Equals(
                             Path.GetFileNameWithoutExtension(f),
                             metadata.Name,
                             StringComparison.OrdinalIgnoreCase));

            // No file name equal to the template name means no package, for example when
            // sanitizing changed the zip name.
            if (outerZipPath == null)
                throw new FileNotFoundException($"Template zip not found for '{metadata.Name}' in '{baseDir}'.");

            // Outer-ZIP öffnen und Inner-Zip extrahieren
            using (FileStream fsOuter = new FileStream(outerZipPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (ZipArchive outerArchive = new ZipArchive(fsOuter, ZipArchiveMode.Read, leaveOpen: false))
            {
                // Only Template.zip is required here. The entry count and metadata.json are not
                // checked, and the first match after trimming wins.
                ZipArchiveEntry? innerEntry =
                    outerArchive.Entries.FirstOrDefault(e => string.Equals(e.FullName.Trim(), "Template.zip", StringComparison.OrdinalIgnoreCase));

                // An outer zip without Template.zip is rejected.
                if (innerEntry == null)
                    throw new InvalidDataException("Outer zip '" + Path.GetFileName(outerZipPath) + "' does not contain 'Template.zip'.");

                // The inner archive is buffered in memory, as in the online path.
                using (MemoryStream innerBuffer = new MemoryStream())
                {
                    // The entry stream is closed once its content is in the buffer.
                    using (Stream entryStream = innerEntry.Open())
                    {
                        await entryStream.CopyToAsync(innerBuffer);
                    }
                    // Rewinds after the copy left the position at the end.
                    innerBuffer.Position = 0;

                    // The inner archive reads from the buffer.
                    using (ZipArchive innerArchive = new ZipArchive(innerBuffer, ZipArchiveMode.Read, leaveOpen: false))
                    {
                        // All containment checks compare against this resolved root.
                        string destRootFull = Path.GetFullPath(destinationPath);

                        // Each entry is extracted in archive order.
                        foreach (ZipArchiveEntry entry in innerArchive.Entries)
                        {
                            // Ordnereintrag (kein Name, endet auf /) → Verzeichnis anlegen
                            if (string.IsNullOrEmpty(entry.Name) && entry.FullName.EndsWith("/", StringComparison.Ordinal))
                            {
                                // Slashes become platform separators and ".." collapses before the
                                // check.
                                string dirPath = Path.GetFullPath(Path.Combine(destinationPath, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                                // Throws when a directory entry would land outside the
                                // destination.
                                EnsureInsideRoot(dirPath, destRootFull);
                                // Empty folders from the archive are kept.
                                Directory.CreateDirectory(dirPath);
                                // Directory entries have no content to copy.
                                continue;
                            }

                            // Datei-Eintrag
                            string destFilePath = Path.GetFullPath(Path.Combine(destinationPath, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                            // A blocked entry aborts the extraction, and files already written
                            // stay in place.
                            EnsureInsideRoot(destFilePath, destRootFull);

                            // The parent folder is resolved so that it can be created.
                            string? dirName = Path.GetDirectoryName(destFilePath);
                            if (!string.IsNullOrEmpty(dirName))
                            {
                                // Parent folders are created on demand.
                                Directory.CreateDirectory(dirName);
                            }

                            // Existing files at the target are replaced.
                            using (Stream entryStream = entry.Open())
                            using (FileStream outFs = new FileStream(destFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                            {
                                // The entry content is streamed to disk.
                                await entryStream.CopyToAsync(outFs);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Validates an external package and copies it unchanged into the templates folder as
        /// "&lt;metadata name&gt;.zip", replacing any file of that name. It then adds or updates
        /// the catalog entry and returns the normalized metadata.
        /// </summary>
        public async Task<TemplateModel> ImportLocalTemplateAsync(string sourceZipPath)
        {
            // A blank source path is rejected.
            if (string.IsNullOrWhiteSpace(sourceZipPath))
                throw new ArgumentException("sourceZipPath must not be empty", nameof(sourceZipPath));

            // A missing source file is rejected.
            if (!File.Exists(sourceZipPath))
                throw new FileNotFoundException("Source zip not found: " + sourceZipPath);

            // Case-insensitive matching is used for the package's metadata.json.
            var jsonOptions = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };

            // 1) Outer-ZIP prüfen & metadata.json lesen
            TemplateModel? metadata = TryReadTemplateMetadataFromZip(sourceZipPath, jsonOptions);
            // Null means the outer layout check failed or metadata.json held a JSON "null".
            // Malformed JSON throws JsonException instead.
            if (metadata == null)
                throw new InvalidDataException("Provided zip is not a valid template (must contain 'Template.zip' and a valid 'metadata.json').");

            // The name becomes the target file name, so it has to be present.
            if (string.IsNullOrWhiteSpace(metadata.Name))
                throw new InvalidDataException("metadata.Name must not be empty in 'metadata.json'.");

            // 2) metadata auf "lokal" normalisieren
            metadata.IsLocal = true;
            // Only the returned object and the catalog are normalized. The metadata.json inside
            // the copied zip keeps its original values.
            metadata.Id = null; // lokal keine Online-ID
            // A local template carries no download URL.
            metadata.DownloadUrl = string.Empty;

            // 3) Ziel = ./LocalTemplates/{name}.zip
            string baseDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _localTemplateFolderName);
            // The templates folder is created if it is missing.
            if (!Directory.Exists(baseDir))
            {
                Directory.CreateDirectory(baseDir);
            }

            // The name is not sanitized. Separators or ".." in it are resolved here and caught by
            // the containment check.
            string targetZipPath = Path.GetFullPath(Path.Combine(baseDir, metadata.Name + ".zip"));
            // Throws when the name would place the zip outside the templates folder.
            EnsureInsideRoot(targetZipPath, Path.GetFullPath(baseDir));

            // 4) Eingangszip nach LocalTemplates kopieren (überschreiben)
            try
            {
                // overwrite: true replaces an existing package with the same name without asking.
                File.Copy(sourceZipPath, targetZipPath, overwrite: true);
            }
            catch (Exception ex)
            {
                // Any copy failure is rethrown as IOException with the original as inner
                // exception.
                throw new IOException("Failed to copy template to local folder: " + ex.Message, ex);
            }

            // 5) Katalog lokal aktualisieren/hinzufügen
            await SynchronizeLocalCatalogAsync(metadata);

            // The returned object is the one that was passed to the catalog update and changed by
            // it.
            return metadata;
        }


        // ==============================
        // Helper-Methoden
        // ==============================
        private TemplateModel? TryReadTemplateMetadata(string zipPath, JsonSerializerOptions jsonOptions)
        {
            // A missing or blank path returns null instead of throwing.
            if (string.IsNullOrWhiteSpace(zipPath) || !File.Exists(zipPath))
                return null;

            // Corrupt archives throw InvalidDataException here. The caller's per-zip catch absorbs
            // that.
            using (FileStream fsOuter = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (ZipArchive outerArchive = new ZipArchive(fsOuter, ZipArchiveMode.Read, leaveOpen: false))
            {
                // Exactly two entries are required.
                if (outerArchive.Entries.Count != 2)
                    return null;

                // Keys are trimmed and compared ignoring case. Duplicate keys make ToDictionary
                // throw.
                Dictionary<string, ZipArchiveEntry> dict = outerArchive.Entries
                    .ToDictionary(e => e.FullName.Trim(), e => e, StringComparer.OrdinalIgnoreCase);

                // A package without metadata.json is not a template.
                if (!dict.ContainsKey("metadata.json"))
                    return null;

                // A package without Template.zip is not a template.
                if (!dict.ContainsKey("Template.zip"))
                    return null;

                // Only the metadata entry is read. The inner zip is not opened or checked.
                using (Stream metaStream = dict["metadata.json"].Open())
                using (StreamReader sr = new StreamReader(metaStream))
                {
                    // The entry is read fully before deserializing.
                    string json = sr.ReadToEnd();
                    // Deserialization happens with the caller's options.
                    TemplateModel? md = JsonSerializer.Deserialize<TemplateModel>(json, jsonOptions);
                    // A JSON "null" document yields null.
                    if (md == null)
                        return null;


                    // The metadata is returned as parsed. The caller applies the local
                    // normalization.
                    return md; // gültige Template-Zip
                }
            }
        }

        /// <summary>
        /// Used by the import path. It performs the same layout checks as TryReadTemplateMetadata
        /// and returns the deserialized metadata directly, which is null for a JSON "null".
        /// </summary>
        private TemplateModel? TryReadTemplateMetadataFromZip(string zipPath, JsonSerializerOptions jsonOptions)
        {
            // A missing or blank path returns null.
            if (string.IsNullOrWhiteSpace(zipPath) || !File.Exists(zipPath))
                return null;

            // Corrupt archives throw InvalidDataException, which reaches the import caller.
            using (FileStream fsOuter = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (ZipArchive outerArchive = new ZipArchive(fsOuter, ZipArchiveMode.Read, leaveOpen: false))
            {
                // Exactly two entries are required.
                if (outerArchive.Entries.Count != 2)
                    return null;

                // Duplicate names after trimming make ToDictionary throw.
                Dictionary<string, ZipArchiveEntry> dict = outerArchive.Entries
                    .ToDictionary(e => e.FullName.Trim(), e => e, StringComparer.OrdinalIgnoreCase);

                // A package without metadata.json is rejected.
                if (!dict.ContainsKey("metadata.json"))
                    return null;

                // A package without Template.zip is rejected.
                if (!dict.ContainsKey("Template.zip"))
                    return null;

                // Only the metadata entry is read.
                using (Stream metaStream = dict["metadata.json"].Open())
                using (StreamReader sr = new StreamReader(metaStream))
                {
                    string json = sr.ReadToEnd();
                    // Malformed JSON throws JsonException.
                    return JsonSerializer.Deserialize<TemplateModel>(json, jsonOptions);
                }
            }
        }

        /// <summary>
        /// Both arguments are expected to be full paths already. Callers pass GetFullPath results
        /// so that ".." segments are resolved before this check.
        /// </summary>
        private static void EnsureInsideRoot(string targetFullPath, string destRootFull)
        {
            // Trimming lets "C:\out" and "C:\out\" compare as the same root.
            string rootTrimmed = destRootFull.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // The added separator keeps a sibling such as "C:\outer\x" from passing as a child of
            // "C:\out".
            string rootWithSeparator = rootTrimmed + Path.DirectorySeparatorChar;
            // Trimming lets the target equal the root regardless of a trailing separator.
            string targetTrimmed = targetFullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Example with root "C:\out": "C:\out" passes as equal and "C:\out\a\b.txt" passes by
            // prefix. "C:\x.txt" and "C:\outer\x" both fail. Comparison ignores case.
            if (!string.Equals(targetTrimmed, rootTrimmed, StringComparison.OrdinalIgnoreCase) &&
                !targetFullPath.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
            {
                // Throwing stops the caller's operation.
                throw new InvalidOperationException(
                    $"Blocked path traversal: '{targetFullPath}' is outside '{destRootFull}'.");
            }
        }

        /// <summary>
        /// Depth-first walk that appends the paths of qualifying items in tree order. A parent's
        /// own file is checked before its children, and children are visited whatever the parent's
        /// type.
        /// </summary>
        private void CollectTemplateFiles(SolutionItem item, List<string> files)
        {
            // Null children are skipped rather than failing the walk.
            if (item == null)
            {
                return;
            }

            // Only these item types contribute files. Every other type is only traversed.
            if (new[]
            {
                SolutionItemType.ItemType.Python,
                SolutionItemType.ItemType.PythonX,
                SolutionItemType.ItemType.XSLT,
                SolutionItemType.ItemType.XSLTX,
                SolutionItemType.ItemType.FewShotPrompting
            }.Contains(item.Type))
            {
                // An item qualifies only with a non-empty path to an existing file that is not
                // marked as a build item and is not hidden or system.
                if (!string.IsNullOrEmpty(item.Path) &&
                    File.Exists(item.Path) &&
                    !item.IsBuildItem &&
                    !IsHiddenOrSystem(item.Path))
                {
                    // The same path can be added twice if two items point to it.
                    files.Add(item.Path);
                }
            }

            // Child items are walked recursively.
            if (item.Items != null && item.Items.Any())
            {
                foreach (SolutionItem child in item.Items)
                {
                    // Each child is searched with the same rules.
                    CollectTemplateFiles(child, files);
                }
            }
        }
        /// <summary>
        /// Treats any attribute read failure, such as a missing file or denied access, as hidden.
        /// Such paths are excluded from packages rather than aborting the build.
        /// </summary>
        private bool IsHiddenOrSystem(string path)
        {
            try
            {
                // The attributes are read once and both flags are tested.
                FileAttributes attrs = File.GetAttributes(path);
                return attrs.HasFlag(FileAttributes.Hidden) || attrs.HasFlag(FileAttributes.System);
            }
            catch
            {
                // Unreadable paths count as hidden.
                return true;
            }
        }

        /// <summary>
        /// Shape of one element of the online catalog array. Download_Url is named to bind the JSON
        /// key "download_url" under case-insensitive matching.
        /// </summary>
        private class TemplateModelDto
        {
            /// <summary>
            /// A missing Id or Downloads in the JSON deserializes to 0.
            /// </summary>
            public int Id { get; set; }
            public string? Name { get; set; }
            public string? Description { get; set; }
            public string? Version { get; set; }
            public List<string>? Tags { get; set; }
            /// <summary>
            /// Mapped to TemplateModel.DownloadUrl, with null replaced by an empty string.
            /// </summary>
            public string? Download_Url { get; set; }
            public int Downloads { get; set; }
            /// <summary>
            /// A missing Partial value deserializes to false.
            /// </summary>
            public bool Partial { get; set; }
        }
    }
}
