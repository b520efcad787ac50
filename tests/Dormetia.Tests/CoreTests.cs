/*
 * Tests of the solution repository, the CSV import and secret handling. NewSolution builds a
 * throwaway solution holding a folder Mart, a source Erp and a compiled dbo.Customer.
 * MergeConnection reuses that solution so connector tests can check the DnAML that merged
 * connector metadata produces. The repository tests walk the node tree, compose all objects into
 * one XML document and delete an object. The secret test encrypts, decrypts and tampers with a
 * value, both directly and through a connection file.
 */
using System.Xml.Linq;
using Dormetia.Core.Extensions;
using Dormetia.Core.Models;
using Dormetia.Core.Services;
using MetadataCompiler;
using Xunit;

namespace Dormetia.Tests;

public class CoreTests
{
    /// <summary>A solution folder with a folder Mart (object dbo.Sales) and a source Erp (object dbo.Customer with columns).</summary>
    internal static (string Solution, DnAMLRepositoryDataService Repo) NewSolution()
    {
        var solution = TestFolders.New();
        var repo = new DnAMLRepositoryDataService(solution);
        repo.GetTree();
        Assert.True(repo.CreateFolderAsync("Mart"));
        Assert.True(repo.CreateSourceAsync("Erp", "SqlServer"));
        repo.RefreshIndex();
        Assert.True(repo.CreateObjectUnderFolderAsync("Mart", "dbo", "Sales"));
        Assert.True(repo.CreateObjectUnderSourceAsync("Erp", "SqlServer", null, "dbo", "Customer"));
        // With the id prefix Source.Erp given to the compiler, "dbo"."Customer" becomes the object
        // Source.Erp.dbo.Customer. Its columns Id and Name are what the compose test reads back.
        const string customer = "Table \"dbo\".\"Customer\" [SourceName:'Erp'] { COLUMNS { Id INT NOT NULL PRIMARY KEY, Name NVARCHAR(50) } }";
        var xml = new MetadataCompiler.MetadataCompiler(customer, SupportedGrammarType.DnAML, null, "Source.Erp").GetMetadataAsXmlString();
        // Both the DnAML text and its compiled XML are stored under the object's id.
        repo.WriteContentToTreeNode("Source.Erp.dbo.Customer", customer, xml);
        return (solution, repo);
    }

    /// <summary>Writes a connector's metadata beside its connection file in a new solution, merges it as the connection screens do, returns the source's DnAML.</summary>
    internal static string MergeConnection(string connectionFile, IDictionary<string, string> metadata)
    {
        var (solution, repo) = NewSolution();
        var sources = Path.Combine(solution, "Sources");
        UnsupervisedMetadataFileService.WriteFile(sources, connectionFile, "{}");
        // Each key becomes <key>.xml in the <connection file>.Meta folder, e.g.
        // Source.Sql.dbo.Doc.xml under Sources/Sql.consql.Meta.
        foreach (var (key, xml) in metadata) UnsupervisedMetadataFileService.WriteFile(Path.Combine(sources, connectionFile + ".Meta"), key + ".xml", xml);
        repo.MergeRepoFromPartialUnsupervisedMetadata(UnsupervisedMetadataFileService.GetSolutionUnsupervisedMetadataAsXmlString(solution, Path.Combine(sources, connectionFile)), false);
        // The connection file name without its extension names the source folder, so Sql.consql
        // becomes Objects/Source/Sql. All .dnaml files under it, subfolders included, are joined
        // with newlines so tests can match patterns over one string.
        var folder = Path.Combine(solution, "DnAML-Model", "Objects", "Source", Path.GetFileNameWithoutExtension(connectionFile));
        return string.Join("\n", Directory.GetFiles(folder, "*.dnaml", SearchOption.AllDirectories).Select(File.ReadAllText));
    }

    /// <summary>
    /// The tree is flattened depth-first, each node ahead of its children, so tests can search
    /// every level at once.
    /// </summary>
    private static IEnumerable<DnAMLTreeNode> Flatten(IEnumerable<DnAMLTreeNode> nodes) => nodes.SelectMany(n => new[] { n }.Concat(Flatten(n.Children)));

    [Fact]
    public async Task Repository_creates_writes_composes_and_deletes()
    {
        var (solution, repo) = NewSolution();
        var nodes = Flatten(repo.GetTree(true)).ToList();
        var customerNode = nodes.OfType<DnAMLObjectNode>().First(n => n.Id == "Source.Erp.dbo.Customer");
        // A source object's file is named schema.object.dnaml and sits under
        // Objects/Source/<source>.
        Assert.EndsWith(Path.Combine("Objects", "Source", "Erp", "dbo.Customer.dnaml"), customerNode.FilePath);
        Assert.Equal("Table", customerNode.ObjectType);
        Assert.Contains(nodes.OfType<DnAMLObjectNode>(), n => n.Id == "Mart.dbo.Sales");
        Assert.Contains(nodes.OfType<DnAMLFolderNode>(), n => n.Id == "Mart" && n.FolderName == "Mart");
        Assert.Contains(nodes.OfType<DnAMLSourceNode>(), n => n.Id == "Source.Erp");

        var (xml, errors) = await repo.ComposeMetadataXmlAsync(null, true);
        Assert.True(string.IsNullOrEmpty(errors), errors);
        var doc = XDocument.Parse(xml);
        var customer = doc.Descendants("Object").Single(o => (string)o.Attribute("Id") == "Source.Erp.dbo.Customer");
        // In the composed XML a source object sits inside a Source element, and its columns keep
        // their DnAML order.
        Assert.Equal("Source", customer.Parent!.Name.LocalName);
        Assert.Equal(new[] { "Id", "Name" }, customer.Elements("Column").Select(c => (string)c.Attribute("ColumnName")));
        Assert.NotNull(doc.Descendants("Object").SingleOrDefault(o => (string)o.Attribute("Id") == "Mart.dbo.Sales"));

        repo.DeleteObject(customerNode);
        // Deleting the node removes its file, and a freshly read tree no longer lists it.
        Assert.False(File.Exists(customerNode.FilePath));
        Assert.DoesNotContain(Flatten(repo.GetTree(true)).OfType<DnAMLObjectNode>(), n => n.Id == "Source.Erp.dbo.Customer");
        // Mart already exists from NewSolution, so a second folder of that name is refused.
        Assert.False(repo.CreateFolderAsync("Mart"));
    }

    [Fact]
    public async Task Csv_source_saved_again_under_its_name_asks_for_confirmation()
    {
        var (solution, repo) = NewSolution();
        var csvFolder = TestFolders.New();
        File.WriteAllText(Path.Combine(csvFolder, "kunden.csv"), "Id,Name\n1,Anna\n");
        var p = new CsvImportParams { FilePath = csvFolder, ConnectionName = "Files" };
        var sources = Path.Combine(solution, "Sources");
        Assert.True((await CsvImportService.SaveAndMerge(p, sources, solution, repo)).Success);
        // Saving the same connection name a second time does not overwrite; it returns
        // NeedsConfirmation.
        Assert.True((await CsvImportService.SaveAndMerge(p, sources, solution, repo)).NeedsConfirmation);
    }

    [Fact]
    public void Secrets_round_trip_and_tampering_gives_empty()
    {
        // Encrypted secrets carry the AXV2: prefix.
        var encrypted = "geheim".ToSecuredString().EncryptString();
        Assert.StartsWith("AXV2:", encrypted);
        // Two encryptions of the same text differ, so ciphertexts cannot be compared to find equal
        // secrets.
        Assert.NotEqual(encrypted, "geheim".ToSecuredString().EncryptString());
        Assert.Equal("geheim", encrypted.DecryptString().ToUnsecuredString());
        // Replacing the last four characters makes decryption fail. The result is an empty string,
        // not an exception, and an empty input likewise gives an empty string.
        Assert.Equal("", (encrypted[..^4] + "AAAA").DecryptString().ToUnsecuredString());
        Assert.Equal("", "".DecryptString().ToUnsecuredString());

        var file = Path.Combine(TestFolders.New(), "c.consql");
        File.WriteAllText(file, $"{{\"server\":\"s\",\"password\":\"{encrypted}\"}}");
        // DecryptField reads a field of the JSON connection file. The password decrypts to its
        // plain text, while server holds the plain s, which is no encrypted value, so it gives
        // null.
        Assert.Equal("geheim", ConnectionFileReader.DecryptField(file, "password"));
        Assert.Null(ConnectionFileReader.DecryptField(file, "server"));
    }
}
