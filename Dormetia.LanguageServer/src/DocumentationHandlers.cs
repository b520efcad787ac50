/*
 * Registers three custom JSON-RPC requests that each build a documentation generator from the
 * repository's composed metadata XML. The first returns HTML, the second a single Markdown string,
 * and the third five Markdown sections. All three share CreateGenerator, which returns either a
 * generator or an error text. A null generator is turned into empty strings, so a client always
 * gets a result object, with any error text in Error.
 */
using System.Xml;
using MetadataCompiler;
using OmniSharp.Extensions.LanguageServer.Server;

namespace Dormetia.LanguageServer;

/// <summary>
/// REQUEST params for the documentation extension methods.
/// </summary>
public sealed record DocumentationParams(bool ForceRegenerate = false, bool IsDarkTheme = false);

/// <summary>
/// Error stays null both when generation succeeded and when the composed metadata was empty.
/// </summary>
public sealed record DocumentationHtmlResult(string Html, string? Error);
public sealed record DocumentationMarkdownResult(string Markdown, string? Error);
public sealed record DocumentationMarkdownMultiResult(string Overview, string Business, string Technical, string Governance, string Glossary, string? Error);

/// <summary>
/// Extension REQUESTS (not text sync): on-demand documentation generation
/// from the metadata composed via the repository service.
/// </summary>
internal static class DocumentationHandlers
{
    public static void Register(LanguageServerOptions options, WorkspaceContext workspace)
    {
        options
            .OnRequest<DocumentationParams, DocumentationHtmlResult>(
                "dormetia/generateDocumentationHtml",
                async (request, _) =>
                {
                    // A null request falls back to no forced regeneration and the light theme.
                    var (generator, error) = await CreateGenerator(workspace, request?.ForceRegenerate ?? false, request?.IsDarkTheme ?? false);
                    return new DocumentationHtmlResult(generator?.GenerateHTML() ?? string.Empty, error);
                })
            .OnRequest<DocumentationParams, DocumentationMarkdownResult>(
                "dormetia/generateDocumentationMarkdown",
                async (request, _) =>
                {
                    var (generator, error) = await CreateGenerator(workspace, request?.ForceRegenerate ?? false, request?.IsDarkTheme ?? false);
                    return new DocumentationMarkdownResult(generator?.GenerateMarkdown() ?? string.Empty, error);
                })
            .OnRequest<DocumentationParams, DocumentationMarkdownMultiResult>(
                "dormetia/generateDocumentationMarkdownMulti",
                async (request, _) =>
                {
                    var (generator, error) = await CreateGenerator(workspace, request?.ForceRegenerate ?? false, request?.IsDarkTheme ?? false);
                    // Without a generator, all five sections are empty and the error is passed
                    // through, which may be null when the metadata was empty.
                    return generator is null
                        ? new DocumentationMarkdownMultiResult(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, error)
                        : new DocumentationMarkdownMultiResult(
                            generator.GenerateMarkdownOverview(),
                            generator.GenerateMarkdownBusiness(),
                            generator.GenerateMarkdownTechnical(),
                            generator.GenerateMarkdownGovernance(),
                            generator.GenerateMarkdownGlossary(),
                            error);
                });
    }

    private static async Task<(DnAMLDocumentationGenerator? Generator, string? Error)> CreateGenerator(
        WorkspaceContext workspace, bool forceRegenerate, bool isDarkTheme)
    {
        // Without a repository, the request answers with a message instead of throwing.
        if (workspace.Repository is not { } repo)
        {
            return (null, "No solution is open (DORMETIA_SOLUTION_PATH not set).");
        }

        // forceRegenerate is forwarded unchanged to the repository's composition call.
        var (metadataXml, error) = await repo.ComposeMetadataXmlAsync(forceRegenerate: forceRegenerate);
        if (!string.IsNullOrWhiteSpace(error)) return (null, error);
        // Empty metadata yields neither a generator nor an error, so clients get empty output with
        // Error null.
        if (string.IsNullOrWhiteSpace(metadataXml)) return (null, null);

        var xmlDoc = new XmlDocument();
        // LoadXml throws XmlException on malformed text, and nothing in this method catches it.
        xmlDoc.LoadXml(metadataXml);

        // Trailing separators are trimmed first because Path.GetFileName returns an empty string
        // for a path ending in one. For example, "/repo/Shop/" becomes "/repo/Shop", giving
        // "Shop".
        var solutionName = string.IsNullOrEmpty(workspace.SolutionPath)
            ? string.Empty
            : Path.GetFileName(workspace.SolutionPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

        var generator = new DnAMLDocumentationGenerator(solutionName, xmlDoc, new Dictionary<string, string>(), isDarkTheme);
        return (generator, null);
    }
}
