namespace SapConnector
{
    /// <summary>
    /// Represents a column definition of an SAP table including name, type, length, 
    /// and key information.
    /// </summary>
    public class SapColumn
    {
        /// <summary>
        /// Gets or sets the name of the table the column belongs to.
        /// </summary>
        public string Tabname { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether the table is local (client-specific).
        /// </summary>
        public string As4local { get; set; }
        /// <summary>
        /// Gets or sets the version of the table.
        /// </summary>
        public string As4vers { get; set; }
        /// <summary>
        /// Gets or sets the name of the column.
        /// </summary>
        public string Fieldname { get; set; }
        /// <summary>
        /// Gets or sets the position of the column in the table definition.
        /// </summary>
        public int Position { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether the column is part of the table's primary key.
        /// </summary>
        public bool Keyflag { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether the column must contain a value.
        /// </summary>
        public bool Mandatory { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether the column allows null values.
        /// </summary>
        public bool NotNull { get; set; }
        /// <summary>
        /// Gets or sets the data type of the column.
        /// </summary>
        public string DataType { get; set; }
        /// <summary>
        /// Gets or sets the length of the column.
        /// </summary>
        public int Length { get; set; }
        /// <summary>
        /// Gets or sets the number of decimal places for numeric columns.
        /// </summary>
        public int Decimals { get; set; }
        /// <summary>
        /// Gets or sets the internal data type of the column.
        /// </summary>
        public string IntDataType { get; set; }
        /// <summary>
        /// Gets or sets the internal length of the column.
        /// </summary>
        public int IntLen { get; set; }
    }
}
