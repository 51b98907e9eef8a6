/*
 * Turns loosely spelled JSON tool arguments for sketch modify operations into typed values: a
 * sketch target, segment PID lists, lengths, booleans, coordinates and base/destination points.
 * Each reader scans only the direct properties of the given object and matches names against alias
 * sets, so nested objects never supply values. The Validate methods take already parsed values and
 * return null when they are acceptable, or an operation result describing the failure. Numeric
 * strings are parsed with the invariant culture, and ReadPointMm converts millimetre inputs to
 * meters.
 */
using System.Collections.Frozen;
using System.Globalization;
using System.Text.Json;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// Shared JSON input parsing for sketch-modify MCP tools (trim, splitSegment, transform, and similar).
/// </summary>
public static class SketchModifyInputParser
{
    /// <summary>
    /// Built by FeatureNameReader.ExtendExcept from the two lists; ParseSketchTarget tests it
    /// before the PID aliases.
    /// </summary>
    private static readonly FrozenSet<string> SketchNameKeys =
        FeatureNameReader.ExtendExcept(
            ["name"],
            ["sketchName", "sketch_name", "sketchname", "sketch"]);

    /// <summary>
    /// Case-insensitive, so "SketchPID" also matches.
    /// </summary>
    private static readonly HashSet<string> SketchPidKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "sketchPid", "sketch_pid", "sketchpid"
    };

    private static readonly HashSet<string> SegmentPidKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "segmentPids", "segment_pids", "segmentpids",
        "segmentPid", "segment_pid", "segmentpid",
        "entityPids", "entity_pids", "entitypids"
    };

    /// <summary>
    /// Reads the sketch target from an object's direct properties. <c>name</c> is accepted only as the root-level
    /// alias of <c>sketchName</c>, because flattened MCP arguments use <c>sketchName</c> for the same target.
    /// Segment <c>name</c> values and other nested collections are ignored so they cannot replace the target.
    /// </summary>
    public static (string? SketchName, string? SketchPid) ParseSketchTarget(JsonElement root)
    {
        string? sketchName = null, sketchPid = null;
        // Scans direct properties in document order; EnumerateObject throws if root is not a JSON
        // object.
        foreach (var p in root.EnumerateObject())
        {
            // The null checks make the first usable alias win, but a blank value yields null and
            // leaves the slot open: {"sketchPid": " ", "sketch_pid": "P7"} gives P7.
            if (sketchName is null && SketchNameKeys.Contains(p.Name))
                sketchName = Supplied(p.Value);
            else if (sketchPid is null && SketchPidKeys.Contains(p.Name))
                sketchPid = Supplied(p.Value);
        }
        return (sketchName, sketchPid);
    }

    /// <summary>
    /// Trims the identifier and returns null for null or empty text, so blank input counts as not
    /// supplied.
    /// </summary>
    private static string? Supplied(JsonElement value)
    {
        var s = ReadIdentifier(value)?.Trim();
        return string.IsNullOrEmpty(s) ? null : s;
    }

    /// <summary>Parse segmentPids / segmentPid / segmentpids from root JSON.</summary>
    public static IReadOnlyList<string> ParseSegmentPids(
        JsonElement root,
        bool required,
        int? exactCount = null)
    {
        // The first property whose name is a segment alias decides the result; later aliases are
        // never consulted, even if this one yields nothing.
        foreach (var p in root.EnumerateObject())
        {
            if (!SegmentPidKeys.Contains(p.Name))
                continue;

            var pids = new List<string>();
            // A string gives at most one entry; any other kind, such as a number or object, gives
            // an empty list, so {"segmentPid": 5, "segmentPids": ["a"]} returns an empty list.
            if (p.Value.ValueKind == JsonValueKind.String)
            {
                var s = ReadIdentifier(p.Value)?.Trim(); if (!string.IsNullOrWhiteSpace(s)) pids.Add(s);
            }
            else if (p.Value.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in p.Value.EnumerateArray())
                {
                    // Array elements that are blank after trimming are dropped.
                    var s = ReadIdentifier(el)?.Trim(); if (!string.IsNullOrWhiteSpace(s)) pids.Add(s);
                }
            }
            return pids;
        }

        return required ? [] : [];
    }

    public static IOperationResult? ValidateSketchTarget(string? sketchName, string? sketchPid)
    {
        // Either identifier with non-whitespace text is enough.
        if (string.IsNullOrWhiteSpace(sketchName) && string.IsNullOrWhiteSpace(sketchPid))
        {
            return OperationResult.PreconditionFailed(
                "sketchName or sketchPid is required.",
                "Call list_features() for the sketch name (or get_sketch_introspection for a sketchPid), then retry with it.");
        }

        return null;
    }

    public static IOperationResult? ValidateSegmentPids(
        IReadOnlyList<string> pids,
        int exactCount,
        string fieldDescription)
    {
        // Count is checked before content: with exactCount 2, ["a"] fails on count, while ["a",
        // ""] passes count and fails on the blank entry.
        if (pids.Count != exactCount)
        {
            return OperationResult.ValidationFailed(
                $"{fieldDescription} requires exactly {exactCount} segment PID(s); received {pids.Count}. " +
                "Call get_sketch_introspection(sketchName=...) and pass segments[].pid values.");
        }

        foreach (var pid in pids)
        {
            if (string.IsNullOrWhiteSpace(pid))
                return OperationResult.ValidationFailed(
                    "segmentPids must not contain empty values. Use only non-empty pid strings from get_sketch_introspection segments[].pid.");
        }

        return null;
    }

    /// <summary>
    /// A missing key leaves a default JsonElement, which ReadPositiveDouble turns into null; zero,
    /// negative and unparseable values also give null, so "2.5" gives 2.5 but "0" or "1,5" gives
    /// null.
    /// </summary>
    public static double? ReadMm(JsonElement root, params string[] keys) =>
        ReadPositiveDouble(ReadValue(root, new HashSet<string>(keys, StringComparer.OrdinalIgnoreCase)) is { } value ? value : default);

    /// <summary>
    /// Unlike the other readers, a matching key with an unusable value does not stop the search;
    /// later matching keys are tried. "TRUE" parses, "1" and "yes" do not.
    /// </summary>
    public static bool? ReadBool(JsonElement root, params string[] keys)
    {
        foreach (var property in root.EnumerateObject())
        {
            if (!keys.Contains(property.Name, StringComparer.OrdinalIgnoreCase))
                continue;

            if (property.Value.ValueKind == JsonValueKind.True) return true;
            if (property.Value.ValueKind == JsonValueKind.False) return false;
            if (property.Value.ValueKind == JsonValueKind.String &&
                bool.TryParse(property.Value.GetString()?.Trim(), out var parsed))
                return parsed;
        }

        return null;
    }

    public static string? ReadIdentifier(JsonElement el) => JsonScalarReader.ReadIdentifier(el);

    public static double? ReadPositiveDouble(JsonElement el)
    {
        var d = el.ValueKind switch
        {
            JsonValueKind.Number when el.TryGetDouble(out var n) => n,
            JsonValueKind.String when double.TryParse(el.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) => n,
            _ => (double?)null
        };
        // The pattern is false for null, zero, negative values and NaN, so only strictly positive
        // numbers come through.
        return d is > 0 ? d : null;
    }

    /// <summary>
    /// Same lookup as ReadMm, but zero and negative values are kept.
    /// </summary>
    public static double? ReadCoordMm(JsonElement root, params string[] keys) =>
        ReadAnyDouble(ReadValue(root, new HashSet<string>(keys, StringComparer.OrdinalIgnoreCase)) is { } value ? value : default);

    public static double? ReadAnyDouble(JsonElement el) => el.ValueKind switch
    {
        JsonValueKind.Number when el.TryGetDouble(out var n) => n,
        JsonValueKind.String when double.TryParse(el.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) => n,
        _ => (double?)null
    };

    public static bool TryParseBaseDestMm(
        JsonElement root,
        out double baseXMm,
        out double baseYMm,
        out double baseZMm,
        out double destXMm,
        out double destYMm,
        out double destZMm)
    {
        // Base coordinates default to 0 when absent, so deltas alone are applied relative to the
        // origin.
        baseXMm = ReadCoordMm(root,
            "baseXMm", "base_x_mm", "baseX", "anchorXMm", "anchorX",
            "fromXMm", "fromX", "pivotXMm", "centerXMm", "center_x_mm") ?? 0.0;
        baseYMm = ReadCoordMm(root,
            "baseYMm", "base_y_mm", "baseY", "anchorYMm", "anchorY",
            "fromYMm", "fromY", "pivotYMm", "centerYMm", "center_y_mm") ?? 0.0;
        baseZMm = ReadCoordMm(root,
            "baseZMm", "base_z_mm", "baseZ", "pivotZMm", "centerZMm", "center_z_mm") ?? 0.0;

        var destX = ReadCoordMm(root,
            "destXMm", "dest_x_mm", "destX", "toXMm", "to_x_mm");
        var destY = ReadCoordMm(root,
            "destYMm", "dest_y_mm", "destY", "toYMm", "to_y_mm");
        var destZ = ReadCoordMm(root,
            "destZMm", "dest_z_mm", "destZ", "toZMm", "to_z_mm");

        // Absolute mode needs both destination X and Y, with Z defaulting to 0; if only destX is
        // present the method falls through to delta mode.
        if (destX is not null && destY is not null)
        {
            destXMm = destX.Value;
            destYMm = destY.Value;
            destZMm = destZ ?? 0.0;
            return true;
        }

        var deltaX = ReadCoordMm(root,
            "deltaXMm", "delta_x_mm", "deltaX", "moveXMm", "offsetXMm");
        var deltaY = ReadCoordMm(root,
            "deltaYMm", "delta_y_mm", "deltaY", "moveYMm", "offsetYMm");
        var deltaZ = ReadCoordMm(root,
            "deltaZMm", "delta_z_mm", "deltaZ", "moveZMm", "offsetZMm");

        // Either delta component is enough, missing ones counting as 0: base (10, 5, 0) with
        // deltaX 3 gives destination (13, 5, 0).
        if (deltaX is not null)
        {
            destXMm = baseXMm + deltaX.Value;
            destYMm = baseYMm + (deltaY ?? 0.0);
            destZMm = baseZMm + (deltaZ ?? 0.0);
            return true;
        }

        if (deltaY is not null)
        {
            destXMm = baseXMm + (deltaX ?? 0.0);
            destYMm = baseYMm + deltaY.Value;
            destZMm = baseZMm + (deltaZ ?? 0.0);
            return true;
        }

        // No full destination and no X/Y delta: destination outputs are zero, base outputs keep
        // what was read, and false is returned.
        destXMm = destYMm = destZMm = 0.0;
        return false;
    }

    /// <summary>
    /// Returns whatever ParseSegmentPids finds, possibly an empty list; ValidateNonEmptySegmentPids
    /// is what rejects an empty one.
    /// </summary>
    public static IReadOnlyList<string> ParseRequiredSegmentPids(JsonElement root, string toolName) =>
        ParseSegmentPids(root, required: false);

    public static IOperationResult? ValidateNonEmptySegmentPids(
        IReadOnlyList<string> pids,
        string toolName)
    {
        // Emptiness is reported before blank entries, and the message names the tool.
        if (pids.Count == 0)
            return OperationResult.ValidationFailed(
                "segmentPids must contain at least one segment PID for " + toolName +
                ". Call get_sketch_introspection and pass segments[].pid.");
        foreach (var pid in pids)
        {
            if (string.IsNullOrWhiteSpace(pid))
                return OperationResult.ValidationFailed("segmentPids must not contain empty values.");
        }

        return null;
    }

    public static (double XM, double YM, double ZM)? ReadPointMm(JsonElement obj, string xKey, string yKey, string? zKey = null)
    {
        double? cx = null, cy = null;
        // Z starts at 0 so it is optional; X and Y start null and must be found.
        double? cz = 0;
        foreach (var p in obj.EnumerateObject())
        {
            // A later duplicate name overwrites an earlier value, with null if the later value is
            // not numeric.
            if (string.Equals(p.Name, xKey, StringComparison.OrdinalIgnoreCase))
                cx = ReadPositiveOrZero(p.Value);
            else if (string.Equals(p.Name, yKey, StringComparison.OrdinalIgnoreCase))
                cy = ReadPositiveOrZero(p.Value);
            else if (zKey != null && string.Equals(p.Name, zKey, StringComparison.OrdinalIgnoreCase))
                cz = ReadPositiveOrZero(p.Value) ?? 0;
        }

        // Returns null unless both X and Y were read; zero and negative coordinates are accepted
        // because the local helper delegates to ReadAnyDouble.
        if (cx is null || cy is null) return null;

        static double? ReadPositiveOrZero(JsonElement el) => ReadAnyDouble(el);

        // The tuple holds meters, each axis converted from millimetres through
        // UnitConvert.MmToMeters.
        return (UnitConvert.MmToMeters(cx.Value), UnitConvert.MmToMeters(cy.Value), UnitConvert.MmToMeters(cz ?? 0));
    }

    /// <summary>
    /// Returns the first direct property in document order whose name is in keys; the set's
    /// comparer decides case handling, and null means no match.
    /// </summary>
    private static JsonElement? ReadValue(JsonElement root, ISet<string> keys)
    {
        foreach (var property in root.EnumerateObject())
            if (keys.Contains(property.Name))
                return property.Value;

        return null;
    }
}
