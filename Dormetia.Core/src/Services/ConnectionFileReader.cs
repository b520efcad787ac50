using Dormetia.Core.Extensions;
using Newtonsoft.Json.Linq;

namespace Dormetia.Core.Services;

/// <summary>
/// Result of reading a connection file's fields for re-opening (Newtonsoft parsing + removal
/// of the secret field names).
/// </summary>
public sealed class ConnectionFileFieldsResult
{
    public bool Success { get; init; }
    public string? Error { get; init; }

    /// <summary>JSON of all non-secret top-level fields (secret fields removed); the UI widget
    /// maps it onto its ConnectionInfo (typed deserialization stays in the UI widget).</summary>
    public string? FieldsJson { get; init; }
}

/// <summary>
/// UI-independent core of the source re-open flow: JSON parse + secret removal, and decryption
/// of individual secret fields. Mapping the result onto the UI connection-info model stays in
/// the UI widget component.
/// </summary>
public static class ConnectionFileReader
{
    /// <summary>
    /// Reads the connection file as JSON and removes the given secret field names at the
    /// root level.
    /// </summary>
    public static ConnectionFileFieldsResult ReadNonSecretFields(string filePath, params string[] secretFieldNames)
    {
        if (!File.Exists(filePath))
            return new ConnectionFileFieldsResult { Success = false, Error = "Connection-Datei wurde nicht gefunden." };

        try
        {
            string jsonString = File.ReadAllText(filePath);
            JObject json = JObject.Parse(jsonString);
            // Only root-level properties are removed; a field with the same name nested deeper
            // stays in the JSON.
            foreach (string secretFieldName in secretFieldNames)
                json.Remove(secretFieldName);

            return new ConnectionFileFieldsResult { Success = true, FieldsJson = json.ToString() };
        }
        catch (Exception ex)
        {
            return new ConnectionFileFieldsResult { Success = false, Error = ex.Message };
        }
    }

    /// <summary>
    /// Decrypts a single secret field of a connection file.
    /// Returns null when the file/field is missing or decryption fails.
    /// </summary>
    public static string? DecryptField(string filePath, string fieldName)
    {
        // Every failure, including malformed JSON and decryption errors, is reported as null, just
        // like a missing or empty field.
        if (!File.Exists(filePath)) return null;
        try
        {
            string jsonString = File.ReadAllText(filePath);
            var encrypted = JObject.Parse(jsonString)[fieldName]?.Value<string>();
            if (string.IsNullOrEmpty(encrypted)) return null;
            string plain = encrypted.DecryptString().ToUnsecuredString();
            // A field that decrypts to an empty string is also reported as null.
            return string.IsNullOrEmpty(plain) ? null : plain;
        }
        catch
        {
            return null;
        }
    }
}
