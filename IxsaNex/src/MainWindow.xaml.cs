/*
 * Drives a one-window updater in two modes. With no arguments it finds the application in the
 * parent of its own folder, checks a remote version file, and downloads and extracts the package
 * into the temp folder. With three or more arguments it takes the target folder, the extracted
 * source folder and the executable from the command line. Both modes end in ValidateUpdatePackage
 * and ShowUpdateReadyInfo, which arms the start button. The button runs PerformUpdateAsync, which
 * stops the running application, copies every file over, merges the old configuration into the new
 * one and starts the application again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using IxsaNex.Core;
using IxsaNex.Helpers;
using Newtonsoft.Json;

namespace IxsaNex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The folder that is updated in place; in standalone mode it is the parent of the
        /// updater's own folder.
        /// </summary>
        private string targetDir = "";
        /// <summary>
        /// The folder whose files are copied over targetDir: the extraction folder in standalone
        /// mode, or the second argument otherwise.
        /// </summary>
        private string sourceDir = "";
        /// <summary>
        /// The executable that is restarted after a successful update.
        /// </summary>
        private string appExe = "";
        private bool isStandaloneMode = false;
        private string currentVersion = "";
        private string newVersion = "";
        /// <summary>
        /// The downloaded archive; it stays empty in legacy mode, so the close button then skips
        /// it.
        /// </summary>
        private string tempFile = "";
        private UpdateInfo? updateInfo;
        /// <summary>
        /// Set only by ShowUpdateReadyInfo; until then the start button handler does nothing.
        /// </summary>
        private bool isReadyForUpdate = false;

        public MainWindow()
        {
            InitializeComponent();
            Loaded += MainWindow_Loaded;
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var argsArray = Environment.GetCommandLineArgs().Skip(1).ToArray();

                // No arguments selects standalone mode; one or two arguments are refused, and
                // arguments after the third are ignored.
                if (argsArray.Length == 0)
                {
                    isStandaloneMode = true;
                    await PrepareStandaloneModeAsync();
                }
                else if (argsArray.Length >= 3)
                {
                    targetDir = argsArray[0];
                    sourceDir = argsArray[1];
                    appExe = argsArray[2];
                    await PrepareLegacyModeAsync();
                }
                else
                {
                    ShowError("Error: Invalid parameters. Updater can run standalone or with 3 parameters.");
                    BtnClose.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                ShowError($"Critical error: {ex.Message}");
                // The full exception goes to a log file beside the updater; the window shows only
                // its message.
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update_error.log"), ex.ToString());
                BtnClose.IsEnabled = true;
            }
        }

        private async void BtnStartUpdate_Click(object sender, RoutedEventArgs e)
        {
            if (!isReadyForUpdate)
                return;

            // Both buttons stay disabled during the update; only an incomplete copy turns Close
            // back on, since a successful update shuts the application down.
            BtnStartUpdate.IsEnabled = false;
            BtnClose.IsEnabled = false;

            if (isStandaloneMode)
            {
                await ExecuteStandaloneUpdateAsync();
            }
            else
            {
                await ExecuteLegacyUpdateAsync();
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // In legacy mode sourceDir is the folder given on the command line, so closing removes
            // it as well.
            if (!string.IsNullOrEmpty(tempFile))
                UpdateDownloadHelper.CleanupTempFiles(tempFile);
            if (!string.IsNullOrEmpty(sourceDir))
                UpdateDownloadHelper.CleanupTempFiles(sourceDir);

            Application.Current.Shutdown();
        }

        private async Task PrepareStandaloneModeAsync()
        {
            UpdateStatus("Initializing standalone update...");

            var currentDir = AppDomain.CurrentDomain.BaseDirectory;
            var directoryInfo = new DirectoryInfo(currentDir);
            // Assumes the updater lives in a subfolder of the application, as in <app>\Updater;
            // the parent is the folder that gets updated.
            targetDir = directoryInfo.Parent!.FullName;

            if (string.IsNullOrEmpty(targetDir) || !Directory.Exists(targetDir))
            {
                ShowError("Error: Could not determine application directory.");
                BtnClose.IsEnabled = true;
                return;
            }

            appExe = Path.Combine(targetDir, "JaldeDor.exe");
            if (!File.Exists(appExe))
            {
                ShowError($"Error: JaldeDor.exe not found in {targetDir}");
                BtnClose.IsEnabled = true;
                return;
            }

            // The installed version comes from the executable's assembly; without it no comparison
            // is possible, so standalone mode stops.
            currentVersion = VersionHelper.GetAssemblyVersion(appExe);
            if (string.IsNullOrEmpty(currentVersion))
            {
                ShowError("Error: Could not determine current application version.");
                BtnClose.IsEnabled = true;
                return;
            }

            UpdateStatus($"Current version: {currentVersion}");

            // Null covers "no newer version", a failed request and an empty version file alike,
            // hence the combined message.
            updateInfo = await CheckForUpdatesAsync(currentVersion);
            if (updateInfo == null)
            {
                ShowError("No update available or error checking for updates.");
                BtnClose.IsEnabled = true;
                return;
            }

            var devMode = GetDeveloperModeFromConfig();
            // Picks the version with the same developer-mode rule that CheckForUpdatesAsync used,
            // so the version shown matches the one that was checked.
            newVersion = (devMode && !string.IsNullOrWhiteSpace(updateInfo.devversion)) ? updateInfo.devversion! : updateInfo.version!;

            // Fixed names in the user's temp folder, so each run overwrites the previous download
            // and extraction.
            tempFile = Path.Combine(Path.GetTempPath(), "Dormetia_Update.zip");
            sourceDir = Path.Combine(Path.GetTempPath(), "Dormetia_Update_Extracted");

            if (!await DownloadUpdateAsync(updateInfo, tempFile))
            {
                ShowError("Error: Failed to download update.");
                BtnClose.IsEnabled = true;
                return;
            }

            UpdateStatus("Extracting update...");
            if (!UpdateDownloadHelper.ExtractUpdate(tempFile, sourceDir))
            {
                ShowError("Error: Failed to extract update.");
                // The archive is removed after a failed extraction; after a failed validation the
                // extracted folder is removed too.
                UpdateDownloadHelper.CleanupTempFiles(tempFile);
                BtnClose.IsEnabled = true;
                return;
            }

            if (!ValidateUpdatePackage())
            {
                ShowError("Error: Update package validation failed.");
                UpdateDownloadHelper.CleanupTempFiles(tempFile, sourceDir);
                BtnClose.IsEnabled = true;
                return;
            }

            ShowUpdateReadyInfo();
        }

        private async Task PrepareLegacyModeAsync()
        {
            UpdateStatus("Initializing update from command line...");

            if (!Directory.Exists(sourceDir))
            {
                ShowError($"Error: Source directory not found: {sourceDir}");
                BtnClose.IsEnabled = true;
                return;
            }

            if (!File.Exists(appExe))
            {
                ShowError($"Error: Application executable not found: {appExe}");
                BtnClose.IsEnabled = true;
                return;
            }

            // Unlike standalone mode, an unreadable version only shows as "Unknown" here, since
            // nothing is compared.
            currentVersion = VersionHelper.GetAssemblyVersion(appExe);
            if (string.IsNullOrEmpty(currentVersion))
            {
                currentVersion = "Unknown";
            }

            // The new version is read from the executable in the source folder; a missing file or
            // unreadable version shows "Unknown".
            var newAppExe = Path.Combine(sourceDir, "JaldeDor.exe");
            if (File.Exists(newAppExe))
            {
                newVersion = VersionHelper.GetAssemblyVersion(newAppExe);
            }
            if (string.IsNullOrEmpty(newVersion))
            {
                newVersion = "Unknown";
            }

            if (!ValidateUpdatePackage())
            {
                ShowError("Error: Update package validation failed.");
                BtnClose.IsEnabled = true;
                return;
            }

            ShowUpdateReadyInfo();
        }

        private async Task ExecuteStandaloneUpdateAsync()
        {
            await PerformUpdateAsync();
            // The download and the extracted files are removed after PerformUpdateAsync returns;
            // legacy mode leaves them to the close button.
            UpdateDownloadHelper.CleanupTempFiles(tempFile, sourceDir);
        }

        private async Task ExecuteLegacyUpdateAsync()
        {
            await PerformUpdateAsync();
        }

        /// <summary>
        /// Returns the parsed info only when the selected remote version is newer than
        /// currentVersion. Every exception is turned into a status text and a null result.
        /// </summary>
        private async Task<UpdateInfo?> CheckForUpdatesAsync(string currentVersion)
        {
            try
            {
                UpdateStatus("Checking for updates...");

                using var http = new HttpClient();
                // A 30-second limit for the version request.
                http.Timeout = TimeSpan.FromSeconds(30);

                var json = await http.GetStringAsync("https://updates.example/wp-content/uploads/version.json");
                var info = JsonConvert.DeserializeObject<UpdateInfo>(json);

                if (info == null)
                    return null;

                var developerMode = GetDeveloperModeFromConfig();
                // Developer mode prefers devversion, but only when it is set; otherwise the
                // release version is used.
                var remoteVersion = (developerMode && !string.IsNullOrWhiteSpace(info.devversion)) ? info.devversion : info.version;

                if (string.IsNullOrWhiteSpace(remoteVersion))
                    return null;

                if (VersionHelper.IsNewerVersion(remoteVersion!, currentVersion))
                {
                    UpdateStatus($"New version available: {remoteVersion}");
                    return info;
                }

                return null;
            }
            catch (Exception ex)
            {
                UpdateStatus($"Error checking for updates: {ex.Message}");
                return null;
            }
        }

        private async Task<bool> DownloadUpdateAsync(UpdateInfo updateInfo, string destinationPath)
        {
            try
            {
                var developerMode = GetDeveloperModeFromConfig();
                // Uses the same fallback as the version choice: devurl in developer mode when
                // present, otherwise url.
                var downloadUrl = (developerMode && !string.IsNullOrWhiteSpace(updateInfo.devurl))
                    ? updateInfo.devurl!
                    : updateInfo.url;

                if (string.IsNullOrWhiteSpace(downloadUrl))
                {
                    UpdateStatus("Error: No download URL available.");
                    return false;
                }

                UpdateStatus("Downloading update...");

                // Progress<int> already posts to the UI thread it was created on;
                // Dispatcher.Invoke makes that explicit for the bar and the status text.
                var progress = new Progress<int>(percent =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        ProgressBar.Value = percent;
                        UpdateStatus($"Downloading update... {percent}%");
                    });
                });

                var success = await UpdateDownloadHelper.DownloadUpdateAsync(downloadUrl, destinationPath, progress);

                if (success)
                {
                    UpdateStatus("Download completed.");
                    // The bar is reset after the download so that the copy phase starts from zero.
                    ProgressBar.Value = 0;
                }

                return success;
            }
            catch (Exception ex)
            {
                UpdateStatus($"Download error: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Requires the new package to hold the executable and its configuration file, and checks
        /// the new configuration and any existing one with ConfigMergeHelper before anything is
        /// replaced. A missing old configuration is accepted.
        /// </summary>
        private bool ValidateUpdatePackage()
        {
            try
            {
                UpdateStatus("Validating update package...");

                if (!File.Exists(Path.Combine(sourceDir, "JaldeDor.exe")))
                {
                    UpdateStatus("Error: JaldeDor.exe not found in update package.");
                    return false;
                }

                var newConfigPath = Path.Combine(sourceDir, "JaldeDor.dll.config");
                if (!File.Exists(newConfigPath))
                {
                    UpdateStatus("Error: JaldeDor.dll.config not found in update package.");
                    return false;
                }

                // Validating both configurations here keeps a broken file from being found only
                // during the merge, after the files have already been copied.
                if (!ConfigMergeHelper.ValidateConfig(newConfigPath, out var error))
                {
                    UpdateStatus($"Error validating new config: {error}");
                    return false;
                }

                var oldConfigPath = Path.Combine(targetDir, "JaldeDor.dll.config");
                if (File.Exists(oldConfigPath))
                {
                    if (!ConfigMergeHelper.ValidateConfig(oldConfigPath, out var oldError))
                    {
                        UpdateStatus($"Error validating existing config: {oldError}");
                        return false;
                    }
                }

                UpdateStatus("Update package validation successful.");
                return true;
            }
            catch (Exception ex)
            {
                UpdateStatus($"Validation error: {ex.Message}");
                return false;
            }
        }

        private async Task PerformUpdateAsync()
        {
            UpdateStatus($"Closing running application instances...");
            // Every process with the application's name is killed, and the update waits two more
            // seconds so that file handles are released before copying starts.
            KillRunningApp("JaldeDor");
            await Task.Delay(2000);

            var oldConfigPath = Path.Combine(targetDir, "JaldeDor.dll.config");
            // The old configuration is backed up before the copy overwrites it; the backup is what
            // the merge later reads from.
            var configBackup = ConfigMergeHelper.BackupConfig(oldConfigPath);

            // Every file under the source folder is copied, including the new configuration, which
            // is merged afterwards.
            var files = Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories);
            int total = files.Length;
            int done = 0;
            bool copyFailed = false;

            UpdateStatus($"Replacing files in Application Directory '{targetDir}' ...");
            foreach (var sourceFile in files)
            {
                // The +1 skips the separator after sourceDir, so sourceDir is taken to have no
                // trailing separator. For example, "C:\T\X\sub\a.dll" under "C:\T\X" gives
                // "sub\a.dll".
                var relativePath = sourceFile.Substring(sourceDir.Length + 1);
                var destFile = Path.Combine(targetDir, relativePath);
                var destDir = Path.GetDirectoryName(destFile)!;
                if (!Directory.Exists(destDir))
                {
                    Directory.CreateDirectory(destDir);
                }

                UpdateStatus($"Copying {relativePath}...");
                // Ten attempts one second apart give locked files up to about nine seconds; a
                // failed file does not stop the loop.
                if (!await CopyWithRetryAsync(sourceFile, destFile, maxRetries: 10, delayMs: 1000))
                {
                    UpdateStatus($"Warning: Failed to copy {relativePath}");
                    copyFailed = true;
                }
                done++;
                // Progress as a share of all files; for example, 3 of 4 copied gives 75.
                ProgressBar.Value = (double)done / total * 100.0;
            }

            UpdateStatus($"Unblocking files...");
            // The folder is unblocked after the copy, so the files just written are covered too.
            UpdateDownloadHelper.UnblockDirectory(targetDir);

            UpdateStatus($"Merging configuration...");
            var newConfigPath = Path.Combine(targetDir, "JaldeDor.dll.config");
            // Merging runs only when a backup exists; on a first install the new configuration
            // stays as copied.
            if (!string.IsNullOrEmpty(configBackup) && File.Exists(configBackup))
            {
                if (!ConfigMergeHelper.MergeConfigs(configBackup, newConfigPath))
                {
                    UpdateStatus($"Warning: Config merge failed. Using new config.");
                }
                else
                {
                    UpdateStatus($"Configuration merged successfully.");
                }

                // Failing to delete the backup is ignored, since the merge already has its result.
                try
                {
                    File.Delete(configBackup);
                }
                catch
                {
                }
            }

            // With any failed copy the application is not restarted and Close is enabled again;
            // the merge above has still run.
            if (copyFailed)
            {
                ShowError("Error: Some files could not be replaced. The update is incomplete.");
                BtnClose.IsEnabled = true;
                return;
            }

            UpdateStatus($"Update completed successfully!");
            ProgressBar.Value = 100;

            await Task.Delay(1000);

            UpdateStatus("Starting application...");
            // UseShellExecute starts the executable as a separate process; the working folder is
            // set to its own folder.
            Process.Start(new ProcessStartInfo
            {
                FileName = appExe,
                WorkingDirectory = Path.GetDirectoryName(appExe),
                UseShellExecute = true
            });

            await Task.Delay(1000);
            // Shuts the updater down after a short delay; leftover files are handled by
            // ExecuteStandaloneUpdateAsync.
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Reads the developerModus attribute of the AppConfig element under the root of the
        /// installed configuration. A missing file, element or attribute, an unparsable value or
        /// any exception all give false.
        /// </summary>
        private bool GetDeveloperModeFromConfig()
        {
            try
            {
                var configPath = Path.Combine(targetDir ?? AppDomain.CurrentDomain.BaseDirectory, "JaldeDor.dll.config");
                if (!File.Exists(configPath))
                {
                    return false;
                }

                var doc = System.Xml.Linq.XDocument.Load(configPath);
                var appConfig = doc.Root?.Element("AppConfig");
                if (appConfig != null)
                {
                    var devModusAttr = appConfig.Attribute("developerModus");
                    if (devModusAttr != null && bool.TryParse(devModusAttr.Value, out var devModus))
                    {
                        return devModus;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Retries only on IOException and UnauthorizedAccessException, the errors a locked or
        /// read-only file produces; any other exception propagates. The last failed attempt returns
        /// false without waiting again.
        /// </summary>
        private async Task<bool> CopyWithRetryAsync(string source, string destination, int maxRetries, int delayMs)
        {
            int attempt = 1;
            while (attempt <= maxRetries)
            {
                try
                {
                    File.Copy(source, destination, true);
                    return true;
                }
                catch (IOException)
                {
                    if (attempt == maxRetries)
                        return false;
                    await Task.Delay(delayMs);
                }
                catch (UnauthorizedAccessException)
                {
                    if (attempt == maxRetries)
                        return false;
                    await Task.Delay(delayMs);
                }
                attempt++;
            }
            return false;
        }

        private void KillRunningApp(string processName)
        {
            foreach (var proc in Process.GetProcessesByName(processName))
            {
                try
                {
                    // The whole process tree is killed; waiting up to five seconds per process
                    // lets it release its files. Failures, such as a process that has already
                    // ended, are ignored.
                    proc.Kill(true);
                    proc.WaitForExit(5000);
                }
                catch
                {
                }
            }
        }

        private void UpdateStatus(string message)
        {
            // Invoke blocks until the text is set, so the status is shown even when the caller is
            // on a worker thread or about to block.
            Dispatcher.Invoke(() => StatusText.Text = message, DispatcherPriority.Render);
        }

        private void ShowError(string message)
        {
            // Unlike UpdateStatus, errors also reset the progress bar; enabling Close is left to
            // the callers.
            Dispatcher.Invoke(() =>
            {
                StatusText.Text = message;
                ProgressBar.Value = 0;
            }, DispatcherPriority.Render);
        }

        private void ShowUpdateReadyInfo()
        {
            Dispatcher.Invoke(() =>
            {
                var statusMessage = $"Update ready!\n\n" +
                    $"Current version: {currentVersion}\n" +
                    $"New version: {newVersion}\n\n" +
                    $"Click 'Start Update' to continue.";

                StatusText.Text = statusMessage;
                ProgressBar.Value = 0;

                // This is the only place that arms BtnStartUpdate_Click; both preparation paths
                // end here only after validation succeeds.
                isReadyForUpdate = true;
                BtnStartUpdate.IsEnabled = true;
                BtnClose.IsEnabled = true;
            });
        }
    }
}
