/*
 * Writes a list of string-object pairs as a JSON array of one-property objects, which keeps their
 * order and allows repeated keys. For example, [("a",1),("b",2)] becomes [{"a":1},{"b":2}].
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace GarveDor.Services
{
    public class KeyValueListJsonConverter : JsonConverter
    {        
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var list = value as List<KeyValuePair<string, object>>;

            writer.WriteStartArray();

            foreach (var kvp in list)
            {
                writer.WriteStartObject();
                writer.WritePropertyName(kvp.Key);
                // Each value goes straight to the writer as a primitive rather than through the
                // serializer.
                writer.WriteValue(kvp.Value);
                writer.WriteEndObject();
            }   

            writer.WriteEndArray();
        }

        public override object ReadJson(JsonReader reader, System.Type objectType, object existingValue, JsonSerializer serializer)
        {
            return null;
        }

        public override bool CanConvert(System.Type objectType)
        {
            // Matches only this exact list type, not subclasses or other collections of pairs.
            return objectType == typeof(List<KeyValuePair<string, object>>);
        }
    }
}
