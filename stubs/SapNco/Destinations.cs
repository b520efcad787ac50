// Stand-in for SAP's .NET Connector (SAP.Middleware.Connector), which no package registry serves.
// Only the members SapConnector calls. A destination's AppServerHost names a folder that holds
// SAP's tables as files (<TABLE>.csv: a header line of field names, then one row a line, fields
// separated by ';'); RFC_READ_TABLE reads them (RfcFunctions.cs).
namespace SAP.Middleware.Connector
{
    /// <summary>
    /// Destinations.cs
    /// </summary>
    public interface IDestinationConfiguration
    {
        RfcConfigParameters? GetParameters(string destinationName);
        bool ChangeEventsSupported();
        event RfcDestinationManager.ConfigurationChangeHandler ConfigurationChanged;
    }

    public class RfcConfigParameters : Dictionary<string, string>
    {
        public const string Name = "NAME";
        public const string AppServerHost = "ASHOST";
        public const string SystemNumber = "SYSNR";
        public const string User = "USER";
        public const string Password = "PASSWD";
        public const string Client = "CLIENT";
        public const string Language = "LANG";
        public const string PoolSize = "POOL_SIZE";
    }

    public class RfcConfigurationEventArgs : EventArgs
    {
    }

    public static class RfcDestinationManager
    {
        public delegate void ConfigurationChangeHandler(string destinationName, RfcConfigurationEventArgs args);

        private static IDestinationConfiguration? _configuration;

        public static void RegisterDestinationConfiguration(IDestinationConfiguration configuration)
        {
            if (_configuration != null)
                throw new InvalidOperationException("A destination configuration is already registered.");
            _configuration = configuration;
        }

        public static void UnregisterDestinationConfiguration(IDestinationConfiguration configuration)
        {
            if (ReferenceEquals(_configuration, configuration))
                _configuration = null;
        }

        /// <summary>Null when no registered configuration knows the destination.</summary>
        public static RfcDestination? TryGetDestination(string name)
        {
            var parameters = _configuration?.GetParameters(name);
            return parameters == null ? null : new RfcDestination(parameters);
        }

        public static RfcDestination GetDestination(string name) =>
            TryGetDestination(name) ?? throw new InvalidOperationException($"Destination {name} is not configured.");
    }

    public class RfcDestination
    {
        internal RfcDestination(RfcConfigParameters parameters)
        {
            Parameters = parameters;
            Repository = new RfcRepository();
        }

        internal RfcConfigParameters Parameters { get; }

        public RfcRepository Repository { get; }
    }

    public class RfcRepository
    {
        /// <summary>
        /// Only RFC_READ_TABLE can be created here, and any other name throws FU_NOT_FOUND. SAP's
        /// connector instead builds a function from the metadata that its repository reads from the
        /// backend system.
        /// </summary>
        public IRfcFunction CreateFunction(string name) => name switch
        {
            "RFC_READ_TABLE" => new ReadTableFunction(),
            _ => throw new RfcAbapException("FU_NOT_FOUND", name)
        };
    }

    public class RfcAbapException : Exception
    {
        public RfcAbapException(string key, params string[] messageParameters) : base(key)
        {
            AbapMessageParameters = messageParameters;
        }

        public string[] AbapMessageParameters { get; }
    }

    public class RfcCommunicationException : Exception
    {
        public RfcCommunicationException(string message) : base(message)
        {
        }
    }
}
