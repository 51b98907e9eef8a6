using System.Collections.Generic;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// The model's axis-aligned bounding box in metres — six values, the low corner
/// (x, y, z) then the high corner. For a part it is read off the solid bodies with
/// <c>IBody2.GetExtremePoint</c> along the six axis directions and unioned per axis,
/// falling back to <c>IPartDoc.GetPartBox</c>; for an assembly it is
/// <c>IAssemblyDoc.GetBox</c>. Null when no box could be read.
/// </summary>
public static class ModelBoundingBox
{
    /// <summary>The corner count: xMin, yMin, zMin, xMax, yMax, zMax.</summary>
    public const int Corners = 6;

    /// <summary>The option passed to the assembly's <c>GetBox</c>.</summary>
    private const int AllBodiesOption = 0;

    /// <summary>Asks <c>GetPartBox</c> for its box in system units (metres).</summary>
    private const bool PartBoxInSystemUnits = true;

    /// <summary>Hidden bodies are enumerated too, not only visible ones.</summary>
    private const bool VisibleBodiesOnly = false;

    /// <summary>Reads the corner pair from a flat key map, or null for an absent or
    /// incomplete map.</summary>
    public static double[]? TryReadCorners(IReadOnlyDictionary<string, double>? box)
    {
        // Fewer than six entries cannot hold every corner; extra keys are allowed and ignored.
        if (box is null || box.Count < Corners)
        {
            return null;
        }

        var corners = new double[Corners];
        for (var i = 0; i < Corners; i++)
        {
            // Keys are looked up in the fixed CornerKeys order, so the result is always lo corner
            // then hi corner.
            if (!box.TryGetValue(CornerKeys[i], out corners[i]))
            {
                return null;
            }
        }

        return corners;
    }

    /// <summary>The flat keys of the corner map, case-sensitive.</summary>
    public static readonly string[] CornerKeys =
    [
        "xMin", "yMin", "zMin", "xMax", "yMax", "zMax",
    ];

    /// <summary>
    /// The live model's bounding box in metres (six corners, lo then hi), or null when
    /// the document exposes no box. A part is read from the union of its solid bodies'
    /// extremes, falling back to <c>IPartDoc.GetPartBox(true)</c>; an assembly is read
    /// from <c>IAssemblyDoc.GetBox(0)</c>. The returned COM arrays are handed to
    /// <c>ComReleaseScope</c>.
    /// </summary>
    public static double[]? TryReadMetres(IModelDoc2? doc)
    {
        if (doc is null)
        {
            return null;
        }

        try
        {
            double[]? fromBox = null;
            // Only a part goes through the body union; any other document skips straight to the
            // assembly box.
            if (doc is IPartDoc part)
            {
                // Prefer the extent folded from the solid bodies; an empty body set falls
                // to the part box.
                fromBox = UnionSolidBodyBoxes(part);
                if (fromBox is null)
                {
                    try
                    {
                        // The part box is used only when no solid body gave extremes.
                        fromBox = ComReleaseScope.Own(
                            part.GetPartBox(PartBoxInSystemUnits)) as double[];
                    }
                    catch
                    {
                        // A part without a readable box — fall through to the assembly box.
                    }
                }
            }

            // The length check also covers a part box returned with fewer than six values.
            if (fromBox is null || fromBox.Length < Corners)
            {
                // The assembly's box, same six-number contract.
                try
                {
                    if (doc is IAssemblyDoc assembly)
                    {
                        fromBox = ComReleaseScope.Own(assembly.GetBox(AllBodiesOption)) as double[];
                    }
                }
                catch
                {
                    // An assembly without a readable box.
                }
            }

            // Any array of six or more values is returned as is, including a longer one, so
            // callers should read only the first six.
            return fromBox is not null && fromBox.Length >= Corners ? fromBox : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The union of the part's solid body bounding boxes in metres, or null when the
    /// body enumeration yields no solid body. Each body's box comes from
    /// <see cref="ExactBodyBoxMetres"/>; a body whose extreme walks fail drops from the
    /// union rather than poisoning it.
    /// </summary>
    private static double[]? UnionSolidBodyBoxes(IPartDoc part)
    {
        object[]? plural;
        try
        {
            plural = ComReleaseScope.Own(
                part.GetBodies2(
                    (int)swBodyType_e.swSolidBody,
                    VisibleBodiesOnly)) as object[];
        }
        catch
        {
            return null;
        }

        // Null and an empty array both mean no solid bodies, which sends the caller to the part
        // box.
        if (plural is not { Length: not 0 })
        {
            return null;
        }

        // Starting from the opposite extremes lets the first counted body set every bound.
        double xMin = double.MaxValue, yMin = double.MaxValue, zMin = double.MaxValue;
        double xMax = double.MinValue, yMax = double.MinValue, zMax = double.MinValue;
        var anyBody = false;
        foreach (var item in plural)
        {
            if (item is not IBody2 body)
            {
                continue;
            }

            double[]? box;
            try
            {
                box = ExactBodyBoxMetres(body);
            }
            catch
            {
                // One body's failure skips that body only; the union is still built from the rest.
                continue;
            }

            if (box is null)
            {
                continue;
            }

            if (box[0] < xMin) xMin = box[0];
            if (box[1] < yMin) yMin = box[1];
            if (box[2] < zMin) zMin = box[2];
            if (box[3] > xMax) xMax = box[3];
            if (box[4] > yMax) yMax = box[4];
            if (box[5] > zMax) zMax = box[5];
            anyBody = true;
        }

        // If every body was skipped, the sentinel extremes are never returned.
        return anyBody
            ? [xMin, yMin, zMin, xMax, yMax, zMax]
            : null;
    }

    /// <summary>
    /// One body's axis bounding box in metres (six corners, min then max), or null when
    /// any of the six <c>IBody2.GetExtremePoint</c> walks fails or the extremes are not
    /// ordered min ≤ max.
    /// </summary>
    public static double[]? ExactBodyBoxMetres(IBody2 body)
    {
        // Each walk keeps only the coordinate along its own axis; the other two outputs are
        // discarded.
        if (!body.GetExtremePoint(-1, 0, 0, out var xMin, out _, out _)
            || !body.GetExtremePoint(1, 0, 0, out var xMax, out _, out _)
            || !body.GetExtremePoint(0, -1, 0, out _, out var yMin, out _)
            || !body.GetExtremePoint(0, 1, 0, out _, out var yMax, out _)
            || !body.GetExtremePoint(0, 0, -1, out _, out _, out var zMin)
            || !body.GetExtremePoint(0, 0, 1, out _, out _, out var zMax))
        {
            return null;
        }

        // Inverted extremes drop the body rather than yielding a negative extent.
        return xMax >= xMin && yMax >= yMin && zMax >= zMin
            ? [xMin, yMin, zMin, xMax, yMax, zMax]
            : null;
    }
}
