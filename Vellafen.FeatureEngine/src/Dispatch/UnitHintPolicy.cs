using System.Text.Json;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Dispatch;

/// <summary>
/// The policy for a unit hint on a tool that reads none.
///
/// <b>Why a refusal rather than a silent fold.</b> Accepting the hint and ignoring it would
/// report a wrongly-sized result as correct, holding the number in millimetres with the
/// requested unit absent from every artefact of the call. A refusal naming the tool says so.
/// </summary>
public static class UnitHintPolicy
{
    /// <summary>
    /// How to state a magnitude instead: in the field that names its unit.
    /// </summary>
    public const string Resolution =
        "Send the magnitude in the field that names its unit — the millimetre-suffixed one, e.g. radiusMm, depthMm, valueMm.";

    /// <summary>The non-millimetre unit a hint key states, or <c>null</c> when none does.</summary>
    public static LinearUnit? ForeignUnitIn(string? inputJson)
    {
        // Blank input states no unit, so there is nothing to refuse.
        if (string.IsNullOrWhiteSpace(inputJson)) { return null; }

        try
        {
            using var document = JsonDocument.Parse(inputJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object) { return null; }

            foreach (var property in document.RootElement.EnumerateObject())
            {
                // Only a string value under a hint key that parses to a unit other than
                // millimetres counts; a numeric, unparseable or millimetre hint is passed over, so
                // an explicit millimetre hint is never refused.
                if (!LinearUnits.IsHintKey(property.Name)
                    || property.Value.ValueKind != JsonValueKind.String
                    || !LinearUnits.TryParse(property.Value.GetString(), out var unit)
                    || unit is not { } stated || stated == LinearUnit.Millimeters)
                {
                    continue;
                }
                // The first foreign hint in document order wins; later ones are not reported.
                return stated;
            }
        }
        catch (JsonException)
        {
            // A body that does not parse states no unit; its parse failure is reported elsewhere.
        }
        return null;
    }

    /// <summary>The refusal sentence — the same bytes at every site that reads this.</summary>
    public static string Refusal(string toolName, LinearUnit stated) =>
          toolName + " does not read a unit hint, so '" + LinearUnits.CanonicalToken(stated)
        + "' would have been ignored and the magnitude taken as millimetres — building the "
        + "wrong size silently. Nothing was built.";
}
