/*
 * Exercises the Utilities library on small inline inputs. It covers XSLT transformation with
 * formatter markers, XPath filtering and evaluation, and splitting metadata XML by object id. It
 * also checks the XML, DnAML and Python formatters, XML validation, and reading and writing files
 * in different encodings. Finally it checks reachability of a loopback HTTP listener and changing
 * the NLog minimum level. Several tests pin down the failure results: an empty string, an
 * unchanged input, false, or a specific exception.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Utilities;
using Xunit;

namespace Dormetia.Tests;

public class UtilitiesTests
{
    /// <summary>
    /// Two Object elements: A with two columns and B with none. The transformation, XPath,
    /// conversion and validator tests all share it.
    /// </summary>
    private const string Metadata = "<Metadata><Object Id=\"s.a\" Name=\"A\"><Column Name=\"Id\"/><Column Name=\"Name\"/></Object><Object Id=\"s.b\" Name=\"B\"/></Metadata>";

    /// <summary>
    /// Emits one select statement per Object as plain text.
    /// </summary>
    private const string Stylesheet = """
        <xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
          <xsl:output method="text"/>
          <xsl:template match="/">
            <xsl:for-each select="//Object">select id, name from <xsl:value-of select="@Name"/> where id = 1;</xsl:for-each>
          </xsl:template>
        </xsl:stylesheet>
        """;

    [Fact]
    public void Transform_applies_stylesheet_and_tsql_marker_formats_output()
    {
        var xt = new XmlTransformation();
        var plain = xt.Transform(Stylesheet, Metadata, out var error);
        Assert.Equal("", error);
        Assert.Contains("select id, name from A where id = 1;", plain);

        // The marker hands the output to the SQL formatter.
        var formatted = xt.Transform(Stylesheet.Replace("<xsl:output", "<!-- Formatter=TSQL --><xsl:output"), Metadata, out error);
        Assert.Equal("", error);
        // A Formatter=TSQL comment in the stylesheet makes Transform pass its result through
        // SQLFormatter. The output therefore equals formatting the plain result directly.
        Assert.Equal(new SQLFormatter().DoFormat(plain), formatted);
        Assert.NotEqual(plain, formatted);
    }

    [Fact]
    public void Transform_reports_broken_stylesheet_and_json_marker_indents_result()
    {
        var xt = new XmlTransformation();
        // A stylesheet that does not parse returns an empty result and a non-empty error instead
        // of throwing.
        Assert.Equal("", xt.Transform("<xsl:stylesheet", Metadata, out var error));
        Assert.NotEqual("", error);

        // Here the Formatter=Json marker sits inside the stylesheet element. The result is
        // re-indented with two spaces, and the date-like string and the number 1.10 keep their
        // exact text.
        var jsonStylesheet = """
            <xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"><!-- Formatter=Json -->
              <xsl:output method="text"/>
              <xsl:template match="/">{"table":"<xsl:value-of select="//Object/@Name"/>","since":"2024-01-31T00:00:00","rate":1.10}</xsl:template>
            </xsl:stylesheet>
            """;
        var json = xt.Transform(jsonStylesheet, Metadata, out error);
        Assert.Equal("", error);
        Assert.Equal("{\n  \"table\": \"A\",\n  \"since\": \"2024-01-31T00:00:00\",\n  \"rate\": 1.10\n}", json.Replace("\r", ""));
    }

    [Fact]
    public void XPath_filter_and_evaluate()
    {
        var xt = new XmlTransformation();
        var filtered = xt.FilterXmlWithXPath(Metadata, "//Object[@Name='A']/Column");
        // Matched nodes are joined one per line, so two columns give two lines.
        Assert.Equal(2, filtered.Split('\n').Length);
        Assert.Contains("<Column Name=\"Name\" />", filtered);
        Assert.Equal("", xt.FilterXmlWithXPath(Metadata, "//Object[")); // a syntax error gives nothing
        // Broken input XML, unlike a broken XPath, throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => xt.FilterXmlWithXPath("<a>", "//a"));
        // ApplyXPath returns the expression's value as a string: 2 columns plus 1 object named B
        // gives "3". Selecting an attribute gives its value.
        Assert.Equal("3", xt.ApplyXPath(Metadata, "count(//Column) + count(//Object[@Name='B'])"));
        Assert.Equal("B", xt.ApplyXPath(Metadata, "//Object[@Name='B']/@Name"));
    }

    [Fact]
    public void Xml_conversions_split_objects_by_id()
    {
        var xt = new XmlTransformation();
        // Given the root element name, each Object becomes a pair of its Id attribute and its own
        // XML.
        var pairs = xt.ConvertXmlStringToIdAndXmlList(Metadata, "Metadata");
        Assert.Equal(new[] { "s.a", "s.b" }, pairs.Select(p => p.Id));
        Assert.Contains("Column", pairs[0].XmlString);
        // Without the element name the whole document is one entry. Naming Metadata splits it into
        // its two objects.
        Assert.Single(xt.ConvertXmlStringToXmlStringList(Metadata));
        Assert.Equal(2, xt.ConvertXmlStringToXmlStringList(Metadata, "Metadata").Count);
    }

    [Fact]
    public void Formatters_lay_out_xml_and_dnaml()
    {
        var xml = new XmlFormatter().DoFormat("<a><b x=\"1\"/></a>");
        Assert.Contains("\n  <b x=\"1\" />", xml.Replace("\r", ""));
        // Whitespace-only text between elements is dropped, while the single space inside t is
        // kept. Indentation is two spaces.
        Assert.Equal("<a>\n  <b />\n  <t> </t>\n</a>", new XmlFormatter().DoFormat("<a>\n      <b/>   <t> </t></a>").Replace("\r", ""));
        Assert.Equal("<a", new XmlFormatter().DoFormat("<a")); // broken XML comes back unchanged

        // DnAML is indented with tabs by brace depth, and each column goes on its own line. Column
        // Y sits two levels deep, so it gets two tabs.
        var dnaml = DnAMLFormatter.Format("Source S { Object A { Column X, Column Y } }");
        var lines = dnaml.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal("Source S {", lines[0]);
        Assert.Contains("\t\tColumn Y", lines);
    }

    [Fact]
    public void PythonFormatter_formats_with_black_and_returns_input_on_failure()
    {
        // Formatted output ends with a newline. Code that does not parse comes back unchanged.
        Assert.Equal("x = [1, 2]\n", new PythonFormatter().DoFormat("x=[1,2]"));
        Assert.Equal("def (:", new PythonFormatter().DoFormat("def (:"));
    }

    [Fact]
    public void XmlValidator_accepts_good_and_rejects_broken_xml()
    {
        var v = new XmlValidator();
        Assert.True(v.XmlValid(Metadata));
        Assert.False(v.XmlValid("<a><b></a>"));
        Assert.False(v.XmlValid(""));
    }

    [Fact]
    public void FileHelper_reads_utf8_without_bom_latin1_and_utf16()
    {
        var dir = TestFolders.New();
        var utf8 = Path.Combine(dir, "u.txt");
        // All three files are written without a byte order mark, because Encoding.GetBytes emits
        // no preamble. The reader still decodes UTF-8, Latin-1 and UTF-16 correctly.
        File.WriteAllBytes(utf8, Encoding.UTF8.GetBytes("Grüße €"));
        Assert.Equal("Grüße €", FileHelper.ReadFile(utf8));

        var latin1 = Path.Combine(dir, "l.txt");
        File.WriteAllBytes(latin1, Encoding.Latin1.GetBytes("Grüße"));
        Assert.Equal("Grüße", FileHelper.ReadFile(latin1));

        var utf16 = Path.Combine(dir, "w.txt");
        File.WriteAllBytes(utf16, Encoding.Unicode.GetBytes("Hallo Welt"));
        Assert.Equal("Hallo Welt", FileHelper.ReadFile(utf16));

        // A missing file reads as an empty string.
        Assert.Equal("", FileHelper.ReadFile(Path.Combine(dir, "missing.txt")));
    }

    [Fact]
    public void FileHelper_writes_with_encoding_and_sanitizes_names()
    {
        var dir = TestFolders.New();
        // The directory is created, a slash in the file name becomes an underscore, and "UTF8BOM"
        // writes the three-byte UTF-8 preamble.
        FileHelper.WriteFile(Path.Combine(dir, "sub"), "a/b.txt", "eins und mehr", "UTF8BOM");
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(Path.Combine(dir, "sub", "a_b.txt"))[..3]);
        // The two-argument overload takes a full path and overwrites the existing file.
        FileHelper.WriteFile(Path.Combine(dir, "sub", "a_b.txt"), "zwei");
        Assert.Equal("zwei", File.ReadAllText(Path.Combine(dir, "sub", "a_b.txt")));
        Assert.Throws<ArgumentException>(() => FileHelper.WriteFile(Path.Combine(dir, "c.txt"), "x", "latin9"));
        // A directory does not count as a file, and the out reason is filled in.
        Assert.False(FileHelper.IsFileAndExists(dir, out var reason));
        Assert.NotNull(reason);
        Assert.True(FileHelper.IsFileAndExists(Path.Combine(dir, "sub", "a_b.txt")));
    }

    [Fact]
    public async Task NetworkChecker_reaches_a_local_server_and_not_a_closed_port()
    {
        // Port 0 lets the operating system choose a free port. The task answers exactly one
        // request with 200 and then closes.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var serve = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var buffer = new byte[4096];
            await stream.ReadAsync(buffer);
            var reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
            await stream.WriteAsync(reply);
        });
        // The check accepts a plain http URL, given as a string or as a Uri.
        Assert.True(await NetworkChecker.CanReachHttpsUrlAsync($"http://127.0.0.1:{port}/"));
        await serve;
        listener.Stop();
        // After the listener stops, the same port refuses connections and the check returns false.
        Assert.False(await NetworkChecker.CanReachHttpsUrlAsync(new Uri($"http://127.0.0.1:{port}/")));
    }

    [Fact]
    public void LogHelper_saves_the_level_into_nlog_config()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "nlog.config");
        // Writes a minimal config at the application base directory, where SetMinLogLevel edits
        // it. The finally block removes it again.
        File.WriteAllText(path, "<nlog xmlns=\"http://www.nlog-project.org/schemas/NLog.xsd\"><rules><logger name=\"*\" minlevel=\"Info\" writeTo=\"f\"/></rules></nlog>");
        try
        {
            Utilities.Logging.LogHelper.SetMinLogLevel("Debug");
            Assert.Contains("minlevel=\"Debug\"", File.ReadAllText(path));
            // An unknown level name writes Info, not the previous Debug.
            Utilities.Logging.LogHelper.SetMinLogLevel("NoSuchLevel");
            Assert.Contains("minlevel=\"Info\"", File.ReadAllText(path));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
