/*
 * Checks whether a hole-create call landed as many holes as its input asked for.
 * RequestedCountFromToolInput reads the requested count from raw tool input: the bolt-circle count
 * fields, or the length of a positions array. ExpectedCount floors that count at one.
 * AtomicCreateCardinalitySatisfied then compares it against the larger of the caller's observed
 * holes and holesCreated parsed from the last response JSON. Any tool other than the two create
 * tools passes unconditionally, and a request for one hole is met even when nothing landed.
 */
using System.Text.Json;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.HoleWizard;

/// <summary>
/// Cross-checks caller placement intent (<c>positions[]</c> length or bolt-circle
/// <c>count</c>) against what the executor actually created. A true result when
/// only one entity lands for N>1 requested indicates incomplete work, not success.
/// </summary>
public static class HolePlacementCardinality
{
    public const string HolesCreatedKey = "holesCreated";

    /// <summary>Minimum hole count implied by atomic tool input for cardinality validation.</summary>
    public static int RequestedCountFromToolInput(
        string toolName,
        IReadOnlyDictionary<string, object>? input)
    {
        if (string.Equals(toolName, "create_bolt_circle", StringComparison.OrdinalIgnoreCase))
        {
            var count = FirstInt(input, "count", "instances", "n", "holeCount", "hole_count");
            // A count of zero or one, including a missing or unparsable count that FirstInt
            // reports as 0, falls back to 1. For example, count = 6 gives 6.
            return count >= 2 ? count : 1;
        }

        if (!string.Equals(toolName, "create_hole_wizard", StringComparison.OrdinalIgnoreCase))
        {
            // Any other tool, edit tools included, is taken to request a single hole, and an empty
            // or missing positions array below also asks for one.
            return 1;
        }

        var requested = CountPositionsArray(input);
        return requested >= 1 ? requested : 1;
    }

    /// <summary>Parses <c>holesCreated</c> from a JSON response envelope.</summary>
    public static int HolesCreatedFromResultJson(string? resultJson)
    {
        if (string.IsNullOrWhiteSpace(resultJson))
        {
            return 0;
        }

        // Malformed JSON yields 0, the same as a missing, non-numeric, non-int or negative
        // holesCreated value. A bad response therefore never counts as holes made.
        try
        {
            using var doc = JsonDocument.Parse(resultJson);
            if (doc.RootElement.TryGetProperty(HolesCreatedKey, out var prop)
                && prop.ValueKind == JsonValueKind.Number
                && prop.TryGetInt32(out var n)
                && n >= 0)
            {
                return n;
            }
        }
        catch (JsonException)
        {
        }

        return 0;
    }

    public static int ExpectedCount(int fromTool) => Math.Max(fromTool, 1);

    /// <summary>
    /// An expected count of one or less is always satisfied. With expected 4, observing 4 passes
    /// and observing 3 fails.
    /// </summary>
    public static bool IsSatisfied(int holesCreated, int expected)
        => expected <= 1 || holesCreated >= expected;

    public static bool AtomicCreateCardinalitySatisfied(
        string toolName,
        int requestedFromTool,
        int holesLandedFromThisCall,
        string? lastResultJson)
    {
        if (!HoleActionTurnClassifier.IsAtomicHoleCreateTool(toolName))
        {
            return true;
        }

        var expected = ExpectedCount(requestedFromTool);
        var fromReceipt = HolesCreatedFromResultJson(lastResultJson);
        // Taking the larger source lets either tally satisfy the check. For example, 2 landed and
        // holesCreated 4 against 4 expected passes.
        var observed = Math.Max(holesLandedFromThisCall, fromReceipt);
        return IsSatisfied(observed, expected);
    }

    private static int CountPositionsArray(IReadOnlyDictionary<string, object>? input)
    {
        if (input is null)
        {
            return 0;
        }

        foreach (var kv in input)
        {
            if (kv.Value is null)
            {
                continue;
            }

            if (kv.Key is null)
            {
                continue;
            }

            // The first matching key in enumeration order wins. A value under that key that cannot
            // be counted returns 0 without trying the other keys.
            if (string.Equals(kv.Key, "positions", StringComparison.OrdinalIgnoreCase)
                || string.Equals(kv.Key, "positionsMm", StringComparison.OrdinalIgnoreCase)
                || string.Equals(kv.Key, "positions_mm", StringComparison.OrdinalIgnoreCase)
                || string.Equals(kv.Key, "placementPoints", StringComparison.OrdinalIgnoreCase)
                || string.Equals(kv.Key, "placement_points", StringComparison.OrdinalIgnoreCase))
            {
                return CountEnumerable(kv.Value);
            }
        }

        return 0;
    }

    private static int CountEnumerable(object? raw)
    {
        switch (raw)
        {
            case JsonElement el when el.ValueKind == JsonValueKind.Array:
                return el.GetArrayLength();
            // A string counts only when it parses as a JSON array. The guard on the IEnumerable
            // arm keeps any other string from being counted character by character.
            case string s when TryParseJsonArrayLength(s, out var n):
                return n;
            case System.Collections.ICollection col:
                return col.Count;
            case System.Collections.IEnumerable en when raw is not string:
                return en.Cast<object?>().Count();
            default:
                return 0;
        }
    }

    private static bool TryParseJsonArrayLength(string s, out int n)
    {
        n = 0;
        var trimmed = s.Trim();
        if (trimmed.Length == 0 || trimmed[0] != '[')
        {
            return false;
        }

        if (!ToolInputDocument.TryParseArray(trimmed, out var doc, out _))
        {
            return false;
        }

        using (doc)
        {
            n = doc.RootElement.GetArrayLength();
        }

        return true;
    }

    private static int FirstInt(IReadOnlyDictionary<string, object>? input, params string[] keys)
    {
        if (input is null)
        {
            return 0;
        }

        foreach (var key in keys)
        {
            if (!input.TryGetValue(key, out var raw) || raw is null)
            {
                continue;
            }

            // Keys are tried in the given order, and a null, absent or unparsable value moves on
            // to the next key. The long and double casts truncate, so 6.9 becomes 6. A JSON number
            // that does not fit an int falls through to parsing its text.
            switch (raw)
            {
                case int i:
                    return i;
                case long l:
                    return (int)l;
                case double d:
                    return (int)d;
                case JsonElement el when el.ValueKind == JsonValueKind.Number:
                {
                    if (el.TryGetInt32(out var ie))
                    {
                        return ie;
                    }

                    break;
                }
            }

            if (int.TryParse(raw.ToString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsed))
            {
                return parsed;
            }
        }

        return 0;
    }
}
