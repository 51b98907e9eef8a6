using SolidWorks.Interop.sldworks;

using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Qa.Gates;
using Vellafen.Drawings.Reference.Ddm;
using Vellafen.Shared;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Reads a <i>placed</i> view's <b>drawn ink</b> — every polyline the view paints, in its own sheet frame —
/// out of the Detailing Data Model, the drawing's native mathematical expression.
/// </summary>
/// <remarks>
/// <b>Why this is not <c>ViewSilhouette</c>.</b> <c>ViewSilhouette</c> reads the <i>model</i>: it
/// projects the <i>referenced</i> body's tessellation, which is the only view geometry available
/// <i>before</i> the view exists and the sole fallback where the DDM is absent. Once a view is placed,
/// the placed drawing itself is the evidence and outranks the source.
/// </remarks>
internal static class ViewDrawnEdges
{
    /// <summary>Zero retries: the primitive succeeds on the first call or not at all.</summary>
    private const int NoRetries = 0;

    /// <summary>
    /// The drawn edges of a <i>part</i> view, or nothing for a view whose referenced model is an assembly.
    /// </summary>
    public static IReadOnlyList<DisplayLine> OfAPartView(IView view)
    {
        // A failed read or a null name becomes "", which is treated like an assembly and returns
        // no edges.
        string target = ComRead.Attempt(
            "IView.GetReferencedModelName", () => view.GetReferencedModelName()).Value ?? "";
        return target.Length > 0 && !ModelFileNames.IsAssembly(Path.GetFileName(target))
            ? Of(view) : Array.Empty<DisplayLine>();
    }

    /// <summary>The drawn edges of <paramref name="view"/>, read off the DDM.</summary>
    public static IReadOnlyList<DisplayLine> Of(IView view)
    {
        // The empty callback means nothing runs between attempts, and with zero retries there are
        // no attempts after the first anyway.
        var drawn = DdmReader.DrawnPolylines(view, NoRetries, () => { });
        double[]? polylines = drawn.Value;
        if (polylines is null) return Array.Empty<DisplayLine>();

        // The DDM frames its polylines in the view's own sheet frame, so the view's placement and scale
        // govern both the set and the edges cut from it.
        double[]? placement = ComRead.Attempt(
            "IView.Position", () => view.Position as double[]).Value;
        // Placement and scale may each be null when their reads fail; they are passed on as-is
        // rather than causing a return.
        double? scale = ComRead.Attempt("IView.ScaleDecimal", () => view.ScaleDecimal).OrNull();
        var set = DdmReader.PolylineSet(polylines, placement, scale, false);
        return ViewGeometry.DrawnEdges(set.Item1, placement, scale);
    }
}
