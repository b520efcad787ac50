using System.Collections.Generic;

namespace SapConnector
{
    /// <summary>
    /// Represents metadata information for an SAP table, including its identifiers, attributes, and associated column information.
    /// </summary>
    public class SapTable
    {
        /// <summary>
        /// Gets or sets the name of the SAP table.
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
        /// Gets or sets the table class, which defines the type of table (e.g., transparent, pooled, cluster, etc.).
        /// </summary>
        public string Tabclass { get; set; }
        /// <summary>
        /// Gets or sets the list of columns that belong to the table.
        /// </summary>
        public List<SapColumn> sapColumns { get; set; }
        
    }
}
