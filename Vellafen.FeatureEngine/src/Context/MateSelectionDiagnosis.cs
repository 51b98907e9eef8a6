using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// One entity the host handed to AddMate5. The surface kind is read only
/// for faces, the one kind the mate pair resolution separates; every other
/// kind is carried as its description alone.
/// </summary>
public readonly record struct MateEntityReading(FaceKind? Kind, string Description);

/// <summary>
/// What the selection list held at the instant AddMate5 was called, read by
/// the host rather than inferred from the widget that was filled.
/// <paramref name="Unreadable"/> is set when the host
/// could not bind the selection manager at all, so an absent reading is
/// reported as unreadable rather than mistaken for an empty selection.
/// </summary>
public sealed record MateSelectionReadback(
    IReadOnlyList<MateEntityReading> Entities,
    string? Unreadable);

/// <summary>
/// Reads the selection list as the host holds it and turns the reading into
/// the sentence a mate refusal carries. Nothing here touches a document past
/// the point of reading the selection.
/// </summary>
public static class MateSelectionDiagnosis
{
    public static MateSelectionReadback Read(IModelDoc2 doc)
    {
        try
        {
            if (doc.SelectionManager is not ISelectionMgr selection)
            {
                return new MateSelectionReadback(Array.Empty<MateEntityReading>(),
                    "this assembly exposes no selection manager");
            }
            // A mark of -1 counts every selection regardless of mark; a negative count is clamped
            // to zero capacity and the loop then adds nothing, leaving an empty reading.
            int count = selection.GetSelectedObjectCount2(-1);
            var entities = new List<MateEntityReading>(Math.Max(count, 0));
            // Selection indices in the host are 1-based, so the loop runs 1..count inclusive;
            // starting at 0 would misread or throw on the first entity.
            for (int index = 1; index <= count; index++)
            {
                entities.Add(ReadOne(selection, index));
            }
            return new MateSelectionReadback(entities, null);
        }
        catch (Exception exception)
        {
            // Any failure while binding or counting becomes an Unreadable reading, so Describe
            // reports it instead of claiming the selection was empty.
            return new MateSelectionReadback(Array.Empty<MateEntityReading>(), exception.Message);
        }
    }

    /// <summary>
    /// The sentence shown to the operator: what was in the selection list, and,
    /// when two faces were handed over for a mate type that pair does not
    /// resolve for, the mate types add_mate does resolve that pair for.
    /// </summary>
    public static string Describe(MateSelectionReadback readback, swMateType_e mateType)
    {
        // Unreadable is checked before the entity count because an unreadable reading also carries
        // an empty list; reversed, a failed read would be reported as an empty selection.
        if (!string.IsNullOrEmpty(readback.Unreadable))
        {
            return $"The host could not read back what AddMate5 was handed: {readback.Unreadable}.";
        }
        if (readback.Entities.Count == 0)
        {
            return "The selection list was EMPTY when AddMate5 ran, so it was handed nothing to mate.";
        }
        string received = "SolidWorks was handed " + JoinEntities(readback.Entities) + ".";
        // The pair hint needs exactly two entities that are both faces of a kind the resolver
        // separates; spherical, toroidal, freeform or non-face entities carry a null Kind and get
        // the plain sentence only.
        if (readback.Entities.Count == 2
            && readback.Entities[0].Kind is { } first
            && readback.Entities[1].Kind is { } second
            && MateTypeVocabulary.TryResolve(mateType, out var definition))
        {
            var resolved = MateEntityResolver.MateKindsResolvedFor(first, second);
            // The hint is added only when the pair resolves for some mate type but not the one
            // requested; an empty result, or one that includes the requested kind, adds nothing.
            if (resolved.Count > 0 && !resolved.Contains(definition.Kind))
            {
                string names = OrList(resolved.Select(kind => MateTypeVocabulary.For(kind).WireName).ToList());
                received += $" add_mate resolves that pair for {names}.";
            }
        }
        return received;
    }

    /// <summary>
    /// Each step is guarded separately so one bad entity yields a descriptive reading with a null
    /// Kind, and the other entities are still read.
    /// </summary>
    private static MateEntityReading ReadOne(ISelectionMgr selection, int index)
    {
        int type;
        try { type = selection.GetSelectedObjectType3(index, -1); }
        catch (Exception exception)
        {
            return new MateEntityReading(null, $"an entity whose selection type would not read ({exception.Message})");
        }
        object? selected;
        try { selected = selection.GetSelectedObject6(index, -1); }
        catch (Exception exception)
        {
            return new MateEntityReading(null, $"{NameSelectType(type)} the host could not fetch ({exception.Message})");
        }
        // Only faces can return a Kind; edges and every other selection type carry a description
        // alone.
        return (swSelectType_e)type switch
        {
            swSelectType_e.swSelFACES => ReadFace(selected),
            swSelectType_e.swSelEDGES => new MateEntityReading(null, ReadEdge(selected)),
            _ => new MateEntityReading(null, NameSelectType(type)),
        };
    }

    private static MateEntityReading ReadFace(object? selected)
    {
        if (selected is not IFace2 face)
        {
            return new MateEntityReading(null, "a face the host could not bind to IFace2");
        }
        ISurface? surface;
        try { surface = face.GetSurface() as ISurface; }
        catch (Exception exception)
        {
            return new MateEntityReading(null, $"a face whose surface would not read ({exception.Message})");
        }
        if (surface is null)
        {
            return new MateEntityReading(null, "a face that returned no surface");
        }
        try
        {
            // Plane is tested first and freeform is the fallback; only planar, cylindrical and
            // conical faces get a Kind, matching the kinds the pair resolution separates.
            if (surface.IsPlane()) { return new MateEntityReading(FaceKind.Planar, "a planar face"); }
            if (surface.IsCylinder()) { return new MateEntityReading(FaceKind.Cylindrical, "a cylindrical face"); }
            if (surface.IsCone()) { return new MateEntityReading(FaceKind.Conical, "a conical face"); }
            if (surface.IsSphere()) { return new MateEntityReading(null, "a spherical face"); }
            if (surface.IsTorus()) { return new MateEntityReading(null, "a toroidal face"); }
            return new MateEntityReading(null, "a freeform face");
        }
        catch (Exception exception)
        {
            return new MateEntityReading(null, $"a face whose surface type would not read ({exception.Message})");
        }
    }

    private static string ReadEdge(object? selected)
    {
        if (selected is not IEdge edge)
        {
            return "an edge the host could not bind to IEdge";
        }
        try
        {
            if (edge.GetCurve() is not ICurve curve)
            {
                return "an edge that returned no curve";
            }
            // Circle is tested before line; any curve that is neither is described as curved.
            if (curve.IsCircle()) { return "a circular edge"; }
            if (curve.IsLine()) { return "a straight edge"; }
            return "a curved edge";
        }
        catch (Exception exception)
        {
            return $"an edge whose curve would not read ({exception.Message})";
        }
    }

    private static string NameSelectType(int type) => (swSelectType_e)type switch
    {
        swSelectType_e.swSelVERTICES => "a vertex",
        swSelectType_e.swSelDATUMAXES => "a reference axis",
        swSelectType_e.swSelDATUMPLANES => "a reference plane",
        swSelectType_e.swSelDATUMPOINTS => "a reference point",
        swSelectType_e.swSelSKETCHPOINTS or swSelectType_e.swSelEXTSKETCHPOINTS => "a sketch point",
        swSelectType_e.swSelSKETCHSEGS or swSelectType_e.swSelEXTSKETCHSEGS => "a sketch segment",
        swSelectType_e.swSelCOMPONENTS => "a component",
        swSelectType_e.swSelSOLIDBODIES => "a solid body",
        swSelectType_e.swSelSURFACEBODIES => "a surface body",
        swSelectType_e.swSelREFSURFACES => "a surface feature",
        swSelectType_e.swSelREFCURVES => "a reference curve",
        _ => Enum.IsDefined(typeof(swSelectType_e), type)
            ? $"a {(swSelectType_e)type}"
            : $"selection type {type}",
    };

    /// <summary>
    /// Joins with commas and a final "and": three entities A, B, C read "A, B and C". An empty list
    /// falls to the last case, but Describe never passes one.
    /// </summary>
    private static string JoinEntities(IReadOnlyList<MateEntityReading> readings) => readings.Count switch
    {
        1 => readings[0].Description,
        2 => $"{readings[0].Description} and {readings[1].Description}",
        _ => $"{string.Join(", ", readings.Take(readings.Count - 1).Select(reading => reading.Description))} and {readings[readings.Count - 1].Description}",
    };

    /// <summary>
    /// A single name stands alone; for example three names read "X, Y or Z".
    /// </summary>
    private static string OrList(IReadOnlyList<string> names) => names.Count switch
    {
        1 => names[0],
        _ => $"{string.Join(", ", names.Take(names.Count - 1))} or {names[names.Count - 1]}",
    };
}
