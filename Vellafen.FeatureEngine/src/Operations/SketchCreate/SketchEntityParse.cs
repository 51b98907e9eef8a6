using System.Text.Json;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.SketchCreate;

/// <summary>Small parsing helpers shared across the spec parsers.</summary>
static class SketchEntityParse
{
    /// <summary>Normalises an agent coordinate key: lower-case, underscores stripped — so
    /// <c>x_axis</c>, <c>X_Axis</c>, <c>xAxis</c> and <c>xaxis</c> all match <c>xaxis</c>.</summary>
    internal static string NormalizeCoordKey(string key) =>
        key.Replace("_", "").ToLowerInvariant();

    /// <summary>True when any value is <see cref="double.NaN"/>.</summary>
    internal static bool AnyNaN(params double[] values)
    {
        // Stops at the first NaN; an empty argument list returns false.
        foreach (var v in values) if (double.IsNaN(v)) return true;
        return false;
    }

    /// <summary>
    /// Parses a direction flag that is either a number (its sign decides — a negative
    /// number is clockwise, any other counter-clockwise) or a
    /// colloquial word: <c>cw</c>/<c>clockwise</c>/<c>-1</c> is clockwise, anything else
    /// counter-clockwise. Defaults to counter-clockwise on an unreadable value.
    /// </summary>
    internal static int ParseDirection(JsonElement el)
    {
        // Strings are read as words first, so a quoted "-1" still means clockwise.
        if (el.ValueKind == JsonValueKind.String)
        {
            // A null string becomes empty and so reads as counter-clockwise; trimming lets " CW "
            // match.
            var word = el.GetString()?.Trim().ToLowerInvariant() ?? "";
            return word is "cw" or "clockwise" or "-1" ? -1 : 1;
        }
        var d = JsonScalarReader.TryReadDouble(el);
        // A null result (unreadable element) fails the negative pattern, so it falls to
        // counter-clockwise; zero also gives 1, e.g. 0 → 1, -0.5 → -1.
        return d is < 0 ? -1 : 1;
    }
}
