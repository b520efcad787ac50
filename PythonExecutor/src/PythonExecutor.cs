/*
 * Runs Python source text in a separate interpreter process and returns its captured output, error
 * text, exit code, duration and interpreter path. Each Execute call finds an interpreter and
 * writes the code into a new GUID-named folder under the temp directory. It copies the local
 * modules the code imports, and their own imports, from AdditionalModuleSearchPaths into that
 * folder, then starts the interpreter there and waits up to a timeout. One overload runs the code
 * as main.py directly; the other saves it as script.py and runs a generated main.py that passes
 * parsed JSON metadata to its generate function.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using System.Linq;


namespace PythonExecutor
{
    /// <summary>
    /// Holds the result of one run; Execute fills it both after a normal exit and on timeout, where
    /// Output is empty and Error holds the timeout message.
    /// </summary>
    public class ExecutionResult
    {
        public string Output { get; set; }
        public string Error { get; set; }
        /// <summary>
        /// The interpreter's exit code; -1 marks a run that timed out.
        /// </summary>
        public int ExitCode { get; set; }
        /// <summary>
        /// Measured from just before the process starts to after it exits or times out, so folder
        /// setup and module copying are not included.
        /// </summary>
        public TimeSpan Duration { get; set; }
        /// <summary>
        /// The command or full path actually used, for example "py" or a python.exe path built from
        /// the registry.
        /// </summary>
        public string PythonPath { get; set; }
    }

    public class Executor {
        /// <summary>
        /// Preferred interpreter; it is used only if running it with --version exits with code 0
        /// during the availability check.
        /// </summary>
        public string? PythonExecutablePath { get; set; }
        /// <summary>
        /// Folders searched, in list order, for imported modules to copy next to the script;
        /// imports not found here, such as the standard library or installed packages, are left to
        /// the interpreter to resolve.
        /// </summary>
        public List<string> AdditionalModuleSearchPaths { get; } = new();

        /// <summary>
        /// Runs pythonCode as main.py. timeoutSeconds is converted to milliseconds, so 10 gives a
        /// 10000 ms wait. Throws InvalidOperationException when no interpreter is found.
        /// </summary>
        public ExecutionResult Execute(string pythonCode, bool emptyWorkFolder, int timeoutSeconds = 10)
        {
            var result = new ExecutionResult
            {
                Output = string.Empty,
                Error = string.Empty,
                ExitCode = -1,
                Duration = DateTime.UtcNow - DateTime.UtcNow,
                PythonPath = string.Empty
            };

            try
            {
                // --- Python suchen ---
                string? pythonExe = FindPythonExecutable();
                if (pythonExe == null)
                    throw new InvalidOperationException("Keine Python-Installation gefunden.");

                // --- Temporäres Arbeitsverzeichnis ---
                string workDir = Path.Combine(Path.GetTempPath(), "DormetiaPython", Guid.NewGuid().ToString("N"));
                // A fresh GUID per call keeps concurrent runs from sharing or overwriting each
                // other's files.
                Directory.CreateDirectory(workDir);

                string scriptPath = Path.Combine(workDir, "main.py");
                File.WriteAllText(scriptPath, pythonCode, Encoding.UTF8);

                // --- Imports extrahieren ---
                var imports = ExtractImportsFromPython(pythonCode);
                // Copies the imported local modules into workDir so the script can import them
                // from its own folder.
                CopyImportedModulesRecursive(imports, workDir);

                // --- sys.path prüfen ---
                EnsureSysPathAppend(scriptPath, workDir);

                // --- Prozess starten ---
                DateTime start = DateTime.UtcNow;
                using var process = new Process();
                var psi = new ProcessStartInfo
                {
                    FileName = pythonExe,
                    Arguments = $"\"{scriptPath}\"",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    RedirectStandardInput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = workDir
                };

                process.StartInfo = psi;
                process.Start();
                // Closing stdin gives the script end-of-file at once, so a call such as input()
                // fails instead of waiting until the timeout.
                process.StandardInput.Close();

                // Both streams are read asynchronously before waiting, so a script that writes a
                // lot cannot block on a full pipe while WaitForExit waits for it.
                Task<string> stdoutTask = process.StandardOutput.ReadToEndAsync();
                Task<string> stderrTask = process.StandardError.ReadToEndAsync();

                // --- Timeout-Überwachung ---
                bool exited = process.WaitForExit(timeoutSeconds * 1000);
                // On timeout the process is killed and any kill failure is ignored; the work
                // folder is left in place whatever emptyWorkFolder says.
                if (!exited)
                {
                    try { process.Kill(); } catch { }
                    return new ExecutionResult
                    {
                        Output = "",
                        Error = $"Timeout nach {timeoutSeconds}s.",
                        ExitCode = -1,
                        Duration = DateTime.UtcNow - start,
                        PythonPath = pythonExe
                    };
                }

                // --- Ergebnis sammeln ---
                result = new ExecutionResult
                {
                    Output = stdoutTask.Result.Trim(),
                    Error = stderrTask.Result.Trim(),
                    ExitCode = process.ExitCode,
                    Duration = DateTime.UtcNow - start,
                    PythonPath = pythonExe
                };
                // Deletion runs only after a normal exit; errors such as a file still being locked
                // are swallowed, so the result is still returned.
                if(emptyWorkFolder)
                {
                    try
                    {
                        Directory.Delete(workDir, recursive: true);
                    }
                    catch { }
                }
                
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return result;
        }

        /// <summary>
        /// This is the metadata variant: the caller's code must define generate(metadata), and its
        /// return value, converted by print, becomes Output. The default timeout is 15 s.
        /// </summary>
        public ExecutionResult Execute(string pythonCode, string jsonMetadata, bool emptyWorkFolder, int timeoutSeconds = 15)
        {
            var result = new ExecutionResult
            {
                Output = string.Empty,
                Error = string.Empty,
                ExitCode = -1,
                Duration = DateTime.UtcNow - DateTime.UtcNow,
                PythonPath = string.Empty
            };

            try
            {
                // 1️⃣ Python suchen
                string? pythonExe = FindPythonExecutable();
                if (pythonExe == null)
                    throw new InvalidOperationException("Keine Python-Installation gefunden.");

                // 2️⃣ Temporäres Arbeitsverzeichnis
                string workDir = Path.Combine(Path.GetTempPath(), "DormetiaPython", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(workDir);

                // 3️⃣ Script-Datei
                string scriptPath = Path.Combine(workDir, "script.py");
                // The code is stored as script.py so the wrapper can import it as the module
                // script.
                File.WriteAllText(scriptPath, pythonCode, Encoding.UTF8);

                // 4️⃣ Importe extrahieren
                var imports = ExtractImportsFromPython(pythonCode);
                CopyImportedModulesRecursive(imports, workDir);

                // 5️⃣ Wrapper-Datei vorbereiten
                string wrapperFunction =
                    "\r\nimport sys, os, json\r\n" +
                    $"sys.path.insert(0, r'{workDir}')\r\n";
                // JSON-Metadaten werden direkt in den Wrapper eingebettet

                string mainPath = Path.Combine(workDir, "main.py");
                // The generated main.py puts workDir first on sys.path and imports script, which
                // runs its top-level code. It then parses the metadata and calls generate,
                // printing the result or an empty line for None. On an exception it prints the
                // traceback to stderr and exits with code 1.
                string wrappedCode =
                    $"\r\n{wrapperFunction}\r\n" +
                    $"\r\n" +
                    $"import script\r\n" +
                    $"\r\n" +
                    $"metadata = json.loads(r'''{jsonMetadata.Replace("'", "\\u0027")}''')\r\n" +
                    $"\r\n" +
                    $"try:\r\n" +
                    $"    result = script.generate(metadata)\r\n" +
                    $"    if result is None:\r\n" +
                    $"        print('')\r\n" +
                    $"    else:\r\n" +
                    $"        print(result)\r\n" +
                    $"except Exception as e:\r\n" +
                    $"    import traceback\r\n" +
                    $"    traceback.print_exc()\r\n" +
                    $"    sys.exit(1)\r\n";

                File.WriteAllText(mainPath, wrappedCode, Encoding.UTF8);

                // 6️⃣ Prozess starten
                DateTime start = DateTime.UtcNow;

                using var process = new Process();
                var psi = new ProcessStartInfo
                {
                    FileName = pythonExe,
                    Arguments = $"\"{mainPath}\"",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    RedirectStandardInput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = workDir
                };

                process.StartInfo = psi;
                process.Start();
                process.StandardInput.Close();

                Task<string> stdoutTask = process.StandardOutput.ReadToEndAsync();
                Task<string> stderrTask = process.StandardError.ReadToEndAsync();

                // 7️⃣ Timeout überwachen
                bool exited = process.WaitForExit(timeoutSeconds * 1000);
                // A timeout here also skips the result collection and the folder cleanup below.
                if (!exited)
                {
                    try { process.Kill(); } catch { }

                    return new ExecutionResult
                    {
                        Output = "",
                        Error = $"Timeout nach {timeoutSeconds}s.",
                        ExitCode = -1,
                        Duration = DateTime.UtcNow - start,
                        PythonPath = pythonExe
                    };
                }

                // 8️⃣ Ergebnis erzeugen
                result = new ExecutionResult
                {
                    Output = stdoutTask.Result.Trim(),
                    Error = stderrTask.Result.Trim(),
                    ExitCode = process.ExitCode,
                    Duration = DateTime.UtcNow - start,
                    PythonPath = pythonExe
                };
                if(emptyWorkFolder)
                {
                    try
                    {
                        Directory.Delete(workDir, recursive: true);
                    }
                    catch { }
                }
                
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return result;
        }
        // 🔧 Sicherstellen, dass workDir immer im sys.path ist
        private void AppendSysPathIfMissing(string mainFile, string workDir)
        {
            // Prepends a block that appends workDir to sys.path unless the file text already
            // contains sys.path.append anywhere. Unlike EnsureSysPathAppend, it adds workDir at
            // the end of the path list.
            var content = File.ReadAllText(mainFile);
            if (!content.Contains("sys.path.append"))
            {
                var patch = $@"
import sys, os
if r'{workDir}' not in sys.path:
    sys.path.append(r'{workDir}')
";
                File.WriteAllText(mainFile, patch + Environment.NewLine + content, Encoding.UTF8);
            }
        }
        /// <summary>
        /// Walks the import graph breadth first. Each module name is looked up once and copied from
        /// the first search path that has it, then that module's own imports are queued. Names are
        /// compared case-insensitively, so a and A count as one.
        /// </summary>
        private void CopyImportedModulesRecursive(List<string> rootImports, string workDir)
        {
            var copied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var queue = new Queue<string>(rootImports);

            while (queue.Count > 0)
            {
                string module = queue.Dequeue();
                // A module is marked handled even when it is not found, so an unresolved name is
                // searched only once.
                if (copied.Contains(module))
                    continue;

                copied.Add(module);

                string? foundPath = null;

                foreach (var basePath in AdditionalModuleSearchPaths)
                {
                    // A plain module.py file wins over a package folder in the same search path,
                    // and the first search path holding either one wins over later paths.
                    var file = Path.Combine(basePath, module + ".py");
                    if (File.Exists(file))
                    {
                        var target = Path.Combine(workDir, module + ".py");
                        File.Copy(file, target, true);
                        foundPath = file;
                        break;
                    }

                    var dir = Path.Combine(basePath, module);
                    // A folder counts as a package only if it has __init__.py. The whole folder is
                    // copied, but its imports are read from __init__.py alone.
                    if (Directory.Exists(dir) && File.Exists(Path.Combine(dir, "__init__.py")))
                    {
                        var targetDir = Path.Combine(workDir, module);
                        CopyDirectory(dir, targetDir);
                        foundPath = Path.Combine(dir, "__init__.py");
                        break;
                    }
                }

                // Modul analysieren, wenn gefunden
                if (foundPath != null)
                {
                    // Only names imported by the found file are followed; for example, a.py
                    // containing "from b.c import d" queues b.
                    var source = File.ReadAllText(foundPath);
                    var subimports = ExtractImportsFromPython(source);
                    foreach (var sub in subimports)
                        if (!copied.Contains(sub))
                            queue.Enqueue(sub);
                }
            }
        }

        private List<string> ExtractImportsFromPython(string code)
        {
            var results = new List<string>();

            // Matches lines that start with import or from. For "import os, json" only os is
            // captured, and "from pkg.sub import x" yields pkg after the split.
            var regex = new Regex(@"^\s*(?:from|import)\s+([A-Za-z0-9_\.]+)", RegexOptions.Multiline);
            foreach (Match m in regex.Matches(code))
            {
                var moduleName = m.Groups[1].Value.Split('.')[0]; // nur Top-Level
                // Keeps the first-seen order and drops duplicates.
                if (!results.Contains(moduleName))
                    results.Add(moduleName);
            }

            return results;
        }


        // 🔹 Hilfsfunktion: benötigte Import-Dateien suchen und kopieren
        private void CopyImportedModules(List<string> imports, string workDir)
        {
            // Copies with the same lookup as CopyImportedModulesRecursive, but only one level
            // deep: the copied modules' own imports are not followed.
            foreach (var module in imports)
            {
                foreach (var basePath in AdditionalModuleSearchPaths)
                {
                    // Datei: z.B. module.py
                    var modFile = Path.Combine(basePath, module + ".py");
                    if (File.Exists(modFile))
                    {
                        var target = Path.Combine(workDir, module + ".py");
                        File.Copy(modFile, target, true);
                        break;
                    }

                    // Ordner: z.B. module/
                    var modDir = Path.Combine(basePath, module);
                    if (Directory.Exists(modDir) && File.Exists(Path.Combine(modDir, "__init__.py")))
                    {
                        var targetDir = Path.Combine(workDir, module);
                        CopyDirectory(modDir, targetDir);
                        break;
                    }
                }
            }
        }

        // 🔹 Verzeichnis rekursiv kopieren
        private void CopyDirectory(string sourceDir, string destDir)
        {
            Directory.CreateDirectory(destDir);
            foreach (var file in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
            {
                // The relative path is cut by length; for example, source C:\lib\pkg and file
                // C:\lib\pkg\sub\m.py give sub\m.py. This requires sourceDir to have no trailing
                // separator.
                var rel = file.Substring(sourceDir.Length + 1);
                var target = Path.Combine(destDir, rel);
                // Creates each subfolder before copying; existing target files are overwritten.
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file, target, true);
            }
        }

        // 🔹 sicherstellen, dass workDir im sys.path ist
        private void EnsureSysPathAppend(string mainPath, string workDir)
        {
            // Always prepends the block, even if similar lines already exist; the check inside the
            // block keeps workDir from being added twice at runtime. Inserting at index 0 lets
            // copied modules shadow same-named modules elsewhere on the path.
            var content = File.ReadAllText(mainPath);
            var patch = $@"
import sys, os
if r'{workDir}' not in sys.path:
    sys.path.insert(0, r'{workDir}')
";
            File.WriteAllText(mainPath, patch + Environment.NewLine + content, Encoding.UTF8);
        }

        // Python-Executable finden
        private string? FindPythonExecutable()
        {

            // Tries the configured path, then the py launcher, then python on PATH, then the
            // registry; each command check starts a short --version process.
            if (!string.IsNullOrEmpty(PythonExecutablePath) && IsCommandAvailable(PythonExecutablePath))
                return PythonExecutablePath;
            if (IsCommandAvailable("py"))
                return "py";

            // 2. Alternativ: python
            if (IsCommandAvailable("python"))
                return "python";

            // 3. Windows: Registry-Abfrage
            var reg = GetLatestPythonFromRegistry();
            if (reg != null)
            {
                // The registry gives an install folder, so python.exe is appended; the resulting
                // path is not checked for existence here.
                return Path.Combine(reg, "python.exe");
            }

            return null;
        }

        // prüft, ob Kommando existiert
        public bool IsCommandAvailable(string command)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = command,
                    Arguments = "--version",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using var proc = Process.Start(psi);
                // Waits at most 1500 ms. If the process is still running, reading ExitCode throws
                // InvalidOperationException, which the catch turns into false, as it does for a
                // command that cannot be started.
                proc.WaitForExit(1500);
                return proc.ExitCode == 0;
            }
            catch
            {
                return false;
            }
        }

        // 🔍 Liest die aktuell gültige Python-Version aus den Windows-Registry-Zweigen
        private string? GetLatestPythonFromRegistry()
        {
            // Both the native and the 32-bit registry views are searched.
            string[] roots =
            {
                @"SOFTWARE\Python\PythonCore",
                @"SOFTWARE\Wow6432Node\Python\PythonCore"
            };

            foreach (var root in roots)
            {
                // ➤ Zuerst HKLM prüfen (systemweit installierte Pythons)
                var latest = GetLatestVersionUnder(Registry.LocalMachine, root)
                            ?? GetLatestVersionUnder(Registry.CurrentUser, root);

                if (latest != null)
                    return latest;
            }

            return null;
        }

        private string? GetLatestVersionUnder(RegistryKey baseKey, string rootPath)
        {
            try
            {
                using var key = baseKey.OpenSubKey(rootPath);
                if (key == null)
                    return null;

                // Subkey names are sorted as versions, not as text, so 3.12 ranks above 3.9; names
                // that do not parse are dropped.
                var versions = key.GetSubKeyNames()
                    .Select(v => new
                    {
                        Name = v,
                        Version = ParseVersion(v)
                    })
                    .Where(x => x.Version != null)
                    .OrderByDescending(x => x.Version)
                    .ToList();

                if (!versions.Any())
                    return null;

                string latestKey = versions.First().Name;

                // InstallPath auslesen
                using var subKey = key.OpenSubKey($"{latestKey}\\InstallPath");
                // The default value of InstallPath is the folder. If the newest version lacks it,
                // null is returned instead of an older version, and the caller then tries the next
                // hive or root.
                string? path = subKey?.GetValue(null)?.ToString();

                return path;
            }
            catch
            {
                return null;
            }
        }

        // 🔧 Wandelt z. B. „3.12.1“ oder „3.12“ in Version um
        private Version? ParseVersion(string v)
        {
            try
            {
                // A bare major such as "3" becomes "3.0" because Version.Parse needs at least two
                // parts; a name like "3.11-32" fails to parse and yields null.
                if (!v.Contains("."))
                    v += ".0";
                return Version.Parse(v);
            }
            catch
            {
                return null;
            }
        }

    }
}
