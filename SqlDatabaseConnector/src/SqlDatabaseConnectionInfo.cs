/*
 * Holds the settings of a SQL Server or Azure SQL connection and maps the authentication methods
 * to the names shown on screen and back. The two AuthMethodNeeds checks tell a screen which
 * methods ask for a username and a password.
 */
namespace SqlDatabaseConnector
{
    /// <summary>
    /// Settings of a SQL Server or Azure SQL connection as stored in a ".consql" file.
    /// </summary>
    public class SqlDatabaseConnectionInfo
    {
        public enum AuthenticationMethodType
        {
            WindowsAuthentication,
            SqlServerAuthentication,
            ActiveDirectoryPassword,
            ActiveDirectoryIntegrated
        }

        /// <summary>
        /// The round-trip key between screen and enum. Lookup by name compares exactly, so a name
        /// differing in case or spacing falls back to the default method.
        /// </summary>
        private static readonly Dictionary<AuthenticationMethodType, string> DisplayNames = new()
        {
            [AuthenticationMethodType.WindowsAuthentication] = "Windows Authentication",
            [AuthenticationMethodType.SqlServerAuthentication] = "SQL Server Authentication",
            [AuthenticationMethodType.ActiveDirectoryPassword] = "Microsoft Entra Password",
            [AuthenticationMethodType.ActiveDirectoryIntegrated] = "Microsoft Entra Integrated"
        };

        public string Server { get; set; }
        public string Database { get; set; }
        /// <summary>
        /// 1433 is SQL Server's standard port.
        /// </summary>
        public int Port { get; set; } = 1433;
        public AuthenticationMethodType AuthenticationMethod { get; set; }
        public bool UseIntegratedSecurity { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// Encryption is on unless a setting turns it off.
        /// </summary>
        public bool Encrypt { get; set; } = true;
        public bool TrustServerCertificate { get; set; }
        public string MetaDataQuery { get; set; }

        /// <summary>
        /// An enum value outside the four defined ones throws KeyNotFoundException.
        /// </summary>
        public static string GetDisplayNameFromAuthenticationMethodType(AuthenticationMethodType type) => DisplayNames[type];

        /// <summary>
        /// An unknown display name gives Windows authentication, the first method.
        /// </summary>
        public static AuthenticationMethodType GetAuthenticationMethodTypeFromDisplayName(string displayName) =>
            DisplayNames.FirstOrDefault(d => d.Value == displayName).Key;

        /// <summary>
        /// Only SQL Server and Entra password authentication take a username. The Windows and Entra
        /// integrated methods use the signed-in identity.
        /// </summary>
        public bool AuthMethodNeedsUsername(AuthenticationMethodType type) =>
            type is AuthenticationMethodType.SqlServerAuthentication or AuthenticationMethodType.ActiveDirectoryPassword;

        public bool AuthMethodNeedsPassword(AuthenticationMethodType type) =>
            type is AuthenticationMethodType.SqlServerAuthentication or AuthenticationMethodType.ActiveDirectoryPassword;
    }
}
