/*
 * Json.NET converter that writes a MemoryStream's whole contents as one base64 string and reads
 * such a string back into a new stream.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace Vellafen.AddIn.Serialization;

/// <summary>
/// Writes a MemoryStream as a single base64 string and reads it back from one.
/// </summary>
public sealed class MemoryStreamBase64NewtonsoftConverter : JsonConverter<MemoryStream>
{
    public override void WriteJson(JsonWriter writer, MemoryStream? value, JsonSerializer serializer)
    {
        if (value == null)
        {
            writer.WriteNull();
            return;
        }

        // ToArray copies the full buffer whatever the position; if setting the position fails, for
        // example on a closed stream, the error is ignored.
        try { value.Position = 0; } catch { /* ignore */ }
        writer.WriteValue(Convert.ToBase64String(value.ToArray()));
    }

    public override MemoryStream? ReadJson(JsonReader reader, Type objectType, MemoryStream? existingValue,
        bool hasExistingValue, JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Null)
        {
            return null;
        }

        // A non-string token becomes an empty string, which decodes to an empty stream.
        string s = reader.Value as string ?? "";
        return new MemoryStream(Convert.FromBase64String(s));
    }
}
