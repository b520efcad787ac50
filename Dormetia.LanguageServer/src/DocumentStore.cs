using System.Collections.Concurrent;
using OmniSharp.Extensions.LanguageServer.Protocol;

namespace Dormetia.LanguageServer;

/// <summary>
/// The text of the documents the editor has open, by their URI.
/// </summary>
public sealed class DocumentStore
{
    private readonly ConcurrentDictionary<DocumentUri, string> _documents = new();

    public void Set(DocumentUri uri, string text) => _documents[uri] = text;

    public bool TryGet(DocumentUri uri, out string text) => _documents.TryGetValue(uri, out text!);

    public void Remove(DocumentUri uri) => _documents.TryRemove(uri, out _);
}
