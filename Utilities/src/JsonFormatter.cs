/*
 * Re-indents a JSON string by parsing it into a generic token tree and writing that tree back out
 * indented.
 */
using Newtonsoft.Json;

namespace Utilities
{
    public class JsonFormatter
    {
        public JsonFormatter() { }

        public string DoFormat(string JsonStr)
        {
            // Dates and decimals are left as they are written.
            var settings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Decimal };
            // Malformed input makes the parse throw instead of returning partial output.
            var GenericFormattedStr = JsonConvert.SerializeObject(JsonConvert.DeserializeObject(JsonStr, settings), Formatting.Indented);
            return GenericFormattedStr;
        }
    }
}
