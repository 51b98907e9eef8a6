using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// Selects a NAMED revolve axis, trying the entity types SolidWorks files one under.
/// </summary>
/// <remarks>
/// An axis may resolve as a reference axis (AXIS), as a sketch segment
/// (EXTSKETCHSEGMENT or SKETCHSEGMENT) or as an edge. Matching is by NAME only:
/// no other axis is ever substituted, because that would build a different part.
/// </remarks>
public static class NamedAxisSelector
{
    /// <summary>
    /// Selection mark used for the revolve axis; SelectByID2 appends because its append argument is
    /// true.
    /// </summary>
    private const int AxisSelectionMark = 4;

    /// <summary>
    /// The filter when the caller names none.
    /// </summary>
    public const string DefaultEntityType = "AXIS";

    private static readonly IReadOnlyList<string> EntityTypes =
        new[] { DefaultEntityType, "EXTSKETCHSEGMENT", "SKETCHSEGMENT", "EDGE" };

    /// <summary>
    /// The types to try, in order: the requested one first so an explicit caller is
    /// honoured before any fallback applies. Kept separate from the selection call so
    /// the ORDER is testable without a live document.
    /// </summary>
    public static IReadOnlyList<string> TypesToTry(string? supplied)
    {
        // A supplied type is trimmed and then compared case-insensitively, so " axis" replaces
        // AXIS rather than being tried twice.
        var first = string.IsNullOrWhiteSpace(supplied) ? DefaultEntityType : supplied.Trim();
        // Example: supplied "EDGE" gives EDGE, AXIS, EXTSKETCHSEGMENT, SKETCHSEGMENT.
        return new[] { first }
            .Concat(EntityTypes.Where(t => !string.Equals(t, first, StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }

    /// <summary>
    /// Select <paramref name="axisName"/>, trying each type until one binds. Returns
    /// true with the type that bound, or false with the requested (or default) type.
    /// </summary>
    public static bool TrySelect(IModelDoc2 doc, string axisName, string? suppliedType, out string usedType)
    {
        foreach (var type in TypesToTry(suppliedType))
        {
            // With append set, a failed try leaves the earlier selections in place.
            if (doc.Extension.SelectByID2(axisName, type, 0, 0, 0, true, AxisSelectionMark, null, 0))
            {
                usedType = type;
                return true;
            }
        }

        // On failure the caller gets the requested (or default) type, not the last one tried.
        usedType = string.IsNullOrWhiteSpace(suppliedType) ? DefaultEntityType : suppliedType.Trim();
        return false;
    }

    /// <summary>
    /// The error for a name none of the types resolved. States the NAME as the
    /// problem and lists the types that were tried.
    /// </summary>
    public static string NotFound(string axisName, IReadOnlyList<string> triedTypes)
    {
        return $"Revolve axis '{axisName}' resolved under none of the entity types SolidWorks files an axis " +
               $"under ({string.Join(", ", triedTypes)}). The NAME is what did not resolve — no other axis " +
               "was tried, because substituting one would build a different part. Prefer axisPid: take " +
               "get_sketch_introspection(sketchName=...).segments[i].pid for the centerline and pass it as " +
               "axisPid — it selects the segment directly and needs no name. Names that do resolve: a RefAxis " +
               "feature ('Axis1' — create one with create_reference_axis, e.g. twoPlanes Front+Right), or a " +
               "sketch segment ('Line1@Sketch1'). A standard PLANE has no axis entity, so 'Right Axis'/'Front " +
               "Axis'/'Top Axis' never resolve. Call list_features() to confirm reference axis names. " +
               "Alternatively, add a construction centerline to the sketch profile — SolidWorks will use it " +
               "automatically without needing axisName.";
    }
}
