/*
 * Tests of the database and file connectors. PostgreSQL is read against a live server named by an
 * environment variable. SQL Server and Oracle are pointed at port 1 on the loopback address to
 * check the refusal message. Hand-built SQL Server rows are merged into the model through
 * CoreTests.MergeConnection. The Oracle connector's split-metadata command is run as a separate
 * dotnet process, and the CSV connector scans temporary folders. Metadata comes back as a
 * dictionary from keys of the form Source.<source>.<schema>.<object> to XML text, which the tests
 * parse with XElement.
 */
using System.Diagnostics;
using System.Xml.Linq;
using Npgsql;
using Xunit;

namespace Dormetia.Tests;

public class ConnectorTests
{
    /// <summary>
    /// The connection string is parsed into a builder so callers can take host, port, database and
    /// credentials from it one by one. The assertion stops the test at once when no server is
    /// configured.
    /// </summary>
    internal static NpgsqlConnectionStringBuilder Postgres()
    {
        var cs = Environment.GetEnvironmentVariable("DORMETIA_TEST_POSTGRES");
        Assert.False(string.IsNullOrEmpty(cs), "DORMETIA_TEST_POSTGRES is not set (.ci/run sets it)");
        return new NpgsqlConnectionStringBuilder(cs);
    }

    /// <summary>Creates a fresh schema with two tables and a view; returns its name.</summary>
    internal static string CreatePostgresSchema()
    {
        // The "N" format gives 32 hex digits without dashes, of which the first ten are kept, e.g.
        // t3f9a0c12b7. The leading letter keeps the name a valid unquoted identifier even when the
        // digits start with a number, and each call gets its own schema.
        var schema = "t" + Guid.NewGuid().ToString("N")[..10];
        using var connection = new NpgsqlConnection(Postgres().ConnectionString);
        connection.Open();
        // The tables cover what the connector has to map: numeric with precision and scale,
        // timestamp, time, timetz, char, jsonb, a foreign key, a UNIQUE column, and a view
        // filtered on amount.
        using var command = new NpgsqlCommand($"""
            CREATE SCHEMA {schema};
            CREATE TABLE {schema}.customer (id integer PRIMARY KEY, email varchar(200) NOT NULL UNIQUE, amount numeric(18,2), created timestamp);
            CREATE TABLE {schema}.orders (order_no bigint PRIMARY KEY, customer_id integer REFERENCES {schema}.customer(id), note text, code char(3), opens time, opens_tz timetz, extra jsonb);
            CREATE VIEW {schema}.big_customers AS SELECT id, email FROM {schema}.customer WHERE amount > 100;
            """, connection);
        command.ExecuteNonQuery();
        return schema;
    }

    [Fact]
    public void PostgreSQL_reads_tables_views_columns_and_keys()
    {
        var pg = Postgres();
        var schema = CreatePostgresSchema();
        // The connector is configured from the parsed parts, not from the connection string
        // itself.
        var connector = new PostgreSQLConnector.PostgreSQLDatabaseConnector { Server = pg.Host, Port = pg.Port, Database = pg.Database, Username = pg.Username, Password = pg.Password };
        string error = "";
        // TestConnection reports failure through its ref argument, which becomes the assertion
        // message here.
        Assert.True(connector.TestConnection(ref error), error);
        Assert.True(connector.IsConnected);

        // The two arguments are the source name and source type. They reappear in each key and as
        // the SourceName and SourceType attributes.
        var metadata = connector.GetMetadataAsDictionary("PG", "PostgreSQL");
        var customer = XElement.Parse(metadata[$"Source.PG.{schema}.customer"]);
        // The tuple checks four attributes at once; TableName is schema-qualified.
        Assert.Equal(("Table", "PG", "PostgreSQL", $"{schema}.customer"), ((string)customer.Attribute("ObjectType"), (string)customer.Attribute("SourceName"), (string)customer.Attribute("SourceType"), (string)customer.Attribute("TableName")));
        var columns = customer.Elements("Column").ToDictionary(c => (string)c.Attribute("ColumnName"));
        // Exactly these four columns are expected, in CREATE TABLE order. ToDictionary above would
        // already throw on a repeated column name.
        Assert.Equal(new[] { "id", "email", "amount", "created" }, columns.Keys);
        // id is PRIMARY KEY and therefore NOT NULL, so IsPK is 1, IsNullable is 0 and IsKey is 1.
        Assert.Equal(("INTEGER", "1", "0", "1"), ((string)columns["id"].Attribute("DataType"), (string)columns["id"].Attribute("IsPK"), (string)columns["id"].Attribute("IsNullable"), (string)columns["id"].Attribute("IsKey")));
        // The UNIQUE constraint on email shows as IsBK 1. varchar(200) appears as CHARACTER
        // VARYING with Length 200 and basis ALPHANUMERIC.
        Assert.Equal(("CHARACTER VARYING", "200", "1", "ALPHANUMERIC"), ((string)columns["email"].Attribute("DataType"), (string)columns["email"].Attribute("Length"), (string)columns["email"].Attribute("IsBK"), (string)columns["email"].Attribute("BasisDataType")));
        // numeric(18,2) yields precision 18 and scale 2. With no NOT NULL the column is nullable.
        Assert.Equal(("18", "2", "1"), ((string)columns["amount"].Attribute("NumericPrecision"), (string)columns["amount"].Attribute("NumericScale"), (string)columns["amount"].Attribute("IsNullable")));
        // A timestamp column maps to the basis type TIME.
        Assert.Equal("TIME", (string)columns["created"].Attribute("BasisDataType"));

        var view = XElement.Parse(metadata[$"Source.PG.{schema}.big_customers"]);
        // A view carries ViewName and no TableName attribute, so the string cast of the missing
        // attribute gives null.
        Assert.Equal(("View", $"{schema}.big_customers", null), ((string)view.Attribute("ObjectType"), (string)view.Attribute("ViewName"), (string)view.Attribute("TableName")));
        // The view selects only id and email.
        Assert.Equal(2, view.Elements("Column").Count());
        // order_no, the bigint primary key, is the first column of orders.
        Assert.Equal("1", (string)XElement.Parse(metadata[$"Source.PG.{schema}.orders"]).Elements("Column").First().Attribute("IsPK"));
    }

    [Fact]
    public void SqlServer_refused_connection_gives_false_and_its_message()
    {
        // Nothing is expected to listen on port 1, so the connection is refused before any login.
        var connector = new SqlDatabaseConnector.SqlDatabaseConnector
        {
            Server = "127.0.0.1", Port = 1, Database = "db",
            AuthenticationMethod = SqlDatabaseConnector.SqlDatabaseConnectionInfo.AuthenticationMethodType.SqlServerAuthentication,
            Username = "sa", Password = "x", TrustServerCertificate = true
        };
        string error = "";
        Assert.False(connector.TestConnection(ref error));
        // The error text begins with SqlClient's standard network error sentence.
        Assert.StartsWith("A network-related or instance-specific error occurred while establishing a connection to SQL Server.", error);
        // A failed test leaves the connector disconnected.
        Assert.False(connector.IsConnected);
    }

    [Fact]
    public void SqlServer_max_lengths_and_older_types_merge_into_the_model()
    {
        // Row builds one column of table dbo.Doc. Every row is nullable and neither key, so only
        // the name, type, basis type and length vary.
        Dictionary<string, object> Row(string column, string type, string basis, string length) => new()
        {
            ["SchemaName"] = "dbo", ["ObjectName"] = "Doc", ["ObjectType"] = "Table", ["ColumnName"] = column, ["DataType"] = type,
            ["BasisDataType"] = basis, ["NumericPrecision"] = 0, ["NumericScale"] = 0, ["Length"] = length, ["IsNullable"] = 1, ["IsPK"] = 0, ["IsBK"] = 0
        };
        // The six cases are two MAX lengths, three older types (SMALLDATETIME, NTEXT, IMAGE) and
        // SYSNAME with length 128.
        var rows = new[]
        {
            Row("Body", "NVARCHAR", "ALPHANUMERIC", "MAX"), Row("Blob", "VARBINARY", "BINARY", "MAX"), Row("Changed", "SMALLDATETIME", "TIME", "0"),
            Row("Memo", "NTEXT", "ALPHANUMERIC", "0"), Row("Owner", "SYSNAME", "ALPHANUMERIC", "128"), Row("Photo", "IMAGE", "BINARY", "0")
        };
        var dnaml = CoreTests.MergeConnection("Sql.consql", Utilities.ConnectorMetadata.FromRows(rows, "Sql", "SqlServer"));
        // A MAX length stays MAX in the DnAML and is not turned into a number.
        Assert.Matches(@"Body\s+NVARCHAR\(MAX\)", dnaml);
        Assert.Matches(@"Blob\s+VARBINARY\(MAX\)", dnaml);
        // The trailing \s requires that no length follows. So SMALLDATETIME becomes plain
        // DATETIME, NTEXT becomes NVARCHAR and IMAGE becomes VARBINARY, each without a length.
        Assert.Matches(@"Changed\s+DATETIME\s", dnaml);
        Assert.Matches(@"Memo\s+NVARCHAR\s", dnaml);
        // SYSNAME becomes NVARCHAR and keeps its length 128.
        Assert.Matches(@"Owner\s+NVARCHAR\(128\)", dnaml);
        Assert.Matches(@"Photo\s+VARBINARY\s", dnaml);
    }

    [Fact]
    public void Oracle_split_metadata_through_the_program_writes_one_file_per_object()
    {
        var dir = TestFolders.New();
        var input = Path.Combine(dir, "metadata.xml");
        // There are three ROW elements: two columns of table HR.EMP and one column of view
        // HR.EMP_V. EMPNO is the primary key and ENAME the business key.
        File.WriteAllText(input, """
            <ROWSET>
              <ROW><SchemaName>HR</SchemaName><ObjectName>EMP</ObjectName><ObjectType>Table</ObjectType><ColumnName>EMPNO</ColumnName><Ordinal>1</Ordinal><DataType>NUMBER</DataType><NumericPrecision>4</NumericPrecision><IsNullable>0</IsNullable><IsPK>1</IsPK><IsBK>0</IsBK></ROW>
              <ROW><SchemaName>HR</SchemaName><ObjectName>EMP</ObjectName><ObjectType>Table</ObjectType><ColumnName>ENAME</ColumnName><Ordinal>2</Ordinal><DataType>VARCHAR2</DataType><Length>10</Length><IsNullable>1</IsNullable><IsPK>0</IsPK><IsBK>1</IsBK></ROW>
              <ROW><SchemaName>HR</SchemaName><ObjectName>EMP_V</ObjectName><ObjectType>View</ObjectType><ColumnName>EMPNO</ColumnName><Ordinal>1</Ordinal><DataType>NUMBER</DataType></ROW>
            </ROWSET>
            """);
        // The connection file holds empty JSON. Its .Meta folder is created beforehand with a
        // stale file in it.
        var conn = Path.Combine(dir, "ORA.conora");
        File.WriteAllText(conn, "{}");
        Directory.CreateDirectory(conn + ".Meta");
        File.WriteAllText(Path.Combine(conn + ".Meta", "stale.xml"), "alt");

        var run = RunOracleCli("split-metadata", "-i", input, "-c", conn);
        Assert.Equal(0, run.ExitCode);
        var files = Directory.GetFiles(conn + ".Meta").Select(Path.GetFileName).Order(StringComparer.Ordinal).ToArray();
        // Only the two object files may remain, so the stale file must be gone after the split.
        // The names are sorted ordinally so the check does not depend on directory enumeration
        // order.
        Assert.Equal(new[] { "Source.ORA.HR.EMP.xml", "Source.ORA.HR.EMP_V.xml" }, files);
        var emp = XElement.Parse(File.ReadAllText(Path.Combine(conn + ".Meta", "Source.ORA.HR.EMP.xml")));
        // SourceType is Oracle and TableName is schema.object, taken from the connection file name
        // ORA and the rows.
        Assert.Equal(("Oracle", "HR.EMP"), ((string)emp.Attribute("SourceType"), (string)emp.Attribute("TableName")));
        // Columns follow Ordinal: EMPNO, with IsPK 1, then ENAME, with IsPK 0.
        Assert.Equal(new[] { "1", "0" }, emp.Elements("Column").Select(c => (string)c.Attribute("IsPK")));
        Assert.Equal("1", (string)emp.Elements("Column").Last().Attribute("IsBK"));

        // A missing input file gives exit code 1, and so does omitting the -c connection argument.
        Assert.Equal(1, RunOracleCli("split-metadata", "-i", Path.Combine(dir, "missing.xml"), "-c", conn).ExitCode);
        Assert.Equal(1, RunOracleCli("split-metadata", "-i", input).ExitCode);
    }

    [Fact]
    public void Oracle_live_connection_refused_gives_false_and_its_message()
    {
        // This connector takes its connection info in the constructor rather than through
        // properties.
        var connector = new OracleConnector.OracleDatabaseConnector(new OracleConnector.OracleDatabaseConnectionInfo { Server = "127.0.0.1", Port = 1, Database = "XE", Username = "u", Password = "p" });
        string error = "";
        Assert.False(connector.TestConnection(ref error));
        // The refusal is reported with the ORA-50201 code and a failed-connect text.
        Assert.StartsWith("ORA-50201: Oracle Communication: Failed to connect to server", error);
    }

    /// <summary>
    /// The test runs OracleConnector.dll from the test output folder as a child dotnet process and
    /// returns its exit code and standard output.
    /// </summary>
    private static (int ExitCode, string Output) RunOracleCli(params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "OracleConnector.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Standard output is read to the end before WaitForExit, so the child cannot block on a
        // full output pipe.
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    [Fact]
    public void Csv_files_in_nested_folders_with_delimiter_qualifier_and_guessed_types()
    {
        var dir = TestFolders.New();
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        // kunden.csv uses ';' as delimiter and a single quote as qualifier, so 'Müller; Anna' is
        // one field. Betrag mixes 12.50 with offen. readme.txt does not match *.csv.
        File.WriteAllText(Path.Combine(dir, "kunden.csv"), "Id;Name;Betrag;Seit;Aktiv\n1;'Müller; Anna';12.50;2024-01-31;true\n2;'Schulz';offen;2023-12-01;false\n");
        File.WriteAllText(Path.Combine(dir, "sub", "orders.csv"), "OrderNo;Note\n10;'x'\n");
        File.WriteAllText(Path.Combine(dir, "readme.txt"), "kein csv");
        var connector = new CsvFileConnector.CsvFileConnector();

        // The arguments are the folder, the recursive flag, the file pattern, the delimiter, the
        // qualifier and the number of rows that decide data types.
        Assert.True(connector.TestConnection(dir, false, "*.csv", ";", "'", 200));
        var flat = connector.GetMetadataAsDictionary("Files", "CSV", dir, false, "*.csv", ";", "'", 200);
        // A non-recursive scan finds only kunden.csv, keyed without its extension.
        var kunden = XElement.Parse(Assert.Single(flat).Value);
        Assert.Equal("Source.Files.kunden", Assert.Single(flat).Key);
        var cols = kunden.Elements("Column").ToDictionary(c => (string)c.Attribute("ColumnName"), c => (string)c.Attribute("DataType"));
        // With 200 rows sampled, the text offen in row 2 makes Betrag NVARCHAR. Seit's ISO dates
        // give DATETIME, and true and false give BOOLEAN.
        Assert.Equal(new Dictionary<string, string> { ["Id"] = "BIGINT", ["Name"] = "NVARCHAR", ["Betrag"] = "NVARCHAR", ["Seit"] = "DATETIME", ["Aktiv"] = "BOOLEAN" }, cols);
        // Name's Length is its longest value with the qualifiers stripped. Müller; Anna has 12
        // characters, which also shows the quoted ';' did not split the field.
        Assert.Equal("12", (string)kunden.Elements("Column").Single(c => (string)c.Attribute("ColumnName") == "Name").Attribute("Length"));

        var recursive = connector.GetMetadataAsDictionary("Files", "CSV", dir, true, "*.csv", ";", "'", 200);
        // A recursive scan adds the subfolder as a key segment: sub/orders.csv becomes
        // Source.Files.sub.orders.
        Assert.Equal(new[] { "Source.Files.kunden", "Source.Files.sub.orders" }, recursive.Keys.Order());

        // Only the first identifyDataType rows decide: with one row "Betrag" reads as decimal.
        var sampled = connector.GetMetadataAsDictionary("Files", "CSV", dir, false, "*.csv", ";", "'", 1);
        // ElementAt(2) is Betrag, the third column.
        Assert.Equal("DECIMAL", (string)XElement.Parse(sampled.Values.Single()).Elements("Column").ElementAt(2).Attribute("DataType"));

        var empty = TestFolders.New();
        // An empty folder and a folder that does not exist both give false rather than throwing.
        Assert.False(connector.TestConnection(empty, true, "*.csv", ";", "'", 200));
        Assert.False(connector.TestConnection(Path.Combine(empty, "fehlt"), true, "*.csv", ";", "'", 200));
    }
}
