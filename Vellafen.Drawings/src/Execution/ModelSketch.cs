using Vellafen.Drawings.Reference.Ddm;
using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// A sketch in the model, as <see cref="DrawingViewSketchVisibility"/> reads one off the part rather than off what a drawing
/// happens to show.
/// </summary>
/// <param name="Name">The sketch's feature name.</param>
/// <param name="Component">
/// <i>Whose</i> sketch this is, as the assembly names a component, or <c>null</c> when the sketch belongs to the model
/// itself.
/// </param>
/// <param name="Points">
/// <see cref="SketchGeometry.PointInModel"/>: where the sketch's points sit in <i>this part's own</i> space, not the
/// assembly's.
/// </param>
/// <param name="Placement">
/// The component's transform, carrying <paramref name="Points"/> into the assembly, or <c>null</c> when it cannot be
/// read or the sketch belongs to the model itself.
/// </param>
internal sealed record ModelSketch(
    string Name,
    string? Component,
    IReadOnlyList<double[]> Points,
    double[]? Placement)
{
    /// <summary>
    /// How the property manager words it — <see cref="DdmViewSketches.Label"/>, the one place that decides, so that a view's
    /// recorded selection and this row cannot word the same sketch differently.
    /// </summary>
    public string Label => DdmViewSketches.Label(Name, Component);

    /// <summary>Whether this is the sketch <paramref name="recorded"/> names — same name, <i>and</i> same component.</summary>
    public bool Is(DdmViewSketch recorded) =>
        string.Equals(Name, recorded.Name, System.StringComparison.Ordinal)
        && string.Equals(Component, recorded.Component, System.StringComparison.Ordinal);
}

/// <summary>
/// One model's <see cref="ModelSketch"/>s, together with the configuration they were read off.
/// </summary>
/// <param name="Configuration">
/// The model's active configuration at the moment of reading. <c>null</c> when the document will not name one.
/// </param>
internal sealed record ModelSketches(
    string? Configuration,
    IReadOnlyList<ModelSketch> Shown)
{
    /// <summary>
    /// The sketch <paramref name="recorded"/> names, matched down to its component — two components' sketches may share
    /// a name.
    /// </summary>
    public ModelSketch? Of(DdmViewSketch recorded) => Shown.FirstOrDefault(sketch => sketch.Is(recorded));
}

/// <summary>
/// The name SolidWorks selects a sketch by: the sketch's own name, and the path of the component it lies in when it is
/// not the model's own.
/// </summary>
internal sealed record SketchName(string Sketch, string? ComponentPath)
{
    /// <summary>
    /// The same separator that joins sketch, root and view also comes before the component in a
    /// selection.
    /// </summary>
    const char Separator = '@';
    const char ComponentSeparator = '/';

    /// <summary>A sketch of the model itself.</summary>
    public static SketchName OfTheModel(string sketch) => new(sketch, ComponentPath: null);

    /// <summary>
    /// The sketch a component selection names, or <c>null</c> when <paramref name="selection"/> is not
    /// <paramref name="sketch"/> followed by <c>@</c> and a component path.
    /// </summary>
    public static SketchName? FromComponentSelection(string sketch, string selection)
    {
        // Requires at least one character after the "@", so "S1@" gives null rather than an empty
        // component path.
        if (selection.Length <= sketch.Length + 1
            || !selection.StartsWith(sketch + Separator, StringComparison.Ordinal))
        {
            return null;
        }

        // For example, sketch "S1" with selection "S1@A/B" gives the component path "A/B".
        return new(sketch, selection[(sketch.Length + 1)..]);
    }

    /// <summary>
    /// The selection name of this sketch in a drawing view: the sketch, <paramref name="root"/> and
    /// <paramref name="view"/> joined by <c>@</c>, followed by <c>/</c> and the component path when there is one.
    /// </summary>
    public string InView(string root, string view)
    {
        // The component path follows after "/", not "@", which sets it apart from the root and the
        // view.
        var name = string.Join(Separator, Sketch, root, view);
        return name + (ComponentPath is not null ? ComponentSeparator + ComponentPath : "");
    }
}
