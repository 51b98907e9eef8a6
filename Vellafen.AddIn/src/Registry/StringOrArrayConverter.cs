using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Vellafen.AddIn.Core.Registry
{
    /// <summary>
    /// Reads <c>doc_type</c> either as a single string or as an array of strings,
    /// always yielding a <see cref="List{T}"/> of strings (or null for a JSON null).
    /// </summary>
    public class StringOrArrayConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(List<string>);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A single string is wrapped as a one-item list so consumers always see a list.
            if (reader.TokenType == JsonToken.String)
            {
                if (!(reader.Value is string single))
                    throw new JsonSerializationException("doc_type reported a string token with no string value.");

                return new List<string> { single };
            }

            if (reader.TokenType == JsonToken.StartArray)
                return serializer.Deserialize<List<string>>(reader);

            // A JSON null gives null rather than an empty list, matching a missing doc_type.
            if (reader.TokenType == JsonToken.Null)
                return null;

            // Numbers, objects and other tokens fail the whole file, and the loader logs and skips
            // it.
            throw new JsonSerializationException($"Unexpected token {reader.TokenType} when parsing doc_type.");
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Writing always emits the array form, so a single-string doc_type does not round-trip
            // unchanged.
            serializer.Serialize(writer, value);
        }
    }
}
