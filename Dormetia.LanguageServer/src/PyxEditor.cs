/*
 * Request and result records for two editor operations: reformatting metadata XML, and computing a
 * preview from metadata, a Python string and file paths. Each result carries an error string.
 */
using System.ComponentModel;
using System.Text.Json;
using Newtonsoft.Json;
using OmniSharp.Extensions.LanguageServer.Protocol.Server;
using OmniSharp.Extensions.LanguageServer.Server;
using NLog;
using NLog.Targets;

namespace Dormetia.LanguageServer;

public sealed record PyxEditorFormatMetadataParams(string XmlContent);
public sealed record PyxEditorMetadataResult(string XmlContent, string Error);

/// <summary>
/// When the incoming JSON omits EmptyWorkFolder or MaxElements, Newtonsoft's Populate handling
/// fills in the DefaultValue, which gives true and 10.
/// </summary>
public sealed record PyxEditorComputePreviewParams(
    string FilteredMetadataXml,
    string FullMetadataXml,
    string PyString,
    string PyFilename,
    string GrammarType,
    string FileSourcePath,
    string PythonExecutablePath,
    [property: DefaultValue(true), JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)] bool EmptyWorkFolder = true,
    [property: DefaultValue(10), JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)] int MaxElements = 10
);
public sealed record PyxEditorPreviewResult(string PreviewContent, string ErrorContent, string PreviewMetadataContent, string Error);
