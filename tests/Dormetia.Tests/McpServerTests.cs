/*
 * Runs the MCP server end to end. Each test starts the server DLL through Host with its own folder
 * for configuration, documents and the knowledge database. It then connects a client over HTTP
 * with an X-Api-Key header and calls tools by name. Call flattens a tool result's text blocks into
 * one string, and CallJson parses that string as JSON. Most failures are asserted as text in the
 * result; refusals are checked through IsError on results from CallToolAsync.
 */
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using ModelContextProtocol;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace Dormetia.Tests;

public class McpServerTests
{
    /// <summary>
    /// Owns one server instance and its folder; disposing it disposes the server.
    /// </summary>
    private sealed class Host : IDisposable
    {
        public ServerProcess Server { get; }
        public string Folder { get; } = TestFolders.New();

        public Host(params string[] extra) : this(new Dictionary<string, string>(), extra)
        {
        }

        /// <summary>
        /// Every store path is placed inside Folder, so parallel tests share no files. The extra
        /// arguments are appended after the defaults, so a test can pass a further value for an
        /// option, such as an empty --ApiKey.
        /// </summary>
        public Host(IDictionary<string, string> environment, params string[] extra)
        {
            Server = new ServerProcess(TestFolders.ProjectOutput("Dormetia.Mcp", "Dormetia.Mcp.dll"), environment, new[]
            {
                "--ApiKey", "key-1",
                "--Dormetia:SolutionsConfig", Path.Combine(Folder, "solutions.config"),
                "--DocumentStore:RootPath", Path.Combine(Folder, "documents"),
                "--KnowledgeStore:LiteDbFilePath", Path.Combine(Folder, "knowledge.db")
            }.Concat(extra).ToArray());
        }

        public Task<McpClient> Connect(string key = "key-1")
        {
            var headers = new Dictionary<string, string>();
            // A null key leaves out the header entirely, which is a different case from sending a
            // wrong key.
            if (key != null) headers["X-Api-Key"] = key;
            // CreateAsync connects and initializes the session, so a refused key shows up as an
            // exception from Connect; the refusal test relies on this.
            return McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions { Endpoint = new Uri(Server.BaseUrl), AdditionalHeaders = headers }));
        }

        public void Dispose() => Server.Dispose();
    }

    private static async Task<string> Call(McpClient client, string tool, object arguments = null)
    {
        // The serialize/deserialize round trip turns an anonymous object into a dictionary of its
        // property names. For example, new { solutionName = "Demo", rebuild = true } becomes the
        // keys solutionName and rebuild, each holding a JsonElement value.
        var args = arguments == null ? new Dictionary<string, object>() : JsonSerializer.Deserialize<Dictionary<string, object>>(JsonSerializer.Serialize(arguments));
        var result = await client.CallToolAsync(tool, args);
        // Non-text content blocks are ignored, and several text blocks are joined with newlines.
        return string.Join("\n", result.Content.OfType<TextContentBlock>().Select(c => c.Text));
    }

    private static async Task<JsonElement> CallJson(McpClient client, string tool, object arguments = null) =>
        JsonDocument.Parse(await Call(client, tool, arguments)).RootElement;

    [Fact]
    public async Task Solutions_are_added_listed_renamed_and_deleted()
    {
        using var host = new Host();
        await using var client = await host.Connect();
        var tools = (await client.ListToolsAsync()).Select(t => t.Name).ToList();
        Assert.Contains("repository_write_node", tools);
        Assert.Contains("upload_document", tools);
        Assert.Contains("search_knowledge", tools);
        Assert.Contains("get_dnaml_reference", tools);
        var reference = await Call(client, "get_dnaml_reference");
        // The reference text is checked for two grammar productions rather than compared in full.
        Assert.Contains("fieldDef ::= ", reference);
        Assert.Contains("createTableStmt ::= ", reference);

        var basePath = Path.Combine(host.Folder, "solutions");
        // The solution folder is created as basePath/Demo, which both the returned
        // mainSolutionPath and the directory check confirm.
        var added = await CallJson(client, "solution_add", new { solutionName = "Demo", basePath });
        Assert.Equal(Path.Combine(basePath, "Demo"), added.GetProperty("mainSolutionPath").GetString());
        Assert.True(Directory.Exists(Path.Combine(basePath, "Demo")));
        Assert.Equal("Demo", (await CallJson(client, "solutions_list"))[0].GetProperty("name").GetString());

        var renamed = await CallJson(client, "solution_rename", new { oldName = "Demo", newName = "Neu" });
        Assert.Equal(Path.Combine(basePath, "Neu"), renamed.GetProperty("mainSolutionPath").GetString());
        Assert.True(Directory.Exists(Path.Combine(basePath, "Neu")));
        // physicalDeletion is sent as the string "true"; the directory must be gone afterwards,
        // not just unregistered.
        await Call(client, "solution_delete", new { solutionName = "Neu", physicalDeletion = "true" });
        Assert.False(Directory.Exists(Path.Combine(basePath, "Neu")));
        Assert.Equal(0, (await CallJson(client, "solutions_list")).GetArrayLength());
        // A second delete of the same name is an error result rather than a thrown exception, so
        // the raw CallToolAsync result is inspected.
        var refused = await client.CallToolAsync("solution_delete", new Dictionary<string, object> { ["solutionName"] = "Neu" });
        Assert.True(refused.IsError);
        Assert.Contains("Solution 'Neu' is not registered.", refused.Content.OfType<TextContentBlock>().Single().Text);
        // A blank name is reported in the returned text, which must mention the parameter name.
        Assert.Contains("solutionName", await Call(client, "solution_add", new { solutionName = " ", basePath }));
    }

    [Fact]
    public async Task Repository_is_read_written_extended_and_pruned()
    {
        var (solution, _) = CoreTests.NewSolution();
        using var host = new Host();
        await using var client = await host.Connect();
        // The registry file is written after the server has started, so this test depends on the
        // registry being read when the tools run.
        File.WriteAllText(Path.Combine(host.Folder, "solutions.config"), $"""
            <configuration><configSections><section name="SolutionSection" type="Dormetia.Core.Models.ConfigSolutionConfigSection, Dormetia.Core"/></configSections>
            <SolutionSection><Solutions><add Name="Demo" Path="{solution}"/></Solutions></SolutionSection></configuration>
            """);

        // rebuild = true makes the tree reflect the solution on disk; the test needs
        // Source.Erp.dbo.Customer to exist there.
        var tree = await CallJson(client, "repository_get_tree", new { solutionName = "Demo", rebuild = true });
        Assert.Contains("Source.Erp.dbo.Customer", tree.GetRawText());
        var node = await CallJson(client, "repository_read_node", new { solutionName = "Demo", nodeId = "Source.Erp.dbo.Customer" });
        Assert.Contains("NVARCHAR(50)", node.GetProperty("content").GetString());

        // Node ids are dotted paths, so Mart.dbo.Sales is stored as
        // DnAML-Model/Objects/Mart/dbo/Sales.xml, which the next assertion reads back.
        var written = await CallJson(client, "repository_write_node", new { solutionName = "Demo", nodeId = "Mart.dbo.Sales", dnamlContent = "Table \"dbo\".\"Sales\" { COLUMNS { Id INT, Total DECIMAL(10,2) } }" });
        Assert.True(written.GetProperty("success").GetBoolean());
        Assert.Contains("Total", File.ReadAllText(Path.Combine(solution, "DnAML-Model", "Objects", "Mart", "dbo", "Sales.xml")));
        // Invalid DnAML does not throw; the result reports success false and a message containing
        // "Syntax error".
        var broken = await CallJson(client, "repository_write_node", new { solutionName = "Demo", nodeId = "Mart.dbo.Sales", dnamlContent = "Table {" });
        Assert.False(broken.GetProperty("success").GetBoolean());
        Assert.Contains("Syntax error", broken.GetProperty("error").GetString());

        Assert.True((await CallJson(client, "repository_add_folder", new { solutionName = "Demo", folderName = "Core" })).GetProperty("success").GetBoolean());
        Assert.True((await CallJson(client, "repository_add_node_under_folder", new { solutionName = "Demo", folderName = "Core", schema = "dv", nodeName = "Hub" })).GetProperty("success").GetBoolean());
        Assert.True((await CallJson(client, "repository_add_source", new { solutionName = "Demo", sourceName = "Crm", sourceType = "PostgreSQL" })).GetProperty("success").GetBoolean());
        // With an empty catalog, the node id comes out as Source.Crm.public.lead, which the
        // rebuilt tree is checked for below.
        Assert.True((await CallJson(client, "repository_add_node_under_source", new { solutionName = "Demo", sourceName = "Crm", sourceType = "PostgreSQL", catalog = "", schema = "public", nodeName = "lead" })).GetProperty("success").GetBoolean());
        tree = await CallJson(client, "repository_get_tree", new { solutionName = "Demo", rebuild = true });
        Assert.Contains("Core.dv.Hub", tree.GetRawText());
        Assert.Contains("Source.Crm.public.lead", tree.GetRawText());
        var recursive = await CallJson(client, "repository_read_node_recursive", new { solutionName = "Demo", nodeId = "Source.Crm" });
        Assert.Contains("lead", recursive.GetProperty("content").GetString());
        Assert.True((await CallJson(client, "repository_add_node_under_source", new { solutionName = "Demo", sourceName = "Erp", sourceType = "SqlServer", catalog = "", schema = "dbo", nodeName = "Orders" })).GetProperty("success").GetBoolean());
        // Orders is added under the existing Erp source and then given a column, so the Erp
        // subtree should now hold the columns of both tables.
        Assert.True((await CallJson(client, "repository_write_node", new { solutionName = "Demo", nodeId = "Source.Erp.dbo.Orders", dnamlContent = "Table \"dbo\".\"Orders\" [SourceName:'Erp'] { COLUMNS { No INT } }" })).GetProperty("success").GetBoolean());
        var erpXml = System.Xml.Linq.XElement.Parse((await CallJson(client, "repository_read_node_recursive", new { solutionName = "Demo", nodeId = "Source.Erp", format = "xml" })).GetProperty("content").GetString());
        // The column names are sorted before comparing, so the result does not depend on node
        // order. It must be exactly Id and Name from Customer plus No from Orders.
        Assert.Equal(new[] { "Id", "Name", "No" }, erpXml.Descendants("Object").SelectMany(o => o.Elements("Column")).Select(c => (string)c.Attribute("ColumnName")).Order());

        // Deletes a node, then a source and a folder recursively; the rebuilt tree afterwards must
        // contain none of the added ids.
        Assert.True((await CallJson(client, "repository_delete_node", new { solutionName = "Demo", nodeId = "Core.dv.Hub" })).GetProperty("success").GetBoolean());
        Assert.True((await CallJson(client, "repository_delete_source_recursive", new { solutionName = "Demo", nodeId = "Source.Crm" })).GetProperty("success").GetBoolean());
        Assert.True((await CallJson(client, "repository_delete_folder_recursive", new { solutionName = "Demo", nodeId = "Core" })).GetProperty("success").GetBoolean());
        tree = await CallJson(client, "repository_get_tree", new { solutionName = "Demo", rebuild = true });
        Assert.DoesNotContain("Core.dv.Hub", tree.GetRawText());
        Assert.DoesNotContain("Source.Crm", tree.GetRawText());
    }

    [Fact]
    public async Task Documents_are_uploaded_listed_read_searched_and_deleted()
    {
        // The upload size limit is set to 1 MB so the oversized upload below can cross it.
        using var host = new Host("--DocumentStore:MaxFileSizeMb", "1");
        await using var client = await host.Connect();
        Assert.Contains("Uploaded: notes.md", await Call(client, "upload_document", new { filename = "notes.md", content = "# Kunden\n\nDie Kundentabelle hat einen Business Key.\n\n| Feld | Typ |\n|---|---|\n| Id | INT |\n", fileType = "md" }));
        // Rows: 2 counts the data lines of the CSV; the header line is not included.
        Assert.Contains("Rows: 2", await Call(client, "upload_document", new { filename = "orders.csv", content = "No,Total\n1,9.5\n2,7\n", fileType = "csv" }));

        using (var stream = new MemoryStream())
        {
            // The inner using closes the word document first, so its package is written into the
            // stream before ToArray reads it.
            using (var word = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document))
            {
                word.AddMainDocumentPart().Document = new Document(new Body(new Paragraph(new Run(new Text("Lieferanten werden monatlich geladen.")))));
            }
            // Binary formats are sent as base64 text in the content argument.
            Assert.Contains("Uploaded: supply.docx", await Call(client, "upload_document", new { filename = "supply.docx", content = Convert.ToBase64String(stream.ToArray()), fileType = "docx" }));
        }
        var pdf = new PdfDocumentBuilder();
        var page = pdf.AddPage(UglyToad.PdfPig.Content.PageSize.A4);
        page.AddText("Archivierung nach zehn Jahren", 12, new UglyToad.PdfPig.Core.PdfPoint(25, 700), pdf.AddStandard14Font(Standard14Font.Helvetica));
        // The PDF is built in memory with one line of text in a standard Helvetica font, so text
        // extraction has something to find.
        Assert.Contains("Uploaded: policy.pdf", await Call(client, "upload_document", new { filename = "policy.pdf", content = Convert.ToBase64String(pdf.Build()), fileType = "pdf" }));

        var list = await Call(client, "list_documents");
        // Document ids are the file names without extension.
        foreach (var id in new[] { "notes", "orders", "supply", "policy" }) Assert.Contains($"ID={id}", list);
        Assert.DoesNotContain("PARSE FAILED", list);
        Assert.Contains("monatlich", await Call(client, "read_document", new { documentId = "supply" }));
        Assert.Contains("zehn Jahren", await Call(client, "read_document", new { documentId = "policy" }));
        Assert.Contains("Id | INT", await Call(client, "read_document", new { documentId = "notes" }));
        // An oversized upload keeps the stored file; a re-upload that fails to parse drops the old content.
        Assert.Contains("1 MB", await Call(client, "upload_document", new { filename = "notes.md", content = new string('x', 1_100_000), fileType = "md" }));
        // 1,100,000 characters is over 1 MB whichever way a megabyte is counted, and the raw file
        // on disk must still hold the first upload.
        Assert.StartsWith("# Kunden", File.ReadAllText(Path.Combine(host.Folder, "documents", "raw", "notes.md")));
        // Three arbitrary bytes cannot be parsed as a docx; afterwards the previous text of supply
        // must no longer be served.
        Assert.Contains("parsing failed", await Call(client, "upload_document", new { filename = "supply.docx", content = Convert.ToBase64String(new byte[] { 1, 2, 3 }), fileType = "docx" }));
        Assert.DoesNotContain("monatlich", await Call(client, "read_document", new { documentId = "supply" }));
        var search = await Call(client, "search_documents", new { query = "Business Key Kunden" });
        Assert.Contains("ID=notes", search);
        // The query terms occur in the notes document but not in policy, so only notes may match.
        Assert.DoesNotContain("ID=policy", search);
        Assert.Contains("deleted", await Call(client, "delete_document", new { documentId = "orders" }));
        Assert.DoesNotContain("ID=orders", await Call(client, "list_documents"));
        // An unsupported fileType is reported as text naming the type, not as a tool error.
        Assert.Contains("Unknown fileType 'exe'", await Call(client, "upload_document", new { filename = "x.exe", content = "x", fileType = "exe" }));
    }

    [Fact]
    public async Task Knowledge_drafts_are_added_searched_listed_and_deleted()
    {
        using var host = new Host();
        await using var client = await host.Connect();
        // appliesToAgents is optional; the second draft leaves it out.
        Assert.Contains("Draft saved", await Call(client, "add_knowledge_draft", new { type = "Rule", content = "Every hub has a business key", slugId = "bk-rule", confidence = 0.9, sourceType = "SqlServer", appliesToAgents = new[] { "modeler" } }));
        await Call(client, "add_knowledge_draft", new { type = "Decision", content = "Satellites keep a business key as well", slugId = "sat", confidence = 0.5, sourceType = "Oracle" });
        // A type outside the accepted set is rejected with "Invalid type".
        Assert.Contains("Invalid type", await Call(client, "add_knowledge_draft", new { type = "Idea", content = "x", slugId = "x", confidence = 1.0 }));
        Assert.Contains("saved", await Call(client, "add_postmortem_draft", new { projectId = "p1", projectName = "Migration", summary = "Ging gut", whatWorkedWell = "Keys", whatRequiredIteration = "Naming" }), StringComparison.OrdinalIgnoreCase);

        // Only drafts exist here, so the default search, which is expected to cover validated
        // entries only, finds nothing.
        Assert.Contains("No relevant knowledge", await Call(client, "search_knowledge", new { query = "business key" }));
        // The lowercase "oracle" must still match the draft stored with "Oracle", while the
        // SqlServer draft is excluded.
        var drafts = await Call(client, "search_knowledge", new { query = "business key", sourceType = "oracle", validatedOnly = false });
        Assert.Contains("sat", drafts);
        Assert.DoesNotContain("bk-rule", drafts);
        Assert.Contains("Migration", await Call(client, "get_project_postmortem", new { projectId = "p1" }));
        Assert.Contains("Every hub", await Call(client, "get_knowledge_entry", new { id = "bk-rule" }));
        Assert.Contains("bk-rule", await Call(client, "list_knowledge"));

        // Deletion needs confirmId equal to id; a mismatch cancels it and the entry stays, so the
        // second call can still delete it.
        Assert.Contains("cancelled", await Call(client, "delete_knowledge_entry", new { id = "bk-rule", confirmId = "sat" }));
        Assert.Contains("permanently deleted", await Call(client, "delete_knowledge_entry", new { id = "bk-rule", confirmId = "bk-rule" }));
        Assert.DoesNotContain("bk-rule", await Call(client, "list_knowledge"));
    }

    [Fact]
    public async Task Requests_without_the_key_or_outside_the_pinned_solution_are_refused()
    {
        using var host = new Host();
        // Both a missing and a wrong key must make connecting fail.
        await Assert.ThrowsAnyAsync<Exception>(() => host.Connect(null));
        await Assert.ThrowsAnyAsync<Exception>(() => host.Connect("falsch"));
        using var http = new HttpClient();
        // A raw POST without the header must get 401 Unauthorized, independent of the MCP client.
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, (await http.PostAsync(host.Server.BaseUrl, new StringContent("{}", System.Text.Encoding.UTF8, "application/json"))).StatusCode);
        // An empty ApiKey does not turn authentication off; a request without a key is still
        // refused.
        using (var keyless = new Host("--ApiKey", ""))
            Assert.Equal(System.Net.HttpStatusCode.Unauthorized, (await http.PostAsync(keyless.Server.BaseUrl, new StringContent("{}", System.Text.Encoding.UTF8, "application/json"))).StatusCode);

        // Pinned to a solution that the registry does not hold: its path is served, nothing else.
        var (solution, _) = CoreTests.NewSolution();
        // The pinned name Solo is absent from the registry, and the registry's only entry, Other,
        // points at the same path. Other must still be refused, so the check is by name and not by
        // path.
        using var scoped = new Host(new Dictionary<string, string> { ["DORMETIA_SOLUTION_NAME"] = "Solo", ["DORMETIA_SOLUTION_PATH"] = solution });
        File.WriteAllText(Path.Combine(scoped.Folder, "solutions.config"), $"""
            <configuration><configSections><section name="SolutionSection" type="Dormetia.Core.Models.ConfigSolutionConfigSection, Dormetia.Core"/></configSections>
            <SolutionSection><Solutions><add Name="Other" Path="{solution}"/></Solutions></SolutionSection></configuration>
            """);
        await using var client = await scoped.Connect();
        Assert.Contains("Source.Erp.dbo.Customer", await Call(client, "repository_get_tree", new { solutionName = "Solo" }));
        var other = await client.CallToolAsync("repository_get_tree", new Dictionary<string, object> { ["solutionName"] = "Other" });
        Assert.True(other.IsError);
        // Registering new solutions is refused while pinned, and solutions_list shows none, not
        // even the registry's Other.
        Assert.True((await client.CallToolAsync("solution_add", new Dictionary<string, object> { ["solutionName"] = "X", ["basePath"] = scoped.Folder })).IsError);
        Assert.Equal(0, (await CallJson(client, "solutions_list")).GetArrayLength());
    }
}
