/*
 * Serializes Bedrock Document values with Json.NET by going through plain .NET values. Writing
 * flattens a Document into bools, numbers, strings, lists and string-keyed dictionaries and lets
 * the serializer emit those. Reading loads the JSON into a token tree, rebuilds the same plain
 * shape and wraps it with Document.FromObject. Both helpers recurse, so nested arrays and objects
 * keep their structure either way.
 */
using Amazon.Runtime.Documents;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Vellafen.ContextPipeline.Serialization;

// Amazon Bedrock's Document type (used for model responses and metadata) has no public
// constructor, so plain Json.NET serialization of ConverseResponse throws
// "Type 'Amazon.Runtime.Documents.Document' does not have a default constructor."
// This converter maps it to and from plain .NET values.
public sealed class AmazonDocumentNewtonsoftConverter : JsonConverter<Document>
{
    public override void WriteJson(JsonWriter writer, Document value, JsonSerializer serializer)
    {
        if (value.IsNull())
        {
            writer.WriteNull();
            return;
        }

        serializer.Serialize(writer, DocumentToPlain(value));
    }

    public override Document ReadJson(JsonReader reader, Type objectType, Document existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        var token = JToken.Load(reader);
        // A JSON null yields no plain value, so an empty object is handed to Document.FromObject
        // instead of null.
        return Document.FromObject(JTokenToPlain(token) ?? new object());
    }

    /// <summary>
    /// Integers come back as long and floats as double, so {"n":[3,2.5]} reads as a dictionary
    /// whose "n" list holds 3L and 2.5d. Token types not listed fall back to their compact JSON
    /// text.
    /// </summary>
    private static object? JTokenToPlain(JToken? token) => token?.Type switch
    {
        null or JTokenType.Null => null,
        JTokenType.Boolean => token.Value<bool>(),
        JTokenType.Integer => token.Value<long>(),
        JTokenType.Float => token.Value<double>(),
        JTokenType.String => token.Value<string>() ?? "",
        JTokenType.Array => token.Select(JTokenToPlain).ToList(),
        JTokenType.Object => ((JObject)token).Properties().ToDictionary(p => p.Name, p => JTokenToPlain(p.Value)),
        _ => token.ToString(Newtonsoft.Json.Formatting.None),
    };

    private static object? DocumentToPlain(Document d)
    {
        if (d.IsNull()) return null;
        if (d.IsBool()) return d.AsBool();
        // Int is tested before long so values held as int stay int. Any kind matched by none of
        // these checks serializes as null.
        if (d.IsInt()) return d.AsInt();
        if (d.IsLong()) return d.AsLong();
        if (d.IsDouble()) return d.AsDouble();
        if (d.IsString()) return d.AsString();
        if (d.IsList()) return d.AsList().Select(DocumentToPlain).ToList();
        if (d.IsDictionary()) return d.AsDictionary().ToDictionary(kv => kv.Key, kv => DocumentToPlain(kv.Value));
        return null;
    }
}
