/*
 * Maps a JSON value to a revolve direction mode, or to null. A number is accepted only as a
 * defined enum value. A string is first stripped of separators and looked up among the synonyms,
 * then tried as an integer, then as a case-insensitive enum name. Accepted, SeparatorNote and
 * SecondAngleIgnored supply the wording the parser uses in refusals and notes, with mode names in
 * lower camel case.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// How a caller names a revolve direction mode, shared by the revolve tools.
/// Accepts the mode names, a set of synonyms and the mode's integer values;
/// hyphens, underscores and spaces in a name are ignored.
/// </summary>
public static class RevolveTypeVocabulary
{
    public const string SeparatorNote = "hyphens, underscores and spaces are ignored, so 'two-direction' and 'twoDirection' are the same value";

    /// <summary>
    /// Built from the enum, so a new mode appears in refusal messages without edits here.
    /// "TwoDirection" is listed as "twoDirection".
    /// </summary>
    public static IReadOnlyList<string> Accepted { get; } =
        Enum.GetNames<RevolveDirectionMode>().Select(Camel).ToArray();

    /// <summary>
    /// Keys are written without separators because lookups strip them first. "Two-Direction"
    /// becomes "TwoDirection" and matches "twoDirection" case-insensitively.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, RevolveDirectionMode> Synonyms =
        new Dictionary<string, RevolveDirectionMode>(StringComparer.OrdinalIgnoreCase)
        {
            ["single"] = RevolveDirectionMode.Single,
            ["singleDir"] = RevolveDirectionMode.Single,
            ["oneDirection"] = RevolveDirectionMode.Single,
            ["oneDir"] = RevolveDirectionMode.Single,
            ["midPlane"] = RevolveDirectionMode.MidPlane,
            ["symmetric"] = RevolveDirectionMode.MidPlane,
            ["symmetrical"] = RevolveDirectionMode.MidPlane,
            ["symmetrically"] = RevolveDirectionMode.MidPlane,
            ["bothSides"] = RevolveDirectionMode.MidPlane,
            ["twoDirection"] = RevolveDirectionMode.TwoDirection,
            ["twoDir"] = RevolveDirectionMode.TwoDirection,
            ["bothDirections"] = RevolveDirectionMode.TwoDirection,
        };

    public static RevolveDirectionMode? Parse(JsonElement el)
    {
        if (el.ValueKind == JsonValueKind.Number)
        {
            // A fractional number such as 1.5, or an integer that names no mode, yields null.
            return el.TryGetInt32(out var n) ? Defined(n) : null;
        }

        if (el.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        var raw = el.GetString();
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        if (Synonyms.TryGetValue(Separatorless(raw), out var mode))
        {
            return mode;
        }

        // Trying integers first sends numeric strings through Defined, so an out-of-range numeric
        // string is refused just like the same number. The enum-name fallback uses the trimmed raw
        // string with its separators kept.
        return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
            ? Defined(number)
            : Enum.TryParse(raw.Trim(), ignoreCase: true, out RevolveDirectionMode named) ? named : null;
    }

    public static string SecondAngleIgnored(string toolName, RevolveDirectionMode resolved)
    {
        // The resolved mode is shown in lower camel case, matching the spellings listed in
        // Accepted.
        return $"{toolName} ignored angle2Deg: revolveType='{Camel(resolved.ToString())}' revolves in one direction only, so a second angle has nothing to apply to. The feature was built from angleDeg alone. Pass revolveType='twoDirection' if you meant to revolve both ways.";
    }

    private static RevolveDirectionMode? Defined(int value) =>
        Enum.IsDefined(typeof(RevolveDirectionMode), value) ? (RevolveDirectionMode)value : null;

    // Lower-cases the first letter, so mode names in messages match the
    // spelling callers send.
    private static string Camel(string name)
    {
        return name.Length == 0 ? name : char.ToLowerInvariant(name[0]) + name[1..];
    }

    /// <summary>
    /// Only underscore, hyphen and space are removed. Tabs and other characters pass through
    /// unchanged, so "two\tdirection" finds no synonym.
    /// </summary>
    private static string Separatorless(string raw)
    {
        var sb = new StringBuilder(raw.Length);
        foreach (var character in raw)
        {
            if (character is not ('_' or '-' or ' '))
            {
                sb.Append(character);
            }
        }
        return sb.ToString();
    }
}
