using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// Parses a native tool's input JSON into a <see cref="JsonDocument"/> a spec parser can read field by
/// field.
///
/// Every native spec parser used to carry its own copy of this, and the copies had drifted: comments,
/// trailing commas, and the model's habit of wrapping the whole argument object in an extra string all
/// failed in some tools and not others. The tool a model needed in an emergency was usually the one it
/// could not call.
/// </summary>
public static class ToolInputDocument
{
    /// <summary>
    /// Trailing commas and comments are accepted, so argument text that a model pads that way still
    /// parses. Every parse in this class uses this same instance, so the tolerance never differs
    /// between tools.
    /// </summary>
    public static readonly JsonDocumentOptions Options = new()
    {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip
    };

    /// <summary>Returns false and sets <paramref name="error"/> when the input is missing or malformed.</summary>
    public static bool TryParse(
        string inputJson,
        string toolName,
        [NotNullWhen(true)] out JsonDocument? document,
        [NotNullWhen(false)] out OperationResult? error)
    {
        document = null;
        // Whitespace-only input counts as empty. It is rejected here with the tool's name rather
        // than left to surface as a generic JSON syntax error.
        if (string.IsNullOrWhiteSpace(inputJson))
        {
            error = OperationResult.ValidationFailed($"{toolName} received empty input.");
            return false;
        }

        JsonDocument parsed;
        try
        {
            // A JsonException from malformed text becomes a validation result. Only that exception
            // type is caught, so any other failure from Parse propagates to the caller.
            parsed = JsonDocument.Parse(inputJson, Options);
        }
        catch (JsonException ex)
        {
            error = OperationResult.ValidationFailed($"{toolName} input is not valid JSON: {ex.Message}");
            return false;
        }

        // A string wrapping a string wrapping JSON succeeds before every field lookup below; only this
        // fallback names the real problem.
        string? unwrapped = DoubleEncodedContainers.Unwrap(inputJson, Options);
        // The first document is disposed before it is replaced, so its pooled buffers are released
        // even when the unwrapped text is what gets used.
        if (unwrapped is not null)
        {
            parsed.Dispose();
            // This second parse sits outside the try, so a JsonException raised by the unwrapped
            // text is not turned into a validation result here.
            parsed = JsonDocument.Parse(unwrapped, Options);
        }

        // Arrays, strings and numbers at the root are refused here, so callers can enumerate the
        // root as an object without checking its kind.
        if (parsed.RootElement.ValueKind != JsonValueKind.Object)
        {
            parsed.Dispose();
            error = OperationResult.ValidationFailed($"{toolName} input must be a JSON object.");
            return false;
        }

        document = parsed;
        error = null;
        return true;
    }
    /// <summary>
    /// Parses an input that must be a JSON ARRAY at the root -- apply_part_edit's batch.
    /// A non-array returns false with NO syntax error, so the caller reports the shape problem
    /// rather than echoing a parse message nobody can act on.
    /// </summary>
    public static bool TryParseArray(string json, [NotNullWhen(true)] out JsonDocument? document, out string? syntaxError)
    {
        document = null;
        syntaxError = null;

        JsonDocument parsed;
        try
        {
            // There is no blank-input check before this call, so empty text reaches Parse and
            // comes back as a syntax error rather than a shape failure.
            parsed = JsonDocument.Parse(json, Options);
        }
        catch (JsonException ex)
        {
            syntaxError = ex.Message;
            return false;
        }

        // On this path syntaxError stays null. That is how the caller tells a non-array root apart
        // from text that does not parse.
        if (parsed.RootElement.ValueKind != JsonValueKind.Array)
        {
            parsed.Dispose();
            return false;
        }

        document = parsed;
        return true;
    }

    /// <summary>
    /// Variant that hands back a cloned root ELEMENT rather than the document. A spec parser reads one
    /// field at a time and rarely needs the document's lifetime attached to its own.
    /// </summary>
    public static bool TryParseElement(
        string inputJson, string toolName, out JsonElement root,
        [NotNullWhen(false)] out OperationResult? error)
    {
        root = default;
        if (!TryParse(inputJson, toolName, out JsonDocument? document, out error))
        {
            return false;
        }
        using (document)
        {
            // The clone outlives the disposed document. Without it, root would point into buffers
            // that the using block has already returned.
            root = document.RootElement.Clone();
        }
        return true;
    }
}
