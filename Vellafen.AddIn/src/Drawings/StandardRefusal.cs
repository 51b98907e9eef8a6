using System;
using System.Text.Json;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// Why the service refused to change a drawing standard: the reason, the limit it names if any,
/// and the service's own message.
/// </summary>
public sealed record StandardRefusal(string Reason, int? Limit = null, string Message = null)
{
    /// <summary>
    /// A refusal to change a standard in general, where the reason for an unknown error comes only
    /// from the status code.
    /// </summary>
    public static StandardRefusal Of(string body, int statusCode) =>
        Read(body, statusCode, DrawingStandardUploadFailures.ForStatusCode);

    /// <summary>
    /// A refusal to create a standard: a conflict means there are too many standards, a bad
    /// request means the name was not accepted.
    /// </summary>
    public static StandardRefusal OfCreation(string body, int statusCode) =>
        Read(body, statusCode, CreationReason);

    /// <summary>
    /// A refusal to rename a standard: a bad request means the name was not accepted.
    /// </summary>
    public static StandardRefusal OfRename(string body, int statusCode) =>
        Read(body, statusCode, NamingReason);

    /// <summary>
    /// A 409 is checked before falling through, so creation maps it to too_many_standards while a
    /// rename would not.
    /// </summary>
    private static string CreationReason(int statusCode) =>
        statusCode == 409 ? "too_many_standards" : NamingReason(statusCode);

    private static string NamingReason(int statusCode) =>
        statusCode == 400 ? "invalid_name" : DrawingStandardUploadFailures.ForStatusCode(statusCode);

    /// <summary>
    /// A known error named in the body wins over the status code; the status code only decides when
    /// the body names none or names one not known.
    /// </summary>
    private static StandardRefusal Read(string body, int statusCode, Func<int, string> byStatus)
    {
        var (error, limit, message) = Fields(body);
        return new StandardRefusal(
            DrawingStandardUploadFailures.IsKnown(error) ? error : byStatus(statusCode),
            limit,
            message);
    }

    /// <summary>
    /// An empty, unparsable or non-object body gives all three fields as null, so the reason falls
    /// to the status code and no limit or message is kept.
    /// </summary>
    private static (string Error, int? Limit, string Message) Fields(string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return default;
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            return root.ValueKind != JsonValueKind.Object
                ? default
                : (TextAt(root, "error"), NumberAt(root, "limit"), TextAt(root, "message"));
        }
        catch (JsonException) { return default; }
    }

    private static string TextAt(JsonElement root, string name) =>
        root.TryGetProperty(name, out var field) && field.ValueKind == JsonValueKind.String
            ? field.GetString()
            : null;

    /// <summary>
    /// A limit that is not a whole number or does not fit in an int is read as absent rather than
    /// failing.
    /// </summary>
    private static int? NumberAt(JsonElement root, string name) =>
        root.TryGetProperty(name, out var field)
        && field.ValueKind == JsonValueKind.Number
        && field.TryGetInt32(out var number)
            ? number
            : null;
}
