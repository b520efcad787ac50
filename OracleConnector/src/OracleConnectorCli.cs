/*
 * Parses command-line arguments and runs split-metadata, the only command. That command reads one
 * XML metadata file and writes each entry it yields as its own UTF-8 .xml file. RunAsync
 * dispatches on the first argument. ExecuteSplitMetadataCommandAsync then parses the options into
 * the input path, the connection-file path and the shared _verbose flag. ExecuteSplitMetadataAsync
 * checks that both files exist and derives a connection name and an output folder from the
 * connection file path. It then gets a name-to-content dictionary from OracleDatabaseConnector,
 * empties the folder and writes one file per entry. Failures are reported as red console lines and
 * exit code 1 instead of escaping to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Utilities.Logging;


namespace OracleConnector
{
    /// <summary>
    /// Command Line Interface for OracleConnector tools
    /// </summary>
    public class OracleConnectorCli
    {
        /// <summary>
        /// Read only by LogVerbose. Every LogVerbose call comes after option parsing, so a -v
        /// anywhere in the option list applies to the whole run.
        /// </summary>
        private bool _verbose = false;

        /// <summary>
        /// Runs the CLI with the provided arguments
        /// </summary>
        /// <param name="args">Command line arguments</param>
        /// <returns>Exit code (0 for success, 1 for error)</returns>
        public async Task<int> RunAsync(string[] args)
        {
            try
            {
                // An empty or null argument list is not treated as an error: help is printed and
                // the exit code is 0.
                if (args == null || args.Length == 0)
                {
                    PrintHelp();
                    return 0;
                }

                // Commands and options are both compared lowercased, so "Split-Metadata" and
                // "--INPUT" are accepted. Error messages therefore show the lowercased command.
                var command = args[0].ToLowerInvariant();

                switch (command)
                {
                    case "split-metadata":
                        // The whole array, command word included, is passed on, and the option
                        // parser starts at index 1 to skip it.
                        return await ExecuteSplitMetadataCommandAsync(args);

                    case "--help":
                    case "-h":
                    case "help":
                    case "/?":
                        PrintHelp();
                        return 0;

                    default:
                        // For example, "split" prints "Unknown command: split", then the general
                        // help, and returns 1.
                        WriteError($"Unknown command: {command}");
                        PrintHelp();
                        return 1;
                }
            }
            catch (Exception ex)
            {
                // Any exception that escapes a command ends here: the console shows only the
                // message, while LogHelper receives the full exception.
                WriteError($"Unexpected error: {ex.Message}");
                LogHelper.Error(ex);
                return 1;
            }
        }

        /// <summary>
        /// Executes the split-metadata command
        /// </summary>
        private async Task<int> ExecuteSplitMetadataCommandAsync(string[] args)
        {
            string? inputPath = null;
            string? connFilePath = null;
            // Reset on each call so a -v from an earlier run on the same instance does not carry
            // over.
            _verbose = false;

            // Parse arguments
            for (int i = 1; i < args.Length; i++)
            {
                var arg = args[i];

                switch (arg.ToLowerInvariant())
                {
                    case "--input":
                    case "-i":
                        // A value option consumes the next argument through ++i, so the loop skips
                        // it. For example, "-i a.xml -v" sets inputPath to "a.xml" and then sees
                        // "-v". The next token is taken as the value even if it looks like an
                        // option, and a trailing "-i" with nothing after it returns 1.
                        if (i + 1 < args.Length)
                        {
                            inputPath = args[++i];
                        }
                        else
                        {
                            WriteError("Missing value for --input");
                            return 1;
                        }
                        break;

                    // Matching is done on the lowercased token, so "--connFile" as written in the
                    // help text reaches this case.
                    case "--connfile":
                    case "-c":
                        if (i + 1 < args.Length)
                        {
                            connFilePath = args[++i];
                        }
                        else
                        {
                            WriteError("Missing value for --connFile");
                            return 1;
                        }
                        break;

                    case "--verbose":
                    case "-v":
                        _verbose = true;
                        break;

                    case "--help":
                    case "-h":
                        // Help stops parsing and returns 0 without running the command, even when
                        // the other options were valid.
                        PrintSplitMetadataHelp();
                        return 0;

                    // Any unrecognized token, including a bare positional path, fails the whole
                    // command with exit code 1.
                    default:
                        WriteError($"Unknown option: {arg}");
                        PrintSplitMetadataHelp();
                        return 1;
                }
            }

            // Validate required parameters
            if (string.IsNullOrEmpty(inputPath))
            {
                WriteError("Missing required option: --input");
                PrintSplitMetadataHelp();
                return 1;
            }

            if (string.IsNullOrEmpty(connFilePath))
            {
                WriteError("Missing required option: --connFile");
                PrintSplitMetadataHelp();
                return 1;
            }

            return await ExecuteSplitMetadataAsync(inputPath, connFilePath);
        }

        /// <summary>
        /// Performs the split-metadata operation
        /// </summary>
        private async Task<int> ExecuteSplitMetadataAsync(string inputPath, string connFilePath)
        {
            try
            {
                LogVerbose("Starting split-metadata command...");

                // Validate input file
                if (!File.Exists(inputPath))
                {
                    WriteError($"Input file does not exist: {inputPath}");
                    return 1;
                }

                // Validate connection file
                if (!File.Exists(connFilePath))
                {
                    WriteError($"Connection file does not exist: {connFilePath}");
                    return 1;
                }

                // Derive connection name from the connection file name
                var connName = DeriveConnectionName(connFilePath);

                // For Oracle, this is always "Oracle"
                string connType = "Oracle";

                LogVerbose($"Connection name: {connName}");
                LogVerbose($"Connection type: {connType}");

                // Derive output folder
                var outputFolder = DeriveMetadataOutputPath(connFilePath);
                LogVerbose($"Output folder: {outputFolder}");

                // Read and process the monolithic XML
                LogVerbose($"Reading input file: {inputPath}");
                // The dictionary keys become output file names and the values become file
                // contents.
                var metadataContent = ProcessMetadataFile(inputPath, connName, connType);

                // An empty or null result returns 1 before CleanOutputFolder runs, so an input
                // with no objects does not wipe earlier output.
                if (metadataContent == null || metadataContent.Count == 0)
                {
                    WriteError("No metadata objects found in the input file.");
                    return 1;
                }

                WriteInfo($"Found {metadataContent.Count} metadata objects.");

                // Clean output folder
                LogVerbose("Cleaning output folder...");
                // Cleaning comes before writing so that files for objects no longer in the input
                // do not linger next to the new ones.
                CleanOutputFolder(outputFolder);

                // Write individual metadata files
                LogVerbose("Writing individual metadata files...");
                // Individual write failures are logged and skipped, so this count can be lower
                // than metadataContent.Count while the exit code is still 0.
                var filesWritten = WriteMetadataFiles(outputFolder, metadataContent);

                WriteSuccess($"Successfully wrote {filesWritten} metadata files to: {outputFolder}");

                await Task.CompletedTask;
                return 0;
            }
            catch (Exception ex)
            {
                WriteError($"Error executing split-metadata: {ex.Message}");
                LogHelper.Error(ex);
                return 1;
            }
        }

        /// <summary>
        /// Extracts connection name from .conora file
        /// </summary>
        private string DeriveConnectionName(string connFilePath)
        {
            var fileName = Path.GetFileName(connFilePath);

            // The check ignores case, and 7 is the length of ".conora". For example,
            // "C:\Sources\ORA.conora" and "ORA.CONORA" both give "ORA", and "a.b.conora" gives
            // "a.b".
            if (fileName.EndsWith(".conora", StringComparison.OrdinalIgnoreCase))
            {
                return fileName.Substring(0, fileName.Length - 7); // Remove .conora
            }
            else
            {
                // Only the last extension is removed: "a.b.txt" gives "a.b".
                return Path.GetFileNameWithoutExtension(fileName);
            }
        }

        /// <summary>
        /// Derives the metadata output path from the connection file path
        /// </summary>
        private string DeriveMetadataOutputPath(string connFilePath)
        {
            // Place metadata next to the connection file, with .Meta suffix
            return connFilePath + ".Meta";
        }

        /// <summary>
        /// Processes the metadata file
        /// </summary>
        private Dictionary<string, string> ProcessMetadataFile(string xmlFilePath, string connName, string connType)
        {
            // The connector is built with a default-constructed OracleDatabaseConnectionInfo (Port
            // 1521, every other setting null). It only receives the file path plus the derived
            // name and type.
            var connector = new OracleDatabaseConnector(new OracleDatabaseConnectionInfo());
            return connector.GetMetadataAsDictionary(connName, connType, xmlFilePath);
        }

        /// <summary>
        /// Cleans the output folder by deleting all existing files
        /// </summary>
        private void CleanOutputFolder(string folderPath)
        {
            if (Directory.Exists(folderPath))
            {
                // The "*.*" pattern with AllDirectories deletes files at every depth but leaves
                // the subfolders themselves in place.
                var files = Directory.GetFiles(folderPath, "*.*", SearchOption.AllDirectories);
                foreach (var file in files)
                {
                    try
                    {
                        File.Delete(file);
                        LogVerbose($"Deleted: {file}");
                    }
                    catch (Exception ex)
                    {
                        // A failed delete is reported and skipped, so the run continues and that
                        // file stays next to the newly written ones.
                        WriteError($"Failed to delete file {file}: {ex.Message}");
                    }
                }
            }
            else
            {
                // When the folder is missing, it is created here, so writing always finds it.
                Directory.CreateDirectory(folderPath);
                LogVerbose($"Created folder: {folderPath}");
            }
        }

        /// <summary>
        /// Writes individual metadata files from the dictionary
        /// </summary>
        private int WriteMetadataFiles(string outputFolder, Dictionary<string, string> metadataContent)
        {
            int filesWritten = 0;

            // Ensure output directory exists
            if (!Directory.Exists(outputFolder))
            {
                Directory.CreateDirectory(outputFolder);
            }

            foreach (var metadataItem in metadataContent)
            {
                var fileName = metadataItem.Key;
                var content = metadataItem.Value;

                // The key is used unchanged as the file name plus ".xml". For example, key
                // "HR.EMP" becomes "<folder>/HR.EMP.xml". A key containing a directory separator
                // lands in a subfolder.
                var filePath = Path.Combine(outputFolder, $"{fileName}.xml");

                try
                {
                    WriteFileUtf8(filePath, content);
                    LogVerbose($"Written: {filePath}");
                    filesWritten++;
                }
                catch (Exception ex)
                {
                    // One failed file does not stop the loop; it is only left out of filesWritten.
                    WriteError($"Failed to write file {filePath}: {ex.Message}");
                }
            }

            return filesWritten;
        }

        /// <summary>
        /// Writes content to a file with UTF-8 encoding
        /// </summary>
        private void WriteFileUtf8(string filePath, string content)
        {
            // Ensure directory exists
            var directory = Path.GetDirectoryName(filePath);
            // This creates the subfolder needed when a key contains a directory separator.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // An existing file is overwritten, and Encoding.UTF8 makes File.WriteAllText start the
            // file with a byte order mark.
            File.WriteAllText(filePath, content, Encoding.UTF8);
        }

        #region Help and Logging Methods

        /// <summary>
        /// Prints general help information
        /// </summary>
        private void PrintHelp()
        {
            Console.WriteLine();
            Console.WriteLine("Oracle Connector CLI - Tools for Oracle metadata processing");
            Console.WriteLine();
            Console.WriteLine("Usage:");
            Console.WriteLine("  OracleConnector <command> [options]");
            Console.WriteLine();
            Console.WriteLine("Commands:");
            Console.WriteLine("  split-metadata    Splits a monolithic XML metadata file into individual files per object");
            Console.WriteLine();
            Console.WriteLine("Options:");
            Console.WriteLine("  -h, --help        Show help information");
            Console.WriteLine();
            Console.WriteLine("Use 'OracleConnector <command> --help' for more information about a command.");
            Console.WriteLine();
        }

        /// <summary>
        /// Prints help specifically for split-metadata command
        /// </summary>
        private void PrintSplitMetadataHelp()
        {
            Console.WriteLine();
            Console.WriteLine("split-metadata - Splits a monolithic XML metadata file into individual files per object");
            Console.WriteLine();
            Console.WriteLine("Usage:");
            Console.WriteLine("  OracleConnector split-metadata --input <path> --connFile <path> [options]");
            Console.WriteLine();
            Console.WriteLine("Required Options:");
            Console.WriteLine("  -i, --input <path>      Path to the monolithic XML metadata file");
            Console.WriteLine("  -c, --connFile <path>   Path to the connection file (.conora)");
            Console.WriteLine("                          Used to derive connection name and output folder");
            Console.WriteLine();
            Console.WriteLine("Optional:");
            Console.WriteLine("  -v, --verbose           Enable verbose output");
            Console.WriteLine("  -h, --help              Show help information");
            Console.WriteLine();
            Console.WriteLine("Examples:");
            Console.WriteLine("  OracleConnector split-metadata -i \"C:\\metadata.xml\" -c \"C:\\Sources\\ORA.conora\"");
            Console.WriteLine("  OracleConnector split-metadata --input \"C:\\metadata.xml\" --connFile \"C:\\Sources\\ORA.conora\" --verbose");
            Console.WriteLine();
        }

        /// <summary>
        /// Writes verbose log messages
        /// </summary>
        private void LogVerbose(string message)
        {
            // Nothing is printed unless -v or --verbose was parsed for the current run.
            if (_verbose)
            {
                // The color is reset after each line so later console output is not tinted.
                Console.ForegroundColor = ConsoleColor.Gray;
                Console.WriteLine($"[VERBOSE] {message}");
                Console.ResetColor();
            }
        }

        /// <summary>
        /// Writes info messages
        /// </summary>
        private void WriteInfo(string message)
        {
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine($"[INFO] {message}");
            Console.ResetColor();
        }

        /// <summary>
        /// Writes success messages
        /// </summary>
        private void WriteSuccess(string message)
        {
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine($"[SUCCESS] {message}");
            Console.ResetColor();
        }

        /// <summary>
        /// Writes error messages
        /// </summary>
        private void WriteError(string message)
        {
            // Errors go to standard output like every other message, not to standard error.
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine($"[ERROR] {message}");
            Console.ResetColor();
        }

        #endregion
    }
}
