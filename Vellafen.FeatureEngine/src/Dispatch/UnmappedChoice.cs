using System.Text.Json;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Dispatch;

/// <summary>
/// The first choice value a call sent that maps to no known option, kept so the call can be
/// refused rather than built with the default.
/// </summary>
public struct UnmappedChoice
{
    /// <summary>
    /// A mutable struct: Note must be called on a variable, not a copy, or the noted value is lost.
    /// </summary>
    private string? _field;
    private string? _value;

    /// <summary>Whether an unrecognised value was noted.</summary>
    public readonly bool WasSent => _value is not null;

    /// <summary>Notes the value when it is the first non-empty one seen.</summary>
    public void Note(string field, JsonElement value)
    {
        // First one wins, so the refusal names the earliest unrecognised field and later ones
        // cannot overwrite it.
        if (_value is not null) { return; }

        var described = OptionalJsonValue.Describe(value);
        // A value described as empty is not noted, so only a value with content can cause a
        // refusal.
        if (string.IsNullOrEmpty(described)) { return; }

        _field = field;
        _value = described;
    }

    /// <summary>The refusal naming the noted value and the supported ones.</summary>
    public readonly OperationResult Refusal(string toolName, IEnumerable<string> supported, string? alsoAccepted = null) =>
        OperationResult.ValidationFailed(
            $"{toolName}: {_field}='{_value}' is not a value it recognises. " +
            $"Supported: {string.Join(", ", supported)}" +
            (alsoAccepted is null ? ". " : " (" + alsoAccepted + "). ") +
            "Nothing was changed — an unrecognised value is refused, never replaced by the default, " +
            "because you would otherwise be told the call succeeded and get something else.");

    /// <summary>The refusal listing the enum's member names as the supported values.</summary>
    public readonly OperationResult Refusal<TChoice>(string toolName, string? alsoAccepted = null)
        where TChoice : struct, Enum =>
        Refusal(toolName, Enum.GetNames<TChoice>(), alsoAccepted);
}
