/*
 * Defines immutable records for the language server's request parameters and edit results, plus a
 * tree snapshot that recursively copies a core tree node into plain strings, counts and child
 * arrays.
 */
using System;
using System.Linq;
using Dormetia.Core.Models;

namespace Dormetia.LanguageServer
{
    public sealed record NodeIdParams(string NodeId);
    public sealed record AddFolderParams(string FolderName);
    public sealed record AddSourceParams(string SourceName, string SourceType, bool Confirm = false);
    public sealed record AddNodeUnderFolderParams(string FolderName, string Schema, string NodeName);
    public sealed record AddNodeUnderSourceParams(string SourceName, string SourceType, string Catalog, string Schema, string NodeName);
    public sealed record EditResultDto(bool Success, string? Error = null, bool NeedsConfirmation = false);

    public sealed record TreeNodeDto(
        string Id,
        string DisplayName,
        string NodeType,
        string? FilePath,
        int ChildCount,
        string? SourceType,
        TreeNodeDto[] Children)
    {
        public static TreeNodeDto FromNode(DnAMLTreeNode n)
        {
            // A null Children collection becomes an empty array, so consumers never see null
            // children; each descendant is mapped by calling FromNode recursively.
            var kids = n.Children is null ? Array.Empty<TreeNodeDto>() : n.Children.Select(FromNode).ToArray();
            // A null Id or DisplayName becomes an empty string, and SourceType is filled only when
            // the node is a DnAMLSourceNode, otherwise null.
            return new TreeNodeDto(
                Id: n.Id ?? string.Empty,
                DisplayName: n.DisplayName ?? string.Empty,
                NodeType: n.NodeType.ToString(),
                FilePath: n.FilePath,
                ChildCount: n.ChildCount,
                SourceType: (n as DnAMLSourceNode)?.SourceType,
                Children: kids);
        }
    }
}
