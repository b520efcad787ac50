/*
 * Maps solution item types and connection types to file extensions through two fixed tables, and
 * maps extensions back with case-insensitive comparison. Types without a table entry give an empty
 * string, and unknown extensions give ItemType.Other or ConnType.Other.
 */
namespace Dormetia.Core.Models;

public static class SolutionItemType
{
    /// <summary>
    /// XML and Metadata both map to "xml", so the reverse lookup returns whichever of the two the
    /// dictionary enumerates first.
    /// </summary>
    private static readonly Dictionary<ItemType, string> ItemType2FileExtension = new()
    {
        { ItemType.SQL, "sql" },
        { ItemType.Python, "py"},
        { ItemType.PythonX, "pyx"},
        { ItemType.JSON, "json" },
        { ItemType.XML, "xml" },
        { ItemType.XSLT, "xslt" },
        { ItemType.XSLTX, "xsltx" },
        { ItemType.Metadata, "xml" },
        { ItemType.DeploymentComparison, "dcmp" },
        { ItemType.DnAML, "dnaml" },
        { ItemType.FewShotPrompting, "fsp" }
    };

    private static readonly Dictionary<ConnType, string> ConnType2FileExtension = new()
    {
        { ConnType.SqlDatabase, "consql" },
        { ConnType.SAPHana, "conhana"},
        { ConnType.SAPSuccessFactors, "consf"},
        { ConnType.SAPERP, "consap"},
        { ConnType.SAPBW, "conbw"},
        { ConnType.Databricks, "condbx"},
        { ConnType.Oracle, "conora"},
        { ConnType.PostgreSql, "conpostgresql"},
        { ConnType.MySql, "conmysql"},
        { ConnType.CSV, "concsv" }
    };

    public enum ItemType
    {
        SolutionFolder,
        Folder,
        SQL,
        Python,
        PythonX,
        JSON,
        XML,
        XSLT,
        XSLTX,
        Metadata,
        FewShotPrompting,
        Connection,
        DnAML,
        DeploymentComparison,
        Other
    }

    public static string GetFileExtensionFromItemType(ItemType itemType)
    {
        // SolutionFolder, Folder, Connection and Other have no entry and yield string.Empty.
        return ItemType2FileExtension.TryGetValue(itemType, out string? extension) ? extension : string.Empty;
    }

    public static ItemType GetItemTypeFromFileExtension(string fileExtension)
    {
        foreach (var kvp in ItemType2FileExtension)
        {
            // "SQL" matches "sql"; a null extension equals no entry and falls through to Other.
            if (kvp.Value.Equals(fileExtension, StringComparison.OrdinalIgnoreCase))
            {
                return kvp.Key;
            }
        }

        return ItemType.Other;
    }

    public enum ConnType
    {
        SqlDatabase,
        SAPHana,
        SAPSuccessFactors,
        SAPERP,
        SAPBW,
        Oracle,
        PostgreSql,
        MySql,
        CSV,
        Databricks,
        Other,
        None
    };

    public static string GetFileExtensionFromConnType(ConnType connType)
    {
        // Other and None have no entry and yield string.Empty.
        return ConnType2FileExtension.TryGetValue(connType, out string? extension) ? extension : string.Empty;
    }

    public static ConnType GetConnTypeFromFileExtension(string fileExtension)
    {
        // A type is returned only when exactly one entry matches; zero or several matches give
        // Other. For example, "CONSQL" gives SqlDatabase, while "xml" gives Other.
        ConnType connType = ConnType.Other;
        int countMatches = 0;
        foreach (var kvp in ConnType2FileExtension)
        {
            if (kvp.Value.Equals(fileExtension, StringComparison.OrdinalIgnoreCase))
            {
                connType = kvp.Key;
                ++countMatches;
            }
        }

        return countMatches != 1 ? ConnType.Other : connType;
    }
}
