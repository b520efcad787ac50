/*
 * Runs the language server through LspClient against a temporary solution and checks its JSON-RPC
 * behaviour. It covers diagnostics that follow open and change notifications, saves that rewrite
 * the metadata XML, custom dormetia/ requests that edit and read the repository tree,
 * documentation output, connection tests and saves, and the XSLT and pyx editor requests. Requests
 * return JSON nodes whose success and error fields the tests read, while notifications get no
 * reply, so results the server pushes are awaited with WaitFor. Tree flattens the repository tree
 * so a test can find any node by id. A last test starts the server without a solution and expects
 * each request to say so.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Dormetia.Tests;

public class LanguageServerTests
{
    /// <summary>
    /// Builds the file URI that identifies a document to the server.
    /// </summary>
    private static string Uri(string path) => new System.Uri(path).AbsoluteUri;

    /// <summary>
    /// Walks depth-first, each node before its children; every node is expected to carry a children
    /// array, empty for leaves.
    /// </summary>
    private static IEnumerable<JsonNode> Flatten(JsonNode node) => new[] { node }.Concat(node["children"].AsArray().SelectMany(Flatten));

    /// <summary>
    /// The result is an array of root nodes, each flattened together with its descendants.
    /// </summary>
    internal static List<JsonNode> Tree(LspClient lsp) => lsp.Request("dormetia/repositoryGetTree", new { rebuild = true }).AsArray().SelectMany(Flatten).ToList();

    [Fact]
    public void Diagnostics_follow_the_text_and_save_writes_the_metadata()
    {
        var (solution, _) = CoreTests.NewSolution();
        using var lsp = new LspClient(solution);
        // The file lies under DnAML-Model/Objects/Mart/dbo, where the test later expects folder
        // Mart and schema dbo.
        var file = Path.Combine(solution, "DnAML-Model", "Objects", "Mart", "dbo", "Sales.dnaml");
        var uri = Uri(file);

        // The misspelled type INTT stands on the second line of the document.
        lsp.Notify("textDocument/didOpen", new { textDocument = new { uri, languageId = "dnaml", version = 1, text = "Table \"dbo\".\"Sales\" {\n  COLUMNS { Id INTT }\n}" } });
        var diagnostics = lsp.WaitFor("textDocument/publishDiagnostics");
        var diagnostic = diagnostics["diagnostics"].AsArray().Single();
        // LSP positions count from 0, so the second line is 1, and severity 1 is Error in the
        // protocol.
        Assert.Equal(1, (int)diagnostic["range"]["start"]["line"]);
        Assert.Equal(1, (int)diagnostic["severity"]);

        const string fixedText = "Table \"dbo\".\"Sales\" {\n  COLUMNS { Id INT NOT NULL PRIMARY KEY, Amount DECIMAL(18,2) }\n}";
        // The change sends the whole new text, with no range.
        lsp.Notify("textDocument/didChange", new { textDocument = new { uri, version = 2 }, contentChanges = new[] { new { text = fixedText } } });
        // The change republishes diagnostics, and a valid text clears them.
        Assert.Empty(lsp.WaitFor("textDocument/publishDiagnostics")["diagnostics"].AsArray());

        // The file is written to disk before the save notice, which carries no text.
        File.WriteAllText(file, fixedText);
        lsp.Notify("textDocument/didSave", new { textDocument = new { uri } });
        // The save rewrites the file, so it may be missing for a moment.
        var xml = Path.ChangeExtension(file, ".xml");
        // Polls up to 600 times at 100 ms, one minute at most, until the XML exists and holds the
        // new column.
        for (int i = 0; i < 600 && !(File.Exists(xml) && File.ReadAllText(xml).Contains("Amount")); i++) Thread.Sleep(100);
        Assert.Contains("ColumnName=\"Amount\"", File.ReadAllText(Path.ChangeExtension(file, ".xml")));
        // The saved object gets the id Mart.dbo.Sales from its folder and its quoted schema and
        // name.
        Assert.Contains(Tree(lsp), n => (string)n["id"] == "Mart.dbo.Sales");

        // A broken save asks the user and leaves the XML as it was.
        lsp.Notify("textDocument/didChange", new { textDocument = new { uri, version = 3 }, contentChanges = new[] { new { text = "Table {" } } });
        // Only the open document holds "Table {"; the file on disk still has the valid text.
        lsp.Notify("textDocument/didSave", new { textDocument = new { uri } });
        // The server asks through a message request rather than a plain message, and the text
        // contains "NICHT aktualisiert".
        Assert.Contains("NICHT aktualisiert", (string)lsp.WaitFor("window/showMessageRequest")["message"]);
        // The XML still holds Amount from the earlier save.
        Assert.Contains("Amount", File.ReadAllText(Path.ChangeExtension(file, ".xml")));
    }

    [Fact]
    public void Tree_requests_add_and_delete_folders_sources_and_nodes()
    {
        var (solution, _) = CoreTests.NewSolution();
        using var lsp = new LspClient(solution);
        Assert.True((bool)lsp.Request("dormetia/repositoryAddFolder", new { folderName = "Core" })["success"]);
        // A folder name that already exists is refused.
        Assert.False((bool)lsp.Request("dormetia/repositoryAddFolder", new { folderName = "Core" })["success"]);
        Assert.True((bool)lsp.Request("dormetia/repositoryAddNodeUnderFolder", new { folderName = "Core", schema = "dv", nodeName = "Hub" })["success"]);
        var existing = lsp.Request("dormetia/repositoryAddSource", new { sourceName = "Erp", sourceType = "SqlServer" });
        // Erp already exists in the solution, so adding it reports no success and asks for
        // confirmation instead.
        Assert.Equal((false, true), ((bool)existing["success"], (bool)existing["needsConfirmation"]));
        Assert.True((bool)lsp.Request("dormetia/repositoryAddSource", new { sourceName = "Crm", sourceType = "PostgreSQL" })["success"]);
        // The empty catalog adds no id segment, giving Source.Crm.public.lead.
        Assert.True((bool)lsp.Request("dormetia/repositoryAddNodeUnderSource", new { sourceName = "Crm", sourceType = "PostgreSQL", catalog = "", schema = "public", nodeName = "lead" })["success"]);

        var tree = Tree(lsp);
        Assert.False((bool)lsp.Request("dormetia/repositoryAddNodeUnderFolder", new { folderName = "Core", schema = "dv", nodeName = " " })["success"]);
        Assert.False((bool)lsp.Request("dormetia/repositoryAddNodeUnderSource", new { sourceName = "Crm", sourceType = "PostgreSQL", catalog = "", schema = "public", nodeName = " " })["success"]);
        // Blank node names are refused and leave the tree exactly as before.
        Assert.Equal(tree.Select(n => (string)n["id"]), Tree(lsp).Select(n => (string)n["id"]));
        Assert.Contains(tree, n => (string)n["id"] == "Core.dv.Hub" && (string)n["nodeType"] == "Object");
        Assert.Contains(tree, n => (string)n["id"] == "Source.Crm.public.lead");
        Assert.Contains(tree, n => (string)n["id"] == "Source.Crm" && (string)n["sourceType"] == "PostgreSQL");

        Assert.True((bool)lsp.Request("dormetia/repositoryDeleteNode", new { nodeId = "Core.dv.Hub" })["success"]);
        // Deleting a source through the folder request is refused with "is not a folder"; sources
        // have their own delete request.
        Assert.Contains("is not a folder", (string)lsp.Request("dormetia/repositoryDeleteFolder", new { nodeId = "Source.Crm" })["error"]);
        Assert.True((bool)lsp.Request("dormetia/repositoryDeleteSource", new { nodeId = "Source.Crm" })["success"]);
        Assert.True((bool)lsp.Request("dormetia/repositoryDeleteFolder", new { nodeId = "Core" })["success"]);
        tree = Tree(lsp);
        // Deleting the folder and the source removes everything below them as well.
        Assert.DoesNotContain(tree, n => ((string)n["id"]).StartsWith("Core", StringComparison.Ordinal) || ((string)n["id"]).StartsWith("Source.Crm", StringComparison.Ordinal));
        Assert.Contains("not found", (string)lsp.Request("dormetia/repositoryDeleteNode", new { nodeId = "Nope" })["error"]);
    }

    [Fact]
    public void Documentation_is_generated_as_html_and_markdown()
    {
        var (solution, _) = CoreTests.NewSolution();
        using var lsp = new LspClient(solution);
        var html = lsp.Request("dormetia/generateDocumentationHtml", new { forceRegenerate = true });
        Assert.Null(html["error"]);
        // The HTML embeds the same ER_DIAGRAM_DATA variable that the compiler tests parse.
        Assert.Contains("ER_DIAGRAM_DATA", (string)html["html"]);
        Assert.Contains("Customer", (string)lsp.Request("dormetia/generateDocumentationMarkdown", new { })["markdown"]);
        var multi = lsp.Request("dormetia/generateDocumentationMarkdownMulti", new { });
        Assert.Contains("Technical View", (string)multi["technical"]);
        Assert.Contains("Business View", (string)multi["business"]);
        // The solution defines no glossary terms, so that part holds the placeholder sentence.
        Assert.Contains("_No glossary terms defined._", (string)multi["glossary"]);
    }

    [Fact]
    public void Connections_are_tested_saved_synchronized_and_read_without_secrets()
    {
        var (solution, _) = CoreTests.NewSolution();
        var csv = TestFolders.New();
        // A semicolon-separated file with a header and one row.
        File.WriteAllText(Path.Combine(csv, "orders.csv"), "No;Total\n1;9.5\n");
        using var lsp = new LspClient(solution);
        // The same request object serves both the test and the save; identifyDataType is passed as
        // 10.
        var csvRequest = new { filePath = csv, recursive = false, filterExpression = "*.csv", columnDelimiter = ";", textQualifier = "\"", arrangedFolders = false, identifyDataType = 10, connectionName = "Files" };
        var preview = lsp.Request("dormetia/testCsvConnection", csvRequest);
        Assert.True((bool)preview["success"]);
        Assert.Equal("Source.Files.orders", (string)preview["objects"][0]["id"]);
        var saved = lsp.Request("dormetia/saveCsvConnection", csvRequest);
        Assert.True((bool)saved["success"], (string)saved["error"]);
        Assert.Contains(Tree(lsp), n => (string)n["id"] == "Source.Files.orders");

        // The PostgreSQL helpers from the connector tests supply the connection details and a
        // freshly created schema.
        var pg = ConnectorTests.Postgres();
        var schema = ConnectorTests.CreatePostgresSchema();
        var pgRequest = new { server = pg.Host, database = pg.Database, port = pg.Port, username = pg.Username, password = pg.Password, connectionName = "Pg" };
        var pgPreview = lsp.Request("dormetia/testPostgreSqlConnection", pgRequest);
        Assert.True((bool)pgPreview["success"], (string)pgPreview["error"]);
        // The preview id is Source.Pg.<schema>.customer, without the database.
        Assert.Contains(pgPreview["objects"].AsArray(), o => (string)o["id"] == $"Source.Pg.{schema}.customer");
        Assert.True((bool)lsp.Request("dormetia/savePostgreSqlConnection", pgRequest)["success"]);
        var pgFile = Path.Combine(solution, "Sources", "Pg.conpostgresql");
        var fields = lsp.Request("dormetia/readConnectionFile", new { filePath = pgFile });
        Assert.True((bool)fields["success"]);
        // The fields read back from the saved connection file leave out the password but keep the
        // host.
        Assert.DoesNotContain("password", (string)fields["fieldsJson"]);
        Assert.Contains(pg.Host, (string)fields["fieldsJson"]);
        // Once saved, tree ids include the database between connection and schema, unlike the
        // preview.
        Assert.Contains(Tree(lsp), n => ((string)n["id"]).StartsWith($"Source.Pg.{pg.Database}.{schema}.customer", StringComparison.Ordinal));
        var dnaml = string.Join("\n", Directory.GetFiles(Path.Combine(solution, "DnAML-Model"), $"*{schema}*.dnaml", SearchOption.AllDirectories).Select(File.ReadAllText));
        // The optional quote after each name admits quoted and unquoted identifiers in the
        // generated DnAML; these patterns check how the PostgreSQL column types are mapped.
        Assert.Matches(@"order_no""?\s+BIGINT\s+NOT NULL\s+PRIMARY KEY", dnaml);
        Assert.Matches(@"customer_id""?\s+INT\s", dnaml);
        Assert.Matches(@"amount""?\s+DECIMAL\(18,2\)", dnaml);
        Assert.Matches(@"code""?\s+CHAR\(3\)", dnaml);
        Assert.Matches(@"opens""?\s+TIME\s", dnaml);
        // opens and opens_tz both map to TIME.
        Assert.Matches(@"opens_tz""?\s+TIME\s", dnaml);
        Assert.Matches(@"extra""?\s+JSON\s", dnaml);
        // big_customers is checked only by name.
        Assert.Contains("big_customers", dnaml);

        // The Meta folder is changed by hand and then synchronized, and the tree follows it:
        // orders goes, extra arrives.
        File.Delete(Path.Combine(solution, "Sources", "Files.concsv.Meta", "Source.Files.orders.xml"));
        File.WriteAllText(Path.Combine(solution, "Sources", "Files.concsv.Meta", "Source.Files.extra.xml"), "<Object Id=\"Source.Files.extra\" SourceName=\"Files\" ObjectName=\"extra\" ObjectType=\"Table\"><Column Id=\"Source.Files.extra.A\" ColumnName=\"A\" DataType=\"INT\"/></Object>");
        var sync = lsp.Request("dormetia/synchronizeConnectionMetadata", new { targetPath = Path.Combine(solution, "Sources", "Files.concsv") });
        Assert.True((bool)sync["success"], (string)sync["error"]);
        var tree = Tree(lsp);
        Assert.Contains(tree, n => (string)n["id"] == "Source.Files.extra");
        Assert.DoesNotContain(tree, n => (string)n["id"] == "Source.Files.orders");

        var refused = lsp.Request("dormetia/testPostgreSqlConnection", new { server = pg.Host, database = pg.Database, port = pg.Port, username = pg.Username, password = "falsch", connectionName = "Pg" });
        Assert.False((bool)refused["success"]);
        // The error passes on the PostgreSQL server's own message.
        Assert.Contains("password authentication failed", (string)refused["error"]);
    }

    [Fact]
    public void Xslt_and_pyx_editor_requests()
    {
        var (solution, _) = CoreTests.NewSolution();
        using var lsp = new LspClient(solution);
        var defaults = lsp.Request("dormetia/xsltEditor/getFormDefaults", new { });
        // This list is the same one whose first entry becomes the grammar of default content.
        Assert.Contains(defaults["supportedGrammarTypes"].AsArray(), g => (string)g == "SqlDatabase");
        // With null content, applying properties builds a new item text from scratch.
        var content = (string)lsp.Request("dormetia/xsltEditor/applyPropertiesToContent", new
        {
            content = (string)null, xPathString = "//Object", xsltString = "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\"/>",
            grammarType = "None", outputEncoding = "UTF8", filenameOrXPath = "out.txt", filenameAsXPath = false, copyOutputToExtraFolder = "", extraFolderAsXPath = false
        })["content"];
        Assert.Equal("//Object", (string)lsp.Request("dormetia/xsltEditor/parseContent", new { content })["xPathString"]);
        Assert.Equal((string)defaults["supportedGrammarTypes"][0], (string)lsp.Request("dormetia/xsltEditor/defaultContent", new { })["grammarType"]);
        var item = Path.Combine(solution, "t.xsltx");
        File.WriteAllText(item, content);
        // Script and properties are written separately, and each write keeps the other's part of
        // the file.
        Assert.True((bool)lsp.Request("dormetia/xsltEditor/writeScript", new { filePath = item, xsltString = "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\"><xsl:output method=\"text\"/></xsl:stylesheet>" })["success"]);
        Assert.True((bool)lsp.Request("dormetia/xsltEditor/writeProperties", new { filePath = item, xPathString = "//Column", grammarType = "None", outputEncoding = "UTF8", filenameOrXPath = "x", filenameAsXPath = false, copyOutputToExtraFolder = "", extraFolderAsXPath = false })["success"]);
        Assert.Contains("//Column", File.ReadAllText(item));
        Assert.Contains("xsl:output", File.ReadAllText(item));
        // This is the composed solution metadata that the editor filters and previews.
        var metadata = (string)lsp.Request("dormetia/xsltEditor/updateMetadata", new { forceRegenerate = true })["xmlContent"];
        Assert.Contains("Source.Erp.dbo.Customer", metadata);
        var filtered = (string)lsp.Request("dormetia/xsltEditor/filterMetadata", new { metadataXml = metadata, xPathString = "//Object[@ObjectName='Customer']" })["xmlContent"];
        // filterMetadata applies the XPath, so the Sales object is dropped.
        Assert.DoesNotContain("Sales", filtered);
        Assert.Contains("Customer", (string)lsp.Request("dormetia/xsltEditor/formatMetadataForDisplay", new { xmlContent = filtered })["xmlContent"]);
        // Without maxElements the preview stops after its default of 10 elements.
        var twelve = (string)lsp.Request("dormetia/xsltEditor/filterMetadata", new { metadataXml = "<Metadata>" + string.Concat(Enumerable.Range(1, 12).Select(i => $"<Object ObjectName=\"O{i}\"/>")) + "</Metadata>", xPathString = "//Object" })["xmlContent"];
        var preview = lsp.Request("dormetia/xsltEditor/computePreview", new
        {
            filteredMetadataXml = twelve, fullMetadataXml = metadata, grammarType = "None", fileSourcePath = item,
            xsltString = "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\"><xsl:output method=\"text\"/><xsl:template match=\"/\">T:<xsl:value-of select=\"//Object/@ObjectName\"/></xsl:template></xsl:stylesheet>"
        });
        // Each line is T: plus the name of one object, so the stylesheet ran on each of the first
        // ten objects separately; a single run over all of them would print only T:O1.
        Assert.Equal(Enumerable.Range(1, 10).Select(i => $"T:O{i}"), ((string)preview["previewContent"]).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

        // getContent is a notification, and the reply comes back as its own getContentResult
        // notification; empty content yields the default template.
        lsp.Notify("pyxEditor/getContent", new { content = "" });
        var pyx = (string)lsp.WaitFor("pyxEditor/getContentResult")["content"];
        Assert.Contains("def generate", pyx);
        // Applying properties to the template returns new item text, which is then saved as p.pyx.
        var applied = (string)lsp.Request("pyxEditor/applyProperties", new { content = pyx, xPathString = "//Object", pyString = "def generate(m):\n    return m['ObjectName']\n", grammarType = "None", outputEncoding = "UTF8", filenameOrXPath = "o.txt", filenameAsXPath = false, copyOutputToExtraFolder = "", extraFolderAsXPath = false, pyFilename = "" })["content"];
        var pyItem = Path.Combine(solution, "p.pyx");
        File.WriteAllText(pyItem, applied);
        Assert.True((bool)lsp.Request("pyxEditor/writeScript", new { filePath = pyItem, pyString = "def generate(m):\n    return 'N:' + m['ObjectName']\n" })["success"]);
        Assert.True((bool)lsp.Request("pyxEditor/writeProperties", new { filePath = pyItem, xPathString = "//Column", grammarType = "None", outputEncoding = "UTF8", filenameOrXPath = "o.txt", filenameAsXPath = false, copyOutputToExtraFolder = "", extraFolderAsXPath = false, pyFilename = "" })["success"]);
        Assert.Contains("//Column", File.ReadAllText(pyItem));
        // Even with forceRegenerate false the metadata contains Customer.
        Assert.Contains("Customer", (string)lsp.Request("pyxEditor/updateMetadata", new { forceRegenerate = false })["xmlContent"]);
        Assert.DoesNotContain("Sales", (string)lsp.Request("pyxEditor/filterMetadata", new { metadataXml = metadata, xPathString = "//Object[@ObjectName='Customer']" })["xmlContent"]);
        Assert.Contains("Customer", (string)lsp.Request("pyxEditor/formatMetadataForDisplay", new { xmlContent = filtered })["xmlContent"]);
        // The script prints its work folder, which the preview empties unless told otherwise.
        var pyPreview = lsp.Request("pyxEditor/computePreview", new
        {
            filteredMetadataXml = filtered, fullMetadataXml = metadata, pyString = "import os\ndef generate(m):\n    return 'N:' + m['ObjectName'] + ' ' + os.getcwd()\n",
            pyFilename = "", grammarType = "None", fileSourcePath = pyItem, pythonExecutablePath = "python3"
        });
        var pyOutput = ((string)pyPreview["previewContent"]).Trim();
        Assert.StartsWith("N:Customer ", pyOutput);
        // The part after "N:Customer " is the work folder, which no longer exists once the preview
        // returns.
        Assert.False(Directory.Exists(pyOutput["N:Customer ".Length..]));
    }

    [Fact]
    public void Without_a_solution_requests_say_none_is_open()
    {
        // Without a solution path the server still answers, with an empty tree and errors for
        // requests that need a solution.
        using var lsp = new LspClient(null);
        Assert.Empty(lsp.Request("dormetia/repositoryGetTree", new { }).AsArray());
        Assert.Contains("No solution is open", (string)lsp.Request("dormetia/repositoryAddFolder", new { folderName = "X" })["error"]);
        Assert.Contains("No solution is open", (string)lsp.Request("dormetia/generateDocumentationHtml", new { })["error"]);
        Assert.Contains("No solution is open", (string)lsp.Request("dormetia/saveCsvConnection", new { filePath = "/tmp", connectionName = "X" })["error"]);
        Assert.Contains("No solution is open", (string)lsp.Request("pyxEditor/updateMetadata", new { })["error"]);
    }
}
