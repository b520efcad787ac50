using System.Collections.Generic;

namespace SapConnector
{
    /// <summary>
    /// Defines the connection information required to connect to an SAP system.
    /// </summary>
    public class SAPConnectionInfo
    {
        /// <summary>
        /// The application server hostname or IP address of the SAP system.
        /// </summary>
        public string AppServerHost { get; set; }
        /// <summary>
        /// The system number of the SAP instance.
        /// </summary>
        public string SystemNumber { get; set; }
        /// <summary>
        /// The SAP user name used for authentication.
        /// </summary>
        public string User { get; set; }
        /// <summary>
        /// The password for the SAP user.
        /// </summary>
        public string Password { get; set; }
        /// <summary>
        /// The SAP client number.
        /// </summary>
        public string Client { get; set; }
        /// <summary>
        /// The logon language for the SAP session (e.g., "EN", "DE").
        /// </summary>
        public string Language { get; set; }
        /// <summary>
        /// Optional list of table names to target for queries or extraction.
        /// </summary>
        public List<string> Tables { get; set; }
        /// <summary>
        /// Optional SAP filter expression to limit queried rows.
        /// </summary>
        public string FilterExpression { get; set; }
    }
}
