using System;
using System.Collections.Generic;
using System.Text.Json;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.InsertComponent;

/// <summary>
/// Turns loose tool-call JSON into an InsertComponentSpec or an argument refusal, never both. Keys
/// match case-insensitively and the first usable value for each field wins.
/// </summary>
public static class InsertComponentInputNormalizer
{
    private const int PositionArrayAxes = 3;
    private const double MaxPlacementMagnitudeMm = 10_000.0;

    internal const int MaxInstanceCount = 100;
    private static readonly HashSet<string> FilePathKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "filepath",
        "file_path",
        "path", "file",
        "partpath",
        "part_path",
        "componentpath",
        "component_path",
        "partfile", "part_file",
        "assemblypath", "assembly_path",
    };

    private static readonly HashSet<string> XMmKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "x",
        "xmm",
        "x_mm",
        "xposition",
        "x_position",
        "posx",
        "pos_x",
        "positionx",
        "position_x",
    };

    private static readonly HashSet<string> YMmKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "y",
        "ymm",
        "y_mm",
        "yposition",
        "y_position",
        "posy",
        "pos_y",
        "positiony",
        "position_y",
    };

    private static readonly HashSet<string> ZMmKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "z",
        "zmm",
        "z_mm",
        "zposition",
        "z_position",
        "posz",
        "pos_z",
        "positionz",
        "position_z",
    };

    private static readonly HashSet<string> CountKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "count",
        "quantity",
        "instances",
        "numberofinstances",
        "number_of_instances",
        "n",
        "copies",
    };

    private static readonly HashSet<string> PositionKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "position",
        "positions",
    };

    public static (InsertComponentSpec? Spec, OperationResult? Failure) Parse(string? inputJson)
    {
        if (string.IsNullOrWhiteSpace(inputJson))
        {
            return (null, OperationResult.ValidationFailed(
                "insert_component received empty input. Required: filePath."));
        }

        if (!ToolInputDocument.TryParse(inputJson, "insert_component", out var document, out var failure))
        {
            return (null, failure);
        }

        using (document)
        {
            var args = document.RootElement;
            string? filePath = null;
            double? x = null, y = null, z = null;
            int? count = null;
            double? rotXDeg = null, rotYDeg = null, rotZDeg = null;
            PositionList? positions = null;

            foreach (var p in OptionalJsonValue.SuppliedProperties(args))
            {
                var key = p.Name;

                // A path given as an object or array is skipped, so a later alias key can still
                // supply it.
                if (FilePathKeys.Contains(key) && IsPathScalar(p.Value))
                {
                    // The ??= keeps the first path seen; later aliases never overwrite it.
                    filePath ??= JsonScalarReader.ReadString(p.Value)?.Trim();
                }
                else if (PositionKeys.Contains(key))
                {
                    // Only the first position or positions key that reads as an array is kept; a
                    // non-array reads as null and lets a later one apply.
                    positions ??= ReadPositions(p.Value);
                }
                else if (XMmKeys.Contains(key))
                {
                    x ??= JsonScalarReader.TryReadSuppliedMagnitude(p.Value);
                }
                else if (YMmKeys.Contains(key))
                {
                    y ??= JsonScalarReader.TryReadSuppliedMagnitude(p.Value);
                }
                else if (ZMmKeys.Contains(key))
                {
                    z ??= JsonScalarReader.TryReadSuppliedMagnitude(p.Value);
                }
                else if (CountKeys.Contains(key))
                {
                    count ??= JsonScalarReader.TryReadInt(p.Value);
                }
                else if (ComponentRotationKeys.X.Contains(key))
                {
                    rotXDeg ??= JsonScalarReader.TryReadSuppliedMagnitude(p.Value);
                }
                else if (ComponentRotationKeys.Y.Contains(key))
                {
                    rotYDeg ??= JsonScalarReader.TryReadSuppliedMagnitude(p.Value);
                }
                else if (ComponentRotationKeys.Z.Contains(key))
                {
                    rotZDeg ??= JsonScalarReader.TryReadSuppliedMagnitude(p.Value);
                }
            }

            if (string.IsNullOrWhiteSpace(filePath))
            {
                return (null, OperationResult.PreconditionFailed(
                    "insert_component requires 'filePath' (the full or relative path to the .sldprt or .sldasm file).",
                    "Provide filePath='C:\\\\parts\\\\bracket.sldprt' or filePath='bracket.sldprt' (resolved relative to the assembly directory)."));
            }

            // Checked before any placement is built, so a partly unreadable list is refused rather
            // than shrunk.
            if (Unreadable(positions) is { } unreadable)
            {
                return (null, unreadable);
            }

            // A list of two or more points wins outright and the scalar x/y/z keys are ignored;
            // otherwise the scalars and any lone position entry build one point.
            var (points, placementRefusal) = Placements(ListedPoints(positions) ?? SinglePoint(positions, x, y, z), count);
            if (placementRefusal is not null)
            {
                return (null, placementRefusal);
            }

            return (
                new InsertComponentSpec
                {
                    FilePath = filePath,
                    Placements = points,
                    RotateXRad = UnitConvert.DegreesToRadians(rotXDeg ?? 0.0),
                    RotateYRad = UnitConvert.DegreesToRadians(rotYDeg ?? 0.0),
                    RotateZRad = UnitConvert.DegreesToRadians(rotZDeg ?? 0.0),
                },
                null);
        }
    }

    /// <summary>
    /// The argument refusal for a <c>position</c> whose entries were not all
    /// readable as three numbers, or <c>null</c> when every entry stands.
    /// </summary>
    /// <remarks>
    /// The entries that parse still describe an arrangement, and inserting those
    /// while discarding the rest would put fewer instances in the document than
    /// the caller asked for.
    /// </remarks>
    private static OperationResult? Unreadable(PositionList? positions)
    {
        // No position at all, or every entry read, means nothing to refuse.
        if (positions is not { } readPositions || readPositions.Points.Count == readPositions.EntriesGiven)
        {
            return null;
        }

        return OperationResult.PreconditionFailed(
            $"insert_component read {readPositions.Points.Count} of the {readPositions.EntriesGiven} " +
                "entries in 'position' as a point — the rest are not three numbers, and inserting the readable ones " +
                "would put fewer instances in the assembly than were asked for. Nothing was inserted.",
            "Pass position=[[x, y, z], [x, y, z], …] in mm, one triple per instance.");
    }

    /// <summary>
    /// The placements named by a batched <c>positions</c> argument, or
    /// <c>null</c> when the arrangement is a single placement and the scalar
    /// keys apply.
    /// </summary>
    private static IReadOnlyList<InsertComponentPoint>? ListedPoints(PositionList? positions)
    {
        // A single entry falls through to SinglePoint so it can merge with scalar keys.
        if (positions is not { Points.Count: > 1 } list)
        {
            return null;
        }

        var points = new List<InsertComponentPoint>(list.Points.Count);
        foreach (var point in list.Points)
        {
            // In a batch an unreadable axis becomes 0, since there is no scalar key per instance
            // to fall back on.
            points.Add(new InsertComponentPoint(point.X ?? 0.0, point.Y ?? 0.0, point.Z ?? 0.0));
        }

        return points;
    }

    /// <summary>
    /// The single placement the scalar keys describe, with a lone <c>position</c>
    /// entry filling any axis a scalar key left out.
    /// </summary>
    private static IReadOnlyList<InsertComponentPoint> SinglePoint(PositionList? positions, double? xMm, double? yMm, double? zMm)
    {
        // With zero or several entries, default leaves every axis null so only scalars apply.
        var entry = positions is { Points.Count: 1 } list ? list.Points[0] : default;
        return
        [
            new InsertComponentPoint(
                entry.X ?? xMm ?? 0.0,
                entry.Y ?? yMm ?? 0.0,
                entry.Z ?? zMm ?? 0.0),
        ];
    }

    /// <summary>
    /// Builds the final placement list: range check first, then reconciles count with the number of
    /// points, capped at MaxInstanceCount.
    /// </summary>
    private static (IReadOnlyList<InsertComponentPoint> Points, OperationResult? Failure) Placements(
        IReadOnlyList<InsertComponentPoint> points,
        int? count)
    {
        foreach (var point in points)
        {
            // One point beyond reach refuses the whole call; nothing is partly inserted.
            if (OutOfReach(point))
            {
                return (
                    Array.Empty<InsertComponentPoint>(),
                    OperationResult.PreconditionFailed(
                        $"insert_component position ({point.XMm}, {point.YMm}, {point.ZMm}) mm is " +
                            $"implausibly large — over {MaxPlacementMagnitudeMm:G} mm from the assembly origin on at " +
                            "least one axis. Position values are in millimetres — did you accidentally provide metres?",
                        "Use mm (e.g. xMm=10, zMm=50 for 10 mm along X and 50 mm along Z)."));
            }
        }

        if (points.Count > 1)
        {
            // count of 1, 0 or negative beside a list is tolerated and the list decides; only a
            // larger disagreeing count is refused. Three points with count=3 passes.
            if (count > 1 && count != points.Count)
            {
                return (
                    Array.Empty<InsertComponentPoint>(),
                    OperationResult.PreconditionFailed(
                        $"insert_component was given {points.Count} positions and count={count} — " +
                            "the positions already say how many instances there are, and these two numbers disagree.",
                        "Drop count and pass one [x, y, z] per instance in position, or pass a single " +
                            "position with count for a stack at one point."));
            }

            return points.Count <= MaxInstanceCount
                ? (points, null)
                : (Array.Empty<InsertComponentPoint>(), TooMany(points.Count));
        }

        // Single-point path: count repeats the same point, e.g. count=4 gives four identical
        // placements.
        var instances = count ?? 1;
        if (instances < 1)
        {
            return (
                Array.Empty<InsertComponentPoint>(),
                OperationResult.PreconditionFailed(
                    $"insert_component 'count' must be >= 1 (got {instances}).",
                    "Omit count for a single insert or set count to a positive integer."));
        }

        // Zero and negative counts were refused above, so instances here is at least 1.
        if (instances > MaxInstanceCount)
        {
            return (Array.Empty<InsertComponentPoint>(), TooMany(instances));
        }

        var batch = new List<InsertComponentPoint>(instances);
        for (var i = 0; i < instances; i++)
        {
            batch.Add(points[0]);
        }

        return (batch, null);
    }

    private static OperationResult TooMany(int instances) =>
        OperationResult.PreconditionFailed(
            $"insert_component was asked for {instances} instances in one call, over the {MaxInstanceCount} an assembly insert places at once.",
            $"Insert at most {MaxInstanceCount} instances per call and repeat the call for the rest. If the " +
                "assembly genuinely holds this many of one component, say the number back to the user and confirm it before placing them.");

    /// <summary>
    /// Each axis is checked alone, so (9000, 9000, 0) passes even though it lies over 10,000 mm
    /// from the origin.
    /// </summary>
    private static bool OutOfReach(InsertComponentPoint point) =>
        Math.Abs(point.XMm) > MaxPlacementMagnitudeMm
        || Math.Abs(point.YMm) > MaxPlacementMagnitudeMm
        || Math.Abs(point.ZMm) > MaxPlacementMagnitudeMm;

    private static bool IsPathScalar(JsonElement value) =>
        value.ValueKind is JsonValueKind.String or JsonValueKind.Number;

    /// <summary>
    /// <c>position</c> accepted as <c>[x, y, z]</c> (a single placement) or
    /// <c>[[x, y, z], [x, y, z], …]</c> (one per instance). Each component
    /// missing, unreadable, or dimension-suffixed follows
    /// <see cref="JsonScalarReader.TryReadSuppliedMagnitude"/>: it is left
    /// <c>null</c> so the matching scalar key — or its default — applies.
    /// </summary>
    /// <remarks>
    /// <c>EntriesGiven</c> is how many entries the array carried
    /// <em>at all</em> — readable or not — so the caller can tell the value
    /// that was fully carried from one that lost an entry to the read.
    /// </remarks>
    private static PositionList? ReadPositions(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        // A flat [x, y, z] counts as exactly one given entry; if unreadable the whole value reads
        // as null and never triggers the unreadable refusal.
        if (!CarriesPointEntries(value))
        {
            return ReadPositionMagnitudes(value) is { } xyz
                ? new PositionList([xyz], EntriesGiven: 1)
                : null;
        }

        var points = new List<PositionMagnitudes>();
        foreach (var point in value.EnumerateArray())
        {
            if (ReadPositionMagnitudes(point) is { } axes)
            {
                points.Add(axes);
            }
        }

        // Counts every element, readable or not, so Unreadable can compare it with Points.Count.
        // An empty array gives 0 of 0 and passes.
        return new PositionList(points, EntriesGiven: value.GetArrayLength());
    }

    /// <summary>
    /// Whether an array supplied to <c>position</c> carries one point per
    /// <em>instance</em> rather than one axis: a single point arrives as
    /// <c>[0.01, 0, 0]</c> carrying three scalar axes, while a point per instance
    /// arrives as <c>[[0.01, 0, 0]]</c> carrying three arrays, whatever magnitude
    /// the axes hold.
    /// </summary>
    private static bool CarriesPointEntries(JsonElement array)
    {
        var first = array.EnumerateArray();
        // Only the first element's kind decides; [[1,2,3], 4] is read as a list whose second entry
        // is unreadable.
        return first.MoveNext() && first.Current.ValueKind == JsonValueKind.Array;
    }

    private static PositionMagnitudes? ReadPositionMagnitudes(JsonElement value)
    {
        // Fewer than three elements is unreadable; extra elements past the third are ignored.
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() < PositionArrayAxes)
        {
            return null;
        }

        var axes = value.EnumerateArray();
        return new PositionMagnitudes(ReadNextMagnitude(ref axes), ReadNextMagnitude(ref axes), ReadNextMagnitude(ref axes));
    }

    private static double? ReadNextMagnitude(ref JsonElement.ArrayEnumerator axes) =>
        axes.MoveNext() ? JsonScalarReader.TryReadSuppliedMagnitude(axes.Current) : null;

    /// <summary>A supplied <c>position</c> entry's components, each held only when it was <em>supplied</em>.</summary>
    private readonly record struct PositionMagnitudes(double? X, double? Y, double? Z);

    /// <summary>
    /// A <c>position</c> argument's readable entries and how many entries the
    /// array carried in all — the difference between the two is what the read
    /// could not use.
    /// </summary>
    private readonly record struct PositionList(IReadOnlyList<PositionMagnitudes> Points, int EntriesGiven);
}
