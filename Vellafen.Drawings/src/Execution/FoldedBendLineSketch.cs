using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Model;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// One sketch the flat pattern draws on the folded sheet: its name as typed, the part that
/// carries it, and — inside an assembly — the component above it, with the selection name
/// that picks that placement.
/// </summary>
internal sealed record FoldedBendLineSketch(string Sketch, string Part, string? Component, string Selection)
{
    /// <summary>
    /// With no component the selection name is the sketch name itself.
    /// </summary>
    public static FoldedBendLineSketch OfThePart(string sketch, string part)
        => new(sketch, part, null, sketch);

    /// <summary>
    /// The component is also recorded as the part, so reports name the component.
    /// </summary>
    public static FoldedBendLineSketch OfAComponent(string sketch, string component, string selection)
        => new(sketch, component, component, selection);

    /// <summary>
    /// Bare when there is no component: a single-body part's sketch feature is named as typed
    /// and the name alone identifies it in that view.
    /// </summary>
    public bool SelectsInItsActiveView => Component == null;

    public SketchName ByName => SelectsInItsActiveView
        ? SketchName.OfTheModel(Sketch)
        : SketchName.FromComponentSelection(Sketch, Selection);

    public string Label => $"{Sketch} of {Part}";

    /// <summary>
    /// Both comparisons are ordinal and case-sensitive; a part-level sketch matches only a null
    /// component.
    /// </summary>
    public bool Is(string sketch, string component)
        => string.Equals(Sketch, sketch, StringComparison.Ordinal)
           && string.Equals(Component, component, StringComparison.Ordinal);
}

/// <summary>
/// What the hide-bend-lines post-build step did in ONE flat-pattern view: the folded-part
/// sketches it hid (<see cref="FoldedBendLineSketch"/>), and what it could not hide.
/// </summary>
internal sealed record BendLinesInView(
    string View,
    IReadOnlyList<FoldedBendLineSketch> Hidden,
    IReadOnlyList<string> Unhidden)
{
    /// Between the parts named in <see cref="Hid"/>.
    internal const string Separator = ", ";

    /// Between the findings named in <see cref="Fault"/>.
    private const string FaultSeparator = "; ";

    /// <summary>
    /// Neither hid anything nor found a fault, so Hid and Fault both come out null.
    /// </summary>
    public static BendLinesInView Untouched(string view) => new(view, [], []);

    /// <summary>Could not be read: nothing was hidden, and that is itself the finding.</summary>
    public static BendLinesInView Unread(string view, string why) => new(view, [], [why]);

    /// <summary>
    /// Phrased for a message that leads with its subject ("flat-pattern view
    /// 'FLAT PATTERN': …"), so it does not name the view a second time.
    /// </summary>
    public string? Hid
        => Parts is { Count: > 0 } parts
            ? "hid the flat-pattern bend lines SolidWorks draws for " + Counted.Of(parts.Count, "folded sheet-metal part") + ": " + string.Join(Separator, parts)
            : null;

    /// <summary>
    /// Null when every sketch was hidden; otherwise each finding is listed, separated by
    /// semicolons.
    /// </summary>
    public string? Fault
        => Unhidden.Count == 0
            ? null
            : "SolidWorks may still draw flat-pattern bend lines as phantom lines: " + string.Join(FaultSeparator, Unhidden);

    /// <summary>A report line for one drawing, enumerated rather than left to order.</summary>
    public string In(string said) => $"{View}: {said}";

    /// <summary>
    /// Matched on sketch and component, so the same sketch name under another component does not
    /// count.
    /// </summary>
    public bool Hides(string sketch, string component)
        => Hidden.Any(hidden => hidden.Is(sketch, component));

    /// <summary>One entry per part, whether its sketches hid once or twice (hiding is idempotent).</summary>
    private IReadOnlyList<string> Parts
        => Hidden.Select(hidden => hidden.Part).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
}
