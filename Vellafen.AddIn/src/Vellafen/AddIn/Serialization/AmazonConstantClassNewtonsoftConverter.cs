/*
 * Json.NET converter that stores AWS SDK constant values as their string form and restores them by
 * constructing the target type from that string.
 */
using System;
using System.Reflection;
using Amazon.Runtime;
using Newtonsoft.Json;

namespace Vellafen.AddIn.Serialization;

/// <summary>
/// Json.NET converter for Amazon.Runtime.ConstantClass values. Writes the value
/// string; reads by invoking the type's single-string constructor.
/// </summary>
public sealed class AmazonConstantClassNewtonsoftConverter : JsonConverter
{
    /// <summary>
    /// Matches ConstantClass itself and any subclass.
    /// </summary>
    public override bool CanConvert(Type objectType) => typeof(ConstantClass).IsAssignableFrom(objectType);

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        if (value == null)
        {
            writer.WriteNull();
            return;
        }

        writer.WriteValue(value.ToString());
    }

    public override object ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Null)
        {
            return null!;
        }

        string val = reader.Value as string ?? reader.Value?.ToString() ?? "";
        // Needs objectType to have a public constructor taking one string; non-string tokens such
        // as numbers are passed as their ToString text.
        return Activator.CreateInstance(objectType, val)!;
    }
}
