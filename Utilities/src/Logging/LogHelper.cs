using NLog;
using NLog.Config;
using NLog.Targets;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Xml;

namespace Utilities.Logging
{
    /// <summary>
    /// Helper class for logging using the NLog library.
    /// Provides methods to log messages at various log levels (Info, Debug, Warn, Error, Fatal)
    /// and to configure the minimum log level dynamically and persist it to the configuration file.
    /// </summary>
    public static class LogHelper
    {
        /// <summary>
        /// Logger instance for the current class, initialized by NLog.
        /// </summary>
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Reference to the LogFactory used by NLog for logger management.
        /// </summary>
        private static readonly LogFactory _logFactory = LogManager.LogFactory;

        /// <summary>
        /// Logs a debug message with caller context information.
        /// </summary>
        /// <param name="message">The message to log.</param>
        /// <param name="method">The name of the calling method (automatically provided).</param>
        /// <param name="file">The full path of the source file (automatically provided).</param>
        /// <param name="line">The line number in the source file (automatically provided).</param>
        public static void Debug(string message,
            [CallerMemberName] string method = "",
            [CallerFilePath] string file = "",
            [CallerLineNumber] int line = 0)
        {
            // Caller context is always prefixed here, so a debug line reads like "[Worker.Run
            // (Line 42)] message".
            _logger.Debug(FormatMessage(message, method, file, line));
        }

        /// <summary>
        /// Logs an informational message with caller context information.
        /// </summary>
        /// <param name="message">The message to log.</param>
        /// <param name="method">The name of the calling method (automatically provided).</param>
        /// <param name="file">The full path of the source file (automatically provided).</param>
        /// <param name="line">The line number in the source file (automatically provided).</param>
        /// <param name="printOnlyMessage">If true, logs only the message without caller context (default:true).</param>
        public static void Info(string message,
            [CallerMemberName] string method = "",
            [CallerFilePath] string file = "",
            [CallerLineNumber] int line = 0,
            bool printOnlyMessage = true)
        {
            // Unlike the other levels, Info drops caller context by default; callers must pass
            // printOnlyMessage false to get the file, method and line prefix.
            _logger.Info(FormatMessage(message, method, file, line, printOnlyMessage));
        }

        /// <summary>
        /// Logs a warning message with caller context information.
        /// </summary>
        /// <param name="message">The message to log.</param>
        /// <param name="method">The name of the calling method (automatically provided).</param>
        /// <param name="file">The full path of the source file (automatically provided).</param>
        /// <param name="line">The line number in the source file (automatically provided).</param>
        public static void Warn(string message,
            [CallerMemberName] string method = "",
            [CallerFilePath] string file = "",
            [CallerLineNumber] int line = 0)
        {
            _logger.Warn(FormatMessage(message, method, file, line));
        }

        /// <summary>
        /// Logs an error message along with an exception (optional) and caller context information.
        /// </summary>
        /// <param name="ex">Exception to log (optional).</param>
        /// <param name="method">The name of the calling method (automatically provided).</param>
        /// <param name="file">The full path of the source file (automatically provided).</param>
        /// <param name="line">The line number in the source file (automatically provided).</param>
        public static void Error(Exception? ex = null,
            [CallerMemberName] string method = "",
            [CallerFilePath] string file = "",
            [CallerLineNumber] int line = 0)
        {
            // Error takes no message argument, so every error entry carries this fixed text and
            // the detail comes only from the exception, which may be null.
            const string message = $"An error has occurred";
            _logger.Error(ex, FormatMessage(message, method, file, line));
        }

        /// <summary>
        /// Logs a fatal error message along with an exception (optional) and caller context information.
        /// </summary>
        /// <param name="message">The message to log.</param>
        /// <param name="ex">Exception to log (optional).</param>
        /// <param name="method">The name of the calling method (automatically provided).</param>
        /// <param name="file">The full path of the source file (automatically provided).</param>
        /// <param name="line">The line number in the source file (automatically provided).</param>
        public static void Fatal(string message,
            Exception? ex = null,
            [CallerMemberName] string method = "",
            [CallerFilePath] string file = "",
            [CallerLineNumber] int line = 0)
        {
            // The exception goes to NLog separately from the text, so layouts can render its stack
            // trace on their own.
            _logger.Fatal(ex, FormatMessage(message, method, file, line));
        }

        /// <summary>
        /// Sets the minimum log level dynamically based on a string representation.
        /// </summary>
        /// <param name="level">The desired log level as a string (e.g., "Debug", "Info").</param>
        public static void SetMinLogLevel(string level)
        {
            LogLevel? logLevel;
            try
            {
                // FromString throws ArgumentException for names it does not recognise; other
                // failures, such as a null level, are not caught here.
                logLevel = LogLevel.FromString(level);
            }
            catch (ArgumentException)
            {
                logLevel = null;
            }
            // An unrecognised level never aborts the call; it falls back to Info, and Info is what
            // gets written to the file.
            if (logLevel != null)
            {
                SetMinLogLevel(logLevel);
                // The caller's original string is saved, not a normalised name, so the file keeps
                // whatever casing was passed in.
                SaveLogLevel(level);
            }
            else
            {
                SetMinLogLevel(LogLevel.Info);
                SaveLogLevel("Info");
            }
        }

        /// <summary>
        /// Sets the minimum log level dynamically across all logging rules.
        /// </summary>
        /// <param name="level">The desired log level enum value.</param>
        private static void SetMinLogLevel(LogLevel level)
        {
            var config = _logFactory.Configuration;
            if (config != null)
            {
                // Every rule is widened, including rules that were meant to be narrower than the
                // catch-all one.
                foreach (var rule in config.LoggingRules)
                {
                    // This enables levels from the new minimum up to Fatal and disables every
                    // level below it, so both lowering and raising the minimum take effect.
                    rule.SetLoggingLevels(level, LogLevel.Fatal);
                }
                // Loggers that already exist cache their enabled levels, so without this
                // reconfigure they would ignore the changed rules.
                _logFactory.ReconfigExistingLoggers();
            }
        }

        /// <summary>
        /// Formats a log message by prefixing it with the caller context.
        /// </summary>
        /// <param name="message">Original log message.</param>
        /// <param name="method">The name of the calling method.</param>
        /// <param name="file">The full path of the source file.</param>
        /// <param name="line">The line number in the source file.</param>
        /// <param name="printOnlyMessage">If true, returns only the message without caller context.</param>
        /// <returns>The formatted log message.</returns>
        private static string FormatMessage(string message, string method, string file, int line, bool printOnlyMessage = false)
        {
            var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(file);

            if (printOnlyMessage)
            {
                // Under printOnlyMessage a null message becomes an empty string; the prefixed form
                // leaves a null message blank after the bracket.
                return message ?? "";
            }

            return $"[{fileNameWithoutExtension}.{method} (Line {line})] {message}";
        }

        /// <summary>
        /// Saves the new log level to the 'nlog.config' file.
        /// </summary>
        /// <param name="newLevel">The new log level to set.</param>
        public static void SaveLogLevel(string newLevel)
        {
            // The file is read from the application base directory, not the working directory, so
            // it must be deployed beside the binaries.
            const string configFileName = "nlog.config";
            string configFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, configFileName);

            if (!File.Exists(configFilePath))
            {
                // A missing file is skipped silently, and the log line below is skipped with it;
                // the in-memory level still changes.
                return;
            }

            XmlDocument doc = new XmlDocument();
            doc.Load(configFilePath);

            // Define the namespace manager to handle the XML namespace
            XmlNamespaceManager nsMgr = new XmlNamespaceManager(doc.NameTable);
            // Without registering the NLog schema namespace, the XPath would match nothing in a
            // config that declares it as the default namespace.
            nsMgr.AddNamespace("n", "http://www.nlog-project.org/schemas/NLog.xsd");

            // XPath to select the 'minlevel' attribute in the 'logger' element where name="*"
            XmlNode? minLevelAttr = doc.SelectSingleNode("//n:logger[@name='*']/@minlevel", nsMgr);

            // Only the catch-all logger rule with an existing minlevel attribute is rewritten; if
            // there is none, the file stays unchanged but the message below is still logged.
            if (minLevelAttr != null)
            {
                minLevelAttr.Value = newLevel;
                doc.Save(configFilePath);
            }

            // This goes through Info with the default printOnlyMessage, so it has no caller prefix
            // and is dropped when the new minimum is above Info.
            Info("new LogLevel:" + newLevel);
        }
    }
}
