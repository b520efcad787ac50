using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Dormetia.Core.Models;
using MetadataCompiler;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using PythonExecutor;
using Utilities;

namespace Dormetia.Core.Services
{
    /// <summary>
    /// Result of a pyx preview computation.
    /// </summary>
    public class PyxPreviewResult
    {
        public string PreviewContent { get; set; } = string.Empty;
        public string ErrorContent { get; set; } = string.Empty;
        public string PreviewMetadataContent { get; set; } = string.Empty;
    }
    /// <summary>
    /// UI‑agnostic service that supports the creation and manipulation of pyx forms.
    /// </summary>
    public static class PyxFormEditorService
    {
        /// <summary>
        /// These instances are shared by every call, because all members of the class are static.
        /// </summary>
        private static readonly XmlTransformation _xmlt = new XmlTransformation();
        private static readonly XmlFormatter _xmlFormatter = new XmlFormatter();
        private static readonly PythonFormatter _pyFormatter = new PythonFormatter();

        /// <summary>Returns all supported MetadataCompiler grammar types as strings.</summary>
        public static List<string> GetSupportedGrammarTypes()
            => Enum.GetValues(typeof(SupportedGrammarType))
                   .Cast<SupportedGrammarType>()
                   .Select(g => g.ToString())
                   .ToList();

        /// <summary>Returns all supported encodings as strings.</summary>
        public static List<string> GetSupportedEncodings()
            => Enum.GetValues(typeof(FileHelper.SupportedEncoding))
                   .Cast<FileHelper.SupportedEncoding>()
                   .Select(e => e.ToString())
                   .ToList();

        /// <summary>Creates a new PyxEditor with a default python skeleton.</summary>
        public static PyxEditor CreateDefault(string defaultEncoding, string defaultGrammarType)
            => new PyxEditor
            {
                PyString = "def generate(metadata: dict) -> str:" + Environment.NewLine +
                                  "    \"\"\"Generiert Code und gibt ihn als String zurück\"\"\"",
                OutputEncoding = defaultEncoding,
                GrammarType = defaultGrammarType,
            };

        /// <summary>
        /// Deserializes a JSON string into a <see cref="PyxEditor"/> model.
        /// Returns a default editor on null, empty or invalid JSON.
        /// </summary>
        public static PyxEditor ReadEditor(string? jsonContent)
        {
            // Whitespace, null, a JSON "null" literal and malformed JSON all produce a fresh
            // default editor.
            if (string.IsNullOrWhiteSpace(jsonContent))
                return new PyxEditor();

            try
            {
                return JsonConvert.DeserializeObject<PyxEditor>(jsonContent) ?? new PyxEditor();
            }
            catch (JsonException)
            {
                return new PyxEditor();
            }
        }

        /// <summary>Serializes a <see cref="PyxEditor"/> model to a JSON string.</summary>
        public static string WriteEditor(PyxEditor editor)
            => JsonConvert.SerializeObject(editor, Newtonsoft.Json.Formatting.Indented, new JsonSerializerSettings
            {
                ContractResolver = new DefaultContractResolver
                {
                    NamingStrategy = new CamelCaseNamingStrategy
                    {
                        ProcessDictionaryKeys = true,
                        OverrideSpecifiedNames = true,
                    },
                },
            });

        /// <summary>Reads a <see cref="PyxEditor"/> from a file path.</summary>
        public static PyxEditor ReadEditorFromFile(string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                return new PyxEditor();

            return ReadEditor(File.ReadAllText(filePath));
        }

        /// <summary>Writes a <see cref="PyxEditor"/> to a file path.</summary>
        public static void WriteEditorToFile(string filePath, PyxEditor editor)
            => File.WriteAllText(filePath, WriteEditor(editor));

        /// <summary>
        /// Formats a Python source string using <see cref="PythonFormatter"/>.
        /// Returns the original string unchanged on empty input.
        /// </summary>
        public static string FormatPython(string pyString)
        {
            // A null input returns an empty string instead of null.
            if (string.IsNullOrEmpty(pyString)) return pyString ?? string.Empty;
            return _pyFormatter.DoFormat(pyString);
        }

        /// <summary>
        /// Filters an XML metadata string using an XPath expression.
        /// Returns an empty string on null/empty input.
        /// </summary>
        public static string FilterMetadata(string metadataXml, string xpath)
        {
            if (string.IsNullOrEmpty(metadataXml) || string.IsNullOrEmpty(xpath))
                return string.Empty;
            return _xmlt.FilterXmlWithXPath(metadataXml, xpath);
        }

        /// <summary>
        /// Formats an XML string for display using <see cref="XmlFormatter"/>, element by element.
        /// Returns the original string unchanged on empty input or when no elements are found;
        /// formats the whole string when it cannot be split into elements.
        /// </summary>
        public static string FormatMetadataForDisplay(string? xmlContent)
        {
            if (string.IsNullOrWhiteSpace(xmlContent)) return xmlContent ?? string.Empty;
            
            List<string> list;
            try
            {
                // If splitting throws, the whole string is formatted as one piece instead.
                list = _xmlt.ConvertXmlStringToXmlStringList(xmlContent, null)!;
            }
            catch
            {
                return _xmlFormatter.DoFormat(xmlContent);
            }
            
            // A null or empty split result returns the input unformatted.
            if (list == null || list.Count == 0)
                return xmlContent;

            // add a line between each element
            return string.Join(Environment.NewLine + Environment.NewLine, list.Select(r => _xmlFormatter.DoFormat(r)));
        }
        /// <summary>
        /// Resolves a <c>pyFilename</c> to an absolute path.
        /// Absolute paths are returned as-is; relative paths are joined with the folder
        /// that contains <paramref name="fileSourcePath"/>, falling back to the current
        /// working directory.
        /// </summary>
        private static string? ResolvePyFilePath(string? pyFilename, string? fileSourcePath)
        {
            if (string.IsNullOrWhiteSpace(pyFilename)) return null;

            // A rooted path is returned unnormalized and is not checked for existence here.
            if (Path.IsPathRooted(pyFilename)) return pyFilename;

            string? dir = !string.IsNullOrEmpty(fileSourcePath)
                ? Path.GetDirectoryName(fileSourcePath)
                : null;
            // Falls back to the process working directory when no source path is given or it has
            // no directory part.
            dir ??= Directory.GetCurrentDirectory();

            return Path.GetFullPath(Path.Combine(dir, pyFilename));
        }
        /// <summary>
        /// Returns <c>true</c> when a non-empty <paramref name="pyFilename"/> resolves to an
        /// existing file on disk. Relative paths are resolved against the directory of
        /// <paramref name="fileSourcePath"/>.
        /// </summary>
        public static bool IsPyScriptFileValid(string? pyFilename, string? fileSourcePath)
        {
            string? resolved = ResolvePyFilePath(pyFilename, fileSourcePath);
            return resolved != null && File.Exists(resolved);
        }

        private static string ResolveScript(string? pyString, string? pyFilename, string? fileSourcePath)
            => ResolveScriptForBuild(pyString, pyFilename, fileSourcePath);

        /// <summary>
        /// Returns the content of the resolved script file when it exists, otherwise
        /// <paramref name="pyString"/>. Used by the build pipeline.
        /// </summary>
        public static string ResolveScriptForBuild(string? pyString, string? pyFilename, string? fileSourcePath)
        {
            // A script file that exists takes precedence over the inline pyString; otherwise the
            // inline text is used, or an empty string if that is null too.
            string? resolved = ResolvePyFilePath(pyFilename, fileSourcePath);
            if (resolved != null && File.Exists(resolved))
                return File.ReadAllText(resolved);
            return pyString ?? string.Empty;
        }
        /// <summary>
        /// Returns all top-level directories within <paramref name="mainSolutionPath"/> that
        /// directly contain at least one <c>*.py</c> file, excluding the chat and sources folders.
        /// These directories are added to <see cref="PythonExecutor.Executor.AdditionalModuleSearchPaths"/>
        /// so Python scripts in any project folder can import modules from sibling project folders.
        /// </summary>
        public static List<string> GetFolderListWithPythonInside(string? mainSolutionPath)
        {
            var result = new List<string>();
            if (string.IsNullOrEmpty(mainSolutionPath) || !Directory.Exists(mainSolutionPath))
                return result;

            foreach (var folder in Directory.GetDirectories(mainSolutionPath))
            {
                // Exclude the chat and sources folders
                var dirInfo = new DirectoryInfo(folder);
                // Both names are compared case-insensitively; only direct subfolders are examined,
                // not deeper levels.
                if (dirInfo.Name.Equals("DormetiaChats",
                                        StringComparison.OrdinalIgnoreCase) ||
                    dirInfo.Name.Equals("Sources",
                                        StringComparison.OrdinalIgnoreCase))
                    continue;

                if (Directory.GetFiles(folder, "*.py", SearchOption.TopDirectoryOnly).Length > 0)
                    result.Add(folder);
            }

            return result;
        }
        /// <summary>
        /// Computes the generated code preview and metadata preview synchronously.
        /// Returns an empty <see cref="PyxPreviewResult"/> when <paramref name="filteredMetadataXml"/>
        /// is null or empty.
        /// </summary>
        public static PyxPreviewResult ComputePreview(
            string? filteredMetadataXml,
            string? fullMetadataXml,
            string? pyString,
            string? pyFilename,
            string? grammarTypeName,
            string? fileSourcePath,
            string? mainSolutionPath,
            string? pythonExecutablePath,
            bool emptyWorkFolder,
            int maxElements)
        {
            var result = new PyxPreviewResult();

            if (string.IsNullOrEmpty(filteredMetadataXml)) return result;

            // Each top-level element becomes one script run, with its own JSON input.
            var metaList = _xmlt.ConvertXmlStringToXmlStringList(filteredMetadataXml, null);
            if (metaList == null || metaList.Count == 0) return result;

            var script = ResolveScript(pyString, pyFilename, fileSourcePath);
            var executor = new Executor { PythonExecutablePath = pythonExecutablePath! };
            foreach (var dir in GetFolderListWithPythonInside(mainSolutionPath))
                executor.AdditionalModuleSearchPaths.Add(dir);
            // The parse result is ignored; an unknown or null name leaves grammar at the enum's
            // default value.
            Enum.TryParse<SupportedGrammarType>(grammarTypeName, out var grammar);

            // count is 1-based and is checked after each element, so at most maxElements runs
            // happen; a maxElements of 0 or less still allows one run.
            int count = 1;
            foreach (var metaString in metaList)
            {
                string json = _xmlt.ConvertXmlStringToJsonString(metaString);
                
                ExecutionResult? execResult;
                try
                {
                    execResult = executor.Execute(script, json, emptyWorkFolder);
                }
                catch (Exception ex)
                {
                    result.ErrorContent += ex.Message + Environment.NewLine;
                    // A thrown execution still counts toward maxElements, the same as a completed
                    // run.
                    if (count >= maxElements) break;
                    count++;
                    continue;
                }

                if (execResult != null)
                {
                    // A zero exit code appends stdout to the preview; any other code appends
                    // stderr to the errors.
                    if (execResult.ExitCode == 0)
                    {
                        result.PreviewContent += execResult.Output + Environment.NewLine;
                    }
                    else
                    {
                        result.ErrorContent += execResult.Error + Environment.NewLine;
                    }
                }

                if (count >= maxElements) break;
                count++;
            }

            // Metadata is compiled only when there is output and a grammar other than None was
            // chosen.
            if (!string.IsNullOrEmpty(result.PreviewContent)
                && grammar != SupportedGrammarType.None)
            {
                string sourceName = string.Empty;
                if (!string.IsNullOrEmpty(fileSourcePath))
                {
                    // The source name is the name of the folder that contains the source file, for
                    // example Sources\Ora1\x.pyx gives Ora1.
                    var parent = new FileInfo(fileSourcePath).DirectoryName;
                    if (!string.IsNullOrEmpty(parent))
                        sourceName = new DirectoryInfo(parent).Name;
                }

                XmlDocument? currentXml = null;
                if (!string.IsNullOrWhiteSpace(fullMetadataXml))
                    currentXml = _xmlt.GetXmlDocument(fullMetadataXml);

                // The same name is passed for both of the compiler's name arguments.
                var mc = new MetadataCompiler.MetadataCompiler(result.PreviewContent, grammar, sourceName, sourceName, currentXml);
                try
                {
                    result.PreviewMetadataContent = mc.GetMetadataAsXmlString();
                    result.ErrorContent += mc.Error;
                }
                catch (Exception)
                {
                    result.ErrorContent += mc.Error;
                }
            }

            return result;
        }
    }
}
