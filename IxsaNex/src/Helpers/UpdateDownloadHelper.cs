/*
 * Streams an update package over HTTP into a file and unpacks a zip into a freshly emptied
 * directory. It then deletes the Zone.Identifier stream of the extracted .exe and .dll files and
 * removes temporary files or folders. The methods share no state and each works only on the paths
 * passed in. Download and extraction return false on any failure, while unblocking and cleanup
 * swallow errors silently, so only the first two results tell a caller whether to continue.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;

namespace IxsaNex.Helpers
{
    public static class UpdateDownloadHelper
    {
        public static async Task<bool> DownloadUpdateAsync(string downloadUrl, string destinationPath, IProgress<int>? progress = null)
        {
            try
            {
                using var http = new HttpClient();
                http.Timeout = TimeSpan.FromMinutes(10);

                // ResponseHeadersRead lets the body be copied to disk chunk by chunk instead of
                // being buffered whole first. A non-success status throws and becomes false.
                using var response = await http.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();

                // Without a Content-Length header the total is unknown (-1), and no progress is
                // reported at all.
                var totalBytes = response.Content.Headers.ContentLength ?? -1L;
                var canReportProgress = totalBytes != -1 && progress != null;

                using var contentStream = await response.Content.ReadAsStreamAsync();
                // FileMode.Create truncates any existing file, so a failed download can leave a
                // partial file at destinationPath.
                using var fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);

                var buffer = new byte[8192];
                long totalRead = 0;
                int bytesRead;

                while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    await fileStream.WriteAsync(buffer, 0, bytesRead);
                    totalRead += bytesRead;

                    if (canReportProgress)
                    {
                        // Multiplying before dividing keeps integer precision: 4096 read of 8192
                        // total gives 409600 / 8192 = 50.
                        var percent = (int)((totalRead * 100) / totalBytes);
                        progress!.Report(percent);
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool ExtractUpdate(string zipPath, string extractPath)
        {
            try
            {
                if (Directory.Exists(extractPath))
                {
                    // Emptying the target first keeps stale files from an earlier extraction from
                    // mixing with the new ones.
                    Directory.Delete(extractPath, true);
                }

                Directory.CreateDirectory(extractPath);
                ZipFile.ExtractToDirectory(zipPath, extractPath, true);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static void UnblockFile(string filePath)
        {
            try
            {
                // The ":Zone.Identifier" suffix names the NTFS alternate data stream that Windows
                // uses to mark downloaded files. Deleting it removes that mark, and any error,
                // such as an unsupported path, is ignored.
                var zoneIdentifierPath = filePath + ":Zone.Identifier";
                File.Delete(zoneIdentifierPath);
            }
            catch
            {
            }
        }

        public static void UnblockDirectory(string directory)
        {
            if (!Directory.Exists(directory))
            {
                return;
            }

            var files = Directory.GetFiles(directory, "*", SearchOption.AllDirectories);
            foreach (var file in files)
            {
                var extension = Path.GetExtension(file).ToLowerInvariant();
                // Only .exe and .dll files are unblocked; other extracted files keep any zone mark
                // they carry.
                if (extension == ".exe" || extension == ".dll")
                {
                    UnblockFile(file);
                }
            }
        }

        public static void CleanupTempFiles(params string[] paths)
        {
            foreach (var path in paths)
            {
                try
                {
                    // Each path may be a file or a directory. Missing paths are skipped, and a
                    // failure on one path does not stop the rest.
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                    else if (Directory.Exists(path))
                    {
                        Directory.Delete(path, true);
                    }
                }
                catch
                {
                }
            }
        }
    }
}
