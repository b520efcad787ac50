using System.Collections.Generic;

namespace Dormetia.LanguageServer
{
    /// <summary>
    /// Request payload for importing from the Databricks Unity Catalog REST API into a .connection file.
    /// </summary>
    public sealed record DatabricksImportRequest(
        string BaseUrl,
        string PersonalAccessToken,
        List<string> UnityCatalogs,
        string ConnectionName,
        string? ExistingConnectionFilePath = null,
        bool ConfirmSourceCollision = false);
}
