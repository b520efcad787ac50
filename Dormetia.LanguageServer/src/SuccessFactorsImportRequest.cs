namespace Dormetia.LanguageServer
{
    /// <summary>
    /// Request payload for importing from the SAP SuccessFactors OData API into a .connection file.
    /// </summary>
    public sealed record SuccessFactorsImportRequest(
        string BaseUrl,
        string AuthenticationMethod,
        string ApiKey,
        string Username,
        string Password,
        string EntityFilter,
        string ConnectionName,
        string? ExistingConnectionFilePath = null,
        bool ConfirmSourceCollision = false);
}
