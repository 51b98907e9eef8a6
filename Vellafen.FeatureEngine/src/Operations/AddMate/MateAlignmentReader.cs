using System.Text.Json;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.AddMate;

/// <summary>
/// How an add_mate spec asked for <see cref="MateAlignment"/> to be decided: an empty or placeholder value is
/// <see cref="Reading.Unsupplied"/> (the default stands), a recognised value is <see cref="Reading.Supplied"/>, and
/// a value that is not a recognised one is <see cref="Reading.Unrecognised"/>.
/// </summary>
internal static class MateAlignmentReader
{
    /// <summary>The fragment every error about <see cref="Keys"/> carries: what the value accepts.</summary>
    internal const string Accepted =
        "Accepted: \"closest\" (the default — SolidWorks picks the feasible side), \"aligned\", or \"antiAligned\".";

    /// <summary>
    /// One outcome of reading the alignment member.
    /// </summary>
    internal enum Reading
    {
        /// <summary>Absent, or a schema-filling placeholder — the default stands.</summary>
        Unsupplied,

        /// <summary>A recognised value; <c>out alignment</c> holds it, overriding the default.</summary>
        Supplied,

        /// <summary>Present but not a recognised value; refused with <see cref="Accepted"/>.</summary>
        Unrecognised,
    }

    /// <summary>
    /// The member names an add_mate spec may carry the alignment under.
    /// </summary>
    internal static readonly HashSet<string> Keys = new(StringComparer.OrdinalIgnoreCase)
    {
        "alignment", "align", "mateAlignment", "mate_alignment", "alignmentMode",
    };

    /// <summary>
    /// Boolean members that, when true, ask for an anti-aligned mate.
    /// </summary>
    internal static readonly HashSet<string> FlipKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "flip", "reverse", "antialigned", "anti_aligned", "flipalignment",
    };

    /// <summary>
    /// One element to its alignment and the trimmed token it was read from; <see cref="Reading.Unsupplied"/> when
    /// the element is a placeholder or empty, never an error for that.
    /// </summary>
    internal static Reading Read(JsonElement value, out MateAlignment alignment, out string? token)
    {
        // Closest is set before any check so that every early return hands back the default.
        alignment = MateAlignment.Closest;
        token = null;
        // A placeholder is detected before the string read, so a schema-filling value never
        // reaches the vocabulary and never errors.
        if (OptionalJsonValue.IsSchemaFillingPlaceholder(value))
        {
            return Reading.Unsupplied;
        }

        // The token is trimmed, so " aligned " matches; it is also what an error can quote back.
        token = JsonScalarReader.ReadString(value)?.Trim();
        if (string.IsNullOrWhiteSpace(token))
        {
            // Whitespace-only counts as not supplied, the same as absent.
            return Reading.Unsupplied;
        }

        // The lookup ignores case, so "ANTIALIGNED" is accepted; a miss still leaves alignment at
        // Closest from TryGetValue.
        return Values.TryGetValue(token, out alignment) ? Reading.Supplied : Reading.Unrecognised;
    }

    /// <summary>A true flip flag as the alignment it asks for; null for anything but a JSON true.</summary>
    internal static MateAlignment? FromFlip(JsonElement value) =>
        JsonScalarReader.TryReadBool(value, out var flag) && flag ? MateAlignment.AntiAligned : null;

    /// <summary>
    /// The vocabulary: SolidWorks' own words (<c>aligned</c>/<c>antialigned</c>/<c>closest</c>), then plainer
    /// synonyms.
    /// </summary>
    private static readonly Dictionary<string, MateAlignment> Values = new(StringComparer.OrdinalIgnoreCase)
    {
        ["closest"] = MateAlignment.Closest,
        ["default"] = MateAlignment.Closest,
        ["auto"] = MateAlignment.Closest,

        ["aligned"] = MateAlignment.Aligned,
        ["align"] = MateAlignment.Aligned,
        ["same"] = MateAlignment.Aligned,

        ["antialigned"] = MateAlignment.AntiAligned,
        ["anti_aligned"] = MateAlignment.AntiAligned,
        ["anti-aligned"] = MateAlignment.AntiAligned,
        ["opposite"] = MateAlignment.AntiAligned,
        ["flipped"] = MateAlignment.AntiAligned,
    };
}
