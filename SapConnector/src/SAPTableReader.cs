using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Utilities.Logging;

namespace SapConnector
{
    using SAP.Middleware.Connector;
    /// <summary>
    /// Provides functionality to read table metadata and column information directly from an SAP system using RFC.
    /// This class wraps SAP RFC calls and exposes methods to test connection, retrieve SAP table and column metadata,
    /// convert SAP data types to local (SQL/BASIS) types, and generate a metadata document.
    /// </summary>
    /// <remarks>
    /// The class expects a valid <see cref="SAPConnectionInfo"/> instance (host, credentials, client, etc.).
    /// It configures and registers an in-memory RFC destination (via <see cref="MyDestinationConfig"/>),
    /// performs RFC calls against SAP data dictionary tables (DD02L, DD03L) and returns mapped metadata.
    /// Exceptions are logged using <see cref="Utilities.Logging.LogHelper"/> and rethrown to the caller.
    /// </remarks>
    public class SAPTableReader
    {
        #region private variables

        private RfcDestination _destination = null;
        private MyDestinationConfig _myDestination = null;
        private SAPConnectionInfo _connInfo;
        /// <summary>
        /// Character 31 goes to RFC_READ_TABLE as DELIMITER, which places it between field values
        /// in each WA row. The same character splits the rows again in GetSapTable and
        /// GetSapColumns. A field value that contains it would shift every later field by one.
        /// </summary>
        private string _delimiter = ((char)(31)).ToString();
        private string _filterExpression = "";
        
        #endregion

        #region public methods

       /// <summary>
       /// Initializes a new instance of the <see cref="SAPTableReader"/> class.
       /// </summary>
       /// <remarks>
       /// The created instance holds no connection information, a default delimiter value and an empty filter expression.
       /// </remarks>
       public SAPTableReader() { }

       /// <summary>
       /// Initializes a new instance of <see cref="SAPTableReader"/> with SAP connection information.
       /// </summary>
       /// <param name="connInfo">SAP connection information used to configure the table reader.</param>
       /// <remarks>
       /// Stores the provided <paramref name="connInfo"/> in the reader and, if a non-empty
       /// <see cref="SapConnector.SAPConnectionInfo.FilterExpression"/> is present, assigns
       /// it to the reader's internal filter expression. The reader is ready for subsequent
       /// connection and metadata extraction calls.
       /// </remarks>
       public SAPTableReader(SAPConnectionInfo connInfo)
        {
            // Constructor to initialize with connection info
            this._connInfo = connInfo;

            if(!string.IsNullOrEmpty(connInfo.FilterExpression))
            {
                this._filterExpression = connInfo.FilterExpression;
            }
        }

        /// <summary>
        /// Tests the connection to SAP by establishing a connection and fetching the first available table.
        /// </summary>
        /// <param name="errorMsg">Receives an error message if the connection fails.</param>
        /// <returns>True if the connection is successful and a table is found; otherwise, false.</returns>
        /// <remarks>
        /// This method attempts to connect to the SAP system, retrieve the first table in the SAP system,
        /// and log the result. If the connection fails or no tables are found, false is returned; on failure
        /// an error message is set. The connection is closed in any case.
        /// </remarks>
        public bool TestConnection(ref string errorMsg)
        {
            try
            {
                Connect();
                // An empty filter with column reading off and a row count of 1 reads a single
                // DD02L row. The automatic TABCLASS NE 'INTTAB' condition applies, so the test
                // does not depend on FilterExpression.
                List<SapTable> tables = GetSapTable("", true, 1);
                if (tables != null)
                {
                    // The loop returns on its first element; it only checks that the list is not
                    // empty.
                    foreach (SapTable table in tables)
                    {
                        LogHelper.Debug($"Found Table:{table.Tabname}");
                        return true;
                    }
                }
                LogHelper.Debug("No SAP Tables found with the current filter.");
                return false;
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex);
                errorMsg = ex.Message;
                return false;
            }
            finally
            {
                // This runs after either return, so the destination is unregistered even on
                // success.
                Disconnect();
            }
        }


        /// <summary>
        /// Reads metadata from SAP tables and returns it as a dictionary mapping object IDs to XML metadata strings.
        /// </summary>
        /// <param name="connName">Name of the SAP connection (default is "SAP").</param>
        /// <param name="connType">Type of the SAP connection (optional).</param>
        /// <returns>Dictionary where the key is the object ID and the value is the XML metadata string for the SAP table.</returns>
        /// <remarks>
        /// This method connects to SAP, fetches table metadata according to the configured filter or table list,
        /// and constructs an XML representation of the metadata. If no filter or table list is provided,
        /// it fetches all SAP tables. The resulting XML includes schema, object, and column information.
        /// </remarks>
        public Dictionary<string, string> GetMetadataAsDictionary(string connName = "SAP", string connType = null)
        {
            try
            {
                LogHelper.Debug("GetMetadataAsDictionary called with connection name: " + connName);
                // The namespace prefixes the raw dictionary attributes on each Column element.
                XNamespace ns = "http://www.dormetia.example/original";
                Connect();
              
                var dict = new Dictionary<string, string>();

                string definitionname = "Source." + connName + "."; // Default object name
               
                List<SapTable> sapTables = new List<SapTable>();
                // A filter expression takes precedence: when it is set, the Tables list is
                // ignored.
                if (!string.IsNullOrEmpty(_filterExpression))
                {
                    LogHelper.Debug("Using filter expression: " + _filterExpression);
                    sapTables = GetSapTable(_filterExpression, false);
                    LogHelper.Debug($"Found {sapTables.Count} tables with filter expression: {_filterExpression}");
                }
                else if (_connInfo.Tables != null && _connInfo.Tables.Count > 0)
                {
                    LogHelper.Debug("Using table list from connection info: " + string.Join(", ", _connInfo.Tables));
                    foreach (var tableName in _connInfo.Tables)
                    {
                        var tName = tableName.Trim();
                        // Names already in single quotes are passed on unchanged. Other names get
                        // their quotes doubled and are wrapped, so ZTEST becomes 'ZTEST' and O'X
                        // becomes 'O''X', a valid literal in the OPTIONS clause.
                        tName = (tName.StartsWith("'") && tName.EndsWith("'")) ? tName : "'" + tName.Replace("'", "''") + "'"; // Ensure quotes around table name
                        LogHelper.Debug($"Searching for table: {tName}");
                        // With withoutCols false, each lookup also reads DD03L with the same
                        // TABNAME condition, which costs two RFC calls per listed table.
                        List<SapTable> tableResult = GetSapTable("TABNAME EQ " + tName, false);
                        // A table is added only when exactly one non-INTTAB DD02L row matches. No
                        // match, or several rows such as more than one AS4LOCAL or AS4VERS
                        // version, skips the name without an error.
                        if(tableResult != null && tableResult.Count() == 1)
                        {
                            LogHelper.Debug($"Found table: {tableResult[0].Tabname}");
                            sapTables.Add(tableResult[0]);
                        }
                    }
                }
                else
                {
                    LogHelper.Debug("No filter expression or table list provided, fetching all SAP tables.");
                    // If no filter or table list is provided, fetch all tables
                    sapTables = GetSapTable(withoutCols: false);
                }


                // GetSapTable returns null when RFC_READ_TABLE gives back no DATA table, so both
                // null and an empty list lead to an empty dictionary.
                if (sapTables == null || sapTables.Count == 0)
                {
                    return dict;
                }

                foreach (var table in sapTables)
                {
                    LogHelper.Debug($"Processing SAP table: {table.Tabname}");
                    // Ids take the form "Source.<connName>.<Tabname>", for example
                    // "Source.SAP.MARA". A repeated id, such as a table listed twice or several
                    // DD02L rows with the same name, keeps only its first entry. A null connType
                    // is written as an empty SourceType attribute.
                    string id = definitionname + table.Tabname;
                    string schema = "SAP";
                    string objectName = table.Tabname;
                    string summary = "SAP Table " + objectName;
                    string description = "Generated metadata for SAP table " + objectName + ".";

                    // Create the metadata XML for the table
                    XElement metadataXml = new XElement("Object",
                        new XAttribute(XNamespace.Xmlns + "original", ns.NamespaceName),
                        new XAttribute("Id", id),
                        new XAttribute("SourceName", connName),
                        new XAttribute("SourceType", connType ?? ""),
                        new XAttribute("SchemaName", schema),
                        new XAttribute("ObjectName", objectName),
                        new XAttribute("ObjectType", "Table"),
                        new XAttribute("TableName", objectName),
                        new XAttribute("ViewName", ""),
                        new XAttribute("Summary", summary.Replace("'", "")),
                        new XAttribute("Description", description.Replace("'", ""))
                    );

                    // Tables with no DD03L rows under the same filter keep sapColumns null and get
                    // no Column elements.
                    if (table.sapColumns != null)
                    {
                        foreach (var column in table.sapColumns)
                        {
                            string columnId = id + "." + column.Fieldname;
                            string basisDataType = MapSapDataTypeToBasisDataType(column.DataType);
                            string sqlDataType = MapSapDataTypeToSql(column.DataType);
                            // Only NUMERIC basis types fill NumericPrecision and NumericScale; all
                            // others fill Length and write 0 for both. For example, DEC with
                            // length 13 and 2 decimals gives precision 13, scale 2 and length 0,
                            // while CHAR 10 gives length 10. INTEGER types are not NUMERIC, so
                            // their LENG ends up in Length.
                            bool IsNumeric = basisDataType.Equals("NUMERIC");
                            // IsNullable is "0" when DD03L NOTNULL is X and "1" otherwise. The
                            // namespaced attributes keep the raw dictionary values next to the
                            // mapped ones.
                            XElement columnElement = new XElement("Column",
                            new XAttribute("Id", columnId),
                            new XAttribute("ColumnName", column.Fieldname),
                            new XAttribute("Ordinal", column.Position),
                            new XAttribute("BasisDataType", basisDataType),
                            new XAttribute("DataType", sqlDataType),
                            new XAttribute("NumericPrecision", IsNumeric ? column.Length : 0),
                            new XAttribute("NumericScale", IsNumeric ? column.Decimals : 0),
                            new XAttribute("Length", !IsNumeric ? column.Length : 0),
                            new XAttribute("IsNullable", column.NotNull ? "0" : "1"),
                            new XAttribute("IsBK", column.Keyflag ? "1" : "0"),
                            new XAttribute(ns + "As4local", column.As4local),
                            new XAttribute(ns + "As4vers", column.As4vers),
                            new XAttribute(ns + "DataType", column.DataType),
                            new XAttribute(ns + "Decimals", column.Decimals),
                            new XAttribute(ns + "IntDataType", column.IntDataType),
                            new XAttribute(ns + "IntLen", column.IntLen),
                            new XAttribute(ns + "Length", column.Length),
                            new XAttribute(ns + "Mandatory", column.Mandatory)
                            );
                            metadataXml.Add(columnElement);
                        }
                    }
                    if (!dict.ContainsKey(id))
                        dict.Add(id, metadataXml.ToString());
                }

                return dict;
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex);
                // The error is logged here and rethrown. The finally block still unregisters the
                // destination.
                throw ex;
            }
            finally
            {
                Disconnect();
            }
        }
        #endregion


        #region private methods

        /// <summary>
        /// Establishes a connection to the SAP system using provided connection information.
        /// </summary>
        /// <remarks>
        /// Creates an instance of <see cref="MyDestinationConfig"/> from the current connection info,
        /// attempts to retrieve an existing RFC destination by name, and if not found registers a new
        /// destination configuration. On success the method initializes <see cref="_destination"/> with
        /// the registered RFC destination for subsequent RFC operations.
        /// </remarks>
        /// <exception cref="Exception">Rethrows any exception that occurs while configuring or retrieving the SAP destination after logging it.</exception>
        private void Connect()
        {
            try
            {
                // A new configuration is built on every call, so it always reflects the current
                // _connInfo.
                _myDestination = new MyDestinationConfig(_connInfo);

           
                // Check if the destination exists
                _destination = RfcDestinationManager.TryGetDestination("MY_SAP_DEST");

                // Register the destination with the connection parameters
                if (_destination == null)
                {
                   // The configuration is registered only when no destination named "MY_SAP_DEST"
                   // resolves yet.
                   RfcDestinationManager.RegisterDestinationConfiguration(_myDestination);
                }
                

                 // GetDestination takes its parameters from the registered configuration through
                 // GetParameters.
                 _destination = RfcDestinationManager.GetDestination("MY_SAP_DEST");


            }
            catch (Exception ex)
            {
                LogHelper.Error(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Closes the active SAP connection by releasing RFC destination resources.
        /// </summary>
        /// <remarks>
        /// Unregisters the previously assigned RFC destination configuration via the SAP RFC destination manager,
        /// sets the internal destination reference to null and, if an exception occurs during the process,
        /// logs the error using the application's logging utility before rethrowing the exception.
        /// </remarks>
        private void Disconnect()
        {
            try
            {
                // The configuration is unregistered after each operation so that the next Connect
                // registers a fresh one built from the current connection info. Disconnect runs
                // from finally blocks, so it also runs after a failed Connect.
                RfcDestinationManager.UnregisterDestinationConfiguration(_myDestination);
                _destination = null;
                _myDestination = null;
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex);
                throw ex;
            }
        }
  
 
        /// <summary>
        /// Maps an SAP (ABAP) data type to the most appropriate SQL data type.
        /// </summary>
        /// <param name="sapType">The SAP/ABAP data type name (for example: "NUMC", "CHAR", "DEC", "DATS").</param>
        /// <returns>The corresponding SQL data type string (e.g. "VARCHAR", "NUMERIC", "INTEGER", "DATE", "VARBINARY").</returns>
        /// <remarks>
        /// Covers common character, numeric, floating, integer, date/time, and binary ABAP types.
        /// Unrecognized SAP types fall back to "VARCHAR".
        /// </remarks>
        private string MapSapDataTypeToSql(string sapType)
        {
            // Unknown or empty types fall back to VARCHAR. NUMC counts as character data here, not
            // as a number.
            switch (sapType)
            {
                //alphanumermic
                case "ACCP":
                case "CLNT":
                case "CUKY":
                case "CHAR":
                case "LANG":
                case "NUMC":
                case "SSTR":
                case "STRG":
                case "UNIT":
                case "VARC":
                    return "VARCHAR";
                //numeric
                case "NUM":
                    // NUM is the only type mapped to NUMERIC. The packed and decimal-float types
                    // below map to DECIMAL.
                    return "NUMERIC";
                case "CURR":
                case "QUAN":
                case "D16D":
                case "D16N":
                case "D16R":
                case "D16S":
                case "D34D":
                case "D34N":
                case "D34R":
                case "D34S":
                case "DEC":
                    return "DECIMAL";
                case "INT1":
                    return "TINYINT";
                case "INT2":
                    return "SMALLINT";
                case "INT4":
                    return "INTEGER";
                case "INT8":
                    return "BIGINT";
                case "FLTP":
                    // FLTP becomes FLOAT here but NUMERIC in the basis mapping, so its metadata
                    // reports precision and scale instead of a length.
                    return "FLOAT";
                //Date/Time
                case "DATE":
                case "DATS":
                case "DATN":
                    return "DATE";
                case "TIME":
                case "TIMS":
                    return "TIME";
                //Longtext
                case "LCHR":
                    // LCHR becomes TEXT here but ALPHANUMERIC in the basis mapping.
                    return "TEXT";
                //Binary
                case "LRAW":
                case "RAW":
                case "RSTR":
                    return "VARBINARY";
                default:
                    return "VARCHAR"; // Global default for unknown types
            }
        }

        /// <summary>
        /// Maps an SAP (ABAP) data type to a BASIS data type classification.
        /// </summary>
        /// <param name="sapType">SAP ABAP data type code.</param>
        /// <returns>The corresponding BASIS data type string (e.g., "ALPHANUMERIC", "NUMERIC", "INTEGER", "TIME", "BINARY").</returns>
        private string MapSapDataTypeToBasisDataType(string sapType)
        {
            switch (sapType)
            {
                //alphanumermic
                case "ACCP":
                case "CLNT":
                case "CUKY":
                case "CHAR":
                case "LANG":
                case "NUMC":
                case "SSTR":
                case "STRG":
                case "UNIT":
                case "VARC":
                //Longtext
                case "LCHR":
                    // The alphanumeric group matches the VARCHAR group of MapSapDataTypeToSql,
                    // plus LCHR.
                    return "ALPHANUMERIC";
                //numeric
                case "NUM":
                case "CURR":
                case "QUAN":
                case "D16D":
                case "D16N":
                case "D16R":
                case "D16S":
                case "D34D":
                case "D34N":
                case "D34R":
                case "D34S":
                case "DEC":
                case "FLTP":
                    // This set decides which columns report precision and scale in
                    // GetMetadataAsDictionary.
                    return "NUMERIC";
                case "INT1":
                case "INT2":
                case "INT4":
                case "INT8":
                    return "INTEGER";
                //Date/Time
                case "DATE":
                case "DATS":
                case "DATN":
                case "TIME":
                case "TIMS":
                    // Date and time types all share the basis type TIME.
                    return "TIME";
                //Binary
                case "LRAW":
                case "RAW":
                case "RSTR":
                    return "BINARY";
                default:
                    return "ALPHANUMERIC"; // Global default for unknown types
            }
        }

        /// <summary>
        /// Reads rows from the specified SAP table using RFC_READ_TABLE.
        /// </summary>
        /// <param name="tableName">Name of the table to read (case-sensitive as expected by SAP).</param>
        /// <param name="fields">Array of field names to retrieve.</param>
        /// <param name="filter">Optional filter expression (SQL-like WHERE clause) limiting returned rows.</param>
        /// <param name="rowCnt">Optional maximum number of rows to retrieve (0 = no explicit limit).</param>
        /// <returns>An <see cref="SAP.Middleware.Connector.IRfcTable"/> containing the rows as returned by RFC_READ_TABLE.</returns>
        /// <exception cref="Exception">Thrown when RFC call fails or SAP returns an abap error; details are logged and rethrown.</exception>
        private IRfcTable ReadTable(string tableName, string[] fields, string filter = "", int rowCnt = 0)
        {
            try
            {
                IRfcFunction function = _destination.Repository.CreateFunction("RFC_READ_TABLE");
                function.SetValue("QUERY_TABLE", tableName);
                function.SetValue("DELIMITER", _delimiter);

                // ROWCOUNT is sent only when positive; otherwise RFC_READ_TABLE applies no row
                // limit.
                if (rowCnt > 0)
                    function.SetValue("ROWCOUNT", rowCnt);

                // Set filter if provided
                if (!string.IsNullOrEmpty(filter))
                {
                    // The whole filter goes into a single OPTIONS line as the WHERE condition.
                    IRfcTable options = function.GetTable("OPTIONS");
                    options.Append();
                    options.SetValue("TEXT", filter);
                }
                else if (fields.Contains("TABCLASS"))
                {
                    IRfcTable options = function.GetTable("OPTIONS");
                    options.Append();
                    options.SetValue("TEXT", "TABCLASS NE 'INTTAB'");
                }

                // Specify fields to retrieve
                IRfcTable fieldsTable = function.GetTable("FIELDS");
                foreach (var field in fields)
                {
                    fieldsTable.Append();
                    fieldsTable.SetValue("FIELDNAME", field);
                }

                function.Invoke(_destination);
                // Each DATA row holds one WA string with the requested fields in FIELDS order.
                return function.GetTable("DATA");
            }
            catch (RfcAbapException rfcex)
            {
                LogHelper.Debug($"Error reading table {tableName}, filter {filter}: {rfcex.Message}");
                // When the ABAP error carries message parameters, they are joined as "p1 - p2 - "
                // into a plain Exception. That path skips the error log and does not keep the
                // RfcAbapException type.
                if (rfcex.AbapMessageParameters != null && rfcex.AbapMessageParameters.Count() > 0)
                {
                    string abapMsgPara = string.Empty;
                    foreach (string abapMsg in rfcex.AbapMessageParameters)
                    {
                        abapMsgPara += abapMsg + " - ";
                    }
                    throw new Exception(abapMsgPara);
                }
                LogHelper.Error(rfcex);
                throw (rfcex);
            }
            catch (Exception ex)
            {
                LogHelper.Debug($"Error reading table {tableName}, filter {filter}: {ex.Message}");
                LogHelper.Error(ex);
                throw (ex);
            }
        }

        /// <summary>
        /// Retrieves SAP table definitions (and optionally their column metadata) via RFC_READ_TABLE on DD02L/DD03L.
        /// </summary>
        /// <param name="filter">Optional filter expression passed to the RFC (e.g., "TABNAME EQ 'ZTEST'").</param>
        /// <param name="withoutCols">True to skip reading column metadata; false to load columns for each table.</param>
        /// <param name="rowCnt">Optional maximum number of rows to retrieve per RFC call (0 = no limit).</param>
        /// <returns>List of <see cref="SapTable"/> instances describing SAP tables and their columns. Returns an empty list if no rows matched the filter, or null if no data was returned.</returns>
        private List<SapTable> GetSapTable(string filter = "", bool withoutCols = true, int rowCnt = 0)
        {
            try
            {
                List<SapTable> sapTables = new List<SapTable>();
                // Field order matters: the position of each name is its index in the split WA
                // values. SQLTAB is requested but not stored.
                string[] tableFields = new string[] { "TABNAME", "AS4LOCAL", "AS4VERS", "SQLTAB", "TABCLASS" };

                Dictionary<string, List<SapColumn>> dicColumns = null;
                if (!withoutCols)
                {
                    // Columns are read from DD03L with the same filter as DD02L. The filter may
                    // therefore only use fields that both tables have, such as TABNAME.
                    List<SapColumn> sapColumns = GetSapColumns(filter);
                    if (sapColumns != null)
                    {
                        dicColumns = new Dictionary<string, List<SapColumn>>();
                        foreach (SapColumn column in sapColumns)
                        {
                            // Columns are grouped by table name in the order DD03L returns them.
                            if (!dicColumns.ContainsKey(column.Tabname))
                            {
                                dicColumns[column.Tabname] = new List<SapColumn>();
                            }
                            dicColumns[column.Tabname].Add(column);
                        }
                    }
                }

                var data = ReadTable("DD02L", tableFields, filter, rowCnt);

                if (data == null)
                {
                    LogHelper.Debug("No data found for filter: " + filter);
                    return null; // No data found for the filter
                }

                foreach (IRfcStructure row in data)
                {
                    SapTable column = new SapTable();
                    // "WA" (work area) is a common way to access fields in SAP tables

                    string[] values = row.GetString("WA").Split(_delimiter.ToCharArray());

                    for (int i = 0; i < tableFields.Length; i++)
                    {
                        string field = tableFields[i];
                        if (field.Equals("TABNAME", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // Missing trailing values become empty strings instead of causing an
                            // index error.
                            column.Tabname = values.Length > i ? values[i].Trim() : "";
                        }
                        else if (field.Equals("AS4LOCAL", StringComparison.InvariantCultureIgnoreCase))
                        {
                            column.As4local = values.Length > i ? values[i].Trim() : "";
                        }
                        else if (field.Equals("AS4VERS", StringComparison.InvariantCultureIgnoreCase))
                        {
                            column.As4vers = values.Length > i ? values[i].Trim() : "";
                        }
                        else if (field.Equals("TABCLASS", StringComparison.InvariantCultureIgnoreCase))
                        {
                            column.Tabclass = values.Length > i ? values[i].Trim() : "";
                        }
                    }
                    // Tabclass is never null here because a missing value is stored as "".
                    if (!column.Tabclass.Equals("INTTAB", StringComparison.CurrentCultureIgnoreCase))
                    {
                        List<SapColumn> sapCols;
                        if (!withoutCols && dicColumns != null)
                        {
                            // Columns are matched by table name only. AS4LOCAL and AS4VERS are not
                            // compared, so the rows of all versions of a table land in one list.
                            if (dicColumns.TryGetValue(column.Tabname, out sapCols))
                            {
                                column.sapColumns = sapCols;
                            }

                        }
                        sapTables.Add(column);
                    }
                }
                return sapTables;
            }
            catch (Exception ex)
            {
                LogHelper.Debug("Error reading table DD02L, filter " + filter + ": " + ex.Message);
                LogHelper.Error(ex);
                throw (ex);
            }
        }

        /// <summary>
        /// Retrieves column metadata from SAP table DD03L using RFC_READ_TABLE.
        /// </summary>
        /// <param name="filter">Optional filter expression applied to the query.</param>
        /// <returns>A list of <see cref="SapColumn"/> instances representing SAP column metadata. Returns an empty list when no matching rows are found.</returns>
        private List<SapColumn> GetSapColumns(string filter = "")
        {
            try
            {
                List<SapColumn> sapColumns = new List<SapColumn>();
                string[] tableFields = new string[] { "TABNAME", "AS4LOCAL", "AS4VERS", "FIELDNAME", "POSITION"
                    , "KEYFLAG", "MANDATORY", "NOTNULL", "DATATYPE", "LENG", "DECIMALS", "INTTYPE", "INTLEN"};
              
                var data = ReadTable("DD03L", tableFields, filter);

                if (data == null)
                {
                    LogHelper.Debug("No data found for filter: " + filter);
                    return null; // No data found for the filter
                }

                foreach (IRfcStructure row in data)
                {
                    SapColumn column = new SapColumn();
                    // "WA" (work area) is a common way to access fields in SAP tables

                    string[] values = row.GetString("WA").Split(_delimiter.ToCharArray());
                    // Split never returns null, so this branch always runs.
                    if (values != null)
                    {
                        for (int i = 0; i < tableFields.Length; i++)
                        {
                            string field = tableFields[i];
                            if (field.Equals("TABNAME", StringComparison.InvariantCultureIgnoreCase))
                            {
                                column.Tabname = values.Length > i ? values[i].Trim() : "";
                            }
                            else if (field.Equals("AS4LOCAL", StringComparison.InvariantCultureIgnoreCase))
                            {
                                column.As4local = values.Length > i ? values[i].Trim() : "";
                            }
                            else if (field.Equals("AS4VERS", StringComparison.InvariantCultureIgnoreCase))
                            {
                                column.As4vers = values.Length > i ? values[i].Trim() : "";
                            }
                            else if (field.Equals("FIELDNAME", StringComparison.InvariantCultureIgnoreCase))
                            {
                                column.Fieldname = values.Length > i ? values[i].Trim() : "";
                            }
                            else if (field.Equals("POSITION", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // An empty value gives 0. Text such as "0003" parses to 3. A
                                // non-digit value makes int.Parse throw, and the exception reaches
                                // the catch below.
                                column.Position = values.Length > i ? values[i].Trim().Length == 0 ? 0 : int.Parse(values[i].Trim()) : 0;
                            }
                            else if (field.Equals("KEYFLAG", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // Only the exact flag X counts as true; blank or any other value
                                // is false. The same rule applies to MANDATORY and NOTNULL.
                                column.Keyflag = values.Length > i ? (values[i].Trim() == "X" ? true : false) : false;
                            }
                            else if (field.Equals("MANDATORY", StringComparison.InvariantCultureIgnoreCase))
                            {
                                column.Mandatory = values.Length > i ? (values[i].Trim() == "X" ? true : false) : false;
                            }
                            else if (field.Equals("NOTNULL", StringComparison.InvariantCultureIgnoreCase))
                            {
                                column.NotNull = values.Length > i ? (values[i].Trim() == "X" ? true : false) : false;
                            }
                            else if (field.Equals("DATATYPE", StringComparison.InvariantCultureIgnoreCase))
                            {
                                column.DataType = values.Length > i ? values[i].Trim() : "";
                            }
                            else if (field.Equals("LENG", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // LENG, DECIMALS and INTLEN follow the POSITION rule: empty gives
                                // 0 and non-digit text throws.
                                column.Length = values.Length > i ? values[i].Trim().Length == 0 ? 0 : int.Parse(values[i].Trim()) : 0;
                            }
                            else if (field.Equals("DECIMALS", StringComparison.InvariantCultureIgnoreCase))
                            {
                                column.Decimals = values.Length > i ? values[i].Trim().Length == 0 ? 0 : int.Parse(values[i].Trim()) : 0;
                            }
                            else if (field.Equals("INTTYPE", StringComparison.InvariantCultureIgnoreCase))
                            {
                                column.IntDataType = values.Length > i ? values[i].Trim() : "";
                            }
                            else if (field.Equals("INTLEN", StringComparison.InvariantCultureIgnoreCase))
                            {
                                column.IntLen = values.Length > i ? values[i].Trim().Length == 0 ? 0 : int.Parse(values[i].Trim()) : 0;
                            }

                        }
                        sapColumns.Add(column);
                    }
                }
                return sapColumns;
            }
            catch (Exception ex)
            {
                LogHelper.Debug("Error reading table DD03L, filter " + filter + ": " + ex.Message);
                LogHelper.Error(ex);
                throw (ex);
            }
        }
        #endregion
    }
}
