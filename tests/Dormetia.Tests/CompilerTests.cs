/*
 * Checks the metadata compiler end to end: DnAML and five SQL dialects compiled into an XML
 * metadata tree, errors and diagnostics from broken input, merging of scanned metadata back into
 * DnAML, HTML and Markdown documentation, and rendering the XML back to DnAML. Most tests go
 * through Compile, which fails at once with the compiler's error text and returns the parsed
 * XmlDocument; the tests then query that tree with XPath. The shared Model feeds the DnAML, merge,
 * documentation and renderer tests, so changing it moves their expected ids, counts and texts.
 * DiagramData pulls a diagram's JSON out of the generated HTML.
 */
using System.Xml;
using MetadataCompiler;
using MetadataCompiler.Utilities;
using Xunit;
using Compiler = MetadataCompiler.MetadataCompiler;

namespace Dormetia.Tests;

public class CompilerTests
{
    /// <summary>
    /// One source with two tables, a foreign key from Orders to Customer, two consumers,
    /// documentation and a block comment, plus a folder view joining both tables; the tests below
    /// expect exactly these names and German texts.
    /// </summary>
    internal const string Model = """
        SOURCES {
          SOURCE Sales [SourceType: 'SqlServer'] {
            /* Alle Kunden */
            TABLE Customer {
              DOCUMENTATION { BUSINESS { DESCRIPTION: 'Kunden', OWNER: 'Vertrieb' }, GOVERNANCE { CLASSIFICATION: 'Internal' } },
              COLUMNS { Id INT NOT NULL PRIMARY KEY, Name NVARCHAR(100) NULL [IsBK] },
              CONSUMERS { REPORT 'Umsatzbericht', API 'Portal' }
            },
            TABLE Orders {
              COLUMNS { Id INT NOT NULL PRIMARY KEY, CustomerId INT, Amount DECIMAL(18,2) },
              REFERENCES { REFERENCE FK_Customer FOREIGNOBJECT: Sales.Orders PRIMARYOBJECT: Sales.Customer { CustomerId = Id } }
            }
          }
        },
        FOLDER Mart {
          VIEW CustomerOrders {
            COLUMNS { CustomerName NVARCHAR(100), Amount DECIMAL(18,2) },
            ORIGINS JOIN { OBJECT Sales.Customer AS c, INNER JOIN OBJECT Sales.Orders AS o ON c.Id = o.CustomerId }
          }
        }
        """;

    /// <summary>
    /// The third constructor argument names the root element, which the XPath queries start from as
    /// /Metadata; parent, when given, prefixes the generated ids, as in Src.Sales.Customer.
    /// </summary>
    internal static XmlDocument Compile(string source, SupportedGrammarType type = SupportedGrammarType.DnAML, string parent = null)
    {
        var compiler = new Compiler(source, type, "Metadata", parent);
        var xml = compiler.GetMetadataAsXmlString();
        // The error string doubles as the assertion message, so a failing compile shows the
        // compiler's own text; an empty Error means success.
        Assert.True(compiler.Error == "", compiler.Error);
        var doc = new XmlDocument();
        // LoadXml throws on malformed text, so a test also fails if the output is not one
        // well-formed XML document.
        doc.LoadXml(xml);
        return doc;
    }

    [Fact]
    public void DnAML_compiles_sources_folders_objects_references_and_comments()
    {
        var doc = Compile(Model);
        // Objects under SOURCES get ids of the form Source.<source>.<table>, while the folder view
        // below gets Mart.CustomerOrders with no Source prefix.
        var customer = (XmlElement)doc.SelectSingleNode("//Object[@Id='Source.Sales.Customer']");
        Assert.Equal("Table", customer.GetAttribute("ObjectType"));
        Assert.Equal("Kunden", customer.SelectSingleNode("Documentation/Business/Description").InnerText);
        var id = (XmlElement)customer.SelectSingleNode("Column[@ColumnName='Id']");
        // IsKey is 1 for the primary key Id and, two lines on, for the business key Name too, so
        // it marks either kind of key; flags are written as 0 and 1.
        Assert.Equal(("INT", "0", "1", "1"), (id.GetAttribute("DataType"), id.GetAttribute("IsNullable"), id.GetAttribute("IsPK"), id.GetAttribute("IsKey")));
        var name = (XmlElement)customer.SelectSingleNode("Column[@ColumnName='Name']");
        Assert.Equal(("100", "1", "1"), (name.GetAttribute("Length"), name.GetAttribute("IsBK"), name.GetAttribute("IsKey")));
        Assert.Equal(2, customer.SelectNodes("Consumers/Consumer").Count);

        var reference = (XmlElement)doc.SelectSingleNode("//Object[@Id='Source.Sales.Orders']/References/Reference");
        // PrimaryObjectId keeps the name as written in the reference, Sales.Customer, not the
        // object id Source.Sales.Customer.
        Assert.Equal(("FK_Customer", "Sales.Customer"), (reference.GetAttribute("ReferenceName"), reference.GetAttribute("PrimaryObjectId")));
        Assert.Equal("Id", ((XmlElement)reference.SelectSingleNode("Column")).GetAttribute("PrimaryColumnName"));

        // A folder becomes an element named after itself, marked IsFolder and placed directly
        // under the root rather than under Sources.
        var view = (XmlElement)doc.SelectSingleNode("/Metadata/Mart[@IsFolder='1']/Object");
        Assert.Equal("Mart.CustomerOrders", view.GetAttribute("Id"));
        Assert.Equal("JOIN", ((XmlElement)view.SelectSingleNode("Origins")).GetAttribute("Behaviour"));
        // The ON clause is stored as text on the joined object, the one with alias o.
        Assert.Equal("c.Id = o.CustomerId", ((XmlElement)view.SelectSingleNode("Origins/Object[@AliasName='o']")).GetAttribute("JoinCondition"));

        var comment = (XmlElement)doc.SelectSingleNode("//Comment");
        Assert.Equal(("Source", "Source.Sales", "InsideBlockTop"), (comment.GetAttribute("OwnerType"), comment.GetAttribute("OwnerId"), comment.GetAttribute("Anchor")));
        // The comment keeps the spaces inside its delimiters, and its anchor ties it to the top of
        // the Sales source block where it was written.
        Assert.Equal(" Alle Kunden ", comment.InnerText);

        // A mapping resolves each end to the column of that exact name, and a default may be negative.
        var mapping = (XmlElement)Compile("""
            SOURCES { SOURCE S { TABLE T { COLUMNS { CustomerId INT, Id INT } } } },
            FOLDER F { VIEW V { COLUMNS { OrderId INT, Id INT DEFAULT -1 }, ORIGINS UNION { OBJECT Source.S.T { Id = Id } } } }
            """).SelectSingleNode("//Mapping");
        // CustomerId and OrderId come first and also end in Id, so this assertion tells a match by
        // exact name apart from a match by ending.
        Assert.Equal(("Source.S.T.Id", "F.V.Id"), (mapping.GetAttribute("SourceId"), mapping.GetAttribute("TargetId")));
    }

    [Fact]
    public void Broken_DnAML_reports_error_line_and_diagnostics()
    {
        var compiler = new Compiler("FOLDER F {\n  TABLE T {\n    COLUMNS { Id INTT }\n  }\n}", SupportedGrammarType.DnAML, "Metadata");
        Assert.Equal("", compiler.GetMetadataAsXmlString());
        Assert.Contains("Syntax error", compiler.Error);
        Assert.Contains("Location:(3:", compiler.Error);
        // ErrorLine counts from 1 and Diagnostics from 0, so the INTT on the third source line
        // shows as 3 here and as 2 below.
        Assert.Equal(3, compiler.ErrorLine);
        var diagnostic = Assert.Single(compiler.Diagnostics);
        Assert.Equal(2, diagnostic.Line);
        Assert.Equal(MetadataCompiler.Model.CompilerDiagnosticSeverity.Error, diagnostic.Severity);

        // Nothing is compiled without a grammar or a source, and no error is left behind.
        var none = new Compiler("FOLDER F { }", SupportedGrammarType.None);
        Assert.Equal("", none.GetMetadataAsXmlString());
        // The grammar name is given in lowercase, and an unknown name gives None rather than an
        // exception.
        Assert.Equal(SupportedGrammarType.SqlDatabricks, none.GetSupportedGrammarTypeFromGrammarType("sqldatabricks"));
        Assert.Equal(SupportedGrammarType.None, none.GetSupportedGrammarTypeFromGrammarType("cobol"));
        var empty = new Compiler("", SupportedGrammarType.DnAML);
        Assert.Equal("", empty.GetMetadataAsXmlString());
        Assert.Equal("", empty.Error);
    }

    [Theory]
    [InlineData(SupportedGrammarType.Sql89, "\"Sales\".\"Customer\"", "CHARACTER VARYING(100)", "NVARCHAR")]
    [InlineData(SupportedGrammarType.SqlDatabase, "[Sales].[Customer]", "NVARCHAR(100)", "NVARCHAR")]
    [InlineData(SupportedGrammarType.SqlSynapseDwh, "[Sales].Customer", "VARCHAR(100)", "VARCHAR")]
    [InlineData(SupportedGrammarType.SqlFabricDwh, "Sales.[Customer]", "VARCHAR(100)", "VARCHAR")]
    [InlineData(SupportedGrammarType.SqlDatabricks, "`Sales`.`Customer`", "STRING", "NVARCHAR")]
    public void Sql_dialects_compile_create_table_and_view(SupportedGrammarType dialect, string table, string textType, string mappedType)
    {
        // Each dialect gets its own quoting of the table name and its own text type; the line
        // comment and the WHERE clause are not asserted, so Compile only requires them to parse.
        var sql = $"""
            -- Kunden
            CREATE TABLE {table} (
              Id INT NOT NULL,
              Name {textType} NULL,
              Amount DECIMAL(18,2),
              CONSTRAINT PK_Customer PRIMARY KEY (Id)
            );
            CREATE VIEW Sales.vCustomer AS
            SELECT c.Id, c.Name AS CustomerName, o.Total
            FROM {table} c INNER JOIN Sales.Orders o ON o.CustomerId = c.Id
            WHERE c.Amount > 10;
            """;
        var doc = Compile(sql, dialect, "Src");
        var customer = (XmlElement)doc.SelectSingleNode("/Metadata/Object[@ObjectType='Table']");
        // Quotes, brackets and backticks are stripped from the names, and the id joins parent,
        // schema and table.
        Assert.Equal(("Src.Sales.Customer", "Customer", "Sales"), (customer.GetAttribute("Id"), customer.GetAttribute("ObjectName"), customer.GetAttribute("SchemaName")));
        var columns = customer.SelectNodes("Column").Cast<XmlElement>().ToList();
        Assert.Equal(new[] { "Id", "Name", "Amount" }, columns.Select(c => c.GetAttribute("ColumnName")));
        // The table-level CONSTRAINT PRIMARY KEY (Id) sets the flags on the Id column itself.
        Assert.Equal(("1", "1"), (columns[0].GetAttribute("IsPK"), columns[0].GetAttribute("IsKey")));
        // Per the InlineData rows, CHARACTER VARYING and STRING become NVARCHAR, while NVARCHAR
        // and VARCHAR stay as written.
        Assert.Equal(mappedType, columns[1].GetAttribute("DataType"));
        Assert.Equal(("18", "2"), (columns[2].GetAttribute("NumericPrecision"), columns[2].GetAttribute("NumericScale")));

        var view = (XmlElement)doc.SelectSingleNode("/Metadata/Object[@ObjectType='View']");
        Assert.Equal("Src.Sales.vCustomer", view.GetAttribute("Id"));
        var viewColumns = view.SelectNodes("Column").Cast<XmlElement>().ToList();
        // A view column takes its alias where there is one, so c.Name AS CustomerName becomes
        // CustomerName, and its bare name otherwise; Total comes from Sales.Orders, which the
        // script never creates.
        Assert.Equal(new[] { "Id", "CustomerName", "Total" }, viewColumns.Select(c => c.GetAttribute("ColumnName")));
        Assert.Equal(("c", "Name"), (viewColumns[1].GetAttribute("OriginAliasName"), viewColumns[1].GetAttribute("OriginColumnName")));
        var origins = view.SelectNodes("Origins/Object").Cast<XmlElement>().ToList();
        // Origins follow the FROM clause in order, Customer then Orders, and the undefined
        // Sales.Orders still gets an id under the parent Src.
        Assert.Equal(new[] { "Src.Sales.Customer", "Src.Sales.Orders" }, origins.Select(o => o.GetAttribute("Id")));
        Assert.Equal(new[] { "c", "o" }, origins.Select(o => o.GetAttribute("AliasName")));
    }

    [Fact]
    public void Sql_column_rules_types_defaults_conversions_and_errors()
    {
        var doc = Compile("""
            CREATE TABLE t (a DECIMAL, b BIGINT NOT NULL UNIQUE, c TIMESTAMP, d DECIMAL(5,1) DEFAULT 0);
            CREATE OR REPLACE VIEW v AS SELECT CAST(a AS INT) AS x, count(*) AS n FROM t GROUP BY a
            """, SupportedGrammarType.SqlDatabricks);
        // No parent is passed, so the ids are the bare names t and v.
        var cols = doc.SelectNodes("//Object[@Id='t']/Column").Cast<XmlElement>().ToList();
        // Databricks completes a bare DECIMAL; TIMESTAMP maps to DATETIME; UNIQUE marks a business key.
        Assert.Equal(("10", "0"), (cols[0].GetAttribute("NumericPrecision"), cols[0].GetAttribute("NumericScale")));
        // UNIQUE sets IsBK and IsKey but leaves IsPK at 0, keeping a business key apart from a
        // primary key.
        Assert.Equal(("0", "1", "1", "0"), (cols[1].GetAttribute("IsNullable"), cols[1].GetAttribute("IsBK"), cols[1].GetAttribute("IsKey"), cols[1].GetAttribute("IsPK")));
        Assert.Equal("DATETIME", cols[2].GetAttribute("DataType"));
        Assert.Equal("5", cols[3].GetAttribute("NumericPrecision"));
        var viewCols = doc.SelectNodes("//Object[@Id='v']/Column").Cast<XmlElement>().ToList();
        // A CAST column takes its name from the alias, its type from the cast's target type, and
        // its origin from the column being cast.
        Assert.Equal(("x", "INT", "a"), (viewCols[0].GetAttribute("ColumnName"), viewCols[0].GetAttribute("DataType"), viewCols[0].GetAttribute("OriginColumnName")));
        Assert.Equal("n", viewCols[1].GetAttribute("ColumnName"));

        // Other dialects leave a bare DECIMAL without parameters, and an unknown type is an error.
        var sqlServer = Compile("CREATE TABLE t (a DECIMAL)", SupportedGrammarType.SqlDatabase);
        // HasAttribute being false means the attribute is left out entirely, not written empty.
        Assert.False(((XmlElement)sqlServer.SelectSingleNode("//Column")).HasAttribute("NumericPrecision"));
        var broken = new Compiler("CREATE TABLE t (a STRING)", SupportedGrammarType.SqlFabricDwh, "Metadata");
        Assert.Equal("", broken.GetMetadataAsXmlString());
        Assert.Equal(1, Assert.Single(broken.Diagnostics).Line + 1);

        // Without a root name, a view's origin naming the second table still gets its columns.
        var rootless = new XmlDocument();
        // The root name is null here; LoadXml rejects more than one top element, so the output
        // must still have a single root.
        rootless.LoadXml(new Compiler("CREATE TABLE a (x INT); CREATE TABLE b (y INT); CREATE VIEW v AS SELECT y FROM b", SupportedGrammarType.Sql89, null, "Src").GetMetadataAsXmlString());
        Assert.NotNull(rootless.SelectSingleNode("//Object[@Id='Src.v']/Origins/Object[@Id='Src.b']/Column[@ColumnName='y']"));
    }

    [Fact]
    public void Merge_of_unsupervised_metadata_gives_DnAML_that_compiles_again()
    {
        // The OuterXml of the compiled Model is the supervised side, from which the merged result
        // keeps the Mart folder.
        var supervised = Compile(Model).OuterXml;
        // This side has Customer with Id and a new Email column at ordinal 3, but no Name column
        // and no Orders table.
        var unsupervised = """
            <Metadata><Sources><Source Id="Source.Sales" Name="Sales">
              <Object Id="Source.Sales.Customer" ObjectName="Customer" TableName="Customer" ObjectType="Table">
                <Column Id="Source.Sales.Customer.Id" ColumnName="Id" Ordinal="1" DataType="INT" IsNullable="0" IsPK="1" IsKey="1" />
                <Column Id="Source.Sales.Customer.Email" ColumnName="Email" Ordinal="3" DataType="VARCHAR" Length="200" IsNullable="1" />
              </Object>
            </Source></Sources></Metadata>
            """;
        var merged = new MergeMetadataXmlDnaML(unsupervised, supervised).GetMergedDnaMLStringFromPartialUnsupervisedMetadata();
        // Compile asserts an empty error, so the merged text has to be valid DnAML, not just a
        // string.
        var doc = Compile(merged);
        // The source's objects and columns follow the unsupervised metadata; the folder stays.
        var customer = doc.SelectSingleNode("//Object[@Id='Source.Sales.Customer']");
        Assert.NotNull(customer.SelectSingleNode("Column[@ColumnName='Email' and @Length='200' and @DataType='VARCHAR']"));
        Assert.NotNull(customer.SelectSingleNode("Column[@ColumnName='Id' and @IsPK='1']"));
        Assert.NotNull(doc.SelectSingleNode("/Metadata/Mart/Object[@Id='Mart.CustomerOrders']/Origins"));
        // Assert.Throws matches the exact type, so an empty supervised side must raise Exception
        // itself, not a subclass.
        Assert.Throws<Exception>(() => new MergeMetadataXmlDnaML(unsupervised, "").GetMergedDnaMLStringFromPartialUnsupervisedMetadata());
    }

    [Fact]
    public void Documentation_html_holds_diagram_data_and_markdown_its_sections()
    {
        var generator = new DnAMLDocumentationGenerator("Demo", Compile(Model), new Dictionary<string, string>());
        var html = generator.GenerateHTML();
        // These ids belong to the mermaid containers of the ER and lineage diagrams and to the
        // consumers tab.
        Assert.Contains("id=\"erDiagram-mermaid\"", html);
        Assert.Contains("id=\"lineageDiagram-mermaid\"", html);
        Assert.Contains("id=\"governance-tab-consumers\"", html);
        Assert.Contains("Umsatzbericht", html);

        var er = DiagramData(html, "ER_DIAGRAM_DATA");
        var nodes = er.GetProperty("nodes");
        // nodes is a JSON object keyed by node id, with the table name in label; edges name those
        // keys in from and to.
        var orders = nodes.EnumerateObject().Single(n => n.Value.GetProperty("label").GetString() == "Orders");
        var customer = nodes.EnumerateObject().Single(n => n.Value.GetProperty("label").GetString() == "Customer");
        Assert.Equal("Sales", customer.Value.GetProperty("sourceFolder").GetString());
        var edge = Assert.Single(er.GetProperty("edges").EnumerateArray());
        // The foreign key edge runs from the referencing table Orders to Customer and is labelled
        // with the reference name.
        Assert.Equal((orders.Name, customer.Name, "FK_Customer"), (edge.GetProperty("from").GetString(), edge.GetProperty("to").GetString(), edge.GetProperty("label").GetString()));

        var lineage = DiagramData(html, "LINEAGE_DIAGRAM_DATA");
        // Three nodes, for both tables and the view; each edge's target is the Mart object, so
        // both edges lead from an origin table into the view.
        Assert.Equal(3, lineage.GetProperty("nodes").EnumerateObject().Count());
        var lineageEdges = lineage.GetProperty("edges").EnumerateArray().ToList();
        Assert.Equal(2, lineageEdges.Count);
        Assert.All(lineageEdges, e => Assert.Equal("Mart", lineage.GetProperty("nodes").GetProperty(e.GetProperty("to").GetString()).GetProperty("sourceFolder").GetString()));

        Assert.Contains("Kunden", generator.GenerateMarkdownBusiness());
        // The Markdown escapes the underscore in FK_Customer and sets the name in bold.
        Assert.Contains("**FK\\_Customer**", generator.GenerateMarkdownTechnical());
        var governance = generator.GenerateMarkdownGovernance();
        Assert.Contains("### Data Consumers", governance);
        Assert.Contains("| Umsatzbericht | REPORT |", governance);
        Assert.Contains("Customer", generator.GenerateMarkdown());

        // A glossary term is linked in the description, but not inside another term's tooltip.
        var glossary = new DnAMLDocumentationGenerator("Demo", Compile("""
            GLOSSARY { TERM Kundenbestand { DEFINITION: 'Alle Kunde' }, TERM Kunde { DEFINITION: 'Ein Käufer' } },
            FOLDER F { TABLE T { DOCUMENTATION { BUSINESS { DESCRIPTION: 'Kundenbestand je Kunde' } }, COLUMNS { Id INT } } }
            """), new Dictionary<string, string>()).GenerateHTML();
        Assert.Contains("<span class=\"glossary-tooltip\">Alle Kunde<span class=\"tooltip-arrow\">", glossary);
        // The first assertion finds the definition of Kundenbestand followed straight by the arrow
        // span, so the Kunde inside it got no markup; this one finds the standalone Kunde after je
        // linked with its own definition.
        Assert.Contains("je <span class=\"glossary-term\">Kunde<span class=\"glossary-tooltip\">Ein Käufer<", glossary);
    }

    private static System.Text.Json.JsonElement DiagramData(string html, string name)
    {
        // Adds 7 for the four characters of var plus a space and the three of space, equals,
        // space, so start lands on the value's first character; for ER_DIAGRAM_DATA, fifteen
        // characters long, that is the match index plus 22.
        var start = html.IndexOf("var " + name + " = ", StringComparison.Ordinal) + name.Length + 7;
        var end = html.IndexOf(";\n", start, StringComparison.Ordinal);
        // A CRLF line end holds no semicolon directly before a line feed, so it needs its own
        // search; the JSON itself must not end a line with a semicolon.
        if (end < 0) end = html.IndexOf(";\r\n", start, StringComparison.Ordinal);
        return System.Text.Json.JsonDocument.Parse(html[start..end]).RootElement;
    }

    [Fact]
    public void Documentation_without_references_consumers_or_origins_says_so()
    {
        var generator = new DnAMLDocumentationGenerator("Leer", Compile("FOLDER F { TABLE T { DOCUMENTATION { GOVERNANCE { CLASSIFICATION: 'Public' } }, COLUMNS { Id INT } } }"), new Dictionary<string, string>());
        var html = generator.GenerateHTML();
        Assert.Contains("No consumer information available.", html);
        Assert.Equal(0, DiagramData(html, "ER_DIAGRAM_DATA").GetProperty("edges").GetArrayLength());
        // The lineage nodes are empty although the table exists, so a table outside every origin
        // does not become a lineage node.
        Assert.Empty(DiagramData(html, "LINEAGE_DIAGRAM_DATA").GetProperty("nodes").EnumerateObject());
    }

    [Fact]
    public void Renderer_gives_DnAML_that_compiles_back_to_the_same_objects()
    {
        var doc = Compile(Model);
        var dnaml = new DnaMlRenderer().Render(doc);
        var again = Compile(dnaml);
        // Collects and sorts the ids of source objects and their columns, so their order in the
        // rendered text does not matter and the folder view is not compared.
        string Ids(XmlDocument d) => string.Join(",", d.SelectNodes("/Metadata/Sources/Source/Object/@Id|/Metadata/Sources/Source/Object/Column/@Id").Cast<XmlNode>().Select(n => n.Value).Order());
        Assert.Equal(Ids(doc), Ids(again));
        // Guards against both sides being empty, which would also compare equal.
        Assert.Contains("Sales.Customer", Ids(again));
        // A model whose only table lies in a folder renders to an empty string.
        Assert.Equal("", new DnaMlRenderer().Render(Compile("FOLDER F { TABLE T { COLUMNS { Id INT } } }")));
    }
}
