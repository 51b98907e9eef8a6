using Vellafen.Drawings.Execution.Toolbox;

using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Operations.Shared;

using Vellafen.Drawings.Reference.Ddm;
using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Sketches a drawing view shows, and blanking one of them out.
/// <para>
/// The sketches are read off the model — its own feature tree and each of its components' — rather than off the
/// drawing. A view can be picked from only while it is not exploded and shows the configuration the sketches were
/// listed in.
/// </para>
/// </summary>
internal static class DrawingViewSketchVisibility
{
    /// <summary>
    /// Names the SolidWorks call that sketches are picked by.
    /// </summary>
    public const string PickMember = "IModelDocExtension.SelectByID2";
    const string NotProjected = "the view's model-to-sheet transform or outline could not be read";
    const string Exploded = "the view shows its assembly exploded, so its components are not where the model places them";
    /// <summary>The visibility a feature reports when it is shown.</summary>
    const int Shown = 2;
    /// <summary>
    /// Passed as the argument to GetComponents in ShownIn.
    /// </summary>
    const bool EveryComponent = false;
    // The selection type a sketch is selected by name with.
    const string NamePick = "SKETCH";
    const bool AlsoClearHighlights = true;
    const bool Replace = false;
    const int NoMark = 0;
    const int NoSelectOption = 0;
    // `SelectByID2` takes three doubles for where a click landed; a selection by name leaves them at zero.
    const double ByNameOnly = 0;

    /// <summary>
    /// What <paramref name="model"/> shows: every visible, non-origin sketch feature in the model and in each of its
    /// components, with each component's transform as the sketches' placement.
    /// </summary>
    /// <exception cref="System.ArgumentNullException"><paramref name="model"/> is <c>null</c>.</exception>
    public static ModelSketches ShownIn(IModelDoc2 model)
    {
        // Throws before touching the document, as the exception doc promises.
        ArgumentNullException.ThrowIfNull(model);

        // The model's own sketches come first, with no component and no placement.
        List<ModelSketch> found =
            [.. ShownUnder(model.FirstFeature() as IFeature, component: null, placement: null)];

        // A document that is not an assembly, or returns no component array, lists only its own
        // sketches.
        if (model is IAssemblyDoc assembly && assembly.GetComponents(false) is object[] components)
        {
            foreach (var component in components.OfType<IComponent2>())
            {
                found.AddRange(
                    ShownUnder(component.FirstFeature(), component.Name2, ComponentTransform.TryGetTransformArray(component)));
                // Reports progress once per component, since reading a large assembly can take
                // long.
                SolidWorksThreadProgress.Report();
            }
        }

        // Records the configuration the sketches were read in, so Refusal can reject a view that
        // shows a different one.
        return new ModelSketches(model.ConfigurationManager?.ActiveConfiguration?.Name, found);
    }

    /// <summary>
    /// <paramref name="view"/>'s shown sketches in <paramref name="sketches"/>, made pickable
    /// (<see cref="ViewSketchPicks"/>) for hiding or showing.
    /// <para>
    /// Refused when the view is exploded, its referenced configuration is not the one <paramref name="sketches"/> was
    /// listed in, or its model-to-sheet projection or outline cannot be read.
    /// </para>
    /// </summary>
    /// <exception cref="System.ArgumentNullException">An argument is <c>null</c>.</exception>
    public static bool Pickable(
        IModelDoc2 drawing,
        IView view,
        ModelSketches sketches,
        System.Action<string> viewFault,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out ViewSketchPicks? picks,
        out string refusal)
    {
        ArgumentNullException.ThrowIfNull(drawing);
        ArgumentNullException.ThrowIfNull(view);
        ArgumentNullException.ThrowIfNull(sketches);
        ArgumentNullException.ThrowIfNull(viewFault);

        picks = null;
        // A null refusal becomes the empty string, so an empty refusal means the view may be
        // picked from.
        refusal = Refusal(view, sketches) ?? "";
        if (refusal.Length > 0)
        {
            return false;
        }

        // An outline needs at least four values to count as read.
        if (ViewRegions.ModelToSheet(view).Value is not { } transform
            || ViewRegions.Outline(view).Value is not { Length: >= 4 } outline)
        {
            refusal = NotProjected;
            return false;
        }

        picks = new ViewSketchPicks(drawing, view, sketches.Shown, transform, outline, viewFault);
        return true;
    }

    /// <summary>
    /// Blanks <paramref name="sketch"/> in <paramref name="view"/> by <b>name</b>.
    /// </summary>
    /// <returns><c>true</c> once the sketch was selected and blanked.</returns>
    public static bool HideByName(IModelDoc2 drawing, IView view, SketchName sketch) =>
        ByName(drawing, view, sketch, drawing.BlankSketch);

    /// <summary>
    /// The inverse of <see cref="HideByName"/>.
    /// </summary>
    public static bool ShowByName(IModelDoc2 drawing, IView view, SketchName sketch) =>
        ByName(drawing, view, sketch, drawing.UnblankSketch);

    /// <summary>
    /// Selects <paramref name="sketch"/> in <paramref name="view"/> by name and applies <paramref name="change"/> to it.
    /// </summary>
    static bool ByName(IModelDoc2 drawing, IView view, SketchName sketch, System.Action change)
    {
        // The view's root drawing component names the view in the selection; without one there is no name to select by.
        var viewKey = view.RootDrawingComponent?.Name;
        // Checks both null and empty, since an empty root name cannot form a selection.
        if (viewKey is null or not { Length: > 0 })
        {
            return false;
        }

        // Clears earlier selections so that change applies only to the sketch selected here.
        drawing.ClearSelection2(AlsoClearHighlights);

        // For example, sketch "S1" with root "R" in view "V" and component path "C" becomes
        // "S1@R@V/C".
        var selection = sketch.InView(viewKey, view.GetName2());
        if (!drawing.Extension.SelectByID2(
                selection,
                NamePick,
                ByNameOnly,
                ByNameOnly,
                ByNameOnly,
                Replace,
                NoMark,
                null,
                NoSelectOption))
        {
            // Returns false without running change, so nothing is blanked when the sketch is not
            // found.
            return false;
        }

        change();
        drawing.ClearSelection2(AlsoClearHighlights);
        return true;
    }

    /// <summary>
    /// Why <paramref name="view"/> cannot be picked from for <paramref name="sketches"/> — it is exploded, or it shows a
    /// configuration other than the one they were listed in — or <c>null</c> when it can.
    /// </summary>
    public static string? Refusal(IView view, ModelSketches sketches)
    {
        // The exploded check runs first, so an exploded view is refused whatever configuration it
        // shows.
        if (view.IsExploded())
        {
            return Exploded;
        }

        // The configuration names are compared through ConfigurationNames.Same, not with plain
        // string equality.
        var shown = view.ReferencedConfiguration;
        return ConfigurationNames.Same(shown, sketches.Configuration)
            ? null
            : $"the view shows configuration '{shown}' while the model's sketches were listed in '{sketches.Configuration}'";
    }

    /// <summary>Every visible model sketch under one level of the feature tree.</summary>
    static IEnumerable<ModelSketch> ShownUnder(IFeature? first, string? component, double[]? placement) =>
        FeatureTree.TwoLevels(first)
            .Where(IsShownSketch)
            .GroupBy(feature => feature.Name, StringComparer.Ordinal)
            .Select(named => new ModelSketch(
                named.Key,
                component,
                PointsOf(named.First()),
                placement));

    /// <summary>
    /// <c>true</c> for a sketch feature that is not an origin feature and is shown (<see cref="Shown"/>).
    /// </summary>
    static bool IsShownSketch(IFeature feature) =>
        SketchTreeHelper.IsSketchFeature(feature)
        && !SketchTreeHelper.IsOriginFeature(feature)
        && feature.Visible == Shown;

    /// <summary>
    /// <paramref name="feature"/>'s sketch points in the part's own space — what
    /// <see cref="Reference.Ddm.SketchGeometry.PointInModel"/> returns for each, skipping any it cannot place.
    /// </summary>
    static IReadOnlyList<double[]> PointsOf(IFeature feature) =>
        [
            .. ((feature.GetSpecificFeature2() as ISketch)?.GetSketchPoints2() as object[] ?? [])
                .OfType<ISketchPoint>()
                .Select(SketchGeometry.PointInModel)
                .OfType<double[]>(),
        ];
}
