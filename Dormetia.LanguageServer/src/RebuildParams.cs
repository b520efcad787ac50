namespace Dormetia.LanguageServer;

/// <summary>Parameters of the full tree request; rebuild=true forces a rebuild of the tree.</summary>
public sealed record RebuildParams(bool Rebuild = false);
