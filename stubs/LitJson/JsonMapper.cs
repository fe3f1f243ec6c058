// Stand-in for the Ares engine's LitJson: reads JSON text into a JsonData tree. The parsing is
// System.Text.Json's; this only maps its document to JsonData.
using System.Text.Json;

namespace LitJson
{
    /// <summary>
    /// Converts the parsed document into JsonData recursively, kind by kind. System.Text.Json
    /// errors are rethrown as LitJson's JsonException, with the original as the inner exception. A
    /// number becomes an int if it fits, else a long, else a double; for example, 3000000000
    /// becomes a long.
    /// </summary>
    public static class JsonMapper
    {
        private static readonly JsonDocumentOptions _ReadOptions = new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };

        /// <summary>
        /// Malformed text throws LitJson's JsonException. A JSON null becomes a null JsonData, as
        /// in LitJson.
        /// </summary>
        public static JsonData ToObject(string aJson)
        {
            try
            {
                using (JsonDocument document = JsonDocument.Parse(aJson, _ReadOptions))
                {
                    return ToJsonData(document.RootElement);
                }
            }
            catch (System.Text.Json.JsonException e)
            {
                throw new JsonException(e.Message, e);
            }
        }

        private static JsonData ToJsonData(JsonElement aElement)
        {
            switch (aElement.ValueKind)
            {
                case JsonValueKind.Object:
                    JsonData obj = new JsonData(JsonType.Object);
                    foreach (JsonProperty property in aElement.EnumerateObject())
                    {
                        obj[property.Name] = ToJsonData(property.Value);
                    }
                    return obj;

                case JsonValueKind.Array:
                    JsonData array = new JsonData(JsonType.Array);
                    foreach (JsonElement item in aElement.EnumerateArray())
                    {
                        array.Add(ToJsonData(item));
                    }
                    return array;

                case JsonValueKind.String:
                    return new JsonData(aElement.GetString());

                case JsonValueKind.Number:
                    int intValue;
                    long longValue;
                    if (aElement.TryGetInt32(out intValue))
                    {
                        return intValue;
                    }
                    if (aElement.TryGetInt64(out longValue))
                    {
                        return longValue;
                    }
                    return aElement.GetDouble();

                case JsonValueKind.True:
                    return true;

                case JsonValueKind.False:
                    return false;

                default:
                    return null;
            }
        }
    }
}
