using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Dormetia.Core.Models;
using Utilities;
using Utilities.Logging;

namespace Dormetia.Core.Services
{
    /// <summary>
    /// Owns one HttpClient for its whole lifetime, so a single instance is meant to be reused and
    /// then disposed. Every local operation resolves the same root, LocalTemplates under the
    /// application base directory. It also treats Templates.json in that root as the single
    /// consolidated catalog. A template package is an outer zip holding exactly metadata.json and
    /// Template.zip.
    /// </summary>
    public class TemplateDataService : IDisposable
    {
        private readonly HttpClient _http;
        private readonly Uri _baseUri;
        private string _localTemplateFolderName = "LocalTemplates";

        private string _onlineCatalogUrl = "/wp-json/dormetia/v1/catalog";


        // --- Public API ---------------------------------------------------

        /// <summary>
        /// Initializes a new instance of the <see cref="TemplateDataService"/> class.
        /// </summary>
        /// <param name="baseUrl">
        /// The base URL of the online template service to use when fetching template catalogs
        /// and downloading templates. Defaults to <c>https://templates.example</c>.
        /// </param>
        public TemplateDataService(string baseUrl = "https://templates.example")
        {
            // Redirects are followed, so download URLs that point to a redirecting endpoint still
            // end at the package body. The client is disposed in Dispose and must not be used
            // after that.
            _http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true });
            _baseUri = new Uri(baseUrl.TrimEnd('/'));
        }

        // --- Shared Catalog Model Helpers ---------------------------------

        /// <summary>
        /// Fetches the complete template catalog from the online service and returns it
        /// as a list of <see cref="TemplateModel"/> instances.
        /// </summary>
        /// <remarks>
        /// Performs an HTTP GET to the configured online catalog endpoint, deserializes
        /// the JSON payload into an intermediate DTO with snake_case keys, and then maps
        /// each DTO to a <see cref="TemplateModel"/>. The JSON contract uses
        /// <c>download_url</c> for the template download link; this property is mapped to
        /// <see cref="TemplateModel.DownloadUrl"/>.
        ///
        /// The returned models have <see cref="TemplateModel.IsLocal"/> set to
        /// <see langword="false"/>, reflecting that the data originates from the remote
        /// catalog.
        ///
        /// No on-disk caching is performed here. Callers that need a local fallback should
        /// use <see cref="GetLocalCatalogAsync"/> or drive synchronization via
        /// <see cref="SynchronizeLocalCatalogAsync()"/>.
        /// </remarks>
        /// <returns>
        /// A task that represents the asynchronous operation. The task result contains a
        /// list of <see cref="TemplateModel"/> entries retrieved from the online catalog.
        /// </returns>
        /// <exception cref="System.Net.Http.HttpRequestException">
        /// Thrown if the HTTP request fails or the server returns an unsuccessful status code.
        /// </exception>
        /// <exception cref="System.Text.Json.JsonException">
        /// Thrown if the catalog payload cannot be deserialized into the expected JSON structure.
        /// </exception>
        public async Task<List<TemplateModel>> GetOnlineCatalogAsync()
        {
            // The Uri(Uri, string) combination uses the same rooted path as CheckConnectivity.
            // This keeps the probe and the real fetch aimed at one endpoint.
            var url = new Uri(_baseUri, _onlineCatalogUrl);
            using var resp = await _http.GetAsync(url);
            // A non-success status throws HttpRequestException here, before any JSON is read. The
            // caller gets no partial or empty list for a failed request.
            resp.EnsureSuccessStatusCode();

            // Read the raw JSON string once for deserialization.
            var jsonText = await resp.Content.ReadAsStringAsync();

            // Case-insensitive matching is what lets the DTO property Download_Url bind to the
            // JSON key "download_url". The underscore is part of both names, so only the letter
            // case differs.
            var opts = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };

            // First deserialize into a simple DTO that matches the PHP JSON naming (snake_case).
            var dtoItems = JsonSerializer.Deserialize<TemplateModelDto[]>(jsonText, opts)
                           ?? Array.Empty<TemplateModelDto>();

            // Then map DTOs to TemplateModel, including DownloadUrl (download_url).
            var items = new List<TemplateModel>();
            // A JSON "null" body yields an empty array above, so an empty list is returned rather
            // than null. Null strings and tags are replaced with empty values so callers never see
            // null in these fields.
            foreach (var dto in dtoItems)
            {
                // IsLocal and LocalFolderPath are not set, so they keep the TemplateModel defaults
                // for remote entries.
                items.Add(new TemplateModel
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

            return items;
        }

        /// <summary>
        /// Downloads a template from the specified download URL and writes the raw content
        /// to the provided destination file path.
        /// </summary>
        /// <remarks>
        /// Performs an HTTP GET to the given URL using the service's shared <see cref="HttpClient"/>.
        /// The response body is copied to <paramref name="destinationFilePath"/>; any existing file
        /// at that path will be overwritten.
        ///
        /// This method is responsible only for raw download. If the downloaded content is a wrapped
        /// package (outer ZIP containing metadata.json and Template.zip), use
        /// <see cref="DownloadAndExtractOnlineTemplateAsync(TemplateModel, string)"/> instead.
        /// </remarks>
        /// <param name="downloadUrl">
        /// The remote URL to download the template from. Must not be null, empty, or whitespace.
        /// </param>
        /// <param name="destinationFilePath">
        /// The local file path where the downloaded content should be written.
        /// </param>
        /// <returns>
        /// A task that represents the asynchronous operation.
        /// </returns>
        /// <exception cref="System.ArgumentException">
        /// Thrown if <paramref name="downloadUrl"/> is null, empty, or consists only of white-space.
        /// </exception>
        /// <exception cref="System.Net.Http.HttpRequestException">
        /// Thrown if the HTTP request fails or the server returns an unsuccessful status code.
        /// </exception>
        public async Task DownloadTemplateToFileAsync(string downloadUrl, string destinationFilePath)
        {
            // Only the URL is validated. A null or invalid destinationFilePath surfaces as an
            // exception from the Path or File calls below.
            if (string.IsNullOrWhiteSpace(downloadUrl))
                throw new ArgumentException("downloadUrl is empty");

            // ResponseHeadersRead returns as soon as the headers arrive. The body is then streamed
            // to disk instead of being buffered whole in memory, which matters for large packages.
            using var resp = await _http.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead);
            resp.EnsureSuccessStatusCode();

            // Direct stream copy of the response body
            using var s = await resp.Content.ReadAsStreamAsync();
            // GetDirectoryName returns null for a root or a bare relative file name. In that case
            // the temp folder is created instead, which is a no-op because it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(destinationFilePath) ?? Path.GetTempPath());
            // File.Create truncates any existing file at this path, so a re-download replaces the
            // previous content.
            using var fs = File.Create(destinationFilePath);
            // The response stream and the file stream are both disposed when the method returns,
            // so the file is closed before a caller opens it again.
            await s.CopyToAsync(fs);
        }


        /// <summary>
        /// Disposes the shared HttpClient. Any later network call on this instance throws
        /// ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            _http?.Dispose();
        }

        /// <summary>
        /// Downloads the template package from the online template service and extracts its contents
        /// directly into the specified destination directory.
        /// </summary>
        /// <remarks>
        /// This method performs a three-step unpacking process:
        /// 1) Performs an HTTP GET on <see cref="TemplateModel.DownloadUrl"/> and stores the body
        ///    temporarily as the outer ZIP payload.
        /// 2) Opens the outer ZIP and resolves entries by exact, case-insensitive names
        ///    <c>metadata.json</c> and <c>Template.zip</c> (handles BOM/spacing drift). If either
        ///    entry is missing, it throws. The inner <c>Template.zip</c> entry is buffered into an
        ///    in-memory MemoryStream.
        /// 3) Extracts the inner ZIP into <paramref name="destinationPath"/>, preserving the internal
        ///    folder structure exactly as stored inside <c>Template.zip</c> and guarding against
        ///    path traversal before writing each file/directory.
        ///
        /// The destination directory is created if it does not exist.
        /// </remarks>
        /// <param name="metadata">
        /// The template metadata describing the remote template, including the required
        /// <see cref="TemplateModel.DownloadUrl"/>. Must not be <see langword="null"/>.
        /// </param>
        /// <param name="destinationPath">
        /// The destination directory where the template should be extracted. Must not be null,
        /// empty, or consist only of white-space.
        /// </param>
        /// <returns>
        /// A task that represents the asynchronous operation.
        /// </returns>
        /// <exception cref="System.ArgumentNullException">
        /// Thrown if <paramref name="metadata"/> is <see langword="null"/>.
        /// </exception>
        /// <exception cref="System.ArgumentException">
        /// Thrown if <paramref name="metadata"/>.<see cref="TemplateModel.DownloadUrl"/>
        /// is <see langword="null"/>, empty, or consists only of white-space, or if
        /// <paramref name="destinationPath"/> is <see langword="null"/>, empty, or consists only
        /// of white-space.
        /// </exception>
        /// <exception cref="System.Net.Http.HttpRequestException">
        /// Thrown if the HTTP request to the online template service fails or the server returns
        /// an unsuccessful status code.
        /// </exception>
        /// <exception cref="System.IO.InvalidDataException">
        /// Thrown if the downloaded package is not a valid template package (for example, if the
        /// outer zip does not contain exactly <c>metadata.json</c> and <c>Template.zip</c>) or if the
        /// wrapped ZIP content cannot be read as a valid ZIP archive.
        /// </exception>
        /// <exception cref="System.IO.IOException">
        /// Thrown if an I/O error occurs while writing the temporary outer ZIP payload or while
        /// extracting the inner ZIP to <paramref name="destinationPath"/>.
        /// </exception>
        public async Task DownloadAndExtractOnlineTemplateAsync(TemplateModel metadata, string destinationPath)
        {
            // The destination directory is created before the download. A failed download
            // therefore still leaves an existing, possibly empty, folder behind.
            if (metadata == null)
                throw new ArgumentNullException(nameof(metadata));
            if (string.IsNullOrWhiteSpace(metadata.DownloadUrl))
                throw new ArgumentException("metadata.DownloadUrl must not be empty", nameof(metadata));
            if (string.IsNullOrWhiteSpace(destinationPath))
                throw new ArgumentException("destinationPath must not be empty", nameof(destinationPath));

            // Ensure destination exists
            Directory.CreateDirectory(destinationPath);

            // 1) Download package to temp file
            var tempZip = Path.Combine(Path.GetTempPath(), $"tmpl_{Guid.NewGuid():N}.zip");
            // The temp name carries a GUID, so concurrent downloads never share a file. For
            // example, the name looks like "tmpl_<32 hex digits>.zip" in the user temp folder.
            try
            {
                // The raw download goes to disk first because ZipArchive needs a seekable stream.
                // An HTTP response stream is not seekable.
                await DownloadTemplateToFileAsync(metadata.DownloadUrl, tempZip);

                // 2) Open outer ZIP and locate entries with exact names (case-insensitive, BOM/space safe)
                using var fsOuter = new FileStream(tempZip, FileMode.Open, FileAccess.Read, FileShare.Read);
                // The "using var" declarations live in this try block. They are disposed when the
                // block exits, before the finally runs, so the temp file is no longer locked when
                // it is deleted.
                using var outerArchive = new ZipArchive(fsOuter, ZipArchiveMode.Read, leaveOpen: false);

                // The count is checked before the name lookup. With exactly two entries, finding
                // both names proves there is nothing else in the package. For example, a third
                // "readme.txt" entry is rejected here.
                if (outerArchive.Entries.Count != 2)
                    throw new InvalidDataException(
                        "Downloaded template is invalid: outer zip must contain exactly 'metadata.json' and 'Template.zip'.");

                // Names are trimmed and compared without case, so " Template.zip" or
                // "TEMPLATE.ZIP" still match. If both entries collapse to the same key,
                // ToDictionary throws ArgumentException rather than InvalidDataException.
                var entries = outerArchive.Entries.ToDictionary(
                    e => e.FullName.Trim(),
                    e => e,
                    StringComparer.OrdinalIgnoreCase
                );

                // metadata.json is only required to be present. Its contents are not read or
                // validated on this download path.
                if (!entries.ContainsKey("metadata.json") || !entries.ContainsKey("Template.zip"))
                    throw new InvalidDataException(
                        "Downloaded template is invalid: missing 'metadata.json' or 'Template.zip'.");


                var templateZipEntry = entries["Template.zip"];

                // 3) Buffer inner Template.zip into memory so we can open it as an archive
                using var innerBuffer = new MemoryStream();
                // A deflate entry stream cannot seek, so the whole inner zip is copied into memory
                // first. Memory use therefore grows with the size of Template.zip.
                using (var entryStream = templateZipEntry.Open())
                    await entryStream.CopyToAsync(innerBuffer);
                // The buffer is rewound after the copy left it at the end, so the inner archive is
                // read from its first byte.
                innerBuffer.Position = 0;

                // 4) Open inner ZIP from the buffer
                using var innerArchive = new ZipArchive(innerBuffer, ZipArchiveMode.Read, leaveOpen: false);

                // The root is resolved once to an absolute path, and every entry below is checked
                // against it. A relative destinationPath is resolved against the current working
                // directory.
                var destRootFull = Path.GetFullPath(destinationPath);

                // 5) Extract contents per internal folder structure with traversal protection
                foreach (var entry in innerArchive.Entries)
                {
                    // Folder entry (name empty and full name ends with '/')
                    if (string.IsNullOrEmpty(entry.Name) && entry.FullName.EndsWith("/", StringComparison.Ordinal))
                    {
                        // Entry names always use "/" inside a zip, so they are converted to the
                        // platform separator before combining. An absolute entry name would
                        // replace destinationPath in Path.Combine, and the root check below
                        // catches that.
                        var dirPath = Path.Combine(
                            destinationPath,
                            entry.FullName.Replace('/', Path.DirectorySeparatorChar)
                        );
                        // GetFullPath collapses ".." segments before the check. For example,
                        // "a/../../x" under "C:\dest" becomes "C:\x" and is rejected.
                        var dirFull = Path.GetFullPath(dirPath);
                        // The check runs before CreateDirectory, so no directory outside the root
                        // is ever created.
                        EnsureInsideRoot(dirFull, destRootFull);
                        Directory.CreateDirectory(dirFull);
                        continue;
                    }

                    // File entry
                    var targetPath = Path.GetFullPath(Path.Combine(
                        destinationPath,
                        entry.FullName.Replace('/', Path.DirectorySeparatorChar)
                    ));

                    // The check runs before any parent directory or file is created, so a blocked
                    // entry leaves nothing on disk outside the root. Entries extracted earlier in
                    // the loop stay in place.
                    EnsureInsideRoot(targetPath, destRootFull);

                    // Parent folders are created even when the archive has no explicit folder
                    // entry, because many zip tools omit those entries.
                    var dir = Path.GetDirectoryName(targetPath);
                    if (!string.IsNullOrEmpty(dir))
                        Directory.CreateDirectory(dir);

                    // FileMode.Create overwrites existing files with the same name. Files in the
                    // destination that are not in the archive are left untouched.
                    using var es = entry.Open();
                    using var outFs = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None);
                    await es.CopyToAsync(outFs);
                }
            }
            finally
            {
                // Cleanup the temp zip
                try { if (File.Exists(tempZip)) File.Delete(tempZip); } catch { /* best-effort */ }
            }
        }

        // --- Connectivity Checks ------------------------------------------

        /// <summary>
        /// Checks whether the configured online template catalog endpoint can be reached.
        /// </summary>
        /// <remarks>
        /// Builds the URL from the service base address (<c>_baseUri</c>) and the online catalog
        /// path (<c>_onlineCatalogUrl</c>) and delegates the reachability check to
        /// <see cref="NetworkChecker.CanReachHttpsUrlAsync"/>.
        ///
        /// This method is intended as a fast connectivity probe only and does not perform a
        /// full catalog download or JSON parsing.
        /// </remarks>
        /// <returns>
        /// A task that represents the asynchronous operation. The task result is
        /// <see langword="true"/> if the endpoint is reachable; otherwise
        /// <see langword="false"/>.
        /// </returns>
        public async Task<bool> CheckConnectivity()
        {
            // This method never throws. Any failure, including a malformed URI, is logged and
            // reported as unreachable.
            try
            {
                // The same base and rooted path are used as in GetOnlineCatalogAsync, so a true
                // result refers to the catalog endpoint itself.
                return await NetworkChecker.CanReachHttpsUrlAsync(new Uri(_baseUri, _onlineCatalogUrl));
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex);
                return false;
            }
        }


        // --- Local Catalog Helpers ---------------------------------------

        /// <summary>
        /// Loads the local catalog file for the installed application and returns
        /// it as a list of <see cref="TemplateModel"/> instances.
        /// </summary>
        /// <remarks>
        /// Resolves the catalog file under <c>LocalTemplates/Templates.json</c> in the
        /// application's base directory, creating the folder if it does not exist.
        /// If the catalog file is missing, it is generated via
        /// <see cref="SynchronizeLocalCatalogAsync()"/> before loading its contents.
        ///
        /// The JSON payload is deserialized using case-insensitive property matching and
        /// mapped into <see cref="TemplateModel"/> instances. The
        /// <see cref="TemplateModel.IsLocal"/> flag is taken over from the catalog file and
        /// <see cref="TemplateModel.DownloadUrl"/> is cleared.
        /// </remarks>
        /// <returns>
        /// A task that represents the asynchronous operation. The task result contains a
        /// list of <see cref="TemplateModel"/> entries that correspond to the locally
        /// available templates.
        /// </returns>
        /// <exception cref="System.Text.Json.JsonException">
        /// Thrown when the catalog file exists but its contents cannot be deserialized as
        /// the expected JSON structure.
        /// </exception>
        /// <exception cref="System.IO.IOException">
        /// Thrown if an I/O error occurs while reading local files or zip archives.
        /// </exception>
        public async Task<List<TemplateModel>> GetLocalCatalogAsync()
        {
            // The local catalog is read from Templates.json, not from the zips. It therefore
            // reflects the last write by one of the synchronize methods.
            var result = new List<TemplateModel>();

            var localTemplateFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _localTemplateFolderName);
            // The folder is created first so the rebuild below always has a directory to scan.
            if (!Directory.Exists(localTemplateFolder)) Directory.CreateDirectory(localTemplateFolder);

            var mainLocalCatalogFile = Path.Combine(localTemplateFolder, "Templates.json");
            // A missing catalog is rebuilt from the zips on disk. The first call on a fresh
            // install therefore scans every package, and later calls only read the file.
            if (!File.Exists(mainLocalCatalogFile)) await SynchronizeLocalCatalogAsync();


            // Read the existing local catalog JSON (created/updated by SynchronizeLocalCatalogAsync).
            string json = FileHelper.ReadFile(mainLocalCatalogFile);

            var opts = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };

            // Because "[]" is written when the folder cannot be listed, an unreadable folder
            // yields an empty list here rather than an error.
            var catalogItems = JsonSerializer.Deserialize<TemplateModel[]>(json, opts)
                               ?? Array.Empty<TemplateModel>();

            foreach (var item in catalogItems)
            {
                // New instances are built, so callers can change the returned items without
                // touching anything on disk until a synchronize method writes them back.
                result.Add(new TemplateModel
                {
                    Id = item.Id,
                    Name = item.Name ?? string.Empty,
                    Description = item.Description ?? string.Empty,
                    Version = item.Version ?? string.Empty,
                    Tags = item.Tags ?? new List<string>(),
                    DownloadUrl = string.Empty,
                    Downloads = item.Downloads,
                    IsLocal = item.IsLocal,
                    LocalFolderPath = item.LocalFolderPath,

                    Partial = item.Partial
                });
            }

            return result;
        }

        /// <summary>
        /// Rebuilds the local catalog file by scanning the local template folder for zip
        /// packages and extracting their embedded metadata.
        /// </summary>
        /// <remarks>
        /// Locates the application's local template root (<c>LocalTemplates</c> under the
        /// application base directory) and ensures the folder exists. All <c>*.zip</c> files
        /// in the top-level directory are treated as local templates.
        ///
        /// For each zip file, the method:
        /// 1) Opens the archive as an outer zip with exactly two entries:
        ///    <c>metadata.json</c> and <c>Template.zip</c>.
        /// 2) Reads and deserializes <c>metadata.json</c> into a <see cref="TemplateModel"/>
        ///    using case-insensitive JSON property matching.
        /// 3) Marks the metadata as local, clears <see cref="TemplateModel.DownloadUrl"/>,
        ///    and sets <see cref="TemplateModel.LocalFolderPath"/> to the zip's folder.
        ///
        /// Invalid or unreadable zip files are silently skipped. The resulting list of
        /// metadata models is serialized with indentation and written to
        /// <c>LocalTemplates/Templates.json</c>. The model's <see cref="TemplateModel.Id"/>
        /// is forced to <see langword="null"/> so it is treated as a local/non-remote entry.
        /// </remarks>
        /// <returns>
        /// A task that represents the asynchronous operation.
        /// </returns>
        /// <exception cref="System.IO.IOException">
        /// Thrown if an I/O error occurs while enumerating zip files or writing the local
        /// catalog file.
        /// </exception>
        /// <exception cref="System.UnauthorizedAccessException">
        /// Thrown if the process does not have sufficient permissions to access the local
        /// template folder or files.
        /// </exception>
        public async Task SynchronizeLocalCatalogAsync()
        {
            // 1) Resolve local root and ensure folder exists
            var localRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _localTemplateFolderName);
            // Creating the folder here means enumeration only fails on access problems, never on a
            // missing folder.
            if (!Directory.Exists(localRoot))
                Directory.CreateDirectory(localRoot);

            var localCatalogFile = Path.Combine(localRoot, "Templates.json");

            var localMetadata = new List<TemplateModel>();

            var jsonOptions = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };

            // 2) Enumerate zip files in the top-level folder
            IEnumerable<string> zipFiles;
            try
            {
                // Only the top level is scanned. Zips inside per-template subfolders are not
                // treated as packages.
                zipFiles = Directory.EnumerateFiles(localRoot, "*.zip", SearchOption.TopDirectoryOnly);
            }
            catch
            {
                // If folder access fails, emit an empty catalog to keep the client functional
                await File.WriteAllTextAsync(localCatalogFile, "[]");
                return;
            }

            // 3) Parse each zip's outer entries and collect metadata.json
            foreach (var zipPath in zipFiles)
            {
                try
                {
                    // The helper returns null for files that are not packages, such as a zip with
                    // other entries. Those files are skipped without an entry.
                    var metadata = TryReadTemplateMetadata(zipPath, jsonOptions);
                    if (metadata is null) continue;

                    // Normalize/enrich
                    metadata.IsLocal = true;
                    metadata.DownloadUrl = string.Empty;
                    // A null Id marks an entry as local throughout this class. Online entries
                    // carry the numeric Id from the DTO.
                    metadata.Id = null;
                    // Because the scan is top-level only, this is always localRoot itself. The
                    // fallback applies only if GetDirectoryName returned null.
                    metadata.LocalFolderPath = Path.GetDirectoryName(zipPath) ?? localRoot;

                    localMetadata.Add(metadata);
                }
                catch
                {
                    // Skip malformed/unreadable zip files
                }
            }

            // 4) Write consolidated catalog: localRoot\Templates.json
            var catalogJson = JsonSerializer.Serialize(localMetadata, new JsonSerializerOptions { WriteIndented = true });
            // The file is fully rewritten. Entries added by other means whose zip is no longer in
            // the folder disappear, and duplicates from zips sharing a Name are kept as separate
            // entries.
            await File.WriteAllTextAsync(localCatalogFile, catalogJson);
        }


        /// <summary>
        /// Removes a template from the local catalog and updates the catalog file.
        /// </summary>
        /// <remarks>
        /// Loads the local <c>Templates.json</c> catalog, removes the template identified by
        /// its name (case-insensitive) when <paramref name="remove"/> is set, and rewrites the
        /// catalog file.
        ///
        /// This method operates solely on the local catalog file and does not delete any
        /// template files or modify any online template sources.
        /// </remarks>
        /// <param name="name">
        /// The unique name of the template that should be removed from the local catalog.
        /// Must not be <see langword="null"/> or white space.
        /// </param>
        /// <param name="remove">
        /// Controls whether the template entry is removed from the local catalog. Set to
        /// <see langword="true"/> to remove the template from the catalog, or
        /// <see langword="false"/> to rewrite the catalog unchanged.
        /// </param>
        /// <returns>
        /// A task that represents the asynchronous operation.
        /// </returns>
        /// <exception cref="System.ArgumentException">
        /// Thrown when <paramref name="name"/> is <see langword="null"/> or consists only of
        /// white space.
        /// </exception>
        /// <exception cref="System.IO.IOException">
        /// Thrown if an I/O error occurs while updating the catalog file.
        /// </exception>
        /// <exception cref="System.UnauthorizedAccessException">
        /// Thrown if the current user does not have sufficient permissions to write the
        /// catalog file.
        /// </exception>
        public async Task SynchronizeLocalCatalogAsync(string name, bool remove)
        {

            // The name is validated before any file access, so a bad argument never rewrites the
            // catalog.
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("name must not be empty", nameof(name));

            var localRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _localTemplateFolderName);
            if (!Directory.Exists(localRoot))
                Directory.CreateDirectory(localRoot);

            var localCatalogFile = Path.Combine(localRoot, "Templates.json");

            // This may first rebuild Templates.json from the zips if the file is missing. The
            // removal then applies to that rebuilt list.
            var catalogItem = await GetLocalCatalogAsync();

            // Every entry matching the name, ignoring case, is removed. No match, or remove set to
            // false, just rewrites the same entries.
            if (remove) catalogItem.RemoveAll(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));

            // Entries come from GetLocalCatalogAsync, so any DownloadUrl is written back as empty.
            var newcatalog = JsonSerializer.Serialize(catalogItem, new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(localCatalogFile, newcatalog);
        }


        /// <summary>
        /// Adds a locally available template to the consolidated local catalog.
        /// If a template with the same name already exists in the catalog, its
        /// metadata is updated; otherwise, the template is appended to the list.
        /// </summary>
        /// <remarks>
        /// Performs the following steps:
        /// 1) Resolves the local template root under the application's base directory and
        ///    ensures the folder exists.
        /// 2) Computes the path to the local catalog file <c>Templates.json</c>.
        /// 3) Loads the current local catalog using <see cref="GetLocalCatalogAsync()"/>.
        /// 4) If an entry with the same name exists (case-insensitive), updates its metadata
        ///    with the supplied values; otherwise, adds a new entry.
        /// 5) Serializes the updated list and writes it to <c>Templates.json</c>.
        /// </remarks>
        /// <param name="metadata">
        /// Metadata describing the local template to add. Must not be null and must
        /// contain a non-empty <see cref="TemplateModel.Name"/>.
        /// </param>
        /// <returns>
        /// A task that represents the asynchronous operation.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// Thrown when <paramref name="metadata"/> is null.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// Thrown when <paramref name="metadata"/>.Name is null or whitespace.
        /// </exception>
        /// <exception cref="JsonException">
        /// Thrown when the existing <c>Templates.json</c> file cannot be deserialized
        /// into a valid catalog structure.
        /// </exception>
        /// <exception cref="IOException">
        /// Thrown when reading or writing <c>Templates.json</c> fails due to I/O errors.
        /// </exception>
        public async Task SynchronizeLocalCatalogAsync(TemplateModel metadata)
        {
            if (metadata is null)
                throw new ArgumentNullException(nameof(metadata));
            if (string.IsNullOrWhiteSpace(metadata.Name))
                throw new ArgumentException("metadata.Name must not be empty", nameof(metadata));

            // The caller's object is changed in place, so after this call it reflects the local
            // state.
            metadata.IsLocal = true;
            metadata.Id = null;
            metadata.DownloadUrl = string.Empty;

            var localRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _localTemplateFolderName);
            if (!Directory.Exists(localRoot))
                Directory.CreateDirectory(localRoot);

            var localCatalogFile = Path.Combine(localRoot, "Templates.json");

            // 1) Load current local catalog
            var catalog = await GetLocalCatalogAsync();

            // 2) Update existing entry or add new one
            var existing = catalog.FirstOrDefault(t =>
                string.Equals(t.Name, metadata.Name, StringComparison.OrdinalIgnoreCase)
            );

            // The existing Name is kept as stored. Updating "Foo" with "FOO" leaves the entry
            // named "Foo".
            if (existing != null)
            {
                existing.Description = metadata.Description ?? string.Empty;
                existing.Version = metadata.Version ?? string.Empty;
                existing.Tags = metadata.Tags ?? new List<string>();
                existing.DownloadUrl = string.Empty;
                existing.Downloads = metadata.Downloads;
                existing.IsLocal = true;
                // A blank path in the update keeps the previously stored folder path rather than
                // erasing it.
                existing.LocalFolderPath = string.IsNullOrWhiteSpace(metadata.LocalFolderPath) ? existing.LocalFolderPath : metadata.LocalFolderPath;
                existing.Partial = metadata.Partial;
                existing.Id = null; // local/non-remote
            }
            else
            {
                // A new entry with a null LocalFolderPath is stored with an empty string instead.
                catalog.Add(new TemplateModel
                {
                    Id = null, // local/non-remote
                    Name = metadata.Name,
                    Description = metadata.Description ?? string.Empty,
                    Version = metadata.Version ?? string.Empty,
                    Tags = metadata.Tags ?? new List<string>(),
                    DownloadUrl = string.Empty,
                    Downloads = metadata.Downloads,
                    IsLocal = true,
                    LocalFolderPath = metadata.LocalFolderPath ?? string.Empty,
                    Partial = metadata.Partial
                });
            }

            // 3) Persist catalog
            var json = JsonSerializer.Serialize(catalog, new JsonSerializerOptions
            {
                WriteIndented = true
            });

            // The whole catalog is rewritten each time, so concurrent calls on separate instances
            // can overwrite each other's changes.
            await File.WriteAllTextAsync(localCatalogFile, json);
        }


        /// <summary>
        /// Deletes a locally stored template, including its zip package and extracted data,
        /// and removes it from the local catalog.
        /// </summary>
        /// <remarks>
        /// Performs the following steps:
        /// 1) Resolves the local template root under the application's base directory and
        ///    ensures the folder exists.
        /// 2) Locates the template zip whose base name matches <see cref="TemplateModel.Name"/>
        ///    and deletes it.
        /// 3) Deletes the inner template folder named by <see cref="TemplateModel.Name"/> that
        ///    holds extracted template files.
        /// 4) Removes the template entry from <c>Templates.json</c> via
        ///    <see cref="SynchronizeLocalCatalogAsync(string, bool)"/>.
        /// </remarks>
        /// <param name="metadata">
        /// The metadata of the template to delete. Must not be <see langword="null"/> and
        /// <see cref="TemplateModel.Name"/> must not be white space.
        /// </param>
        /// <returns>
        /// A task that represents the asynchronous operation.
        /// </returns>
        /// <exception cref="System.ArgumentNullException">
        /// Thrown if <paramref name="metadata"/> is <see langword="null"/>.
        /// </exception>
        /// <exception cref="System.ArgumentException">
        /// Thrown if <paramref name="metadata"/>.<see cref="TemplateModel.Name"/> is
        /// <see langword="null"/>, empty, or consists only of white-space.
        /// </exception>
        /// <exception cref="System.IO.IOException">
        /// Thrown if an I/O error occurs while updating the local catalog.
        /// </exception>
        /// <exception cref="System.UnauthorizedAccessException">
        /// Thrown if the current user does not have sufficient permissions to modify the local
        /// template files.
        /// </exception>
        public async Task DeleteLocalTemplateAsync(TemplateModel metadata)
        {
            // Deletion is matched by Name alone. Id and LocalFolderPath on the argument are not
            // used.
            if (metadata == null)
                throw new ArgumentNullException(nameof(metadata));
            if (string.IsNullOrWhiteSpace(metadata.Name))
                throw new ArgumentException("metadata.Name must not be empty", nameof(metadata));

            var localRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _localTemplateFolderName);
            if (!Directory.Exists(localRoot))
                Directory.CreateDirectory(localRoot);


            // 1) Delete the main zip (LocalTemplates\<Name>.zip)
            var mainZips = Directory.EnumerateFiles(localRoot, "*.zip", SearchOption.TopDirectoryOnly)
                .Where(f => string.Equals(Path.GetFileNameWithoutExtension(f), metadata.Name, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // A file that cannot be deleted is skipped silently. The catalog entry is still
            // removed below.
            foreach (var zip in mainZips)
                try { File.Delete(zip); } catch { }

            // 2) Delete the inner template folder (if exists)
            var innerFolder = Path.Combine(localRoot, metadata.Name);
            // The recursive delete only runs when the combined path resolves directly under
            // localRoot. For example, the Name ".." resolves to the application base directory,
            // whose parent is not localRoot, so nothing is deleted.
            if (IsDirectlyInsideFolder(innerFolder, localRoot) && Directory.Exists(innerFolder))
            {
                // Delete failures are ignored, so a locked folder survives while the catalog entry
                // is still removed.
                try { Directory.Delete(innerFolder, recursive: true); } catch { }
            }

            // 3) Update local catalog file (LocalTemplates\Templates.json)
            await SynchronizeLocalCatalogAsync(metadata.Name, true);
        }

        /// <summary>
        /// Creates a template package from the specified solution and registers it
        /// in the local catalog.
        /// </summary>
        /// <remarks>
        /// Packages the solution contents into a wrapped zip archive and writes it to the
        /// local template root as <c>LocalTemplates\&lt;metadata.Name&gt;.zip</c>. The produced
        /// package contains two outer entries: <c>metadata.json</c> and
        /// <c>Template.zip</c>, matching the structure expected by
        /// <see cref="DownloadAndExtractOnlineTemplateAsync(TemplateModel, string)"/> and
        /// <see cref="ExtractLocalTemplateAsync(TemplateModel, string)"/>.
        ///
        /// When <paramref name="includeAllFiles"/> is <see langword="true"/>, all non-hidden/
        /// non-system files under the solution's folder are included. Otherwise, only
        /// template-specific items such as Python scripts, XSLT files, and few-shot prompt
        /// files are collected. Paths inside the archive are stored relative to the solution
        /// folder with the top-level solution name segment stripped.
        ///
        /// After the main package is created, the method synchronizes the in-memory metadata
        /// to the local catalog via <see cref="SynchronizeLocalCatalogAsync(TemplateModel)"/>
        /// and returns the path to the local main package zip that contains
        /// <c>metadata.json</c> and <c>Template.zip</c>.
        /// </remarks>
        /// <param name="solution">
        /// The solution item describing the solution to package. Must not be <see langword="null"/>
        /// and must reference an existing main solution folder via
        /// <see cref="SolutionItem.MainSolutionPath"/>.
        /// </param>
        /// <param name="metadata">
        /// The metadata to store as <c>metadata.json</c> inside the package and registered in the
        /// local catalog. Must not be <see langword="null"/>; <see cref="TemplateModel.Name"/> is
        /// used as the base name for the zip file.
        /// </param>
        /// <param name="includeAllFiles">
        /// If <see langword="true"/>, packages all non-hidden/non-system files from the solution
        /// folder. If <see langword="false"/>, packages only template-relevant script and prompt
        /// files discovered from the batch/solution tree.
        /// </param>
        /// <returns>
        /// A task whose result is the full path to the created local main template zip.
        /// </returns>
        /// <exception cref="System.ArgumentNullException">
        /// Thrown if <paramref name="solution"/> or <paramref name="metadata"/> is <see langword="null"/>.
        /// </exception>
        /// <exception cref="System.IO.DirectoryNotFoundException">
        /// Thrown if <see cref="SolutionItem.MainSolutionPath"/> is <see langword="null"/>, empty,
        /// whitespace, or does not point to an existing directory.
        /// </exception>
        /// <exception cref="System.IO.IOException">
        /// Thrown if an I/O error occurs while enumerating files, writing zip archives, or
        /// synchronizing the local catalog.
        /// </exception>
        public async Task<string> CreateTemplateFromSolutionAsync(SolutionItem? solution, TemplateModel metadata, bool includeAllFiles)
        {
            // The null check on MainSolutionPath below relies on solution being non-null here.
            if (solution == null)
                throw new ArgumentNullException(nameof(solution));
            if (metadata is null)
                throw new ArgumentNullException(nameof(metadata));
            // MainSolutionPath must exist before anything is written, so a bad solution leaves no
            // staging folder behind.
            if (string.IsNullOrWhiteSpace(solution.MainSolutionPath) || !Directory.Exists(solution.MainSolutionPath))
                throw new DirectoryNotFoundException("MainSolutionPath not found: " + solution.MainSolutionPath);

            // Target folder: LocalTemplates\<Name>
            var localRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _localTemplateFolderName);
            if (!Directory.Exists(localRoot)) Directory.CreateDirectory(localRoot);
            // This folder is only a staging area for metadata.json and the inner Template.zip. It
            // is deleted after the outer package is built.
            var targetFolder = Path.Combine(localRoot, metadata.Name);
            if (!IsDirectlyInsideFolder(targetFolder, localRoot))
                throw new ArgumentException("metadata.Name is not a valid template name.", nameof(metadata));
            if (!Directory.Exists(targetFolder)) Directory.CreateDirectory(targetFolder);

            var metadataFile = Path.Combine(targetFolder, "metadata.json");
            // The staging names match the exact entry names that the package readers look for.
            var zipFile = Path.Combine(targetFolder, "Template.zip");

            // Main outer zip path: LocalTemplates\<Name>.zip
            var mainzipFileName = FileHelper.SanitizeFileName(metadata.Name + ".zip");


            // --- Ensure properties are set correctly regardless of the caller
            metadata.IsLocal = true;
            // LocalFolderPath holds the package file name, such as "Demo.zip", and this value is
            // what goes into metadata.json.
            metadata.LocalFolderPath = mainzipFileName;
            // Downloads and Id are reset because they describe online entries.
            metadata.Downloads = 0;
            metadata.Id = null;
            metadata.DownloadUrl = String.Empty;
            // --- Write json

            var json = JsonSerializer.Serialize(metadata, new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(metadataFile, json);

            // If zip exists we override it
            if (File.Exists(zipFile)) File.Delete(zipFile);

            // Collect files to pack
            using (var fs = new FileStream(zipFile, FileMode.Create))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
            {
                List<string> allFiles = new List<string>();
                if (includeAllFiles)
                {
                    // With includeAllFiles, the source is the subfolder named by solution.Name
                    // under MainSolutionPath, searched recursively.
                    var solutionRoot = Path.Combine(solution.MainSolutionPath, solution.Name);
                    allFiles = Directory.EnumerateFiles(solutionRoot, "*.*", SearchOption.AllDirectories)
                                        .Where(f => !IsHiddenOrSystem(f)).ToList();
                }
                else
                {
                    // Without includeAllFiles, only Python, XSLT and few-shot prompt files from
                    // the solution tree are packed.
                    CollectTemplateFiles(solution, allFiles);
                }

                foreach (var file in allFiles)
                {
                    // Files are checked again because a file may vanish between collection and
                    // packing. Hidden and system files are excluded on both paths.
                    if (!File.Exists(file) || IsHiddenOrSystem(file)) continue;

                    // Compute relative path from the path of the solution folder
                    var entryName = Path.GetRelativePath(solution.MainSolutionPath, file);

                    // Strip the top-level "<MainSolutionName>\" segment if present
                    if (!string.IsNullOrEmpty(solution.MainSolutionName))
                    {
                        // Both separator styles are normalized, and one trailing separator is
                        // added. For example, with MainSolutionPath "C:\S", file "C:\S\Main\a.py"
                        // and MainSolutionName "Main", the entry becomes "a.py".
                        var prefix = solution.MainSolutionName.Trim()
                                              .Replace('/', Path.DirectorySeparatorChar)
                                              .Replace('\\', Path.DirectorySeparatorChar)
                                     + Path.DirectorySeparatorChar;

                        // The trailing separator in the prefix keeps "MainX\a.py" from being
                        // stripped by the name "Main".
                        if (entryName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                            entryName = entryName.Substring(prefix.Length);
                    }

                    // Guard against empty entry name (shouldn't happen)
                    if (string.IsNullOrEmpty(entryName) || entryName == ".")
                        entryName = Path.GetFileName(file);

                    // Entries are added as listed. The same path collected twice produces two
                    // entries with the same name.
                    zip.CreateEntryFromFile(file, entryName, CompressionLevel.SmallestSize);
                }
            }

            // --- Create the main package zip that contains metadata.json and Template.zip
            var mainzipFile = Path.Combine(localRoot, mainzipFileName);

            // FileMode.Create overwrites an existing package of the same name.
            using (var fs = new FileStream(mainzipFile, FileMode.Create))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
            {
                // If either staging file is missing, the outer zip is left with no entries.
                // Readers that require exactly two entries then reject it.
                if (File.Exists(metadataFile) && File.Exists(zipFile))
                {
                    // Add metadata.json at package root
                    zip.CreateEntryFromFile(metadataFile, new FileInfo(metadataFile).Name, CompressionLevel.SmallestSize);

                    // Add Template.zip at package root
                    zip.CreateEntryFromFile(zipFile, new FileInfo(zipFile).Name, CompressionLevel.SmallestSize);
                }
            }

            // --- Remove temporary folder
            if (Directory.Exists(targetFolder)) Directory.Delete(targetFolder, true);

            // Update local catalog file (LocalTemplates\Templates.json)
            await SynchronizeLocalCatalogAsync(metadata);

            return mainzipFile;
        }


        /// <summary>
        /// Extracts a locally stored template package into the specified destination directory.
        /// </summary>
        /// <remarks>
        /// Locates the main template zip under <c>LocalTemplates</c> whose file name (without
        /// extension) matches <paramref name="metadata"/>.Name, opens it as an outer zip, and
        /// reads the inner <c>Template.zip</c> entry into an in-memory buffer. The buffered
        /// archive is then extracted into <paramref name="destinationPath"/>, preserving the
        /// folder structure and guarding against directory traversal while creating files and
        /// directories.
        ///
        /// This method is intended for installing previously created or downloaded templates
        /// from the local cache into an environment or solution project folder.
        /// </remarks>
        /// <param name="metadata">
        /// The metadata of the local template to extract. Must not be <see langword="null"/> and
        /// <see cref="TemplateModel.Name"/> must not be empty or whitespace.
        /// </param>
        /// <param name="destinationPath">
        /// The directory in which the template contents should be written. Must not be null,
        /// empty, or whitespace.
        /// </param>
        /// <returns>
        /// A task that represents the asynchronous operation.
        /// </returns>
        /// <exception cref="System.ArgumentNullException">
        /// Thrown if <paramref name="metadata"/> is <see langword="null"/>.
        /// </exception>
        /// <exception cref="System.ArgumentException">
        /// Thrown if <paramref name="metadata"/>.<see cref="TemplateModel.Name"/> is
        /// <see langword="null"/>, empty, or whitespace, or if <paramref name="destinationPath"/>
        /// is <see langword="null"/>, empty, or whitespace.
        /// </exception>
        /// <exception cref="System.IO.DirectoryNotFoundException">
        /// Thrown if the local templates folder (<c>LocalTemplates</c>) does not exist.
        /// </exception>
        /// <exception cref="System.IO.FileNotFoundException">
        /// Thrown if no matching template zip can be found in the local templates folder.
        /// </exception>
        /// <exception cref="System.IO.IOException">
        /// Thrown if an I/O error occurs while reading the template zip or writing extracted
        /// files to <paramref name="destinationPath"/>.
        /// </exception>
        /// <exception cref="System.IO.InvalidDataException">
        /// Thrown if the zip content cannot be read as a valid ZIP archive or does not contain
        /// the expected <c>Template.zip</c> entry.
        /// </exception>
        /// <exception cref="System.InvalidOperationException">
        /// Thrown if extraction would create files outside of <paramref name="destinationPath"/>
        /// (path traversal protection).
        /// </exception>
        public async Task ExtractLocalTemplateAsync(TemplateModel metadata, string destinationPath)
        {
            // Lookup is by Name only. The stored LocalFolderPath is not used to find the package.
            if (metadata == null)
                throw new ArgumentNullException(nameof(metadata));
            if (string.IsNullOrWhiteSpace(metadata.Name))
                throw new ArgumentException("metadata.Name must not be empty", nameof(metadata));
            if (string.IsNullOrWhiteSpace(destinationPath))
                throw new ArgumentException("destinationPath must not be empty", nameof(destinationPath));

            // The destination is created before the package is located, so a missing template
            // still leaves the folder behind.
            Directory.CreateDirectory(destinationPath);

            var localRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _localTemplateFolderName);
            // Unlike the other local methods, this one throws when the root is missing instead of
            // creating it.
            if (!Directory.Exists(localRoot))
                throw new DirectoryNotFoundException("Local templates folder not found: " + localRoot);

            // Locate main template zip by name (e.g., LocalTemplates\<Name>.zip)
            var mainZip = Directory.EnumerateFiles(localRoot, "*.zip", SearchOption.TopDirectoryOnly)
                .FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), metadata.Name, StringComparison.OrdinalIgnoreCase));

            if (mainZip == null)
                throw new FileNotFoundException($"Template zip not found for '{metadata.Name}' in '{localRoot}'.");

            // Open the outer main zip and buffer the inner Template.zip
            using var fsOuter = new FileStream(mainZip, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var outerArchive = new ZipArchive(fsOuter, ZipArchiveMode.Read, leaveOpen: false);

            // Only Template.zip is needed here. The outer entry count and metadata.json are not
            // checked on this path.
            var templateZipEntry = outerArchive.Entries.FirstOrDefault(e =>
                string.Equals(e.FullName.Trim(), "Template.zip", StringComparison.OrdinalIgnoreCase));

            if (templateZipEntry == null)
                throw new InvalidDataException("Outer zip does not contain 'Template.zip'.");

            // The inner zip is buffered for the same reason as in the online extraction: deflate
            // entry streams cannot seek.
            using var innerBuffer = new MemoryStream();
            using (var entryStream = templateZipEntry.Open())
                await entryStream.CopyToAsync(innerBuffer);

            innerBuffer.Position = 0;
            using var innerArchive = new ZipArchive(innerBuffer, ZipArchiveMode.Read, leaveOpen: false);

            // Extraction follows the same rules as the online path. A folder entry ends in "/",
            // every target is resolved and checked against this root before writing, and existing
            // files are overwritten.
            var destRootFull = Path.GetFullPath(destinationPath);

            // Extract inner Template.zip content into destinationPath
            foreach (var innerEntry in innerArchive.Entries)
            {
                // Folder entry
                if (string.IsNullOrEmpty(innerEntry.Name) && innerEntry.FullName.EndsWith("/", StringComparison.Ordinal))
                {
                    var dirPath = Path.GetFullPath(Path.Combine(destinationPath, innerEntry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                    EnsureInsideRoot(dirPath, destRootFull);
                    Directory.CreateDirectory(dirPath);
                    continue;
                }

                // File entry
                var targetPath = Path.GetFullPath(Path.Combine(destinationPath, innerEntry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                EnsureInsideRoot(targetPath, destRootFull);

                var dir = Path.GetDirectoryName(targetPath);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);

                using var es = innerEntry.Open();
                using var outFs = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None);
                await es.CopyToAsync(outFs);
            }
        }

        /// <summary>
        /// Imports a packaged template from a zip file into the local template folder.
        /// </summary>
        /// <remarks>
        /// Validates the package structure by inspecting the outer zip. The archive must
        /// contain exactly two entries with case-insensitive names <c>metadata.json</c> and
        /// <c>Template.zip</c> (SE-managed packaging: metadata, inner Template.zip).
        ///
        /// If the structure is valid, the method deserializes <c>metadata.json</c> into a
        /// <see cref="TemplateModel"/>, sets <see cref="TemplateModel.IsLocal"/> to
        /// <c>true</c>, clears <see cref="TemplateModel.Id"/>, and adjusts
        /// <see cref="TemplateModel.DownloadUrl"/> to an empty string. The zip is then copied
        /// into the local templates root as <c>&lt;Name&gt;.zip</c> and the local catalog
        /// (<c>Templates.json</c>) is synchronized via
        /// <see cref="SynchronizeLocalCatalogAsync(TemplateModel)"/>.
        /// </remarks>
        /// <param name="sourceZipPath">
        /// The path to the template package zip file on disk. The archive must contain a
        /// valid <c>metadata.json</c> and <c>Template.zip</c> at its root.
        /// </param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        /// <exception cref="ArgumentException">
        /// Thrown if <paramref name="sourceZipPath"/> is null, empty, or consists only of white-space.
        /// </exception>
        /// <exception cref="FileNotFoundException">
        /// Thrown if the file at <paramref name="sourceZipPath"/> does not exist.
        /// </exception>
        /// <exception cref="InvalidDataException">
        /// Thrown if the archive is not a valid template package or if the deserialized
        /// metadata is missing required fields (for example, an empty name).
        /// </exception>
        /// <exception cref="IOException">
        /// Thrown if an I/O error occurs while copying the template zip into the local folder
        /// or updating the local catalog.
        /// </exception>
        public async Task<TemplateModel> ImportLocalTemplateAsync(string sourceZipPath)
        {
            // Input checks come before any zip work, so a missing file gives FileNotFoundException
            // rather than a zip error.
            if (string.IsNullOrWhiteSpace(sourceZipPath))
                throw new ArgumentException("sourceZipPath must not be empty", nameof(sourceZipPath));
            if (!File.Exists(sourceZipPath))
                throw new FileNotFoundException("Source zip not found: " + sourceZipPath);

            var jsonOptions = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };

            // Validate structure: must have exactly metadata.json + Template.zip (packaging)
            var metadata = TryReadTemplateMetadataFromZip(sourceZipPath, jsonOptions);
            if (metadata is null)
                throw new InvalidDataException("Provided zip is not a valid template.");
            // The name is checked before it is used to build a file path.
            if (string.IsNullOrWhiteSpace(metadata.Name))
                throw new InvalidDataException("metadata.Name must not be empty.");

            metadata.IsLocal = true;
            metadata.Id = null;
            metadata.DownloadUrl = string.Empty;

            var localRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _localTemplateFolderName);
            if (!Directory.Exists(localRoot))
                Directory.CreateDirectory(localRoot);

            // The package is stored under its metadata Name, not its source file name. For
            // example, "download(1).zip" with Name "Demo" becomes "Demo.zip".
            var destZip = Path.Combine(localRoot, metadata.Name + ".zip");
            // A Name holding separators or "..", such as "..\x", resolves outside localRoot and is
            // rejected before any copy.
            if (!IsDirectlyInsideFolder(destZip, localRoot))
                throw new InvalidDataException("metadata.Name is not a valid template name.");
            try
            {
                // Overwriting replaces any earlier import of the same name.
                File.Copy(sourceZipPath, destZip, overwrite: true);
            }
            catch (Exception ex)
            {
                // The original error stays available as InnerException.
                throw new IOException("Failed to copy template to local folder: " + ex.Message, ex);
            }

            // The catalog is only updated after a successful copy.
            await SynchronizeLocalCatalogAsync(metadata);

            return metadata;
        }

        // --- Private Helpers ----------------------------------------------

        /// <summary>
        /// Ensures that an extracted file or directory is inside the destination root to
        /// prevent path traversal.
        /// </summary>
        private static void EnsureInsideRoot(string targetFullPath, string destRootFull)
        {
            // Without the added separator, a root of "C:\dest" would wrongly accept
            // "C:\destination\x", because that path starts with the same characters.
            var rootWithSeparator = destRootFull.EndsWith(Path.DirectorySeparatorChar)
                ? destRootFull
                : destRootFull + Path.DirectorySeparatorChar;

            // The root itself is allowed, for example for an entry "./" that resolves to the
            // destination directory. Comparison ignores case, matching Windows path rules.
            if (!targetFullPath.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(targetFullPath, destRootFull, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"Blocked path traversal: '{targetFullPath}' is outside '{destRootFull}'.");
        }

        /// <summary>
        /// Determines whether the specified path resolves to an entry located directly
        /// inside the given folder.
        /// </summary>
        private static bool IsDirectlyInsideFolder(string path, string folder)
        {
            // GetDirectoryName never returns a trailing separator. The folder is trimmed so
            // "C:\L\" and "C:\L" both match a parent of "C:\L".
            var parent = Path.GetDirectoryName(Path.GetFullPath(path));
            var folderFull = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return string.Equals(parent, folderFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Recursively collects template packaging files from a solution tree.
        /// </summary>
        /// <remarks>
        /// The method walks the solution tree depth-first, appending existing, non-hidden files
        /// for template-relevant item types. Items with <see cref="SolutionItem.IsBuildItem"/>
        /// set to <see langword="true"/> are skipped.
        /// </remarks>
        /// <param name="item">The solution item to process.</param>
        /// <param name="files">The collection to append resolved file paths to.</param>
        private void CollectTemplateFiles(SolutionItem item, List<string> files)
        {
            // A null child in the tree is skipped rather than failing the whole walk.
            if (item == null)
                return;

            // Only these item types are packed. All other types are still walked for their
            // children.
            if ((new[] { SolutionItemType.ItemType.Python, SolutionItemType.ItemType.PythonX, SolutionItemType.ItemType.XSLT, SolutionItemType.ItemType.XSLTX, SolutionItemType.ItemType.FewShotPrompting }).Contains(item.Type))
            {
                // Build items are skipped even when their type qualifies.
                if (!string.IsNullOrEmpty(item.Path) && File.Exists(item.Path) && !item.IsBuildItem && !IsHiddenOrSystem(item.Path))
                    files.Add(item.Path);
            }

            if (item.Items != null && item.Items.Any())
            {
                foreach (var child in item.Items)
                    CollectTemplateFiles(child, files);
            }
        }

        /// <summary>
        /// Determines whether the specified path points to a file with the <c>Hidden</c>
        /// or <c>System</c> attribute set.
        /// </summary>
        private bool IsHiddenOrSystem(string path)
        {
            try
            {
                // Hidden or system attributes exclude a file from any package.
                var attr = File.GetAttributes(path);
                return attr.HasFlag(FileAttributes.Hidden) || attr.HasFlag(FileAttributes.System);
            }
            catch
            {
                // If attributes cannot be read, treat conservatively as hidden/system.
                return true;
            }
        }


        /// <summary>
        /// Attempts to open a packaged template zip and read the embedded
        /// <c>metadata.json</c> into a <see cref="TemplateModel"/> instance.
        /// </summary>
        /// <remarks>
        /// The package is expected to follow the SE-managed wrapping format:
        /// the outer zip contains exactly two entries, <c>metadata.json</c> and
        /// <c>Template.zip</c>. Entries are matched by name using a case-insensitive
        /// comparison over the fully qualified entry names.
        /// </remarks>
        /// <param name="zipPath">
        /// Absolute path to the template package zip on disk.
        /// </param>
        /// <param name="jsonOptions">
        /// JSON serializer options used when deserializing <c>metadata.json</c>.
        /// </param>
        /// <returns>
        /// A populated <see cref="TemplateModel"/> if the package is valid and its
        /// metadata can be deserialized; otherwise <c>null</c>. <c>null</c> is also returned
        /// when <paramref name="zipPath"/> is empty or the file does not exist.
        /// </returns>
        /// <exception cref="InvalidDataException">
        /// May be thrown when the file cannot be read as a valid zip archive.
        /// </exception>
        /// <exception cref="IOException">
        /// Thrown if an I/O error occurs while opening or reading the wrapped or inner
        /// zip archive.
        /// </exception>
        /// <exception cref="UnauthorizedAccessException">
        /// Thrown if the caller does not have sufficient permissions to read the source
        /// file or its contents.
        /// </exception>
        private TemplateModel? TryReadTemplateMetadata(string zipPath, JsonSerializerOptions jsonOptions)
        {
            // An empty path or missing file returns null rather than throwing. Zip, IO and JSON
            // errors still propagate to the caller.
            if (string.IsNullOrWhiteSpace(zipPath) || !File.Exists(zipPath))
                return null;

            using var fsOuter = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var outerArchive = new ZipArchive(fsOuter, ZipArchiveMode.Read, leaveOpen: false);

            // Enforce SE-managed package: exactly metadata.json + Template.zip
            if (outerArchive.Entries.Count != 2)
                return null;

            var entries = outerArchive.Entries.ToDictionary(
                e => e.FullName.Trim(),
                e => e,
                StringComparer.OrdinalIgnoreCase
            );

            // Names are trimmed and matched without case. Two entries with the same trimmed name
            // make ToDictionary throw.
            if (!entries.ContainsKey("metadata.json") || !entries.ContainsKey("Template.zip"))
                return null;

            using var metaStream = entries["metadata.json"].Open();
            using var reader = new StreamReader(metaStream);
            var metaText = reader.ReadToEnd();
            // A metadata.json containing only "null" deserializes to null, and callers treat that
            // like an invalid package.
            return JsonSerializer.Deserialize<TemplateModel>(metaText, jsonOptions);
        }


        /// <summary>
        /// Attempts to open a specific template package zip and read the embedded
        /// <c>metadata.json</c> into a <see cref="TemplateModel"/> instance.
        /// </summary>
        /// <remarks>
        /// The package is expected to follow the SE-managed wrapping format:
        /// the outer zip contains exactly two entries, <c>metadata.json</c> and
        /// <c>Template.zip</c>. Entry names are matched case-insensitively over the
        /// fully qualified entry names.
        /// </remarks>
        /// <param name="zipPath">
        /// Absolute path to the template package zip on disk.
        /// </param>
        /// <param name="jsonOptions">
        /// JSON serializer options used when deserializing <c>metadata.json</c>.
        /// </param>
        /// <returns>
        /// A populated <see cref="TemplateModel"/> if the package is valid and its
        /// metadata can be deserialized; otherwise <c>null</c>. <c>null</c> is also returned
        /// when <paramref name="zipPath"/> is empty or the file does not exist.
        /// </returns>
        /// <exception cref="InvalidDataException">
        /// May be thrown when the file cannot be read as a valid zip archive.
        /// </exception>
        /// <exception cref="IOException">
        /// Thrown if an I/O error occurs while opening or reading the wrapped or inner
        /// zip archive.
        /// </exception>
        /// <exception cref="UnauthorizedAccessException">
        /// Thrown if the caller does not have sufficient permissions to read the source
        /// file or its contents.
        /// </exception>
        private TemplateModel? TryReadTemplateMetadataFromZip(string zipPath, JsonSerializerOptions jsonOptions)
        {
            // This behaves the same as TryReadTemplateMetadata: null for structural mismatches,
            // and exceptions for unreadable zips or invalid JSON.
            if (string.IsNullOrWhiteSpace(zipPath) || !File.Exists(zipPath))
                return null;

            using var fsOuter = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var outerArchive = new ZipArchive(fsOuter, ZipArchiveMode.Read, leaveOpen: false);

            // Enforce SE-managed package: exactly metadata.json + Template.zip
            if (outerArchive.Entries.Count != 2)
                return null;

            var entries = outerArchive.Entries.ToDictionary(
                e => e.FullName.Trim(),
                e => e,
                StringComparer.OrdinalIgnoreCase
            );

            if (!entries.ContainsKey("metadata.json") || !entries.ContainsKey("Template.zip"))
                return null;

            using var metaStream = entries["metadata.json"].Open();
            using var reader = new StreamReader(metaStream);
            var metaText = reader.ReadToEnd();
            // Id, IsLocal and DownloadUrl come from the file as written. Callers override them
            // after this returns.
            return JsonSerializer.Deserialize<TemplateModel>(metaText, jsonOptions);
        }

        /// <summary>
        /// Intermediate deserialization model matching the JSON contract exposed by the
        /// template catalog endpoints (snake_case, PHP-style naming).
        /// </summary>
        private class TemplateModelDto
        {
            /// <summary>
            /// Unique numeric identifier of the stored template.
            /// Mirrors the <c>id</c> field from the JSON payload.
            /// </summary>
            public int Id { get; set; }

            /// <summary>
            /// Human-readable name of the template item.
            /// Mirrors the <c>name</c> field from the JSON payload.
            /// </summary>
            public string? Name { get; set; }

            /// <summary>
            /// Short descriptive text that explains the purpose and content of the template.
            /// Mirrors the <c>description</c> field from the JSON payload.
            /// </summary>
            public string? Description { get; set; }

            /// <summary>
            /// Version of the template package.
            /// Mirrors the <c>version</c> field from the JSON payload.
            /// </summary>
            public string? Version { get; set; }

            /// <summary>
            /// List of tags assigned to the template for grouping, categorization, or filtering.
            /// Mirrors the <c>tags</c> field from the JSON payload.
            /// </summary>
            public List<string>? Tags { get; set; }

            /// <summary>
            /// Direct download URL from which the template package can be retrieved.
            /// Mirrors the <c>download_url</c> field from the JSON payload.
            /// </summary>
            public string? Download_Url { get; set; }

            /// <summary>
            /// Number of times the template has been downloaded.
            /// Mirrors the <c>downloads</c> field from the JSON payload.
            /// </summary>
            public int Downloads { get; set; }

            /// <summary>
            /// Indicates whether the template is a partial package.
            /// Mirrors the <c>partial</c> field from the JSON payload.
            /// </summary>
            public bool Partial { get; set; }
        }

    }
}
