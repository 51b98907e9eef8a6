/*
 * Turns raw sketch_extend JSON into a SketchExtendSpec or a validation failure. Parse first
 * validates the document and the sketch target through the shared helpers. It then scans the
 * top-level properties once, matching names case-insensitively against alias sets. Finally it
 * requires a segment PID and pick X and Y, and defaults Z to 0.
 */
using System.Globalization;
using System.Text.Json;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.SketchExtend;

/// <summary>
/// Parses MCP JSON input for <c>sketch_extend</c>.
///
/// The input carries both the segment PID (what to extend) and a pick point near the
/// endpoint to extend, in the direction of the target boundary.
///
/// Accepted top-level shapings:
/// <list type="bullet">
/// <item><c>segmentPid</c> — <c>segments[].pid</c> of the segment, from
/// <c>get_sketch_introspection</c>;</item>
/// <item><c>pickXMm / pickYMm / pickZMm</c> — the pick point in millimetres. X and Y are
/// required; Z defaults to 0;</item>
/// <item>the sketch target, read and validated by the shared sketch-target parser.</item>
/// </list>
/// </summary>
public static class SketchExtendInputNormalizer
{
    /// <summary>
    /// On success, Parsed is set and Failure is null. Every early return leaves Parsed null, so
    /// callers branch on Failure.
    /// </summary>
    public static (SketchExtendSpec? Parsed, IOperationResult? Failure) Parse(string? inputJson)
    {
        if (!ToolInputDocument.TryParseElement(inputJson, "sketch_extend", out var input, out var failure))
            return (null, failure);

        // Reuse the shared sketch-target validation so ambiguity (multiple sketches and
        // nothing to anchor the choice) is diagnosed identically to every other sketch op.
        var (sketchName, sketchPid) = SketchModifyInputParser.ParseSketchTarget(input);
        // The sketch target is checked before the segment and pick fields are read. An ambiguous
        // or invalid target is therefore reported even when those fields are also missing.
        var invalid = SketchModifyInputParser.ValidateSketchTarget(sketchName, sketchPid);
        if (invalid != null)
            return (null, invalid);

        // A null slot means no usable value has been seen yet for that field, which lets the first
        // matching alias win.
        string? segmentPid = null;
        double? pickX = null, pickY = null, pickZ = null;

        foreach (var property in input.EnumerateObject())
        {
            // Each branch tests that its slot is still null, so a later alias cannot overwrite an
            // earlier one. An unreadable value leaves the slot open. For example,
            // {"x":"abc","pickXMm":5} gives null from "x" and then 5 from pickXMm. An identifier
            // that trims to "" fills the slot, however, and the required check below then rejects
            // it.
            if (segmentPid == null && SegmentPidKeys.Contains(property.Name))
                segmentPid = SketchModifyInputParser.ReadIdentifier(property.Value)?.Trim();
            else if (pickX == null && PickXKeys.Contains(property.Name))
                pickX = ReadDouble(property.Value);
            else if (pickY == null && PickYKeys.Contains(property.Name))
                pickY = ReadDouble(property.Value);
            else if (pickZ == null && PickZKeys.Contains(property.Name))
                pickZ = ReadDouble(property.Value);
        }

        // IsNullOrWhiteSpace covers both an absent PID and one that trimmed down to an empty
        // string.
        if (string.IsNullOrWhiteSpace(segmentPid))
            return (null, OperationResult.ValidationFailed(
                "segmentPid is required. Call get_sketch_introspection and pass " +
                "segments[].pid of the segment to extend."));

        // Only X and Y are mandatory; a missing or unreadable Z becomes 0.0 when the spec is
        // built.
        if (pickX == null || pickY == null)
            return (null, OperationResult.ValidationFailed(
                "pickXMm and pickYMm are required. Supply a point (mm) near the endpoint " +
                "to extend, in the direction of the target boundary."));

        return (new SketchExtendSpec
        {
            SketchName = sketchName,
            SketchPid = sketchPid,
            SegmentPid = segmentPid,
            PickXMm = pickX.Value,
            PickYMm = pickY.Value,
            PickZMm = pickZ ?? 0.0,
        }, null);
    }

    /// <summary>
    /// Accepts a JSON number, or a numeric string parsed with the invariant culture, so "150.5"
    /// reads the same on any machine locale. Any other kind, such as bool, null or object, yields
    /// null and leaves the caller's slot unfilled.
    /// </summary>
    private static double? ReadDouble(JsonElement el) => el.ValueKind switch
    {
        JsonValueKind.Number => el.TryGetDouble(out var d) ? d : null,
        JsonValueKind.String => double.TryParse(el.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null,
        _ => null,
    };

    /// <summary>
    /// Matching is OrdinalIgnoreCase, so "SegmentPID" also matches. Generic names such as "pid" are
    /// accepted as the segment PID too.
    /// </summary>
    private static readonly HashSet<string> SegmentPidKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "segmentPid", "segment_pid", "segmentpid", "pid", "entityPid", "entity_pid",
    };

    // Both snake and camel spellings.
    private static readonly HashSet<string> PickXKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "pickXMm", "pick_x_mm", "pickX", "x",
    };

    private static readonly HashSet<string> PickYKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "pickYMm", "pick_y_mm", "pickY", "y",
    };

    /// <summary>
    /// With the other pick sets, this lets the single-letter names "x", "y" and "z" stand for the
    /// pick coordinates.
    /// </summary>
    private static readonly HashSet<string> PickZKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "pickZMm", "pick_z_mm", "pickZ", "z",
    };
}
