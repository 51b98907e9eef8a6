using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// One datum reference of a geometric tolerance frame: its label, and the
/// material condition qualifying it.
/// </summary>
public sealed record GtolDatum(string Label, swGtolMatCondition_e Condition = swGtolMatCondition_e.swMcNONE);

/// <summary>
/// A geometric tolerance frame: the characteristic the symbol shows, the
/// tolerance value, whether it is a diameter, and its material condition.
/// A compound frame carries a second tolerance and condition over the same
/// datum reference.
/// </summary>
public sealed record GtolFrame(
    swGtolGeomCharSymbol_e Characteristic,
    string Tolerance,
    bool Diameter = false,
    swGtolMatCondition_e Condition = swGtolMatCondition_e.swMcNONE,
    string SecondTolerance = "",
    bool SecondDiameter = false,
    swGtolMatCondition_e SecondCondition = swGtolMatCondition_e.swMcNONE)
{
    public IReadOnlyList<GtolDatum> Datums { get; init; } = new List<GtolDatum>();
}

/// <summary>
/// Inserts geometric tolerance frames into a drawing and writes their
/// symbols, values and datum references.
/// </summary>
public static class GtolFrameWriter
{
    /// <summary>The frame number every sheet gives its first frame.</summary>
    public const short FirstFrame = 1;

    /// <summary>The datum slots the placement writes; SetFrameSymbols needs all three.</summary>
    public const int DatumSlots = 3;

    /// <summary>
    /// An empty label leaves a datum slot blank in the frame.
    /// </summary>
    private const string EmptySlot = "";

    /// <summary>
    /// Inserts a geometric tolerance into the drawing and returns it.
    /// It returns null when the insert yields none.
    /// </summary>
    public static IGtol? Insert(IModelDoc2 drawingModelDoc)
    {
        return drawingModelDoc.InsertGtol() as IGtol;
    }

    /// <summary>Writes the frame into a placed gtol object.</summary>
    public static bool Write(IGtol gtol, short frameNumber, GtolFrame frame)
    {
        // Symbols are set before values, and all three datum conditions are always passed, with
        // blank slots filling any gap.
        gtol.SetFrameSymbols(frameNumber,
            (short)frame.Characteristic,
            frame.Diameter,
            (short)frame.Condition,
            frame.SecondDiameter,
            (short)frame.SecondCondition,
            (short)DatumAt(frame, 0).Condition,
            (short)DatumAt(frame, 1).Condition,
            (short)DatumAt(frame, 2).Condition);
        // Only the value call's result is returned; the symbols call's outcome is not checked.
        return gtol.SetFrameValues2(frameNumber, frame.Tolerance, frame.SecondTolerance,
            DatumAt(frame, 0).Label, DatumAt(frame, 1).Label, DatumAt(frame, 2).Label);
    }

    /// <summary>
    /// The datum references for the given labels, in order. There are at
    /// most <see cref="DatumSlots"/>. A missing label becomes an empty slot,
    /// and each datum has no material condition.
    /// </summary>
    public static IReadOnlyList<GtolDatum> Datums(IReadOnlyList<string>? labels)
    {
        // Labels past the third are dropped, and a null label becomes a blank slot rather than
        // failing.
        return (labels ?? new List<string>())
            .Take(DatumSlots)
            .Select(label => new GtolDatum(label ?? EmptySlot))
            .ToList();
    }

    private static GtolDatum DatumAt(GtolFrame frame, int slot)
    {
        // Slots past the frame's datum list read as blank datums with no material condition.
        return slot < frame.Datums.Count
            ? frame.Datums[slot]
            : new GtolDatum(EmptySlot);
    }
}
