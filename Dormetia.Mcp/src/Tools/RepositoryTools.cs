/*
 * Exposes a solution's DnAML repository to Model Context Protocol clients as tools for browsing
 * the node tree, reading node content as DnAML or XML, validating and writing DnAML, creating
 * folders, sources and empty nodes, and deleting them. Each tool that takes a solution name first
 * checks it against the solution scope. It then makes sure the single cached
 * DnAMLRepositoryDataService points at that solution before looking up nodes in its tree. Node Ids
 * from RepositoryGetTree are the keys the other tools search for, recursively and
 * case-insensitively. Read tools log and rethrow failures, while write, create and delete tools
 * report them in a result object; each successful create or delete, and each write that renames,
 * is followed by RefreshIndex.
 */
using Dormetia.Core.Models;
using Dormetia.Core.Services;
using MetadataCompiler.Grammar;
using MetadataCompiler.Utilities;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Dormetia.Mcp.Tools
{
    /// <summary>
    /// The MCP server attribute marks the class as a tool container; its public methods carrying
    /// McpServerTool are the callable tools, and their Description attributes are the text clients
    /// see.
    /// </summary>
    [McpServerToolType]
    public class RepositoryTools
    {
        /// <summary>
        /// Resolves a solution name to its paths when no pinned solution applies; it is used only
        /// through ResolveSolution.
        /// </summary>
        private readonly SolutionService _solutionService;
        /// <summary>
        /// Holds the optional pinned name and path read by ResolveSolution; AssertAllowed is called
        /// on it by every solution-specific tool before any repository work.
        /// </summary>
        private readonly SolutionScope _scope;
        private readonly ILogger<RepositoryTools> _logger;
        /// <summary>
        /// Cached across tool calls on this instance and replaced whenever a call names a different
        /// solution; tools reach it only after InitRepoService, which is why later uses apply the
        /// null-forgiving operator.
        /// </summary>
        private DnAMLRepositoryDataService? _reposervice;
        /// <summary>
        /// The requested name the cached service was built for, not the resolved one, so with a
        /// pinned scope two different names that both map to the pinned solution each cause a new
        /// service to be built.
        /// </summary>
        private string? _reposerviceSolutionName;

        /// <summary>
        /// Only stores the injected dependencies; the repository service is created lazily by the
        /// first tool call.
        /// </summary>
        public RepositoryTools(SolutionService solutionService, SolutionScope scope, ILogger<RepositoryTools> logger)
        {
            _solutionService = solutionService;
            _scope = scope;
            _logger = logger;
        }

        [McpServerTool]
        [Description("Returns the full DnAML repository tree (sources, folders, nodes/objects) for a solution. Node IDs returned here are used as input for repository_read_node, repository_read_node_recursive, repository_write_node, repository_delete_node.")]
        public IReadOnlyList<TreeNodeInfo> RepositoryGetTree(
            [Description("Name of the solution to inspect")] string solutionName,
            [Description("Force a full rebuild of the index (default: false)")] bool rebuild = false)
        {
            try
            {
                // Blank or whitespace names are rejected before the scope check, so they surface
                // as ArgumentNullException, logged and rethrown by the catch below, rather than as
                // a scope error.
                if (string.IsNullOrWhiteSpace(solutionName))
                    throw new ArgumentNullException(nameof(solutionName));
                _scope.AssertAllowed(solutionName);
                _logger.LogInformation("Tool: RepositoryGetTree - solution={Solution}, rebuild={Rebuild}", solutionName, rebuild);
                var solutionInfo = ResolveSolution(solutionName);
                InitRepoService(solutionName);

                // rebuild is forwarded to GetTree, while the other tools call GetTree without it;
                // the Where filter below only looks at the list GetTree returns, not at
                // descendants of those nodes.
                var allNodes = _reposervice!.GetTree(rebuild);
                return allNodes
                    .Where(n => !string.Equals(n.Id, "Objects", StringComparison.OrdinalIgnoreCase)) // filter out the 'Objects' root node
                    .Select(n => TreeNodeInfo.FromNode(n))
                    .ToList();
            }
            catch (Exception ex)
            {
                // Read tools log and rethrow, so the MCP caller receives the exception itself; the
                // write, create and delete tools instead return a failed result object.
                _logger.LogError(ex, "RepositoryGetTree failed for solution={Solution}", solutionName);
                throw;
            }
        }

        [McpServerTool]
        [Description("Reads the DnAML or XML string of a single DnAML tree node (non-recursive). Returns content in DnAML format by default. If you are unfamiliar with DnAML syntax, call get_dnaml_reference first.")]
        public NodeContent RepositoryReadNode(
            [Description("Name of the solution")] string solutionName,
            [Description("The Id of the node (e.g. 'Source.MyDb.dbo.Orders')")] string nodeId,
            [Description("Format: 'dnaml' or 'xml' (default: dnaml)")] string format = "dnaml")
        {
            try
            {
                if (string.IsNullOrWhiteSpace(solutionName))
                    throw new ArgumentNullException(nameof(solutionName));
                if (string.IsNullOrWhiteSpace(nodeId))
                    throw new ArgumentNullException(nameof(nodeId));
                _scope.AssertAllowed(solutionName);
                _logger.LogInformation("Tool: RepositoryReadNode - solution={Solution}, id={Id}, format={Format}", solutionName, nodeId, format);
                var solutionInfo = ResolveSolution(solutionName);
                InitRepoService(solutionName);

                var allNodes = _reposervice!.GetTree();
                // The lookup walks the whole tree depth-first and returns the first
                // case-insensitive Id match, so 'source.mydb.dbo.orders' finds
                // 'Source.MyDb.dbo.Orders'.
                var node = RepositoryFindNodeById(allNodes, nodeId);
                if (node is null)
                    throw new InvalidOperationException($"Node '{nodeId}' not found in solution '{solutionName}'.");

                // Any format other than 'xml', in any letter case, reads the DnAML file; a node
                // without a file, or whose file is missing, yields empty Content rather than an
                // error.
                var content = RepositoryReadNodeContent(node, format);
                // Format echoes the caller's string unchanged, so 'Xml' is returned as 'Xml', and
                // an unknown value such as 'json' is returned as given although DnAML was read.
                return new NodeContent { Id = node.Id, Format = format, Content = content };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "RepositoryReadNode failed for solution={Solution}, node={Node}", solutionName, nodeId);
                throw;
            }
        }


        [McpServerTool]
        [Description("Reads the DnAML or XML string of a DnAML tree node including all its descendants (recursive). Returns content in DnAML format by default. If you are unfamiliar with DnAML syntax, call get_dnaml_reference first.")]
        public async Task<NodeContent> RepositoryReadNodeRecursive(
            [Description("Name of the solution")] string solutionName,
            [Description("The Id of the parent node to start from")] string nodeId,
            [Description("Format: 'dnaml' or 'xml' (default: dnaml)")] string format = "dnaml")
        {
            try
            {
                if (string.IsNullOrWhiteSpace(solutionName))
                    throw new ArgumentNullException(nameof(solutionName));
                if (string.IsNullOrWhiteSpace(nodeId))
                    throw new ArgumentNullException(nameof(nodeId));
                _scope.AssertAllowed(solutionName);
                _logger.LogInformation("Tool: RepositoryReadNodeRecursive - solution={Solution}, id={Id}, format={Format}", solutionName, nodeId, format);
                var solutionInfo = ResolveSolution(solutionName);
                InitRepoService(solutionName);

                var allNodes = _reposervice!.GetTree();
                var node = RepositoryFindNodeById(allNodes, nodeId);
                if (node is null)
                    throw new InvalidOperationException($"Node '{nodeId}' not found in solution '{solutionName}'.");

                string content;
                // Same format rule as the single-node read: only 'xml', case-insensitive, selects
                // XML composition, and every other value composes DnAML.
                if (format.Equals("xml", StringComparison.OrdinalIgnoreCase))
                    content = await RepositoryComposeXmlRecursive(node);
                else
                    content = RepositoryComposeDnamlRecursive(node);

                return new NodeContent { Id = node.Id, Format = format, Content = content };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "RepositoryReadNodeRecursive failed for solution={Solution}, node={Node}", solutionName, nodeId);
                throw;
            }
        }

        [McpServerTool]
        [Description("Validates and writes DnAML content to an existing node in the repository. The content is compiled and validated before writing. If the node is renamed (Id changes), the file is moved accordingly and the index is refreshed. If you are unfamiliar with DnAML syntax, call get_dnaml_reference first.")]
        public async Task<WriteNodeResult> RepositoryWriteNode(
            [Description("Name of the solution")] string solutionName,
            [Description("The Id of the node to write (e.g. 'Source.MyDb.dbo.Orders')")] string nodeId,
            [Description("The new DnAML content to write to the node file")] string dnamlContent)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(solutionName))
                    throw new ArgumentNullException(nameof(solutionName));
                if (string.IsNullOrWhiteSpace(nodeId))
                    throw new ArgumentNullException(nameof(nodeId));
                if (string.IsNullOrWhiteSpace(dnamlContent))
                    throw new ArgumentNullException(nameof(dnamlContent));
                _scope.AssertAllowed(solutionName);
                _logger.LogInformation("Tool: RepositoryWriteNode - solution={Solution}, id={Id}", solutionName, nodeId);
                InitRepoService(solutionName);

                var allNodes = _reposervice!.GetTree();
                var node = RepositoryFindNodeById(allNodes, nodeId);
                if (node is null)
                    throw new InvalidOperationException($"Node '{nodeId}' not found in solution '{solutionName}'.");

                // Determine parent name from the node's file
                var file = node.FilePath;
                // A node without a file path cannot be rewritten; this throw is caught below and
                // returned as a failed WriteNodeResult.
                if (string.IsNullOrWhiteSpace(file))
                    throw new InvalidOperationException($"Node '{nodeId}' has no associated file path.");

                // The compiled XML metadata sits beside the node file with the same name and an
                // .xml extension, so a node file .../Orders.<ext> pairs with .../Orders.xml.
                var xmlFile = Path.ChangeExtension(file, ".xml");
                // The parent name is passed to the compiler below as context for the submitted
                // content.
                var parentName = _reposervice!.GetParentNameByFileName(file);

                // Determine old ID for rename detection
                var oldId = await Task.Run(() =>
                {
                    try
                    {
                        // The previous Id comes from the sibling XML when one can be extracted,
                        // otherwise from the file name, so with no usable XML for Orders.<ext>
                        // oldId is 'Orders'; oldId, not the nodeId argument, is what identifies
                        // the node to WriteContentToTreeNode.
                        var fallback = Path.GetFileNameWithoutExtension(file!);
                        return DnamlUtilities.TryExtractIdFromXmlFile(xmlFile) ?? fallback;
                    }
                    catch (Exception ex)
                    {
                        // Extraction failures are only logged at debug level and fall back to the
                        // file name, so an unreadable XML file does not block the write.
                        _logger.LogDebug("Could not extract old ID from XML: {Message}", ex.Message);
                        return Path.GetFileNameWithoutExtension(file!);
                    }
                });

                // Validate by compiling the content to XML metadata
                var (metaXml, compileError) = await Task.Run(() =>
                {
                    string xml = string.Empty;
                    string err = string.Empty;
                    // A new compiler is built per call from the submitted DnAML, with the DnAML
                    // grammar, the "Metadata" argument and the parent name; both XmlDocument
                    // arguments are passed as null.
                    var mc = new MetadataCompiler.MetadataCompiler(
                        dnamlContent,
                        MetadataCompiler.SupportedGrammarType.DnAML,
                        "Metadata",
                        parentName, (System.Xml.XmlDocument?)null, (System.Xml.XmlDocument?)null);
                    try
                    {
                        // A non-empty Error after a normal return counts as a validation failure
                        // just as an exception does.
                        xml = mc.GetMetadataAsXmlString();
                        err = mc.Error;
                    }
                    catch (Exception ex)
                    {
                        // When compilation throws, the compiler's own Error text is preferred over
                        // the exception message whenever it is not blank.
                        err = string.IsNullOrWhiteSpace(mc.Error) ? ex.Message : mc.Error;
                    }
                    return (xml, err);
                });

                // Any non-blank error stops here with the compiler message, before
                // WriteContentToTreeNode is called and without touching the index.
                if (!string.IsNullOrWhiteSpace(compileError))
                {
                    _logger.LogWarning("RepositoryWriteNode: validation failed for node {Id}: {Error}", nodeId, compileError);
                    return new WriteNodeResult { Success = false, NodeId = nodeId, Error = compileError };
                }

                // Write content using the service (handles rename to a new node/ID)
                var newId = _reposervice.WriteContentToTreeNode(oldId, dnamlContent, metaXml);
                // The comparison ignores case, so a change only in letter case, such as 'Orders'
                // to 'ORDERS', is not reported as a rename and does not refresh the index.
                var renamed = !string.Equals(newId, oldId, StringComparison.OrdinalIgnoreCase);

                if (renamed)
                {
                    _logger.LogInformation("RepositoryWriteNode: node renamed from '{OldId}' to '{NewId}', refreshing index.", oldId, newId);
                    // The index is refreshed only on rename; a write that keeps the Id leaves it
                    // as it was.
                    _reposervice.RefreshIndex();
                }

                _logger.LogInformation("RepositoryWriteNode: node '{Id}' written successfully (renamed={Renamed}).", nodeId, renamed);
                // NodeId falls back to the requested nodeId when the service returns null, and
                // OldId is filled only for renames.
                return new WriteNodeResult
                {
                    Success = true,
                    NodeId = newId ?? nodeId,
                    Renamed = renamed,
                    OldId = renamed ? oldId : null,
                };
            }
            catch (Exception ex)
            {
                // Unlike the read tools, failures here, including the argument errors thrown
                // above, become a failed result carrying the exception message.
                _logger.LogError(ex, "Tool call failed");
                return new WriteNodeResult { Success = false, NodeId = nodeId, Error = ex.Message };
            }
        }

        [McpServerTool]
        [Description("Creates a new folder at the root of the Folders tree in the repository. Fails if a folder with the same name already exists.")]
        public async Task<EditNodeResult> RepositoryAddFolder(
            [Description("Name of the solution")] string solutionName,
            [Description("Name of the new folder to create")] string folderName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(solutionName))
                    throw new ArgumentNullException(nameof(solutionName));
                if (string.IsNullOrWhiteSpace(folderName))
                    throw new ArgumentNullException(nameof(folderName));
                _scope.AssertAllowed(solutionName);
                _logger.LogInformation("Tool: AddFolderAtRoot - solution={Solution}, folder={Folder}", solutionName, folderName);
                InitRepoService(solutionName);

                // Task.Run with an async delegate unwraps to the inner task, so awaiting it yields
                // the service's bool; the name is trimmed first, so '  Sales ' is passed as
                // 'Sales'.
                var success = await Task.Run(() => _reposervice!.CreateFolderAsync(folderName.Trim()));
                // A false result returns failure without refreshing the index, and the message
                // quotes the name as the caller sent it, untrimmed.
                if (!success)
                    return new EditNodeResult { Success = false, Error = $"Folder '{folderName}' already exists or could not be created." };

                // The refresh runs only after a successful creation.
                _reposervice!.RefreshIndex();
                return new EditNodeResult { Success = true };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Tool call failed");
                return new EditNodeResult { Success = false, Error = ex.Message };
            }
        }

        [McpServerTool]
        [Description("Creates a new source at the root of the Sources tree in the repository. Fails if a source with the same name already exists.")]
        public async Task<EditNodeResult> RepositoryAddSource(
            [Description("Name of the solution")] string solutionName,
            [Description("Name of the new source to create")] string sourceName,
            [Description("Type of the source (e.g. 'SqlServer', 'Oracle', ...)")] string sourceType)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(solutionName))
                    throw new ArgumentNullException(nameof(solutionName));
                if (string.IsNullOrWhiteSpace(sourceName))
                    throw new ArgumentNullException(nameof(sourceName));
                if (string.IsNullOrWhiteSpace(sourceType))
                    throw new ArgumentNullException(nameof(sourceType));
                _scope.AssertAllowed(solutionName);
                _logger.LogInformation("Tool: AddSourceAtRoot - solution={Solution}, source={Source}, type={Type}", solutionName, sourceName, sourceType);
                InitRepoService(solutionName);

                // Both name and type are required and trimmed here, whereas
                // RepositoryAddNodeUnderSource accepts a null type and passes an empty string.
                var success = await Task.Run(() => _reposervice!.CreateSourceAsync(sourceName.Trim(), sourceType.Trim()));
                if (!success)
                    return new EditNodeResult { Success = false, Error = $"Source '{sourceName}' already exists or could not be created." };

                _reposervice!.RefreshIndex();
                return new EditNodeResult { Success = true };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Tool call failed");
                return new EditNodeResult { Success = false, Error = ex.Message };
            }
        }

        [McpServerTool]
        [Description("Creates a new empty node under an existing folder in the repository. Then, call `repository_write_node` to write the correct DnAML specification for this nodeId. Optionally a schema grouping can be specified.")]
        public async Task<EditNodeResult> RepositoryAddNodeUnderFolder(
            [Description("Name of the solution")] string solutionName,
            [Description("Display name of the target folder")] string folderName,
            [Description("Optional schema name (leave empty if not applicable)")] string schema,
            [Description("Name of the new node to create")] string nodeName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(solutionName))
                    throw new ArgumentNullException(nameof(solutionName));
                if (string.IsNullOrWhiteSpace(folderName))
                    throw new ArgumentNullException(nameof(folderName));
                if (string.IsNullOrWhiteSpace(nodeName))
                    throw new ArgumentNullException(nameof(nodeName));
                _scope.AssertAllowed(solutionName);
                _logger.LogInformation("Tool: AddNodeUnderFolder - solution={Solution}, folder={Folder}, schema={Schema}, node={Node}", solutionName, folderName, schema, nodeName);
                InitRepoService(solutionName);

                // A null schema becomes an empty string, which is what the service receives for no
                // schema; folder and node names are trimmed as well.
                var success = await Task.Run(() => _reposervice!.CreateObjectUnderFolderAsync(folderName.Trim(), (schema ?? string.Empty).Trim(), nodeName.Trim()));
                if (!success)
                {
                    // The error names the object as schema.node when a schema was given, e.g.
                    // schema 'dbo' and node 'Orders' give 'dbo.Orders', otherwise just the node
                    // name; the values are shown untrimmed.
                    var fullName = string.IsNullOrWhiteSpace(schema) ? nodeName : $"{schema}.{nodeName}";
                    return new EditNodeResult { Success = false, Error = $"Object '{fullName}' could not be created under folder '{folderName}'." };
                }

                _reposervice!.RefreshIndex();
                return new EditNodeResult { Success = true };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Tool call failed");
                return new EditNodeResult { Success = false, Error = ex.Message };
            }
        }

        [McpServerTool]
        [Description("Creates a new empty node under an existing source in the repository. Then, call `repository_write_node` to write the correct DnAML specification for this nodeId. Catalog and schema are optional hierarchical groupings.")]
        public async Task<EditNodeResult> RepositoryAddNodeUnderSource(
            [Description("Name of the solution")] string solutionName,
            [Description("Display name of the target source")] string sourceName,
            [Description("Source type (e.g. 'SqlServer')")] string sourceType,
            [Description("Optional catalog name (leave empty if not applicable)")] string catalog,
            [Description("Optional schema name (leave empty if not applicable)")] string schema,
            [Description("Name of the new node to create")] string nodeName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(solutionName))
                    throw new ArgumentNullException(nameof(solutionName));
                if (string.IsNullOrWhiteSpace(sourceName))
                    throw new ArgumentNullException(nameof(sourceName));
                if (string.IsNullOrWhiteSpace(nodeName))
                    throw new ArgumentNullException(nameof(nodeName));
                _scope.AssertAllowed(solutionName);
                _logger.LogInformation("Tool: AddObjectUnderSource - solution={Solution}, source={Source}, catalog={Catalog}, schema={Schema}, node={Node}", solutionName, sourceName, catalog, schema, nodeName);
                InitRepoService(solutionName);

                // Only the source and node names are required; null type, catalog and schema are
                // passed as empty strings, and all five values are trimmed.
                var success = await Task.Run(() => _reposervice!.CreateObjectUnderSourceAsync(sourceName.Trim(), (sourceType ?? string.Empty).Trim(), (catalog ?? string.Empty).Trim(), (schema ?? string.Empty).Trim(), nodeName.Trim()));
                if (!success)
                {
                    // Blank parts are dropped before joining, so catalog 'Sales', schema 'dbo' and
                    // node 'Orders' give 'Sales.dbo.Orders', while an empty catalog gives
                    // 'dbo.Orders'.
                    var fullName = string.Join('.', new[] { catalog, schema, nodeName }.Where(p => !string.IsNullOrWhiteSpace(p)));
                    return new EditNodeResult { Success = false, Error = $"Object '{fullName}' could not be created under source '{sourceName}'." };
                }

                _reposervice!.RefreshIndex();
                return new EditNodeResult { Success = true };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Tool call failed");
                return new EditNodeResult { Success = false, Error = ex.Message };
            }
        }

        [McpServerTool]
        [Description("Deletes a folder and all its child nodes recursively from the repository. This operation is irreversible.")]
        public async Task<EditNodeResult> RepositoryDeleteFolderRecursive(
            [Description("Name of the solution")] string solutionName,
            [Description("The Id of the folder node to delete (e.g. 'Folder.MyFolder')")] string nodeId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(solutionName))
                    throw new ArgumentNullException(nameof(solutionName));
                if (string.IsNullOrWhiteSpace(nodeId))
                    throw new ArgumentNullException(nameof(nodeId));
                _scope.AssertAllowed(solutionName);
                _logger.LogInformation("Tool: DeleteFolderRecursive - solution={Solution}, id={Id}", solutionName, nodeId);
                InitRepoService(solutionName);

                var allNodes = _reposervice!.GetTree();
                var node = RepositoryFindNodeById(allNodes, nodeId);
                // A missing node is reported as a failed result here instead of being thrown as in
                // the read tools.
                if (node is null)
                    return new EditNodeResult { Success = false, Error = $"Folder node '{nodeId}' not found." };

                // The pattern check both rejects non-folder nodes and gives the typed folder node
                // that the service's recursive delete takes.
                if (node is not DnAMLFolderNode folderNode)
                    return new EditNodeResult { Success = false, Error = $"Node '{nodeId}' is not a folder node." };

                // Deletion runs off the calling thread; if it throws, the catch below returns
                // failure and RefreshIndex is skipped.
                await Task.Run(() => _reposervice.DeleteFolderRecursive(folderNode));
                _reposervice.RefreshIndex();
                return new EditNodeResult { Success = true };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Tool call failed");
                return new EditNodeResult { Success = false, Error = ex.Message };
            }
        }

        [McpServerTool]
        [Description("Deletes a source and all its child nodes recursively from the repository. This operation is irreversible.")]
        public async Task<EditNodeResult> RepositoryDeleteSourceRecursive(
            [Description("Name of the solution")] string solutionName,
            [Description("The Id of the source node to delete (e.g. 'Source.MyDb')")] string nodeId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(solutionName))
                    throw new ArgumentNullException(nameof(solutionName));
                if (string.IsNullOrWhiteSpace(nodeId))
                    throw new ArgumentNullException(nameof(nodeId));
                _scope.AssertAllowed(solutionName);
                _logger.LogInformation("Tool: DeleteSourceRecursive - solution={Solution}, id={Id}", solutionName, nodeId);
                InitRepoService(solutionName);

                var allNodes = _reposervice!.GetTree();
                var node = RepositoryFindNodeById(allNodes, nodeId);
                if (node is null)
                    return new EditNodeResult { Success = false, Error = $"Source node '{nodeId}' not found." };

                // Same two-step check as the folder delete, against DnAMLSourceNode, so passing a
                // folder or object Id fails before anything is deleted.
                if (node is not DnAMLSourceNode sourceNode)
                    return new EditNodeResult { Success = false, Error = $"Node '{nodeId}' is not a source node." };

                await Task.Run(() => _reposervice.DeleteSourceRecursive(sourceNode));
                _reposervice.RefreshIndex();
                return new EditNodeResult { Success = true };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Tool call failed");
                return new EditNodeResult { Success = false, Error = ex.Message };
            }
        }

        [McpServerTool]
        [Description("Deletes a single node from the repository. This operation is irreversible.")]
        public async Task<EditNodeResult> RepositoryDeleteNode(
            [Description("Name of the solution")] string solutionName,
            [Description("The Id of the object node to delete (e.g. 'Source.MyDb.dbo.Orders')")] string nodeId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(solutionName))
                    throw new ArgumentNullException(nameof(solutionName));
                if (string.IsNullOrWhiteSpace(nodeId))
                    throw new ArgumentNullException(nameof(nodeId));
                _scope.AssertAllowed(solutionName);
                _logger.LogInformation("Tool: DeleteObject - solution={Solution}, id={Id}", solutionName, nodeId);
                InitRepoService(solutionName);

                var allNodes = _reposervice!.GetTree();
                var node = RepositoryFindNodeById(allNodes, nodeId);
                if (node is null)
                    return new EditNodeResult { Success = false, Error = $"Object node '{nodeId}' not found." };

                // Only DnAMLObjectNode instances are accepted; folders and sources go through
                // their recursive delete tools.
                if (node is not DnAMLObjectNode objectNode)
                    return new EditNodeResult { Success = false, Error = $"Node '{nodeId}' is not an object node." };

                await Task.Run(() => _reposervice.DeleteObject(objectNode));
                _reposervice.RefreshIndex();
                return new EditNodeResult { Success = true };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Tool call failed");
                return new EditNodeResult { Success = false, Error = ex.Message };
            }
        }

        [McpServerTool]
        [Description("Returns the DnAML syntax reference: every rule of the compiled DnAML grammar, in the form 'rule ::= definition'. Read it before writing DnAML with repository_write_node.")]
        public string GetDnamlReference()
        {
            _logger.LogInformation("Tool: GetDnamlReference");
            // Takes no solution and runs no scope check; the grammar is turned into Irony language
            // data on every call and formatted into the syntax text, with no catch, so any error
            // reaches the caller directly.
            return new GrammarToSyntaxFormatter(new Irony.Parsing.LanguageData(new DnAMLGrammar())).GenerateSyntaxDescription();
        }

        // Helper — initialise (or reuse) DnAMLRepositoryDataService for a solution
        private void InitRepoService(string solutionName)
        {
            // The cached service is reused only when it exists and was built for the same name
            // ignoring case; otherwise a new one is built on the solution's main path and replaces
            // it, so alternating calls between two solutions rebuild it each time.
            if (_reposervice is null || !string.Equals(_reposerviceSolutionName, solutionName, StringComparison.OrdinalIgnoreCase))
            {
                var solutionInfo = ResolveSolution(solutionName);
                _reposervice = new DnAMLRepositoryDataService(solutionInfo.MainSolutionPath);
                _reposerviceSolutionName = solutionName;
            }
        }

        // Helper — the pinned solution at its pinned path (DORMETIA_SOLUTION_PATH), else the registered one
        private SolutionInfo ResolveSolution(string solutionName)
        {
            // When pinned with a non-empty path, solutionName is ignored and every name that
            // reaches this point maps to the pinned solution; otherwise resolution is delegated to
            // SolutionService.
            if (_scope.IsPinned && !string.IsNullOrEmpty(_scope.PinnedPath))
                return new SolutionInfo(_scope.PinnedName!, _scope.PinnedPath);
            return _solutionService.ResolveSolution(solutionName);
        }

        // Helper — recursively find a DnAMLTreeNode by Id (case-insensitive)
        private static DnAMLTreeNode? RepositoryFindNodeById(IEnumerable<DnAMLTreeNode> nodes, string id)
        {
            // Pre-order depth-first: a node is compared before its children, and an earlier
            // sibling's whole subtree is searched before the next sibling, so among Ids differing
            // only in case the first in that order wins.
            foreach (var node in nodes)
            {
                if (string.Equals(node.Id, id, StringComparison.OrdinalIgnoreCase))
                    return node;
                var found = RepositoryFindNodeById(node.Children, id);
                if (found is not null)
                    return found;
            }
            // Null means no node anywhere in the given subtrees matched.
            return null;
        }

        // Helper — read the content of a single node in the specified format
        private static string RepositoryReadNodeContent(DnAMLTreeNode node, string format)
        {
            // The empty result covers both a missing path and a missing file, and callers cannot
            // tell either apart from an empty file.
            if (string.IsNullOrWhiteSpace(node.FilePath) || !File.Exists(node.FilePath))
                return string.Empty;

            if (format.Equals("xml", StringComparison.OrdinalIgnoreCase))
            {
                // In XML format both the node file and its .xml sibling must exist, since the
                // check above was on the node file itself.
                var xmlPath = Path.ChangeExtension(node.FilePath, ".xml");
                if (!File.Exists(xmlPath))
                    return string.Empty;
                return File.ReadAllText(xmlPath, System.Text.Encoding.UTF8);
            }

            // Both reads decode the file as UTF-8.
            return File.ReadAllText(node.FilePath, System.Text.Encoding.UTF8);
        }

        // Helper — recursively compose DnAML content for a node and all its descendants, joining them with the correct syntax
        private static string RepositoryComposeDnamlRecursive(DnAMLTreeNode node)
        {
            // Leaves return their own DnAML unchanged.
            if (node.Children is null || node.Children.Count == 0)
                return RepositoryReadNodeContent(node, "dnaml");

            var nodeDnamlContent = RepositoryReadNodeContent(node, "dnaml");

            if (string.IsNullOrWhiteSpace(nodeDnamlContent))
            {
                if (node.Children is null || node.Children.Count == 0) return string.Empty;
            }

            // The parent's trailing closing brace is removed so child blocks can be inserted
            // before it; e.g. parent text 'A {}' becomes 'A {'; only one brace is stripped.
            var parentContent = nodeDnamlContent.TrimEnd();
            if (parentContent.EndsWith("}"))
                parentContent = parentContent[..^1].TrimEnd();

            var sb = new System.Text.StringBuilder(parentContent);

            // Child blocks start on the line after the parent's opening text.
            sb.AppendLine();

            var childArray = node.Children.ToList();
            for (int i = 0; i < childArray.Count; i++)
            {
                // Each child subtree is composed recursively before being indented, so nesting
                // shows as accumulated tabs: a grandchild's lines end up with two.
                var childDnaml = RepositoryComposeDnamlRecursive(childArray[i]).TrimEnd();
                // Lines are split on '\n' only, and every line of the child text, including blank
                // ones, gets one leading tab.
                var indented = string.Join("\n", childDnaml.Split('\n').Select(l => "\t" + l));
                sb.Append(indented);
                // Commas separate children with none after the last; e.g. leaf children b and c
                // under 'A {}' give the lines 'A {', tab 'b,', tab 'c', '}'.
                if (i < childArray.Count - 1)
                    sb.Append(',');
                sb.AppendLine();
            }

            // When the parent has no DnAML text of its own, the children are emitted as a
            // tab-indented, comma-separated list with no enclosing braces.
            if (!string.IsNullOrWhiteSpace(parentContent))
                sb.AppendLine("}");

            return sb.ToString();
        }

        // Helper — compose XML content for a node and all its descendants by embedding child XML under a parent schema XML element
        private static async Task<string> RepositoryComposeXmlRecursive(DnAMLTreeNode node)
        {
            // Leaves return their own XML, which is empty when the .xml sibling is missing.
            var nodeXmlContent = RepositoryReadNodeContent(node, "xml");

            if (node.Children is null || node.Children.Count == 0)
                return nodeXmlContent;

            // A parent without XML of its own (a schema or catalog node) still carries its
            // children, in an element named after its node type that holds its Id.
            if (string.IsNullOrWhiteSpace(nodeXmlContent))
                nodeXmlContent = new System.Xml.Linq.XElement(node.NodeType.ToString(), new System.Xml.Linq.XAttribute("Id", node.Id ?? "")).ToString();

            try
            {
                var parentElem = System.Xml.Linq.XElement.Parse(nodeXmlContent);
                foreach (var child in node.Children)
                {
                    // Each child subtree is composed first and parsed as a single element, then
                    // appended as the parent's last child in tree order; blank children add
                    // nothing.
                    var childXml = await RepositoryComposeXmlRecursive(child);
                    if (!string.IsNullOrWhiteSpace(childXml))
                        parentElem.Add(System.Xml.Linq.XElement.Parse(childXml));
                }
                // OmitDuplicateNamespaces drops namespace declarations that repeat one already
                // declared on an ancestor element.
                return parentElem.ToString(System.Xml.Linq.SaveOptions.OmitDuplicateNamespaces);
            }
            catch
            {
                // Any parse failure, in the parent or any child, discards the children added so
                // far and returns the parent's own XML, or the synthesized element when it had
                // none.
                return nodeXmlContent;
            }
        }
    }
}
