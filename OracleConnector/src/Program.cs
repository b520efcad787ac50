/*
 * Starts the Oracle connector's command line and returns the exit code that RunAsync yields.
 */
namespace OracleConnector
{
    public static class Program
    {
        public static Task<int> Main(string[] args) => new OracleConnectorCli().RunAsync(args);
    }
}
