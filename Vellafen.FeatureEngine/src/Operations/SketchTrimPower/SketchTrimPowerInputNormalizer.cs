/*
 * Turns the agent's JSON into a SketchTrimPowerSpec. The sketch target is read and checked first.
 * Trims then come from the first "trims" property that holds an array, or failing that from the
 * root read as a single trim. Property names are matched without regard to case, and several
 * aliases are accepted, including pid, boundaryPid, boundaryPids, targetSegmentPids and
 * xMm/yMm/zMm. Entries that name nothing are dropped rather than rejected, and all pick
 * coordinates come in as millimetres and leave as metres.
 */
using System.Globalization;
using System.Text.Json;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.SketchTrimPower;

/// <summary>
/// Parses agent input into <see cref="SketchTrimPowerSpec"/>.
/// </summary>
public static class SketchTrimPowerInputNormalizer
{
    /// <summary>
    /// Errors come back in a fixed order: unparsable JSON, then a bad sketch target, then an empty
    /// trim list. A spec is returned only when all three checks pass.
    /// </summary>
    public static (SketchTrimPowerSpec? Spec, IOperationResult? Error) Parse(string inputJson)
    {
        if (!ToolInputDocument.TryParseElement(inputJson, "sketch_trim_power",
                out var root, out var error))
            return (null, error);

        var (name, pid) = SketchModifyInputParser.ParseSketchTarget(root);
        var targetError = SketchModifyInputParser.ValidateSketchTarget(name, pid);
        if (targetError is not null) return (null, targetError);

        var trims = ParseTrims(root);
        // Also reached when ParseTrimItem dropped every entry, for example trims: [{ "mode":
        // "closest" }] with no PID and no pick.
        if (trims.Count == 0)
            return (null, OperationResult.ValidationFailed(
                "trims array is required with at least one entry (mode + segmentPid or segments[])."));

        var spec = new SketchTrimPowerSpec
        {
            SketchName = name,
            SketchPid = pid,
            Trims = trims,
        };
        return (spec, null);
    }

    /// <summary>
    /// Returns at the first "trims" property that holds an array, even an empty one. If no such
    /// property exists, including when trims is an object or a string, the whole root is read as
    /// one trim, and sketchName and other unrelated fields there are ignored.
    /// </summary>
    private static IReadOnlyList<SketchTrimPick> ParseTrims(JsonElement root)
    {
        var trims = new List<SketchTrimPick>();

        foreach (var prop in root.EnumerateObject())
        {
            if (!string.Equals(prop.Name, "trims", StringComparison.OrdinalIgnoreCase))
                continue;

            if (prop.Value.ValueKind != JsonValueKind.Array) continue;
            foreach (var item in prop.Value.EnumerateArray())
            {
                var normalized = ParseTrimItem(item);
                if (normalized is not null)
                    trims.Add(normalized);
            }

            return trims;
        }

        // Flat root (single trim without trims array) — not recommended but supported.
        var single = ParseTrimItem(root);
        if (single is not null)
            trims.Add(single);

        return trims;
    }

    /// <summary>
    /// Reads one trim object. A repeated scalar property or its alias keeps the last value read,
    /// while the array properties add up, so boundarySegmentPids and boundaryPids given together
    /// are joined into one list.
    /// </summary>
    private static SketchTrimPick? ParseTrimItem(JsonElement item)
    {
        string? segmentPid = null;
        string? boundarySegmentPid = null;
        var boundarySegmentPids = new List<string>();
        var targetSegmentPids = new List<string>();
        var segments = new List<SketchTrimSegmentPick>();
        // Stays Closest when the mode property is absent.
        var mode = SketchTrimPowerMode.Closest;

        double? pickXMm = null, pickYMm = null, pickZMm = null;
        double? boundaryPickXMm = null, boundaryPickYMm = null, boundaryPickZMm = null;

        foreach (var prop in item.EnumerateObject())
        {
            if (string.Equals(prop.Name, "segmentPid", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prop.Name, "pid", StringComparison.OrdinalIgnoreCase))
            {
                // The identifier is trimmed, so spaces around a PID are gone before the blank
                // checks below.
                segmentPid = SketchModifyInputParser.ReadIdentifier(prop.Value)?.Trim();
            }
            else if (string.Equals(prop.Name, "boundarySegmentPid", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(prop.Name, "boundaryPid", StringComparison.OrdinalIgnoreCase))
            {
                boundarySegmentPid = SketchModifyInputParser.ReadIdentifier(prop.Value)?.Trim();
            }
            else if (string.Equals(prop.Name, "boundarySegmentPids", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(prop.Name, "boundaryPids", StringComparison.OrdinalIgnoreCase))
            {
                boundarySegmentPids.AddRange(ParseStringArray(prop.Value));
            }
            else if (string.Equals(prop.Name, "segmentPids", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(prop.Name, "targetSegmentPids", StringComparison.OrdinalIgnoreCase))
            {
                targetSegmentPids.AddRange(ParseStringArray(prop.Value));
            }
            else if (string.Equals(prop.Name, "segments", StringComparison.OrdinalIgnoreCase))
            {
                segments.AddRange(ParseSegmentPicks(prop.Value));
            }
            else if (string.Equals(prop.Name, "mode", StringComparison.OrdinalIgnoreCase))
            {
                mode = ParseMode(prop.Value);
            }
            else if (prop.Name.Equals("pickXMm", StringComparison.OrdinalIgnoreCase)
                     || prop.Name.Equals("xMm", StringComparison.OrdinalIgnoreCase))
            {
                pickXMm = ReadAnyDouble(prop.Value);
            }
            else if (prop.Name.Equals("pickYMm", StringComparison.OrdinalIgnoreCase)
                     || prop.Name.Equals("yMm", StringComparison.OrdinalIgnoreCase))
            {
                pickYMm = ReadAnyDouble(prop.Value);
            }
            else if (prop.Name.Equals("pickZMm", StringComparison.OrdinalIgnoreCase)
                     || prop.Name.Equals("zMm", StringComparison.OrdinalIgnoreCase))
            {
                pickZMm = ReadAnyDouble(prop.Value);
            }
            else if (prop.Name.Equals("boundaryPickXMm", StringComparison.OrdinalIgnoreCase))
            {
                boundaryPickXMm = ReadAnyDouble(prop.Value);
            }
            else if (prop.Name.Equals("boundaryPickYMm", StringComparison.OrdinalIgnoreCase))
            {
                boundaryPickYMm = ReadAnyDouble(prop.Value);
            }
            else if (prop.Name.Equals("boundaryPickZMm", StringComparison.OrdinalIgnoreCase))
            {
                boundaryPickZMm = ReadAnyDouble(prop.Value);
            }
        }

        // An entry with no segmentPid, no segmentPids and no segments survives only if it has both
        // X and Y picks and a mode that carries a pick (closest or entityPoint). Anything else
        // returns null and the caller drops it.
        if (segments.Count == 0 && targetSegmentPids.Count == 0
            && string.IsNullOrWhiteSpace(segmentPid))
        {
            // Ignore non-command objects that happen to mix properties.
            bool hasPick = pickXMm.HasValue && pickYMm.HasValue;
            bool pickCarrierMode = mode is SketchTrimPowerMode.Closest
                                or SketchTrimPowerMode.EntityPoint;
            if (!hasPick || !pickCarrierMode)
                return null;
        }

        // For inside or outside, a lone segmentPid moves into TargetSegmentPids, so {mode: inside,
        // segmentPid: A} acts like segmentPids [A]. An explicit segmentPids list takes precedence
        // and leaves segmentPid where it is.
        if (targetSegmentPids.Count == 0 && !string.IsNullOrWhiteSpace(segmentPid)
            && mode is SketchTrimPowerMode.Inside or SketchTrimPowerMode.Outside)
        {
            targetSegmentPids.Add(segmentPid);
            segmentPid = null;
        }

        // A missing segmentPid becomes an empty string, and each absent coordinate stays null
        // instead of being set to 0.
        return new SketchTrimPick
        {
            SegmentPid = segmentPid ?? "",
            BoundarySegmentPid = boundarySegmentPid,
            BoundarySegmentPids = boundarySegmentPids,
            TargetSegmentPids = targetSegmentPids,
            Segments = segments,
            Mode = mode,
            PickXMeters = pickXMm.HasValue ? UnitConvert.MmToMeters(pickXMm.Value) : null,
            PickYMeters = pickYMm.HasValue ? UnitConvert.MmToMeters(pickYMm.Value) : null,
            PickZMeters = pickZMm.HasValue ? UnitConvert.MmToMeters(pickZMm.Value) : null,
            BoundaryPickXMeters = boundaryPickXMm.HasValue ? UnitConvert.MmToMeters(boundaryPickXMm.Value) : null,
            BoundaryPickYMeters = boundaryPickYMm.HasValue ? UnitConvert.MmToMeters(boundaryPickYMm.Value) : null,
            BoundaryPickZMeters = boundaryPickZMm.HasValue ? UnitConvert.MmToMeters(boundaryPickZMm.Value) : null,
        };
    }

    /// <summary>
    /// Builds the per-segment picks for entities mode. An element without a PID, or without both X
    /// and Y, is skipped silently. A missing or unreadable Z becomes 0, so {pid: A, xMm: 10, yMm:
    /// 5} yields a pick with Z of 0.
    /// </summary>
    private static List<SketchTrimSegmentPick> ParseSegmentPicks(JsonElement array)
    {
        var picks = new List<SketchTrimSegmentPick>();
        if (array.ValueKind != JsonValueKind.Array) return picks;

        foreach (var el in array.EnumerateArray())
        {
            string? segPid = null;
            double? x = null, y = null, z = null;

            foreach (var prop in el.EnumerateObject())
            {
                if (string.Equals(prop.Name, "segmentPid", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(prop.Name, "pid", StringComparison.OrdinalIgnoreCase))
                {
                    segPid = SketchModifyInputParser.ReadIdentifier(prop.Value)?.Trim();
                }
                else if (prop.Name.Equals("pickXMm", StringComparison.OrdinalIgnoreCase)
                         || prop.Name.Equals("xMm", StringComparison.OrdinalIgnoreCase))
                {
                    x = ReadAnyDouble(prop.Value);
                }
                else if (prop.Name.Equals("pickYMm", StringComparison.OrdinalIgnoreCase)
                         || prop.Name.Equals("yMm", StringComparison.OrdinalIgnoreCase))
                {
                    y = ReadAnyDouble(prop.Value);
                }
                else if (prop.Name.Equals("pickZMm", StringComparison.OrdinalIgnoreCase)
                         || prop.Name.Equals("zMm", StringComparison.OrdinalIgnoreCase))
                {
                    z = ReadAnyDouble(prop.Value) ?? 0d;
                }
            }

            if (string.IsNullOrWhiteSpace(segPid) || !x.HasValue || !y.HasValue)
                continue;

            picks.Add(new SketchTrimSegmentPick
            {
                SegmentPid = segPid,
                PickXMeters = UnitConvert.MmToMeters(x.Value),
                PickYMeters = UnitConvert.MmToMeters(y.Value),
                PickZMeters = UnitConvert.MmToMeters(z ?? 0d),
            });
        }

        return picks;
    }

    /// <summary>
    /// Collects trimmed, non-blank identifiers from an array; a value that is not an array gives an
    /// empty list instead of an error.
    /// </summary>
    private static List<string> ParseStringArray(JsonElement el)
    {
        var list = new List<string>();
        if (el.ValueKind != JsonValueKind.Array) return list;
        foreach (var item in el.EnumerateArray())
        {
            var pid = SketchModifyInputParser.ReadIdentifier(item)?.Trim();
            if (!string.IsNullOrWhiteSpace(pid)) list.Add(pid);
        }
        return list;
    }

    /// <summary>
    /// Matches mode text after trimming and lower-casing, so " Two_Entities " becomes TwoEntities.
    /// A value that is not a string, or any word not listed, falls back to Closest instead of
    /// failing.
    /// </summary>
    private static SketchTrimPowerMode ParseMode(JsonElement el)
    {
        if (el.ValueKind != JsonValueKind.String)
            return SketchTrimPowerMode.Closest;

        return el.GetString()?.Trim().ToLowerInvariant() switch
        {
            "closest" or "trimclosest" or "to_closest" => SketchTrimPowerMode.Closest,
            "entitypoint" or "entity_point" or "point" => SketchTrimPowerMode.EntityPoint,
            "twoentities" or "two_entities" or "to_entity" => SketchTrimPowerMode.TwoEntities,
            "power_trim" or "power" or "entities" => SketchTrimPowerMode.Entities,
            "trim_inside" or "away_inside" or "inside" => SketchTrimPowerMode.Inside,
            "trim_outside" or "away_outside" or "outside" => SketchTrimPowerMode.Outside,
            _ => SketchTrimPowerMode.Closest,
        };
    }

    /// <summary>
    /// Accepts a JSON number or a numeric string parsed with the invariant culture and
    /// NumberStyles.Float, so "12.5" and "1e-3" parse but "12,5" does not. Anything unreadable
    /// gives null, which callers treat like a missing property.
    /// </summary>
    private static double? ReadAnyDouble(JsonElement el)
    {
        if (el.ValueKind == JsonValueKind.Number && el.TryGetDouble(out var n))
            return n;
        if (el.ValueKind == JsonValueKind.String &&
            double.TryParse(el.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var p))
            return p;
        return null;
    }
}
