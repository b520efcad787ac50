/*
 * Registers the custom repository requests on the language server: one returns the tree of
 * folders, sources and objects as DTOs, and the others add or delete nodes. Each handler reads
 * workspace.Repository when its request arrives, and answers with an empty tree or a failed
 * EditResultDto while no solution is open. Write handlers go through RunEdit, AddSource or
 * DeleteTypedNode, which refresh the repository index only after a change succeeds. All work runs
 * synchronously and is wrapped in Task.FromResult.
 */
using Dormetia.Core.Models;
using Dormetia.Core.Services;
using OmniSharp.Extensions.LanguageServer.Server;

namespace Dormetia.LanguageServer;

internal static class TreeOpsHandlers
{
    /// <summary>
    /// Must run while the options are being built. Because the lambdas capture workspace rather
    /// than its repository, a solution opened later is seen by subsequent requests.
    /// </summary>
    public static void Register(LanguageServerOptions options, WorkspaceContext workspace)
    {
        options
            .OnRequest<RebuildParams, TreeNodeDto[]>("dormetia/repositoryGetTree",
                (request, _) =>
                {
                    // A missing params object is read as Rebuild=false, so the existing tree is
                    // used without a rebuild.
                    DnAMLRepositoryDataService? repo = workspace.Repository;
                    if (repo == null) return Task.FromResult(Array.Empty<TreeNodeDto>());

                    // The synthetic "Objects" container node is left out of the serialized tree.
                    TreeNodeDto[] result = repo.GetTree(request?.Rebuild ?? false)
                        .Where(n => !string.Equals(n.Id, "Objects",
                            StringComparison.OrdinalIgnoreCase))
                        .Select(TreeNodeDto.FromNode)
                        .ToArray();
                    return Task.FromResult(result);
                });

        // --- Write operations: each mutates the repository via
        // DnAMLRepositoryDataService and then refreshes the index. ---

        options.OnRequest<AddFolderParams, EditResultDto>("dormetia/repositoryAddFolder",
            (request, _) => Task.FromResult(
                RunEdit(workspace, () => workspace.Repository!.CreateFolderAsync(request.FolderName.Trim()),
                    $"Folder '{request.FolderName}' already exists or could not be created.")));

        // Handled by AddSource rather than RunEdit because an existing source name needs a
        // confirmation round trip with the client.
        options.OnRequest<AddSourceParams, EditResultDto>("dormetia/repositoryAddSource",
            (request, _) => Task.FromResult(AddSource(workspace, request)));

        // Schema is optional and becomes an empty string, while FolderName and NodeName are
        // trimmed directly and so must be present; the failure text quotes the untrimmed names.
        options.OnRequest<AddNodeUnderFolderParams, EditResultDto>("dormetia/repositoryAddNodeUnderFolder",
            (request, _) => Task.FromResult(
                RunEdit(workspace,
                    () => workspace.Repository!.CreateObjectUnderFolderAsync(
                        request.FolderName.Trim(), (request.Schema ?? string.Empty).Trim(), request.NodeName.Trim()),
                    $"Object '{request.NodeName}' could not be created under folder '{request.FolderName}'.")));

        // Same pattern as the folder case: SourceType, Catalog and Schema may be null, but
        // SourceName and NodeName may not.
        options.OnRequest<AddNodeUnderSourceParams, EditResultDto>("dormetia/repositoryAddNodeUnderSource",
            (request, _) => Task.FromResult(
                RunEdit(workspace,
                    () => workspace.Repository!.CreateObjectUnderSourceAsync(
                        request.SourceName.Trim(), (request.SourceType ?? string.Empty).Trim(),
                        (request.Catalog ?? string.Empty).Trim(), (request.Schema ?? string.Empty).Trim(),
                        request.NodeName.Trim()),
                    $"Object '{request.NodeName}' could not be created under source '{request.SourceName}'.")));

        // The three delete requests share DeleteTypedNode, so an id of the wrong node kind, such
        // as a source id sent here, is rejected instead of deleted.
        options.OnRequest<NodeIdParams, EditResultDto>("dormetia/repositoryDeleteFolder",
            (request, _) => Task.FromResult(DeleteTypedNode<DnAMLFolderNode>(workspace, request.NodeId,
                (repo, node) => repo.DeleteFolderRecursive(node), "folder")));

        options.OnRequest<NodeIdParams, EditResultDto>("dormetia/repositoryDeleteSource",
            (request, _) => Task.FromResult(DeleteTypedNode<DnAMLSourceNode>(workspace, request.NodeId,
                (repo, node) => repo.DeleteSourceRecursive(node), "source")));

        options.OnRequest<NodeIdParams, EditResultDto>("dormetia/repositoryDeleteNode",
            (request, _) => Task.FromResult(DeleteTypedNode<DnAMLObjectNode>(workspace, request.NodeId,
                (repo, node) => repo.DeleteObject(node), "object")));
    }

    private static EditResultDto AddSource(WorkspaceContext workspace, AddSourceParams request)
    {
        DnAMLRepositoryDataService? repo = workspace.Repository;
        if (repo == null) return new EditResultDto(false, "No solution is open (DORMETIA_SOLUTION_PATH not set).");

        string name = request.SourceName.Trim();
        // SourceType is trimmed without a null guard, unlike in the add-node-under-source handler,
        // so requests to this handler must carry it.
        string type = request.SourceType.Trim();

        // A source with this name may already exist:
        //   - With Confirm=false we report NeedsConfirmation=true so the client can ask the
        //     user to confirm reusing the existing source.
        //   - With Confirm=true (user already agreed) we treat it as success.
        if (repo.SourceNameExists(name))
        {
            if (!request.Confirm)
                return new EditResultDto(false,
                    $"Eine Source namens '{name}' existiert bereits (manuell angelegt oder aus einem Metadaten-Import). " +
                    $"Fortfahren verwendet die bestehende Source weiter, es wird keine zweite/doppelte Source angelegt.",
                    NeedsConfirmation: true);
            // Reusing the existing source changes nothing, so the index is not refreshed.
            return new EditResultDto(true);
        }

        if (!repo.CreateSourceAsync(name, type))
            return new EditResultDto(false, $"Source '{name}' already exists or could not be created.");
        repo.RefreshIndex();
        return new EditResultDto(true);
    }

    /// <summary>
    /// The action is a delegate so that it runs only after the null check; the handlers'
    /// Repository! dereference inside it would otherwise throw when no solution is open. A false
    /// return from the action maps to failureMessage.
    /// </summary>
    private static EditResultDto RunEdit(WorkspaceContext workspace, Func<bool> action, string failureMessage)
    {
        if (workspace.Repository == null)
            return new EditResultDto(false, "No solution is open (DORMETIA_SOLUTION_PATH not set).");
        if (!action())
            return new EditResultDto(false, failureMessage);
        workspace.Repository.RefreshIndex();
        return new EditResultDto(true);
    }

    /// <summary>
    /// Looks the id up in the current tree without rebuilding it, checks that the node's runtime
    /// type matches TNode, then invokes delete. Because delete returns nothing, any call that does
    /// not throw counts as success.
    /// </summary>
    private static EditResultDto DeleteTypedNode<TNode>(WorkspaceContext workspace, string nodeId,
        Action<DnAMLRepositoryDataService, TNode> delete, string kind) where TNode : DnAMLTreeNode
    {
        DnAMLRepositoryDataService? repo = workspace.Repository;
        if (repo == null) return new EditResultDto(false, "No solution is open (DORMETIA_SOLUTION_PATH not set).");

        global::Dormetia.Core.Models.DnAMLTreeNode? node = DnamlTreeHelpers.FindById(repo.GetTree(false), nodeId);
        if (node == null) return new EditResultDto(false, $"Node '{nodeId}' not found.");
        if (node is not TNode typed) return new EditResultDto(false, $"Node '{nodeId}' is not a {kind} node.");

        delete(repo, typed);
        repo.RefreshIndex();
        return new EditResultDto(true);
    }
}
