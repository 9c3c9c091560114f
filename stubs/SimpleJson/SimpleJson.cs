// Stand-in for the SimpleJson library (not the real one): hands on to System.Text.Json, with
// public fields as well as properties.
using System.Text.Json;

namespace SimpleJson
{
    public static class SimpleJson
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true };

        public static string SerializeObject(object json) =>
            JsonSerializer.Serialize(json, json?.GetType() ?? typeof(object), Options);

        public static T DeserializeObject<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);
    }
}
