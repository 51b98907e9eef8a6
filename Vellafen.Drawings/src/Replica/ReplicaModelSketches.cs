using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Replica;

/// <summary>
/// Shows the model sketches that the reference's dimensions grip on in a drawn view, right before those dimensions
/// are drawn on it, and hides them again once no dimension is left to draw (<see cref="HideAgain"/>).
/// </summary>
internal static class ReplicaModelSketches
{
    const string Subject = "sketches: ";

    const string SketchesOff = "Hide/Show sketches is off in the replica";

    const string ListMember = nameof(IFeature) + "." + nameof(IFeature.Visible);

    const string DisplayMember = nameof(IModelDoc2) + "." + nameof(IModelDoc2.GetUserPreferenceToggle);

    const string ConfigurationMember = nameof(IView) + "." + nameof(IView.ReferencedConfiguration);

    const string ShowMember = nameof(IModelDoc2) + "." + nameof(IModelDoc2.UnblankSketch);

    const string HideMember = nameof(IModelDoc2) + "." + nameof(IModelDoc2.BlankSketch);

    const string FindMember = nameof(IPartDoc) + "." + nameof(IPartDoc.FeatureByName);

    const string Unselectable = "it could not be selected by name to show it";

    const string NoneOfTheModels = "the model has no sketch of that name";

    /// <summary>
    /// Shows, in the drawn view, the model sketches the reference view's dimensions grip on that the view does not
    /// show yet. A sketch that cannot be shown is recorded as unshowable and noted in the log.
    /// </summary>
    public static void ShowForDimension(ReplicaContext context, IView view, string viewName,
        IReadOnlyList<DdmAttachment> operands)
    {
        // Null when every operand's sketch is already shown, already found unshowable, or shown by
        // the reference view, or when the view is missing or shows an assembly.
        Unshown? unshown = UnshownInTheReference(context, viewName, operands);
        // Only a drawn view whose model is open and is not an assembly is handled; assembly
        // sketches carry a component, which this matching by bare name leaves out.
        if (unshown?.Sketches is not { Count: > 0 } || context.ModelOf(unshown.View) is not ReplicaViewModel.Drawn
            {
                Doc: { } model and not IAssemblyDoc,
            } drawn)
            return;

        // The listing of a model's shown sketches is cached per model path, so views sharing a
        // model read it once.
        if (!context.ModelSketches.TryGetValue(drawn.Path, out var sketches))
        {
            var listed = ComRead.Attempt(ListMember, () => DrawingViewSketchVisibility.ShownIn(model));
            if (listed.Value is null)
            {
                // Every requested sketch is marked unshowable for this view, so later dimensions
                // in it skip the attempt instead of retrying the listing.
                Unshowable(context, viewName, unshown.Sketches,
                    "the model's sketches could not be listed (" + listed.Describe() + ")");
                return;
            }

            sketches = context.ModelSketches[drawn.Path] = listed.Value;
        }

        // Only sketches of the model itself (no component) count as shown; a sketch the drawn view
        // already shows needs no showing and no hiding later.
        var missing = unshown.Sketches.Where(sketch =>
            !sketches.Shown.Any(shown => shown.Component is null && shown.Name == sketch)).ToList();
        if (missing.Count is 0)
            return;

        // Withholding applies to the whole view, so every missing sketch is recorded with the same
        // reason.
        var withheld = Withheld(context, view, sketches);
        if (withheld is not null)
        {
            Unshowable(context, viewName, missing, withheld);
            return;
        }

        foreach (var sketch in missing)
            Show(context, view, model, unshown.View, sketch);
    }

    /// <summary>
    /// Whether the operand grips on a model sketch that <see cref="ShowForDimension"/> could not show in the named view.
    /// </summary>
    public static bool Undrawn(ReplicaContext context, string viewName, DdmAttachment operand)
    {
        var sketch = SketchOf(operand);
        return sketch is not null && context.UnshowableSketches.Contains((viewName, sketch));
    }

    /// <summary>
    /// Hides again, view by view, the sketches <see cref="ShowForDimension"/> showed for the dimensions on them, then
    /// forgets them. Run once no dimension is left to draw.
    /// </summary>
    public static void HideAgain(ReplicaContext context)
    {
        // Grouped by sheet and view so each view is entered and activated once for all its
        // sketches.
        var inView = context.ShownForDimensions
            .GroupBy(shown => (shown.Sheet, shown.View)).ToList();
        foreach (var perView in inView)
        {
            var (sheet, drawn) = perView.Key;
            var names = string.Join(", ", perView.Select(shown => shown.Sketch));
            // A failure in one view is guarded so the remaining views are still hidden; the
            // fallback message names the sketches left shown.
            ReplicaGuard.Run(context, ReplicaViews.PhaseOf(drawn), drawn.Name,
                () => HideAgainIn(context, sheet, drawn, perView.ToList()),
                () => $"; sketches: {names}, which the model hides, stay shown in it after the dimensions on them were drawn");
        }

        // Cleared even when hiding failed, so a later call never hides the same sketches twice.
        context.ShownForDimensions.Clear();
    }

    static void Show(ReplicaContext context, IView view, IModelDoc2 model, DdmView drawn, string sketch)
    {
        var shown = ComRead.Attempt(ShowMember, () =>
            DrawingViewSketchVisibility.ShowByName(context.Doc, view, SketchName.OfTheModel(sketch)));
        // Only a measured true counts as shown; only such sketches are recorded to be hidden
        // again.
        if (shown is { IsMeasured: true, Value: true })
        {
            context.ShownForDimensions.Add(new(context.Sheet, drawn, sketch));
            return;
        }

        // A measured false gets a cause from the model; an unmeasured read reports the call's own
        // failure.
        Unshowable(context, drawn.Name, [sketch], shown.IsMeasured ? WhyUnselected(model, sketch) : shown.Describe());
    }

    /// <summary>
    /// Why a sketch could not be selected by name: a part that has no feature of that name lacks the sketch; otherwise
    /// it is taken to be there but not selectable.
    /// </summary>
    static string WhyUnselected(IModelDoc2 model, string sketch)
    {
        var absent = ComRead.Attempt(FindMember, () =>
            model is IPartDoc part && part.FeatureByName(sketch) is null);
        // A failed lookup, or a model that is not a part, falls back to "not selectable" rather
        // than "absent".
        return absent.ValueOr(false)
            ? NoneOfTheModels
            : Unselectable;
    }

    /// <summary>
    /// Marks are keyed by (view name, sketch), so the same sketch can still be shown in another
    /// view.
    /// </summary>
    static void Unshowable(ReplicaContext context, string viewName, IEnumerable<string> sketches, string why)
    {
        foreach (var sketch in sketches)
        {
            context.UnshowableSketches.Add((viewName, sketch));
            context.Log.Note("diagnostics", viewName,
                $"{Subject}{sketch} was not shown for the dimensions on it ({why}), so they are looked for on what the view draws");
        }
    }

    /// <summary>
    /// Why the sketches cannot be shown in the view: the replica does not display sketches, or the view's configuration
    /// refuses them; null when they can be shown.
    /// </summary>
    static string? Withheld(ReplicaContext context, IView view, ModelSketches sketches)
    {
        var display = ComRead.Attempt(DisplayMember, () =>
            context.Doc.GetUserPreferenceToggle(ReferenceGeometryVisibility.Sketches.Value));
        // An unreadable toggle withholds the sketches, reporting the read failure as the reason.
        if (!display.IsMeasured)
            return display.Describe();

        if (!display.Value)
            return SketchesOff;

        // A null refusal is mapped to an empty string, so an empty result means the configuration
        // allows the sketches.
        var refusal = ComRead.Attempt(ConfigurationMember, () => DrawingViewSketchVisibility.Refusal(view, sketches) ?? "");
        return refusal.IsMeasured
            ? refusal.Value is { Length: > 0 } why ? why : null
            : refusal.Describe();
    }

    /// <summary>
    /// Hides the shown sketches again in one drawn view, logging for each whether it could be hidden.
    /// </summary>
    static void HideAgainIn(ReplicaContext context, DdmSheet sheet, DdmView drawn,
        IReadOnlyList<SketchShownForDimensions> shown)
    {
        // The sheet must be active before the view can be found and activated by name.
        ReplicaSheet.Enter(context, sheet);
        var view = context.ViewFor(drawn.Name);
        if (view is null)
        {
            context.Log.Approximate(ReplicaViews.PhaseOf(drawn), drawn.Name,
                $"{Subject}the view could not be found to hide {string.Join(", ", shown.Select(each => each.Sketch))} " +
                "again, which were shown while the dimensions on them were drawn");
            return;
        }

        using var ___ = ActiveViewScope.Activate(context.Drawing, view.GetName2());
        // Annotations are remembered before the sketch visibility changes in the view.
        ReplicaConcealedAnnotations.Remember(context, drawn.Name, view);
        foreach (var each in shown)
        {
            var hidden = ComRead.Attempt(HideMember, () =>
                DrawingViewSketchVisibility.HideByName(context.Doc, view, SketchName.OfTheModel(each.Sketch)));
            if (hidden.IsMeasured && hidden.Value)
            {
                context.Log.Note("diagnostics", drawn.Name,
                    $"{Subject}{each.Sketch}, which the model hides, was shown while the dimensions on it were drawn, then hidden again");
            }
            else
            {
                context.Log.Approximate(ReplicaViews.PhaseOf(drawn), drawn.Name,
                    $"{Subject}{each.Sketch}, which the model hides, was shown while the dimensions on it were drawn " +
                    $"and could not be hidden again{(hidden.IsMeasured ? "" : $" ({hidden.Describe()})")}, so the view shows it");
            }
        }
    }

    /// <summary>
    /// The sketches the operands grip on that the named reference view does not show, leaving out those already shown
    /// or found unshowable in the view; null when there are none, or when the view is not found or shows an assembly.
    /// </summary>
    static Unshown? UnshownInTheReference(ReplicaContext context, string viewName, IReadOnlyList<DdmAttachment> operands)
    {
        // Distinct is ordinal, so names differing only in case count as different sketches; the
        // reference view itself is matched ignoring case.
        var sketches = operands
            .Select(SketchOf)
            .OfType<string>()
            .Distinct(StringComparer.Ordinal)
            .Where(sketch => !context.UnshowableSketches.Contains((viewName, sketch)) &&
                !context.ShownForDimensions.Any(shown => shown.View.Name == viewName && shown.Sketch == sketch))
            .ToList();
        if (sketches.Count is 0 || context.ReferenceViews.FirstOrDefault(view =>
                string.Equals(view.Name, viewName, StringComparison.OrdinalIgnoreCase)) is not { RefModelIsAssembly: not true } reference)
            return null;

        // When the reference hides every sketch, none of the operands' sketches is shown there, so
        // all of them count as unshown.
        if (ReplicaViewSketches.HidesEverySketch(context.Reference))
            return new(reference, sketches);

        var shownByTheModel = reference.Sketches;
        // Without a list of the reference view's sketches nothing can be decided, so nothing is
        // shown.
        return shownByTheModel is null
            ? null
            : new(reference, sketches.Where(sketch =>
                !shownByTheModel.Any(shown => shown.Component is null && shown.Name == sketch)).ToList());
    }

    /// <summary>
    /// The model sketch a dimension's operand grips on: only a sketch segment that the view's own sketch does not hold.
    /// </summary>
    static string? SketchOf(DdmAttachment operand) =>
        operand.Kind == "sketch_segment" &&
            !ReplicaViewSketch.Holds(operand)
            ? Supplied.Text(operand.Sketch)
            : null;

    /// <summary>The sketches of one reference view that the view does not show.</summary>
    sealed record Unshown(DdmView View, IReadOnlyList<string> Sketches);
}
