/*
 * Holds the settings for reaching an Oracle database, plus two static defaults: a metadata query
 * and a placeholder TNS descriptor. UseTnsDescriptor compares TnsDescriptor against that
 * placeholder, so pasting the example text unchanged counts as having no descriptor. In the query,
 * the basis-type join also matches precision-qualified types through the LIKE 'TIMESTAMP(%'
 * branch, so a TIMESTAMP(6) column maps to TIME. TabSources keeps only the first row of v$version,
 * so every result row carries the same SourceId and SourceSystemType.
 */
using System;

namespace OracleConnector
{
    /// <summary>
    /// A plain settings holder: every property starts null except Port, and nothing in this class
    /// validates the values.
    /// </summary>
    public class OracleDatabaseConnectionInfo
    {
        public string? Server { get; set; }
        /// <summary>
        /// Defaults to 1521, so an instance created with no settings, as the CLI creates one, still
        /// reports that port.
        /// </summary>
        public int Port { get; set; } = 1521;
        public string? Database { get; set; }
        public string? Username { get; set; }
        public string? Password { get; set; }
        /// <summary>
        /// Nothing in this class copies DefaultSqlToGetMetadata into this property, so a new
        /// instance leaves it null.
        /// </summary>
        public string? MetaDataQuery { get; set; }
        /// <summary>
        /// UseTnsDescriptor reports false for blank text and for text equal to the placeholder
        /// below.
        /// </summary>
        public string? TnsDescriptor { get; set; }

        /// <summary>
        /// True only when TnsDescriptor has non-whitespace text that is not the placeholder,
        /// compared ignoring case. For example, null or "  " gives false, and the placeholder text
        /// in lower case gives false. Any other descriptor gives true.
        /// </summary>
        public bool UseTnsDescriptor =>
            !string.IsNullOrWhiteSpace(TnsDescriptor) &&
            !string.Equals(TnsDescriptor, DefaultTnsDescriptorExample, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// This query returns one row per column of every non-Oracle-maintained table or view that
        /// the connecting user can see, sorted by source, object id and column ordinal. Ids are
        /// built by joining parts with dots, for example "Source.DB1.HR.EMP.ID". A data type
        /// missing from the basis type list is mapped to 'UNKNOWN'. IsBK is set when a column is in
        /// the first valid, non-constraint, user-created unique index of its table (the one whose
        /// name sorts first), or when it belongs to a unique constraint. The column aliases are
        /// the field names that the result rows carry, so renaming one changes the output.
        /// </summary>
        public static string DefaultSqlToGetMetadata = @"WITH
TabBasisDataTypes AS (
    SELECT 'ALPHANUMERIC' AS BasisDataType, 'VARCHAR2' AS DataType FROM DUAL
    UNION SELECT 'ALPHANUMERIC', 'NVARCHAR2' FROM DUAL
    UNION SELECT 'ALPHANUMERIC', 'CHAR' FROM DUAL
    UNION SELECT 'ALPHANUMERIC', 'NCHAR' FROM DUAL
    UNION SELECT 'NUMERIC', 'NUMBER' FROM DUAL
    UNION SELECT 'NUMERIC', 'FLOAT' FROM DUAL
    UNION SELECT 'NUMERIC', 'LONG' FROM DUAL
    UNION SELECT 'NUMERIC', 'BINARY_FLOAT' FROM DUAL
    UNION SELECT 'NUMERIC', 'BINARY_DOUBLE' FROM DUAL
    UNION SELECT 'TIME', 'DATE' FROM DUAL
    UNION SELECT 'TIME', 'TIMESTAMP' FROM DUAL
    UNION SELECT 'BINARY', 'RAW' FROM DUAL
    UNION SELECT 'BINARY', 'LONG RAW' FROM DUAL
    UNION SELECT 'BINARY', 'BLOB' FROM DUAL
    UNION SELECT 'BINARY', 'BFILE' FROM DUAL
    UNION SELECT 'ALPHANUMERIC', 'CLOB' FROM DUAL
    UNION SELECT 'ALPHANUMERIC', 'NCLOB' FROM DUAL
    UNION SELECT 'GUID', 'ROWID' FROM DUAL
    UNION SELECT 'GUID', 'UROWID' FROM DUAL
),
TabSources AS (
    SELECT
        'Source.' || SYS_CONTEXT('USERENV', 'DB_NAME') AS ""SourceSystemId"",
        SYS_CONTEXT('USERENV', 'DB_NAME') AS ""SourceSystemName"",
        '' AS ""Description"",
        'Oracle ' || BANNER AS ""SystemType"",
        '""' AS ""QuoteCharStart"",
        '""' AS ""QuoteCharEnd""
    FROM v$version
    WHERE rownum = 1
),
TabCatalogObjects AS (
    SELECT
        src.""SourceSystemId"",
        src.""SourceSystemId"" || '.' || co.OWNER || '.' || co.OBJECT_NAME AS ""ObjectId"",
        src.""SourceSystemName"",
        co.OWNER AS ""SchemaName"",
        co.OBJECT_NAME AS ""ObjectName"",
        CASE
            WHEN co.OBJECT_TYPE = 'TABLE' THEN 'Table'
            WHEN co.OBJECT_TYPE = 'VIEW' THEN 'View'
            ELSE 'Other'
        END AS ""ObjectType"",
        CASE
            WHEN co.OBJECT_TYPE = 'TABLE' THEN co.OWNER || '.' || co.OBJECT_NAME
            ELSE NULL
        END AS ""TableName"",
        CASE
            WHEN co.OBJECT_TYPE = 'VIEW' THEN co.OWNER || '.' || co.OBJECT_NAME
            ELSE NULL
        END AS ""ViewName""
    FROM ALL_OBJECTS co
    INNER JOIN TabSources src
        ON 'Source.' || SYS_CONTEXT('USERENV', 'DB_NAME') = src.""SourceSystemId""
    WHERE co.OBJECT_TYPE IN ('TABLE', 'VIEW')
    AND co.oracle_maintained != 'Y'
),
TabCatalogColumns AS (
    SELECT
        co.""ObjectId"",
        co.""ObjectId"" || '.' || atc.COLUMN_NAME AS ""ColumnId"",
        atc.COLUMN_NAME AS ""ColumnName"",
        atc.COLUMN_ID AS ""Ordinal"",
        atc.DATA_TYPE AS ""DataType"",
        CASE WHEN bdt.BasisDataType IS NULL THEN 'UNKNOWN' ELSE bdt.BasisDataType END AS ""BasisDataType"",
        atc.DATA_PRECISION AS ""NumericPrecision"",
        atc.DATA_SCALE AS ""NumericScale"",
        atc.CHAR_LENGTH AS ""Length"",
        CASE WHEN atc.NULLABLE = 'Y' THEN 1 ELSE 0 END AS ""IsNullable"",
        CASE WHEN acc.COLUMN_NAME IS NOT NULL AND ac.CONSTRAINT_TYPE = 'P' THEN 1 ELSE 0 END AS ""IsPK"",
        CASE WHEN ic.COLUMN_NAME IS NOT NULL OR auc.COLUMN_NAME IS NOT NULL THEN 1 ELSE 0 END AS ""IsBK""
    FROM TabCatalogObjects co
    INNER JOIN ALL_TAB_COLUMNS atc
        ON co.""SchemaName"" = atc.OWNER
        AND co.""ObjectName"" = atc.TABLE_NAME
    LEFT JOIN TabBasisDataTypes bdt
        ON bdt.DataType = atc.DATA_TYPE OR (bdt.DataType = 'TIMESTAMP' AND atc.DATA_TYPE LIKE 'TIMESTAMP(%')
    LEFT JOIN ALL_CONSTRAINTS ac
        ON ac.OWNER = atc.OWNER AND ac.TABLE_NAME = atc.TABLE_NAME AND ac.CONSTRAINT_TYPE = 'P'
    LEFT JOIN ALL_CONS_COLUMNS acc
        ON atc.OWNER = acc.OWNER AND atc.TABLE_NAME = acc.TABLE_NAME AND acc.CONSTRAINT_NAME = ac.CONSTRAINT_NAME AND atc.COLUMN_NAME = acc.COLUMN_NAME
    LEFT JOIN (
        SELECT i.OWNER, i.TABLE_NAME, i.INDEX_NAME, ic.COLUMN_NAME
        FROM (
            SELECT i.TABLE_OWNER AS OWNER, i.TABLE_NAME, i.INDEX_NAME, ROW_NUMBER() OVER(PARTITION BY i.TABLE_OWNER, i.TABLE_NAME ORDER BY i.INDEX_NAME) AS RN
            FROM ALL_INDEXES i
            WHERE 1=1
            AND i.GENERATED = 'N'
            AND i.UNIQUENESS = 'UNIQUE'
            AND i.STATUS = 'VALID'
            AND i.CONSTRAINT_INDEX = 'NO'
        ) i
        INNER JOIN ALL_IND_COLUMNS ic
            ON 1=1
            AND i.RN = 1
            AND ic.TABLE_OWNER = i.OWNER
            AND ic.TABLE_NAME = i.TABLE_NAME
            AND ic.INDEX_NAME = i.INDEX_NAME
    ) ic
        ON atc.OWNER = ic.OWNER AND atc.TABLE_NAME = ic.TABLE_NAME AND atc.COLUMN_NAME = ic.COLUMN_NAME
    LEFT JOIN (
        SELECT DISTINCT auc.OWNER, auc.TABLE_NAME, auc.COLUMN_NAME
        FROM ALL_CONS_COLUMNS auc
        INNER JOIN ALL_CONSTRAINTS auc_c
            ON auc.OWNER = auc_c.OWNER AND auc.CONSTRAINT_NAME = auc_c.CONSTRAINT_NAME AND auc_c.CONSTRAINT_TYPE = 'U'
    ) auc
        ON atc.OWNER = auc.OWNER AND atc.TABLE_NAME = auc.TABLE_NAME AND atc.COLUMN_NAME = auc.COLUMN_NAME
)
SELECT
/* Source */
src.""SourceSystemId"" AS ""SourceId"",
src.""SourceSystemName"" AS ""SourceName"",
src.""Description"" AS ""SourceDescription"",
src.""SystemType"" AS ""SourceSystemType"",
src.""QuoteCharStart"" AS ""QuoteCharStart"",
src.""QuoteCharEnd"" AS ""QuoteCharEnd"",
/* Object */
co.""ObjectId"" AS ""ObjectId"",
co.""SourceSystemName"" AS ""CatalogName"",
co.""SchemaName"" AS ""SchemaName"",
co.""ObjectName"" AS ""ObjectName"",
co.""ObjectType"" AS ""ObjectType"",
co.""TableName"" AS ""TableName"",
co.""ViewName"" AS ""ViewName"",
/* Column */
cc.""ColumnId"" AS ""ColumnId"",
cc.""ColumnName"" AS ""ColumnName"",
cc.""Ordinal"" AS ""Ordinal"",
cc.""DataType"" AS ""DataType"",
cc.""BasisDataType"" AS ""BasisDataType"",
cc.""NumericPrecision"" AS ""NumericPrecision"",
cc.""NumericScale"" AS ""NumericScale"",
cc.""Length"" AS ""Length"",
cc.""IsNullable"" AS ""IsNullable"",
cc.""IsPK"" AS ""IsPK"",
cc.""IsBK"" AS ""IsBK""
FROM TabSources src
INNER JOIN TabCatalogObjects co
    ON co.""SourceSystemId"" = src.""SourceSystemId""
INNER JOIN TabCatalogColumns cc
    ON cc.""ObjectId"" = co.""ObjectId""
ORDER BY src.""SourceSystemId"", co.""ObjectId"", cc.""Ordinal""";

        /// <summary>
        /// This is static and assignable rather than const or readonly, so reassigning it changes,
        /// for every instance, which text UseTnsDescriptor treats as the placeholder. Apart from
        /// case, the comparison is exact, so a copy with an added space counts as a real
        /// descriptor.
        /// </summary>
        public static string DefaultTnsDescriptorExample =
            "(DESCRIPTION=(CONNECT_TIMEOUT=8)(TRANSPORT_CONNECT_TIMEOUT=2)(RETRY_COUNT=1)(ADDRESS_LIST=(LOAD_BALANCE=off)(FAILOVER=on)(ADDRESS=(HOST=your-primary-host.example.com)(PORT=1521)(PROTOCOL=TCP))(ADDRESS=(HOST=your-secondary-host.example.com)(PORT=1521)(PROTOCOL=TCP)))(CONNECT_DATA=(SERVICE_NAME=your_service_name)(FAILOVER_MODE=(TYPE=SELECT)(METHOD=BASIC))))";
    }
}
