namespace Dormetia.LanguageServer
{
    /// <summary>
    /// Request payload for importing from an Oracle database into a .conora connection file.
    /// </summary>
    public sealed record OracleImportRequest(
        string Server,
        string Database,
        int Port,
        string Username,
        string Password,
        string TnsDescriptor,
        string MetaDataQuery,
        string ConnectionName,
        string? ExistingConnectionFilePath = null,
        bool ConfirmSourceCollision = false);
}
