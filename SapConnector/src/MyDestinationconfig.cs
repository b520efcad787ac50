using Utilities.Logging;

namespace SapConnector
{
    using SAP.Middleware.Connector;
    /// <summary>
    /// Provides an SAP .NET Connector destination configuration built from a SAPConnectionInfo instance.
    /// </summary>
    /// <remarks>
    /// This class exposes RFC destination parameters (host, system number, credentials, client, language, pool size, etc.)
    /// constructed from the supplied SAPConnectionInfo. It implements IDestinationConfiguration so the SAP connector can
    /// query destination parameters at runtime. Change event support is not implemented by this configuration.
    /// </remarks>
    public class MyDestinationConfig : IDestinationConfiguration
    {
        private SAPConnectionInfo _connInfo;
        /// <summary>
        /// Initializes a new instance of <see cref="MyDestinationConfig"/> using the provided SAP connection information.
        /// </summary>
        /// <param name="connInfo">The connection information used to populate SAP RFC destination parameters. If null, <see cref="GetParameters"/> returns null.</param>
        public MyDestinationConfig(SAPConnectionInfo connInfo)
        {
            // With null input _connInfo stays null and GetParameters returns null for every
            // destination.
            if (connInfo == null) return;
            _connInfo = connInfo;
        }

// Implements IDestinationConfiguration.GetParameters
        public RfcConfigParameters GetParameters(string destinationName)
        {
            // A null result means this configuration supplies no parameters.
            if (_connInfo == null) return null;

            RfcConfigParameters parms = new RfcConfigParameters();
            // The name must equal "MY_SAP_DEST", the name SAPTableReader.Connect looks up. The
            // destinationName argument is not checked, so every name the connector asks about gets
            // these same parameters.
            parms.Add(RfcConfigParameters.Name, "MY_SAP_DEST");
            parms.Add(RfcConfigParameters.AppServerHost, _connInfo.AppServerHost);
            parms.Add(RfcConfigParameters.SystemNumber, _connInfo.SystemNumber);
            parms.Add(RfcConfigParameters.User, _connInfo.User);
            parms.Add(RfcConfigParameters.Password, _connInfo.Password);
            parms.Add(RfcConfigParameters.Client, _connInfo.Client);
            parms.Add(RfcConfigParameters.Language, _connInfo.Language);
            // The connector's pool for this destination holds at most five connections.
            parms.Add(RfcConfigParameters.PoolSize, "5"); // Example: set total pool size
            return parms;
        }

        /// <summary>
        /// Returning false means the connector does not wait for ConfigurationChanged, which this
        /// class never raises.
        /// </summary>
        public bool ChangeEventsSupported()
        {
            return false;
        }

        public event RfcDestinationManager.ConfigurationChangeHandler ConfigurationChanged;
    }
}
