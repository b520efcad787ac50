/*
 * Checks three metadata connectors against local data. DBXConnector reads from a server process
 * fed with per-catalog JSON files, SuccessFactorsConnector from a server process fed with an EDMX
 * document, and SAPTableReader from DD02L and DD03L CSV files in a folder. Each connector returns
 * a dictionary keyed Source.<connection>... whose values are XML object elements with Column
 * children. The tests check the keys, filtering, type mapping and how failures are reported. For
 * two connectors the language server is also asked to test and save a connection, and the saved
 * object must then appear in its tree.
 */
using System.Xml.Linq;
using SapConnector;
using Xunit;

namespace Dormetia.Tests;

public class RemoteConnectorTests
{
    [Fact]
    public void Databricks_reads_the_catalogs_asked_for_and_refuses_a_wrong_token()
    {
        var data = TestFolders.New();
        // Lays files out as data/catalog/schema/name.json, the folder shape the server is started
        // on.
        void Table(string catalog, string schema, string name, string json)
        {
            Directory.CreateDirectory(Path.Combine(data, catalog, schema));
            File.WriteAllText(Path.Combine(data, catalog, schema, name + ".json"), json);
        }
        // customer has a primary key on id and a decimal column with precision and scale; these
        // are the cases the column assertions check.
        Table("sales", "core", "customer", """
            {"name": "customer", "table_type": "MANAGED",
             "columns": [{"name": "id", "type_name": "LONG", "type_text": "bigint", "position": 0, "nullable": false},
                         {"name": "amount", "type_name": "DECIMAL", "type_text": "decimal(18,2)", "type_precision": 18, "type_scale": 2, "position": 1, "nullable": true}],
             "table_constraints": [{"primary_key_constraint": {"name": "pk", "child_columns": ["id"]}}]}
            """);
        Table("sales", "core", "v_customer", """{"name": "v_customer", "table_type": "VIEW", "columns": [{"name": "id", "type_name": "LONG", "type_text": "bigint", "position": 0}]}""");
        // The hr catalog exists on the server but is never asked for, so its employee table must
        // not appear.
        Table("hr", "core", "employee", """{"name": "employee", "table_type": "MANAGED", "columns": [{"name": "id", "type_name": "INT", "type_text": "int", "position": 0}]}""");

        // The server is started with one token, and requests that carry any other token are
        // refused with 401 below.
        using var server = new ServerProcess("DatabricksStandIn.dll", "--data", data, "--token", "dapi-secret");
        var connector = new DBXConnector.DBXConnector(server.BaseUrl, "dapi-secret", ["sales"]);
        string error = "";
        Assert.True(connector.TestConnection(ref error), error);
        var metadata = connector.GetMetadataAsDictionary("DBX", "Databricks");
        // Keys have the form Source.<connection>.<schema>.<table> without the catalog, which goes
        // into CatalogName instead. Both the managed table and the view are returned.
        Assert.Equal(new[] { "Source.DBX.core.customer", "Source.DBX.core.v_customer" }, metadata.Keys.Order(StringComparer.Ordinal));
        var customer = XElement.Parse(metadata["Source.DBX.core.customer"]);
        Assert.Equal("sales", (string)customer.Attribute("CatalogName"));
        var columns = customer.Elements("Column").ToList();
        // LONG maps to BIGINT, the primary key sets IsPK to 1, nullable false gives IsNullable 0,
        // and position 0 becomes Ordinal 1.
        Assert.Equal(("BIGINT", "1", "0", "1"), ((string)columns[0].Attribute("DataType"), (string)columns[0].Attribute("IsPK"), (string)columns[0].Attribute("IsNullable"), (string)columns[0].Attribute("Ordinal")));
        // Precision and scale are taken from type_precision and type_scale.
        Assert.Equal(("DECIMAL", "18", "2"), ((string)columns[1].Attribute("DataType"), (string)columns[1].Attribute("NumericPrecision"), (string)columns[1].Attribute("NumericScale")));
        // table_type VIEW gives ObjectType View.
        Assert.Equal("View", (string)XElement.Parse(metadata["Source.DBX.core.v_customer"]).Attribute("ObjectType"));

        // The language server tests the connection and saves it into the repository.
        using (var lsp = new LspClient(CoreTests.NewSolution().Solution))
        {
            var request = new { baseUrl = server.BaseUrl, personalAccessToken = "dapi-secret", unityCatalogs = new[] { "sales" }, connectionName = "Dbx" };
            // The test request returns ids without the catalog. After saving, the tree id includes
            // it: Source.Dbx.sales.core.customer.
            Assert.Contains(lsp.Request("dormetia/testDatabricksConnection", request)["objects"].AsArray(), o => (string)o["id"] == "Source.Dbx.core.customer");
            Assert.True((bool)lsp.Request("dormetia/saveDatabricksConnection", request)["success"]);
            Assert.Contains(LanguageServerTests.Tree(lsp), n => (string)n["id"] == "Source.Dbx.sales.core.customer");
        }

        var unknownCatalog = new DBXConnector.DBXConnector(server.BaseUrl, "dapi-secret", ["missing"]);
        // A catalog the server lacks fails with an HttpRequestException whose message names 404,
        // not with an empty result.
        Assert.Contains("404", Assert.Throws<HttpRequestException>(() => unknownCatalog.GetMetadataAsDictionary("DBX", "Databricks")).Message);

        var wrong = new DBXConnector.DBXConnector(server.BaseUrl, "falsch", ["sales"]);
        // A wrong token does not make TestConnection throw. It returns false and puts the status
        // code into error.
        Assert.False(wrong.TestConnection(ref error));
        Assert.Contains("401", error);
    }

    [Fact]
    public void SuccessFactors_reads_filtered_entity_sets_with_key_or_password()
    {
        var edmx = Path.Combine(TestFolders.New(), "metadata.xml");
        // The document has three entity sets, and the filter below keeps two of them. User covers
        // string length, nullability, a datetime, and a decimal with precision and scale.
        File.WriteAllText(edmx, """
            <edmx:Edmx Version="1.0" xmlns:edmx="http://schemas.microsoft.com/ado/2007/06/edmx">
              <edmx:DataServices><Schema Namespace="SFOData" xmlns="http://schemas.microsoft.com/ado/2008/09/edm">
                <EntityType Name="User"><Key><PropertyRef Name="userId"/></Key>
                  <Property Name="userId" Type="Edm.String" Nullable="false" MaxLength="100"/>
                  <Property Name="hireDate" Type="Edm.DateTime" Nullable="true"/>
                  <Property Name="salary" Type="Edm.Decimal" Precision="12" Scale="2"/>
                </EntityType>
                <EntityType Name="EmpJob"><Key><PropertyRef Name="seqNumber"/></Key><Property Name="seqNumber" Type="Edm.Int64" Nullable="false"/></EntityType>
                <EntityType Name="Photo"><Key><PropertyRef Name="photoId"/></Key><Property Name="photoId" Type="Edm.Int32"/></EntityType>
                <EntityContainer Name="EntityContainer">
                  <EntitySet Name="User" EntityType="SFOData.User"/>
                  <EntitySet Name="EmpJob" EntityType="SFOData.EmpJob"/>
                  <EntitySet Name="Photo" EntityType="SFOData.Photo"/>
                </EntityContainer>
              </Schema></edmx:DataServices>
            </edmx:Edmx>
            """);
        using var server = new ServerProcess("SuccessFactorsStandIn.dll", "--edmx", edmx, "--apikey", "key-1", "--user", "admin@CO", "--password", "pw");
        // EntityFilter is a comma-separated list that allows wildcards: "User, Emp*" keeps User
        // and EmpJob and drops Photo. Only ApiKey is given as a credential.
        var info = new SuccessFactorsConnector.SuccessFactorsConnectionInfo { BaseUrl = server.BaseUrl + "/odata/v2", ApiKey = "key-1", EntityFilter = "User, Emp*" };
        var connector = new SuccessFactorsConnector.SuccessFactorsConnector(info);
        string error = "";
        Assert.True(connector.TestConnection(ref error), error);
        var metadata = connector.GetMetadataAsDictionary("SF", "SAPSuccessFactors");
        // Keys have the form Source.<connection>.<entity set>. They are sorted ordinally before
        // comparing, so dictionary order does not matter.
        Assert.Equal(new[] { "Source.SF.EmpJob", "Source.SF.User" }, metadata.Keys.Order(StringComparer.Ordinal));
        var user = XElement.Parse(metadata["Source.SF.User"]).Elements("Column").ToList();
        // Edm.String with MaxLength 100 maps to NVARCHAR with length 100. The key property gets
        // IsPK 1, and Nullable false gives IsNullable 0.
        Assert.Equal(("userId", "NVARCHAR", "100", "1", "0"), ((string)user[0].Attribute("ColumnName"), (string)user[0].Attribute("DataType"), (string)user[0].Attribute("Length"), (string)user[0].Attribute("IsPK"), (string)user[0].Attribute("IsNullable")));
        // Edm.DateTime maps to DATETIME with TIME as its BasisDataType.
        Assert.Equal(("DATETIME", "TIME"), ((string)user[1].Attribute("DataType"), (string)user[1].Attribute("BasisDataType")));
        Assert.Equal(("12", "2"), ((string)user[2].Attribute("NumericPrecision"), (string)user[2].Attribute("NumericScale")));

        using (var lsp = new LspClient(CoreTests.NewSolution().Solution))
        {
            var request = new { baseUrl = info.BaseUrl, authenticationMethod = "ApiKey", apiKey = "key-1", username = "", password = "", entityFilter = "User", connectionName = "Sf" };
            // A filter without a wildcard keeps exactly the named entity set.
            Assert.Equal("Source.Sf.User", (string)lsp.Request("dormetia/testSuccessFactorsConnection", request)["objects"].AsArray().Single()["id"]);
            Assert.True((bool)lsp.Request("dormetia/saveSuccessFactorsConnection", request)["success"]);
            Assert.Contains(LanguageServerTests.Tree(lsp), n => (string)n["id"] == "Source.Sf.User");
        }

        // Basic authentication with the user and password the server was started with. No filter
        // is set, so all three entity sets come back.
        var basic = new SuccessFactorsConnector.SuccessFactorsConnector(new() { BaseUrl = server.BaseUrl, AuthenticationMethod = SuccessFactorsConnector.SuccessFactorsConnectionInfo.AuthenticationMethodType.Basic, Username = "admin@CO", Password = "pw" });
        Assert.Equal(3, basic.GetMetadataAsDictionary("SF", "SAPSuccessFactors").Count);

        // A wrong key makes TestConnection return false with 401 in error.
        var wrongKey = new SuccessFactorsConnector.SuccessFactorsConnector(new() { BaseUrl = server.BaseUrl, ApiKey = "key-2" });
        Assert.False(wrongKey.TestConnection(ref error));
        Assert.Contains("401", error);
    }

    /// <summary>
    /// Writes the two dictionary tables as semicolon-separated CSV files into a fresh folder, which
    /// the readers then use as AppServerHost. ZSTRUCT has table class INTTAB and no field rows,
    /// unlike the TRANSP tables.
    /// </summary>
    private static string SapSystem()
    {
        var folder = TestFolders.New();
        File.WriteAllText(Path.Combine(folder, "DD02L.csv"), """
            TABNAME;AS4LOCAL;AS4VERS;SQLTAB;TABCLASS
            MARA;A;0000;;TRANSP
            MARC;A;0000;;TRANSP
            ZSTRUCT;A;0000;;INTTAB
            KNA1;A;0000;;TRANSP
            """);
        File.WriteAllText(Path.Combine(folder, "DD03L.csv"), """
            TABNAME;AS4LOCAL;AS4VERS;FIELDNAME;POSITION;KEYFLAG;MANDATORY;NOTNULL;DATATYPE;LENG;DECIMALS;INTTYPE;INTLEN
            MARA;A;0000;MANDT;0001;X;;X;CLNT;000003;000000;C;000006
            MARA;A;0000;MATNR;0002;X;;X;CHAR;000040;000000;C;000080
            MARA;A;0000;BRGEW;0003;;;;QUAN;000013;000003;P;000007
            MARC;A;0000;WERKS;0001;X;;X;CHAR;000004;000000;C;000008
            KNA1;A;0000;MANDT;0001;X;;X;CLNT;000003;000000;C;000006
            KNA1;A;0000;KUNNR;0002;X;;X;CHAR;000010;000000;C;000020
            KNA1;A;0000;NAME1;0003;;;;CHAR;000035;000000;C;000070
            """);
        return folder;
    }

    [Fact]
    public void Sap_tables_by_filter_expression_and_by_table_list()
    {
        var folder = SapSystem();
        // FilterExpression applies LIKE to TABNAME: 'MAR%' picks MARA and MARC but not KNA1.
        var byFilter = new SAPTableReader(new SAPConnectionInfo { AppServerHost = folder, Client = "100", User = "u", Password = "p", FilterExpression = "TABNAME LIKE 'MAR%'" });
        var metadata = byFilter.GetMetadataAsDictionary("ERP", "SAP");
        Assert.Equal(new[] { "Source.ERP.MARA", "Source.ERP.MARC" }, metadata.Keys.Order(StringComparer.Ordinal));
        var mara = XElement.Parse(metadata["Source.ERP.MARA"]).Elements("Column").ToList();
        // Columns come out in POSITION order.
        Assert.Equal(new[] { "MANDT", "MATNR", "BRGEW" }, mara.Select(c => (string)c.Attribute("ColumnName")));
        // QUAN with LENG 13 and DECIMALS 3 maps to DECIMAL with precision 13 and scale 3.
        Assert.Equal(("DECIMAL", "13", "3"), ((string)mara[2].Attribute("DataType"), (string)mara[2].Attribute("NumericPrecision"), (string)mara[2].Attribute("NumericScale")));
        // CHAR with LENG 40 maps to VARCHAR length 40, and NOTNULL X gives IsNullable 0.
        Assert.Equal(("VARCHAR", "40", "0"), ((string)mara[1].Attribute("DataType"), (string)mara[1].Attribute("Length"), (string)mara[1].Attribute("IsNullable")));

        // With a table list, ZSTRUCT (class INTTAB) and the unknown NOPE are dropped, which leaves
        // only KNA1.
        var byList = new SAPTableReader(new SAPConnectionInfo { AppServerHost = folder, Tables = ["KNA1", "ZSTRUCT", "NOPE"] });
        var kna1 = byList.GetMetadataAsDictionary("S4", "SAP");
        Assert.Equal(new[] { "Source.S4.KNA1" }, kna1.Keys);
        // A table listed twice yields a single entry. The call here passes only the connection
        // name.
        Assert.Single(new SAPTableReader(new SAPConnectionInfo { AppServerHost = folder, Tables = ["KNA1", "KNA1"] }).GetMetadataAsDictionary("S4"));
        // After merging into a connection file, key fields render as NOT NULL UNIQUE, for example
        // KUNNR as VARCHAR(10). The non-key NAME1 must not render as NULL UNIQUE.
        var dnaml = CoreTests.MergeConnection("S4.consap", kna1);
        Assert.Matches(@"MANDT""?\s+\S+\s+NOT NULL\s+UNIQUE", dnaml);
        Assert.Matches(@"KUNNR""?\s+VARCHAR\(10\)\s+NOT NULL\s+UNIQUE", dnaml);
        Assert.DoesNotMatch(@"NAME1""?\s+\S+\s+NULL\s+UNIQUE", dnaml);
    }

    [Fact]
    public void Sap_test_connection_with_a_wrong_folder_fails()
    {
        string error = "";
        Assert.True(new SAPTableReader(new SAPConnectionInfo { AppServerHost = SapSystem() }).TestConnection(ref error), error);
        // A folder that does not exist fails the test and puts "not reached" into error.
        Assert.False(new SAPTableReader(new SAPConnectionInfo { AppServerHost = Path.Combine(TestFolders.New(), "fehlt") }).TestConnection(ref error));
        Assert.Contains("not reached", error);
    }
}
