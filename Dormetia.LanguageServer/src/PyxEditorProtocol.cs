/*
 * Defines payload records for custom pyxEditor JSON-RPC messages; attributes bind each record to
 * its method name and direction so OmniSharp can map a message of that name to the record's
 * fields.
 */
using OmniSharp.Extensions.JsonRpc;

#nullable enable

namespace Dormetia.LanguageServer;

/// <summary>
/// Parallel lets these messages be processed concurrently rather than queued serially, so handlers
/// cannot rely on the order in which they arrive.
/// </summary>
[Parallel]
[Method("pyxEditor/getContent", Direction.ClientToServer)]
public sealed record PyxEditorContentParams(string Content);

/// <summary>
/// This is the only message here that goes from server to client; all the others go from client to
/// server.
/// </summary>
[Parallel]
[Method("pyxEditor/getContentResult", Direction.ServerToClient)]
public sealed record PyxEditorContentResult(string Content);

[Parallel]
[Method("pyxEditor/applyProperties", Direction.ClientToServer)]
public sealed record PyxEditorApplyPropertiesParams(string Content, string XPathString, string PyString,
    string GrammarType, string OutputEncoding, string FilenameOrXPath, bool FilenameAsXPath,
    string CopyOutputToExtraFolder, bool ExtraFolderAsXPath, string PyFilename);

[Parallel]
[Method("pyxEditor/writeScript", Direction.ClientToServer)]
public sealed record PyxEditorWriteScriptParams(string FilePath, string PyString);

[Parallel]
[Method("pyxEditor/writeProperties", Direction.ClientToServer)]
public sealed record PyxEditorWritePropertiesParams(string FilePath, string XPathString, string GrammarType,
    string OutputEncoding, string FilenameOrXPath, bool FilenameAsXPath, string CopyOutputToExtraFolder,
    bool ExtraFolderAsXPath, string PyFilename);

/// <summary>
/// ForceRegenerate is false unless the sender sets it.
/// </summary>
[Parallel]
[Method("pyxEditor/updateMetadata", Direction.ClientToServer)]
public sealed record PyxEditorUpdateMetadataParams(bool ForceRegenerate = false);

[Parallel]
[Method("pyxEditor/filterMetadata", Direction.ClientToServer)]
public sealed record PyxEditorFilterMetadataParams(string MetadataXml, string XPathString);
