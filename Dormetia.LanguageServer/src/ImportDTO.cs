/*
 * Defines the JSON shapes that metadata previews return: each imported object's identifier with
 * its XML.
 */
namespace Dormetia.LanguageServer;

/// <summary>One imported source/table as DnAML XML, keyed in JSON by its stable identifier.</summary>
public sealed record MetadataImportObjectDto(string Id, string Xml);

public sealed record MetadataImportResponse(bool Success, string? Error, MetadataImportObjectDto[] Objects);
