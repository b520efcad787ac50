using System.ComponentModel;
using MetadataCompiler;
using Newtonsoft.Json;

namespace Dormetia.LanguageServer;

/// <summary>Defines the input parameters of the XSLT preview generation process.</summary>
/// <param name="FilteredMetadataXml"><inheritdoc cref="MetadataCompiler.XsltEditorParams.FilteredMetadataXml"/></param>
/// <param name="FullMetadataXml"><inheritdoc cref="MetadataCompiler.XsltEditorParams.FullMetadataXml"/></param>
/// <param name="XsltString"><inheritdoc cref="MetadataCompiler.XsltEditorParams.XsltString"/></param>
/// <param name="GrammarType"><inheritdoc cref="MetadataCompiler.XsltEditorParams.GrammarType"/></param>
/// <param name="FileSourcePath"><inheritdoc cref="MetadataCompiler.XsltEditorParams.FileSourcePath"/></param>
/// <param name="MaxElements"><inheritdoc cref="MetadataCompiler.XsltEditorParams.MaxElements"/></param>
public sealed record XsltEditorComputePreviewParams(
      string FilteredMetadataXml
    , string FullMetadataXml
    , string XsltString
    , string GrammarType
    , string FileSourcePath
    , [property: DefaultValue(10), JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)] int MaxElements = 10
    );
