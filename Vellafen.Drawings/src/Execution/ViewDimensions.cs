using SolidWorks.Interop.sldworks;

using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Enumerates a view's display dimensions with the one member name the <c>sldworks</c> interop will yield
/// them under — <c>IDisplayDimension.GetAnnotation</c>, never <c>IDisplay.GetAnnotation</c>.
/// </summary>
/// <remarks>
/// The drawing-view <i>layout</i> passes walk <c>IDrawingView.GetDisplayDimensions()</c>. The
/// <c>IDisplay.GetAnnotation</c> vocabulary retires across them: the interop has never declared it on
/// either interface, and a name the interop cannot supply is one the enumeration loses with no
/// <c>HRESULT</c> to classify.
/// </remarks>
internal static class ViewDimensions
{
    /// <summary>
    /// The member name is only a label passed to ComRead.Attempt so a swallowed fault can be
    /// reported under it.
    /// </summary>
    private const string AnnotationMember = "IDisplayDimension.GetAnnotation";

    /// <summary>Every display dimension <paramref name="view"/> carries, its ordinal, display, and annotation.</summary>
    /// <remarks>
    /// A display whose annotation will not read rides along with its slot so the caller can act on it.
    /// Paired with <see cref="ViewDimensionReadBack"/>, which reads name, value, and claim off the same
    /// enumeration; this is the enumeration for the passes that need the annotation itself.
    /// </remarks>
    public static IReadOnlyList<ViewDimension> Of(IView view) =>
        (view.GetDisplayDimensions() as object[] ?? Array.Empty<object>())
            .OfType<IDisplayDimension>()
            .Select((display, ordinal) => new ViewDimension(ordinal, display, AnnotationOf(display)))
            .ToList();

    /// <summary>
    /// The bare annotation of every display dimension that exposes one — the feed of a whole-view annotation
    /// sweep, which needs handles, not the ordinal a per-dimension pass keys on.
    /// </summary>
    public static List<IAnnotation> AnnotationsOf(IView view) =>
        Of(view).Select(dimension => dimension.Annotation).OfType<IAnnotation>().ToList();

    /// <summary>The dimension's <see cref="IAnnotation"/>, or <see langword="null"/> under a swallowed fault.</summary>
    private static IAnnotation? AnnotationOf(IDisplayDimension display) =>
        ComRead.Attempt(AnnotationMember, () => display.GetAnnotation() as IAnnotation).Value;
}

/// <summary>
/// One dimension a view displays: its place in the view's enumeration, its display, and its annotation.
/// </summary>
/// <remarks>
/// The ordinal is the identity the layout passes already key squash descriptors on, so a pass that rewrites
/// a dimension by annotation rather than by ordinal can still record it under the same identifier. The
/// annotation is read once, here, while the view is live — it is what a pass writes a move through, and a
/// loose <c>Dimension</c> truncates across a view's dispose.
/// </remarks>
internal readonly record struct ViewDimension(int Ordinal, IDisplayDimension Display, IAnnotation? Annotation);
