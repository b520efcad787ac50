/*
 * Holds two case-insensitive lookup tables for SQL data type names. The first rewrites
 * vendor-specific type names to a smaller set of supported names. The second groups supported
 * names into broad basis categories. Every value in the first table is also a key in the second,
 * so a name can be resolved through both in turn; for example "double precision" becomes FLOAT and
 * then NUMERIC.
 */
using System;
using System.Collections.Generic;

namespace MetadataCompiler
{
    /// <summary>
    /// Both tables are static fields filled by collection initializers, so they are built once when
    /// the type is first used and then shared by all callers. Each entry is added with Add under
    /// the OrdinalIgnoreCase comparer, so a new key that matches an existing one apart from letter
    /// case throws during type initialization.
    /// </summary>
    public class DataTypeMapping
    {
        // Unsupported data type mapping to supported types
        public static Dictionary<string, string> UnsuportedDataTypeMapping = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            // DATETIME TYPES
            { "DATETIME2", "DATETIME" },
            { "DATE", "DATETIME" },
            { "SECONDDATE", "DATETIME" },
            { "INTERVAL", "DATETIME" },
            { "TIMESTAMP", "DATETIME" },
            { "TIMESTAMP WITHOUT TIME ZONE", "DATETIME" },
            { "TIMESTAMP WITH TIME ZONE", "DATETIME" },
            { "SMALLDATETIME", "DATETIME" },
            { "TIME WITHOUT TIME ZONE", "TIME" },
            { "TIME WITH TIME ZONE", "TIME" },
            
            // BOOLEAN TYPES
            { "BIT", "BOOLEAN" },

            // VARCHAR TYPES
            { "VARCHAR2", "VARCHAR" },
            { "LONG", "VARCHAR" },
            { "NVARCHAR2", "NVARCHAR" },
            { "CLOB", "VARCHAR" },
            { "NCLOB", "NVARCHAR" },
            { "ALPHANUM", "NVARCHAR" },
            { "SHORTTEXT", "NVARCHAR" },
            { "STRING", "NVARCHAR" },
            { "UROWID", "VARCHAR" },
            { "TEXT", "NVARCHAR" },
            { "CHARACTER VARYING", "NVARCHAR" },
            { "CHARACTER", "CHAR" },
            { "NTEXT", "NVARCHAR" },
            { "SYSNAME", "NVARCHAR" },
            { "JSONB", "JSON" },
            
            // DECIMAL TYPES
            { "NUMBER", "DECIMAL" },
            { "REAL", "FLOAT" },
            { "DOUBLE", "FLOAT" },
            { "INTEGER", "INT" },
            { "DOUBLE PRECISION", "FLOAT" },
            { "NUMERIC", "DECIMAL" },
            { "SMALLDECIMAL", "DECIMAL" },

            // BINARY TYPES
            { "BFILE", "VARBINARY" },
            { "BLOB", "VARBINARY" },
            { "RAW", "VARBINARY" },
            { "BYTEA", "VARBINARY" },
            { "BYTE", "VARBINARY" },
            { "IMAGE", "VARBINARY" },
            { "VARIANT", "BINARY" },
            
            { "UUID", "UNIQUEIDENTIFIER" },

            // GEOMETRY TYPES
            { "ST_CIRCULARSTRING", "GEOMETRY" },
            { "ST_GEOMETRYCOLLECTION", "GEOMETRY" },
            { "ST_LINESTRING", "GEOMETRY" },
            { "ST_MULTILINESTRING", "GEOMETRY" },
            { "ST_MULTIPOINT", "GEOMETRY" },
            { "ST_MULTIPOLYGON", "GEOMETRY" },
            { "ST_POINT", "GEOMETRY" },
            { "ST_POLYGON", "GEOMETRY" },
            { "ST_GEOMETRY", "GEOMETRY" }
        };
        
        /// <summary>
        /// TIMESTAMP, DATE and VARIANT appear in both tables, so the result depends on which table
        /// is read first. Read directly here, TIMESTAMP gives BINARY. Passed through the first
        /// table, it becomes DATETIME and then TIME. Likewise VARIANT gives ALPHANUMERIC directly
        /// but BINARY through the first table. Names found in neither table produce no entry in
        /// either lookup.
        /// </summary>
        public static Dictionary<string, string> BasisDataTypeTypeMapping = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            // TIME BASIS TYPES
            { "DATETIMEOFFSET", "TIME" },
            { "DATETIME", "TIME" },
            { "DATE", "TIME" },
            { "TIME", "TIME" },
            
            // BOOLEAN BASIS TYPES
            { "BOOLEAN", "BOOLEAN" },

            // BINARY BASIS TYPES
            { "TIMESTAMP", "BINARY" },
            { "VARBINARY", "BINARY" },
            { "BINARY", "BINARY" },

            // NUMERIC BASIS TYPES
            { "FLOAT", "NUMERIC" },
            { "DECIMAL", "NUMERIC" },

            // MONEY BASIS TYPES
            { "MONEY", "MONEY" },
            { "SMALLMONEY", "MONEY" },

            // INTEGER BASIS TYPES
            { "BIGINT", "INTEGER" },
            { "INT", "INTEGER" },
            { "SMALLINT", "INTEGER" },
            { "TINYINT", "INTEGER" },

            // ALPHANUMERIC BASIS TYPES
            { "NVARCHAR", "ALPHANUMERIC" },
            { "NCHAR", "ALPHANUMERIC" },
            { "VARCHAR", "ALPHANUMERIC" },
            { "CHAR", "ALPHANUMERIC" },
            { "VARIANT", "ALPHANUMERIC" },

            // OTHER DATA TYPES
            { "UNIQUEIDENTIFIER", "GUID" },
            
            // SPARTIAL GEOGRAPHY TYPES
            { "GEOGRAPHY", "GEOGRAPHY" },
            { "SPARTAL", "GEOGRAPHY" },
            
            // SPARTIAL GEOMETRY TYPES
            { "GEOMETRY", "GEOMETRY" },
            { "XML", "XML" },
            { "JSON", "JSON" }
        };
    }
}
