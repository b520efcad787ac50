/*
 * Formats Python source by running the external black or autopep8 command on a temporary copy.
 * DoFormat writes the code to a file in a fresh temp folder, dispatches on the configured tool,
 * and reads the rewritten file back only when the process reports success. A timeout, a non-zero
 * exit or an exception yields the input unchanged. Deletion of the temp folder is attempted in
 * every case.
 */
using System.Diagnostics;
using System.IO;
using System.Text;

using Utilities.Logging;

namespace Utilities
{
    public class PythonFormatter
    {
        private readonly PythonFormatterTool _tool;
        private readonly int _lineLength;
        private readonly int _timeoutMs;

        public PythonFormatter(PythonFormatterTool tool = PythonFormatterTool.Black,
                               int lineLength = 88,
                               int timeoutMs = 10000)
        {
            _tool = tool;
            _lineLength = lineLength;
            // Timeouts below one second are raised to 1000 ms; the line length is passed on
            // unchecked.
            _timeoutMs = Math.Max(1000, timeoutMs);
        }

        public string DoFormat(string pythonCode)
        {
            if (string.IsNullOrWhiteSpace(pythonCode))
                return pythonCode;

            // A GUID-named folder per call keeps concurrent calls from sharing the same code.py.
            var tempDir = Path.Combine(Path.GetTempPath(), "pyfmt_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);
            var filePath = Path.Combine(tempDir, "code.py");

            try
            {
                // Written as UTF-8 without a byte-order mark; the result is read back as UTF-8
                // below.
                File.WriteAllText(filePath, pythonCode, new UTF8Encoding(false));

                // Both tools rewrite the file in place: black does so by default, and autopep8
                // does so via --in-place. An unlisted tool value yields false, so the input comes
                // back unchanged.
                var ok = _tool switch
                {
                    PythonFormatterTool.Black => RunBlack(filePath),
                    PythonFormatterTool.AutoPep8 => RunAutoPep8(filePath),
                    _ => false
                };

                if (!ok) return pythonCode;

                return File.ReadAllText(filePath, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                Utilities.Logging.LogHelper.Debug("Fehler beim Python-Formatieren: " + ex.Message);
                return pythonCode;
            }
            finally
            {
                // Cleanup errors are swallowed so they cannot replace the formatted result or the
                // original.
                try { Directory.Delete(tempDir, recursive: true); } catch { }
            }
        }

        private bool RunBlack(string filePath)
        {
            var exe = "black";
            var args = $"--quiet --line-length {_lineLength} \"{filePath}\"";
            return RunProcess(exe, args);
        }

        private bool RunAutoPep8(string filePath)
        {
            var exe = "autopep8";
            var args = $"--in-place --max-line-length {_lineLength} \"{filePath}\"";
            return RunProcess(exe, args);
        }

        private bool RunProcess(string exe, string args)
        {
            try
            {
                using var p = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = exe,
                        Arguments = args,
                        RedirectStandardError = true,
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    }
                };

                if (!p.Start()) return false;

                // Waits at most _timeoutMs. On timeout the process is killed on a best-effort
                // basis and the call counts as failed.
                if (!p.WaitForExit(_timeoutMs))
                {
                    try { p.Kill(); } catch { }
                    LogHelper.Debug("Formatter-Timeout: " + exe + " " + args);
                    return false;
                }

                // stderr is read only after exit, solely for the log message.
                var stderr = p.StandardError.ReadToEnd();

                if (p.ExitCode != 0)
                {
                    LogHelper.Debug($"Formatter-Fehler ({exe}): ExitCode={p.ExitCode}, Fehler={stderr}");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Start throws when the executable cannot be found, for example when it is not on
                // PATH.
                LogHelper.Debug("Formatter-Aufruf fehlgeschlagen (" + exe + "): " + ex.Message);
                return false;
            }
        }
    }
}
