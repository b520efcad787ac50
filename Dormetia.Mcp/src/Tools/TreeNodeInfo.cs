/*
 * Turns a DnAMLTreeNode and its whole subtree into immutable records, swapping a null Id or
 * DisplayName for an empty string and null Children for an empty list, and storing NodeType as
 * text.
 */
using Dormetia.Core.Models;
using System.Collections.Generic;
using System.Linq;

namespace Dormetia.Mcp.Tools;

public sealed record TreeNodeInfo(
    string Id,
    string DisplayName,
    string NodeType,
    string FilePath,
    int ChildCount,
    IReadOnlyList<TreeNodeInfo> Children)
{
    /// <summary>
    /// Recurses once per tree level through Select(FromNode); ChildCount is copied as given, not
    /// counted from Children.
    /// </summary>
    public static TreeNodeInfo FromNode(DnAMLTreeNode n) =>
        new(
            Id: n.Id ?? string.Empty,
            DisplayName: n.DisplayName ?? string.Empty,
            NodeType: n.NodeType.ToString(),
            FilePath: n.FilePath,
            ChildCount: n.ChildCount,
            Children: n.Children?.Select(FromNode).ToList() ?? new List<TreeNodeInfo>()
        );
}
