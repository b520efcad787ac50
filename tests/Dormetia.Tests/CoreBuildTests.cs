/*
 * Drives the build services end to end on a temporary solution: an XSLT item and a Python item are
 * written, their planned and actual outputs checked, and parsed output is fed back into the
 * repository tree. Further tests cover exception files beside build output, two best-practice
 * rules, and the local template catalog. CoreMetadataFileTests reads unsupervised metadata files
 * from a solution folder, where exception files override their siblings, and reads the solution
 * list from configuration. The expectations show that CoreTests.NewSolution holds
 * Source.Erp.dbo.Customer and something named Sales that the XPath filters must drop.
 */
using System.Xml.Linq;
using Dormetia.Core.Models;
using Dormetia.Core.Services;
using Xunit;

namespace Dormetia.Tests;

public class CoreBuildTests
{
    /// <summary>
    /// Emits one CREATE TABLE stage.&lt;ObjectName&gt; per table, with every column typed INT,
    /// columns separated by a comma and a space, and a line break after each statement.
    /// </summary>
    private const string Stylesheet = """
        <xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
          <xsl:output method="text"/>
          <xsl:template match="/">
            <xsl:for-each select="//Object[@ObjectType='Table']">CREATE TABLE stage.<xsl:value-of select="@ObjectName"/> (<xsl:for-each select="Column"><xsl:if test="position() &gt; 1">, </xsl:if><xsl:value-of select="@ColumnName"/> INT</xsl:for-each>);
        </xsl:for-each>
          </xsl:template>
        </xsl:stylesheet>
        """;

    [Fact]
    public async Task Xslt_item_builds_its_output_and_merges_the_parsed_metadata()
    {
        var (solution, repo) = CoreTests.NewSolution();
        var code = Directory.CreateDirectory(Path.Combine(solution, "Stage")).FullName;
        var item = Path.Combine(code, "tables.xsltx");
        // The XPath keeps only objects of source Erp, grammar SqlDatabase makes the build parse
        // the generated SQL back into metadata, and stage.sql names the output file.
        XsltFormEditorService.WriteEditorToFile(item, new XsltEditor
        {
            XPathString = "//Object[@SourceName='Erp']", XsltString = Stylesheet, GrammarType = "SqlDatabase", FilenameOrXPath = "stage.sql"
        });
        // The composed solution metadata is the input that the item's XPath selects from.
        var supervised = (await repo.ComposeMetadataXmlAsync(null, true)).Xml;
        var selected = BuildService.GetSelectedMetadataAsXmlString(item, supervised);
        Assert.Contains("Customer", selected);
        // The selection drops everything outside source Erp, so Sales must not appear.
        Assert.DoesNotContain("Sales", selected);

        var (planned, warnings) = await BuildService.GetPlannedOutputsAsync(item, supervised, CancellationToken.None);
        Assert.Empty(warnings);
        // Planning resolves the output name without building: one file for this item.
        Assert.Equal("stage.sql", Assert.Single(planned).FileName);

        var result = BuildService.BuildSingleItem(item, solution, selected, supervised, true, "python3", true, repo);
        Assert.Null(result.Error);
        // Because the item names a grammar, its output is parsed and the repository metadata needs
        // an update.
        Assert.True(result.NeedsMetadataUpdate);
        var output = Path.Combine(BuildService.GetBuildFolder(item), "stage.sql");
        // Customer has the columns Id and Name, and the stylesheet types both INT.
        Assert.Contains("CREATE TABLE stage.Customer (Id INT, Name INT);", File.ReadAllText(output));
        var parsed = XDocument.Parse(File.ReadAllText(output + ".xml"));
        // The parsed metadata sits beside the output with .xml appended; the object is placed
        // under the item's folder Stage with the statement's schema and name, giving
        // Stage.stage.Customer.
        Assert.Equal("Stage.stage.Customer", (string)parsed.Root.Attribute("Id"));
        // The origin names the Erp customer that the statement was generated from.
        Assert.Equal("Source.Erp.dbo.Customer", (string)parsed.Root.Element("Origins").Element("Object").Attribute("Id"));
        // After the build the tree holds the parsed object.
        Assert.Contains(repo.GetTree(true).SelectMany(Flatten).OfType<DnAMLObjectNode>(), n => n.Id == "Stage.stage.Customer");
    }

    [Fact]
    public async Task Python_item_builds_from_generate_and_unsupported_items_are_refused()
    {
        var (solution, repo) = CoreTests.NewSolution();
        var code = Directory.CreateDirectory(Path.Combine(solution, "Py")).FullName;
        var item = Path.Combine(code, "names.pyx");
        PyxFormEditorService.WriteEditorToFile(item, new PyxEditor
        {
            PyString = "def generate(m):\n    return 'objects: ' + str(len(m['Object']))\n",
            FilenameOrXPath = "names.txt"
        });
        var supervised = (await repo.ComposeMetadataXmlAsync(null, true)).Xml;
        // The selected metadata is passed in directly, so the solution's own objects do not affect
        // the count.
        var result = BuildService.BuildSingleItem(item, solution, "<Metadata><Object Id=\"a\"/><Object Id=\"b\"/></Metadata>", supervised, true, "python3", true, repo);
        Assert.Null(result.Error);
        // The item names no grammar, so its text output is not parsed into metadata.
        Assert.False(result.NeedsMetadataUpdate);
        Assert.Equal("objects: 2", File.ReadAllText(Path.Combine(BuildService.GetBuildFolder(item), "names.txt")));

        Assert.False(BuildService.IsBuildable(Path.Combine(code, "x.txt")));
        // An item with an unknown extension is not buildable, and building it anyway returns an
        // error instead of throwing.
        Assert.NotNull(BuildService.BuildSingleItem(Path.Combine(code, "x.txt"), solution, "<a/>", null, true, "python3", true, repo).Error);
    }

    [Fact]
    public async Task Exception_file_is_added_once_beside_the_build_output()
    {
        var (solution, repo) = CoreTests.NewSolution();
        // Build output lives in a folder named after the item plus .build, here created by hand.
        var built = Path.Combine(solution, "Stage", "tables.xsltx.build", "stage.sql");
        Directory.CreateDirectory(Path.GetDirectoryName(built)!);
        File.WriteAllText(built, "CREATE TABLE stage.X (a INT);");
        Assert.False(ExceptionFileService.ExceptionExists(built));
        var added = await ExceptionFileService.AddExceptionFileAsync(built, solution, repo);
        Assert.True(added.Success, added.Error);
        // The exception copy goes to an Exceptions folder beside the output, under the same file
        // name.
        Assert.Equal(Path.Combine(Path.GetDirectoryName(built)!, "Exceptions", "stage.sql"), added.ExceptionFilePath);
        Assert.True(ExceptionFileService.ExceptionExists(built));
        // A second add fails because the exception already exists, and a missing output file fails
        // as well.
        Assert.False((await ExceptionFileService.AddExceptionFileAsync(built, solution, repo)).Success);
        Assert.False((await ExceptionFileService.AddExceptionFileAsync(built + ".fehlt", solution, repo)).Success);
    }

    [Fact]
    public void Best_practice_analysis_finds_objects_without_keys()
    {
        const string xml = """
            <Metadata>
              <Object Id="S.A" ObjectName="A" ObjectType="Table"><Column ColumnName="Id" IsPK="1"/></Object>
              <Object Id="S.B" ObjectName="B" ObjectType="Table"><Column ColumnName="X"/></Object>
              <Object Id="S.C" ObjectName="C" ObjectType="Table"><Column ColumnName="Code" IsBK="1"/></Object>
            </Metadata>
            """;
        // Identity translation makes the results show the resource keys themselves; there is one
        // root per rule, four here.
        var roots = BestPracticeAnalyzer.Compute(xml, key => key);
        Assert.Equal(4, roots.Count);
        var rule1 = roots[0];
        Assert.Equal("UCDnaML.BPA.Rule1.Header", rule1.Title);
        Assert.Equal("UCDnaML.BPA.Status.IssuesFound", rule1.Status);
        // A has a primary key and C a business key, so only B lacks a key: one issue and two
        // objects without issues.
        Assert.Equal("1 UCDnaML.BPA.Status.Issues, 2 UCDnaML.BPA.Status.NoIssues", rule1.Summary);
        // The issue node is the one carrying the brush the rule gives to offending objects.
        var issue = rule1.Children.OfType<BpaObjectNode>().Single(n => n.StatusBrush == "#CD5C5C");
        Assert.Equal("S.B", issue.ObjectId);
        // With no offending object the rule's root carries the other brush.
        Assert.Equal("#00B050", BestPracticeAnalyzer.Compute("<Metadata><Object Id=\"S.A\"><Column ColumnName=\"Id\" IsPK=\"1\"/></Object></Metadata>", k => k)[0].StatusBrush);
        // A null translator is refused up front.
        Assert.Throws<ArgumentNullException>(() => BestPracticeAnalyzer.Compute(xml, null));

        // Rule 3: a view's origins and a reference's primary object name source objects as <source>.<object>.
        var rule3 = BestPracticeAnalyzer.Compute(CompilerTests.Compile(CompilerTests.Model).OuterXml, key => key)[2];
        // In Model, Customer is the primary object of FK_Customer and both tables are origins of
        // the view, so only the view itself is unused.
        Assert.Equal(new[] { "Mart.CustomerOrders" }, rule3.Children.OfType<BpaObjectNode>().Where(n => n.Description == "UCDnaML.BPA.Rule3.NotUsed").Select(n => n.ObjectId));
        // One child for each of the three objects.
        Assert.Equal(3, rule3.Children.Count);
    }

    [Fact]
    public async Task Templates_are_created_from_a_solution_imported_and_deleted_offline()
    {
        var (solution, _) = CoreTests.NewSolution();
        using var templates = new TemplateDataService();
        // A random eight-character suffix keeps the name from clashing with templates already in
        // the local catalog.
        var name = "T" + Guid.NewGuid().ToString("N")[..8];
        // The solution folder is wrapped as a folder item whose main solution path is its parent.
        var item = new SolutionItem(Path.GetFileName(solution), Path.GetDirectoryName(solution), SolutionItemType.ItemType.Folder, mainSolutionPath: Path.GetDirectoryName(solution));
        var zip = await templates.CreateTemplateFromSolutionAsync(item, new TemplateModel { Name = name, Description = "Demo" }, true);
        Assert.True(File.Exists(zip));
        Assert.Contains(await templates.GetLocalCatalogAsync(), t => t.Name == name && t.IsLocal);
        // A name that is the templates folder itself is refused, and the stored templates stay.
        await Assert.ThrowsAsync<ArgumentException>(() => templates.CreateTemplateFromSolutionAsync(item, new TemplateModel { Name = "." }, true));
        Assert.Contains(await templates.GetLocalCatalogAsync(), t => t.Name == name);

        // The import reads a copy outside the templates folder, taken before the template is
        // deleted.
        var copy = Path.Combine(TestFolders.New(), "import.zip");
        File.Copy(zip, copy);
        await templates.DeleteLocalTemplateAsync(new TemplateModel { Name = name });
        Assert.DoesNotContain(await templates.GetLocalCatalogAsync(), t => t.Name == name);
        var imported = await templates.ImportLocalTemplateAsync(copy);
        Assert.Equal(name, imported.Name);
        Assert.Contains(await templates.GetLocalCatalogAsync(), t => t.Name == name);
        await templates.DeleteLocalTemplateAsync(imported);

        // The test expects no connection to the remote template catalog.
        Assert.False(await templates.CheckConnectivity());
        await Assert.ThrowsAsync<FileNotFoundException>(() => templates.ImportLocalTemplateAsync(copy + ".fehlt"));
    }

    /// <summary>
    /// Depth-first, each node listed before its children.
    /// </summary>
    private static IEnumerable<DnAMLTreeNode> Flatten(DnAMLTreeNode n) => new[] { n }.Concat(n.Children.SelectMany(Flatten));
}

public class CoreMetadataFileTests
{
    [Fact]
    public void Unsupervised_metadata_of_sources_and_folders_with_exception_overrides()
    {
        // A fresh folder rather than NewSolution, so only the files written below exist.
        var solution = TestFolders.New();
        var sources = Path.Combine(solution, "Sources");
        // The .concsv connection file holds only "{}", so the name Files and the source type CSV
        // come from the file name and extension.
        UnsupervisedMetadataFileService.WriteFile(sources, "Files.concsv", "{}");
        UnsupervisedMetadataFileService.WriteFile(Path.Combine(sources, "Files.concsv.Meta"), "a.xml", "<Object Id=\"Source.Files.a\" ObjectName=\"a\"/>");
        UnsupervisedMetadataFileService.WriteFile(Path.Combine(sources, "Files.concsv.Meta"), "b.xml", "<Object Id=\"Source.Files.b\" ObjectName=\"b\"/>");
        // A file of the same name in the Exceptions subfolder replaces its sibling, as the Fixed
        // attribute shows.
        UnsupervisedMetadataFileService.WriteFile(Path.Combine(sources, "Files.concsv.Meta", "Exceptions"), "a.xml", "<Object Id=\"Source.Files.a\" ObjectName=\"a\" Fixed=\"1\"/>");
        // An .xml file in an item's .build folder becomes metadata of the top-level folder Stage,
        // marked IsFolder.
        UnsupervisedMetadataFileService.WriteFile(Path.Combine(solution, "Stage", "t.xsltx.build"), "out.sql.xml", "<Object Id=\"Stage.t\" ObjectName=\"t\"/>");
        // Files under DnAML-Model are not read as unsupervised metadata.
        UnsupervisedMetadataFileService.WriteFile(Path.Combine(solution, "DnAML-Model"), "ignored.xml", "<Object Id=\"x\"/>");

        var doc = XDocument.Parse(UnsupervisedMetadataFileService.GetSolutionUnsupervisedMetadataAsXmlString(solution));
        var source = doc.Root.Element("Sources").Element("Source");
        Assert.Equal(("Source.Files", "Files", "CSV"), ((string)source.Attribute("Id"), (string)source.Attribute("Name"), (string)source.Attribute("SourceType")));
        var objects = source.Elements("Object").ToDictionary(o => (string)o.Attribute("Id"), o => (string)o.Attribute("Fixed"));
        Assert.Equal(new Dictionary<string, string> { ["Source.Files.a"] = "1", ["Source.Files.b"] = null }, objects);
        Assert.Equal("1", (string)doc.Root.Element("Stage").Attribute("IsFolder"));
        Assert.DoesNotContain(doc.Descendants("Object"), o => (string)o.Attribute("Id") == "x");

        // Passing a connection path limits the result to that connection: no Stage folder, just a
        // and b.
        var onlyFiles = XDocument.Parse(UnsupervisedMetadataFileService.GetSolutionUnsupervisedMetadataAsXmlString(solution, Path.Combine(sources, "Files.concsv")));
        Assert.Null(onlyFiles.Root.Element("Stage"));
        Assert.Equal(2, onlyFiles.Descendants("Object").Count());

        // Clearing deletes the files in the Meta folder; the test checks files only.
        UnsupervisedMetadataFileService.ClearFolder(Path.Combine(sources, "Files.concsv.Meta"));
        Assert.Empty(Directory.GetFiles(Path.Combine(sources, "Files.concsv.Meta")));
    }

    [Fact]
    public void Solutions_are_read_from_the_configuration_section()
    {
        // The test assembly's App.config holds the section.
        var solutions = SolutionRetriever.GetTheCollection();
        // Two entries are configured; an unknown name gives null from the indexer instead of
        // throwing.
        Assert.Equal(2, solutions.Count);
        Assert.Equal("/data/demo", solutions["Demo"].Path);
        Assert.Null(solutions["Drei"]);
    }
}
