using Newtonsoft.Json;

namespace Utilities
{
    public class JsonFormatter
    {
        public JsonFormatter() { }

        public string DoFormat(string JsonStr)
        {
            // The input is serialized as one string value, so the result is that text quoted and
            // escaped.
            var GenericFormattedStr = JsonConvert.SerializeObject(JsonStr, Formatting.Indented);
            return GenericFormattedStr;
        }
    }
}
