using System.Runtime.InteropServices;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.FilletEdit;

/// <summary>
/// The stored shape of a fillet, which is what decides how its radius is read and written.
/// </summary>
public enum FilletShape
{
    /// <summary>One radius for every edge the fillet spans.</summary>
    ConstantRadius,

    /// <summary>One radius per fillet item (face or edge group). Each item is an object that must stay alive while its radius is set.</summary>
    MultipleRadius,

    /// <summary>Control points along the edges carry the radius, each with its own location.</summary>
    VariableRadius,

    /// <summary>
    /// Its radius is derived from the three faces it spans, so there is nothing to set; changing the faces is the only edit.
    /// </summary>
    FullRound,

    /// <summary>A fillet built between faces rather than along edges.</summary>
    FaceFillet,
}

public static class FilletRadii
{
    /// <summary>
    /// Values of ISimpleFilletFeatureData2.Type; any other type falls through to the
    /// multiple-radius check.
    /// </summary>
    private const int FaceFilletType = 2;
    private const int FullRoundFilletType = 3;

    public static bool IsFilletDefinition(object? definition) =>
        definition is ISimpleFilletFeatureData2 or IVariableFilletFeatureData2;

    /// <summary>
    /// Null when the definition is not a fillet this type knows, so a caller can report that instead of reading an
    /// "empty" radius list and claiming the fillet has no rounded faces.
    /// </summary>
    public static FilletShape? ShapeOf(object? definition) => definition switch
    {
        IVariableFilletFeatureData2 => FilletShape.VariableRadius,
        ISimpleFilletFeatureData2 simple => SimpleShapeOf(simple),
        _ => null,
    };

    /// <summary>
    /// Type is read before IsMultipleRadius so full-round and face fillets are never reported as
    /// multiple-radius.
    /// </summary>
    private static FilletShape SimpleShapeOf(ISimpleFilletFeatureData2 simple)
    {
        int type;
        try
        {
            type = simple.Type;
        }
        catch
        {
            // An unreadable type is treated as constant radius, which still allows the default
            // radius to be written.
            return FilletShape.ConstantRadius;
        }

        if (type == FullRoundFilletType) return FilletShape.FullRound;

        if (type == FaceFilletType) return FilletShape.FaceFillet;

        // A failed read falls back to the constant shape rather than throwing.
        bool multiple;
        try { multiple = simple.IsMultipleRadius; }
        catch { multiple = false; }

        return multiple ? FilletShape.MultipleRadius : FilletShape.ConstantRadius;
    }

    /// <summary>
    /// Why a fillet of this shape has no radius to set, or null when it does.
    /// </summary>
    /// <remarks>
    /// A full-round fillet is the only case refused: its radius is a derived value, so there is nothing
    /// to set and changing the three faces it spans is the only edit that means anything.
    /// </remarks>
    public static string? RefusalFor(FilletShape shape) => shape switch
    {
        FilletShape.FullRound =>
            "a full-round fillet derives its radius from the three faces it spans, so it has no radius to set. "
            + "Change the faces it is built on, or delete and rebuild it.",
        _ => null,
    };

    /// <summary>These shapes hand back item objects that must stay alive while their radii are read or set.</summary>
    public static bool RadiiNeedSelectionAccess(FilletShape? shape) => shape is FilletShape.MultipleRadius or FilletShape.VariableRadius;

    /// <summary>
    /// Whether reading or writing the radii is only valid inside <c>AccessSelections</c>.
    /// </summary>
    /// <remarks>
    /// Only the multiple- and variable-radius shapes need it.
    /// </remarks>
    public static bool NeedsSelectionAccessToRead(object? definition) => RadiiNeedSelectionAccess(ShapeOf(definition));

    /// <summary>For the shapes this can be called outside <c>AccessSelections</c> on.</summary>
    public static double DefaultRadiusOf(object definition) => definition switch
    {
        IVariableFilletFeatureData2 variable => variable.DefaultRadius,
        ISimpleFilletFeatureData2 simple => simple.DefaultRadius,
        _ => throw new ArgumentException($"{definition.GetType().Name} is not a fillet definition.", nameof(definition)),
    };

    /// <summary>The default radius first, then every control point (variable) or fillet item (multiple). All values in meters.</summary>
    public static IReadOnlyList<double> Read(FeatureDefinitionLease held) => ReadDefinition(held.Definition);

    /// <summary>
    /// Reads the radii without a store, and throws rather than guessing when the shape needs one.
    /// </summary>
    /// <remarks>
    /// Only reached for the shapes <see cref="NeedsSelectionAccessToRead" /> reports as usable outside the store, so
    /// the throw is a guard against a future caller rather than a path the current ones take.
    /// </remarks>
    public static IReadOnlyList<double> ReadWithoutSelectionAccess(object? definition)
    {
        // Multiple- and variable-radius items are listed only under the store, so reading them
        // here would return wrong radii.
        if (NeedsSelectionAccessToRead(definition))
        {
            throw new InvalidOperationException(
                "A multiple- or variable-radius fillet lists its items only under AccessSelections; read it through a lease.");
        }

        return ReadDefinition(definition);
    }

    /// <summary>The shared body of both reads, which differ only in whether the store is open.</summary>
    private static IReadOnlyList<double> ReadDefinition(object? definition)
    {
        // Anything not a fillet gives an empty list, never a throw from DefaultRadiusOf.
        if (!IsFilletDefinition(definition)) return Array.Empty<double>();

        // The default radius is always at index 0, which Write relies on when it lines targets up.
        var radii = new List<double> { DefaultRadiusOf(definition!) };

        switch (definition)
        {
            case IVariableFilletFeatureData2 variable:
                foreach (var point in ControlPoints(variable))
                    radii.Add(point.RadiusMeters);
                break;

            // Constant, face and full-round shapes contribute only the default radius.
            case ISimpleFilletFeatureData2 simple when SimpleShapeOf(simple) == FilletShape.MultipleRadius:
                foreach (var item in FilletItems(simple))
                    radii.Add(simple.GetRadius(item));
                break;
        }

        return radii;
    }

    /// <param name="targetsMeters">First is the default radius, the rest line up with those the fillet item owns (multiple) or the control points (variable), in index order.</param>
    public static void Write(FeatureDefinitionLease held, IReadOnlyList<double> targetsMeters)
    {
        // An empty list leaves the definition untouched, including the default radius.
        if (targetsMeters.Count == 0) return;

        switch (held.Definition)
        {
            case IVariableFilletFeatureData2 variable:
                variable.DefaultRadius = targetsMeters[0];
                // Targets after the first match control points by position; extra targets are
                // ignored and extra points keep their radius.
                var offset = 1;
                foreach (var point in ControlPoints(variable))
                {
                    // A skipped unreadable control point shifts the later targets down one, so
                    // positions count readable points only.
                    if (offset >= targetsMeters.Count) break;
                    variable.SetControlPointRadiusAtIndex(point.Index, point.Location, targetsMeters[offset]);
                    offset++;
                }
                break;

            case ISimpleFilletFeatureData2 simple:
                // The default radius is written for every simple shape, including full round;
                // refusing full round is left to the caller via RefusalFor.
                simple.DefaultRadius = targetsMeters[0];

                // Only the multiple-radius shape has objects to set individually; the other shapes take the default radius alone.
                if (SimpleShapeOf(simple) != FilletShape.MultipleRadius) break;

                offset = 1;
                foreach (var item in FilletItems(simple))
                {
                    if (offset >= targetsMeters.Count) break;
                    simple.SetRadius(item, targetsMeters[offset]);
                    offset++;
                }
                break;
        }
    }

    /// <summary>Every control point, in index order. One that cannot be read is skipped.</summary>
    private static IEnumerable<ControlPoint> ControlPoints(IVariableFilletFeatureData2 variable)
    {
        int count;
        try
        {
            count = variable.GetControlPointsCount();
        }
        catch
        {
            // An unreadable count yields no points rather than failing the whole read.
            yield break;
        }

        for (var index = 0; index < count; index++)
        {
            double location = 0;
            Edge edge = null!;
            double radius;
            try
            {
                radius = variable.GetControlPointRadiusAtIndex(index, ref location, ref edge);
                // The edge returned with each point is handed to the release scope so it is
                // released along with the rest.
                ComReleaseScope.Own(edge);
            }
            catch
            {
                continue;
            }

            yield return new ControlPoint(index, location, radius);
        }
    }

    private readonly record struct ControlPoint(int Index, double Location, double RadiusMeters);

    /// <summary>The items the fillet owns, each registered with <see cref="ComReleaseScope" /> as it is produced.</summary>
    private static IEnumerable<object> FilletItems(ISimpleFilletFeatureData2 simple)
    {
        int count;
        try
        {
            count = simple.FilletItemsCount;
        }
        catch
        {
            yield break;
        }

        for (var index = 0; index < count; index++)
        {
            object? item;
            try
            {
                // Owned as soon as it is produced, so the item stays alive while its radius is
                // read or set and is released with the scope.
                item = ComReleaseScope.Own(simple.GetFilletItemAtIndex(index));
            }
            catch
            {
                continue;
            }

            // Null items are dropped, which also shifts later targets in Write.
            if (item is not null) yield return item;
        }
    }
}
