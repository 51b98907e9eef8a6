/*
 * Converts AWS SDK Document values to and from ordinary JSON by way of plain .NET objects. Writing
 * turns a Document into nested lists, dictionaries and scalars that the serializer writes
 * normally. Reading loads a JToken, maps it to the same kind of plain objects, then builds a
 * Document from them with Document.FromObject.
 */
using System;
using System.Linq;
using Amazon.Runtime.Documents;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Serialization;

/// <summary>
/// Json.NET converter for Amazon.Runtime.Documents.Document. Writes the payload
/// as plain JSON and rebuilds it via <see cref="Document.FromObject"/>.
/// </summary>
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

    public override Document ReadJson(JsonReader reader, Type objectType, Document existingValue,
        bool hasExistingValue, JsonSerializer serializer)
    {
        var token = JToken.Load(reader);
        // A JSON null maps to null here and is replaced by an empty object before
        // Document.FromObject is called.
        return Document.FromObject(JTokenToPlain(token) ?? new object());
    }

    private static object? JTokenToPlain(JToken? token) => token?.Type switch
    {
        null or JTokenType.Null => null,
        JTokenType.Boolean => token.Value<bool>(),
        JTokenType.Integer => token.Value<long>(),
        JTokenType.Float => token.Value<double>(),
        JTokenType.String => token.Value<string>() ?? "",
        JTokenType.Array => token.Select(JTokenToPlain).ToList(),
        JTokenType.Object => ((JObject)token).Properties()
            .ToDictionary(p => p.Name, p => JTokenToPlain(p.Value)),
        _ => token.ToString(Formatting.None)
    };

    private static object? DocumentToPlain(Document d)
    {
        if (d.IsNull())
        {
            return null;
        }

        if (d.IsBool())
        {
            return d.AsBool();
        }

        if (d.IsInt())
        {
            return d.AsInt();
        }

        if (d.IsLong())
        {
            return d.AsLong();
        }

        if (d.IsDouble())
        {
            return d.AsDouble();
        }

        if (d.IsString())
        {
            return d.AsString();
        }

        if (d.IsList())
        {
            return d.AsList().Select(DocumentToPlain).ToList();
        }

        if (d.IsDictionary())
        {
            return d.AsDictionary().ToDictionary(kv => kv.Key, kv => DocumentToPlain(kv.Value));
        }

        // Document kinds not tested above become null.
        return null;
    }
}
