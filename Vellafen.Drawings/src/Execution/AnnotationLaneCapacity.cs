using System.Text.Json;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution;

// Annotation bands: strips around a model view where labels are placed.

// The one variable that decides what fits on a view's edge, and the numbers derived from it: callers ask how many items fit a
// given edge rather than each keeping a per-type rule that would drift from it.
public static class AnnotationLaneCapacity
{
    // How many strips of slots may be used from one edge of the view.
    public static int Lanes => 3;

    // The breathing room kept between two items on one edge, in model metres: 2 mm.
    public static double MinGapMetres => 0.002;

    // How much an edge can hold: its length once per lane the band may use. Zero when the drawing gave no length.
    public static double Available(double edgeLength) => edgeLength <= 0 ? 0 : Lanes * edgeLength;

    // The space items need, plus the breathing room each gap is owed. Negative extents are no space at all.
    public static double Demand(IEnumerable<double> itemExtents, double gap) =>
        itemExtents.Sum(extent => Math.Max(0, extent) + gap);

    // What is left after Demand - negative when the items over-claim, which is the answer "too many to fit" the callers act on.
    public static double Slack(double edgeLength, IEnumerable<double> itemExtents, double gap) =>
        Available(edgeLength) - Demand(itemExtents, gap);

    // How many positions fit in one strip of an edge.
    public static int SlotsPerLane(double edgeLength, double slotLength) =>
        slotLength <= 0 || edgeLength <= 0 ? 0 : (int)(edgeLength / slotLength + FloorTolerance);

    // How many positions the band can offer along one edge: the strips counted up, never fewer than one per lane.
    public static int Slots(double edgeLength, double slotLength) =>
        Math.Max(Lanes, SlotsPerLane(edgeLength, slotLength) * Lanes);

    // Float noise on a division that must land exactly on a slot.
    private const double FloorTolerance = 1e-9;
}
