using Vellafen.Drawings.Contracts;
using Vellafen.FeatureEngine;
using Vellafen.FeatureEngine.Base;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Reading and removing the things a drawing can say about a view, and the two queries every one of
/// those readings shares.
/// </summary>
/// <remarks>
/// Whether a note or an annotation is hidden is written once below and every caller takes it. A
/// call that failed reads as visible, so a fact that was not measured does not quietly vanish from
/// a listing.
///
/// The rest is the one reading of a view's dimensions, the pairing between a displayed dimension
/// and the annotation that removes it, and the probes for whether a dimension, an ordinate, the
/// outline, or any annotation exists.
/// </remarks>
public static class DrawingViewAnnotations
{
    private const int HiddenState = 3;
    private const int PrintedState = 1;

    /// <summary>
    /// One dimension, end to end: what SolidWorks calls it, what it measures, its type, and which
    /// annotation removes it.
    /// </summary>
    public readonly record struct Dimension(string Name, double ValueMm, int Type, IAnnotation? Annotation);

    /// <summary>
    /// A failed Visible read falls back to the printed state, so an unread annotation lists as
    /// visible rather than hidden. Null is never hidden.
    /// </summary>
    public static bool IsHidden(IAnnotation? annotation) =>
        annotation is not null && ComRead.Attempt("IAnnotation.Visible", () => annotation.Visible).ValueOr(PrintedState) == HiddenState;

    /// <summary>A note through its annotation — what a note's own <c>Visible</c> property does not say.</summary>
    public static bool IsHidden(INote note) =>
        IsHidden(ComRead.Attempt("INote.GetAnnotation", () => note.GetAnnotation() as IAnnotation).Value);

    /// <summary>
    /// Every dimension a view displays, with what it measures and which annotation removes it.
    /// A dimension that will not answer is left out.
    /// </summary>
    public static List<Dimension> Read(IView view)
    {
        var dimensions = new List<Dimension>();
        try
        {
            if (view.GetDisplayDimensions() is not object[] displayObjs) return dimensions;
            // The index starts at -1 and moves before any skip, so it stays the dimension's
            // position in the full array, including entries that are not display dimensions.
            int index = -1;
            foreach (object obj in displayObjs)
            {
                index++;
                if (obj is not IDisplayDimension display) continue;
                try
                {
                    IDimension? model = display.GetDimension2(0);
                    if (model is null) continue;
                    // The name comes from DimensionIdentity with the view name and array index.
                    // The value is converted from the system value in metres, so 0.0254 gives 25.4
                    // mm.
                    dimensions.Add(new Dimension(DimensionIdentity.Of(model, DrawingViewNames.OrPlaceholder(view), index), UnitConvert.MetersToMm(model.GetSystemValue2("")), display.Type2, display.GetAnnotation() as IAnnotation));
                }
                catch { /* @ref Execution.DrawingViewAnnotations.IsHidden: one dimension that will not answer is left out, and the next answers. */ }
            }
        }
        catch { /* @ref Execution.DrawingViewAnnotations.IsHidden: every fact is optional; an unreadable answer is a smaller one, never a refusal. */ }
        return dimensions;
    }

    /// <summary>
    /// The name of every dimension <paramref name="view"/> displays.
    /// </summary>
    public static HashSet<string> DimensionNames(IView view) =>
        Read(view).Select(dimension => dimension.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Every displayed dimension, in SolidWorks' own order — ordinates included.
    /// </summary>
    public static IReadOnlyList<IDisplayDimension> DisplayDimensions(IView view)
    {
        var dimensions = new List<IDisplayDimension>();
        // This walks the linked list directly and takes no try, so a failing COM call reaches the
        // caller, unlike Read.
        for (IDisplayDimension? display = view.GetFirstDisplayDimension5(); display is not null; display = display.GetNext5())
            dimensions.Add(display);
        return dimensions;
    }

    /// <summary>
    /// The ordinate (baseline) dimensions a view displays — the one place that decides how many
    /// ordinate dimensions a view has.
    /// </summary>
    public static IReadOnlyList<IDisplayDimension> Ordinates(IView view) =>
        DisplayDimensions(view).Where(IsOrdinate).ToList();

    public static int CountOrdinates(IView view) => Ordinates(view).Count;

    public static bool IsOrdinate(IDisplayDimension display) => IsOrdinate((swDimensionType_e)display.Type2);

    public static bool IsOrdinate(swDimensionType_e type) =>
        type is swDimensionType_e.swOrdinateDimension or swDimensionType_e.swHorOrdinateDimension or swDimensionType_e.swVertOrdinateDimension;

    /// <summary>A display dimension's <c>IDimension.FullName</c>, when it can be read.</summary>
    public static string NameOf(IDisplayDimension display) =>
        ComRead.Attempt("IDimension.FullName", () => display.GetDimension2(0)?.FullName).Value;

    /// <summary>
    /// The first dimension a view displays that is not in <paramref name="known"/>.
    /// </summary>
    public static IAnnotation? NewestDimension(IView view, ICollection<string> known) =>
        Read(view).FirstOrDefault(dimension => !known.Contains(dimension.Name)).Annotation;

    /// <summary>
    /// The measurement in millimetres, or null when the annotation is not a dimension that will
    /// answer.
    /// </summary>
    public static double? ValueMm(IAnnotation annotation)
    {
        try
        {
            if (annotation.GetSpecificAnnotation() is not IDisplayDimension display) return null;
            IDimension? model = display.GetDimension2(0);
            return model is null ? null : UnitConvert.MetersToMm(model.GetSystemValue2(""));
        }
        catch { return null; }
    }

    /// <summary>
    /// A view's annotations, walking the linked list until it ends or a COM call fails.
    /// </summary>
    public static IEnumerable<IAnnotation> All(IView view)
    {
        IAnnotation? annotation;
        // The walk stops quietly on the first failed call. The result is whatever came before it,
        // which can be shorter than the real list.
        try { annotation = view.GetFirstAnnotation3(); } catch { yield break; }
        while (annotation is not null)
        {
            yield return annotation;
            try { annotation = annotation.GetNext3(); } catch { yield break; }
        }
    }

    /// <summary>
    /// The name of every annotation a view owns, right now.
    /// </summary>
    public static HashSet<string> AnnotationNames(IView view) => AnnotationNames(view, out _);

    /// <summary>
    /// The names a view owns and the number that could not be named, counted separately.
    /// </summary>
    public static HashSet<string> AnnotationNames(IView view, out int unnamed)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        unnamed = 0;
        foreach (IAnnotation annotation in All(view))
        {
            string? name;
            try { name = annotation.GetName(); } catch { name = null; }
            // A null or empty name goes into the unnamed count and never into the set, so
            // names.Count + unnamed equals the number of annotations walked.
            if (!string.IsNullOrEmpty(name)) names.Add(name);
            else unnamed++;
        }
        return names;
    }

    /// <summary>
    /// The first annotation a view owns whose name is not in <paramref name="known"/> — the one a
    /// creation command has just left behind.
    /// </summary>
    public static IAnnotation? NewestAnnotation(IView view, ICollection<string> known)
    {
        foreach (IAnnotation annotation in All(view))
        {
            string? name;
            try { name = annotation.GetName(); } catch { continue; /* @ref Execution.DrawingViewAnnotations.AnnotationNames.next */ }
            // An unnamed annotation is never returned, because nothing could tell it apart from a
            // known one.
            if (!string.IsNullOrEmpty(name) && !known.Contains(name)) return annotation;
        }
        return null;
    }

    /// <summary>A view's sketch outline, or null when there is no real geometry to answer with.</summary>
    public static double[]? Outline(IView view) =>
        RectGeometry.TryReadViewOutline(view, out double[] outline, out _) ? outline : null;

    /// <summary>
    /// Deletes a drawing annotation and verifies by re-enumerating the view's annotations by name.
    /// Returns null on success, or why it did not succeed.
    /// </summary>
    public static string Remove(IModelDoc2 drawingModelDoc, IView view, IAnnotation? annotation)
    {
        if (annotation is null) return "its annotation could not be read, so it could not be deleted";
        // The name is read before deletion, because the annotation object cannot be asked
        // afterwards. The check after deletion looks up the view by that name.
        return Remove(drawingModelDoc, annotation, ComRead.Attempt("IAnnotation.GetName", () => annotation.GetName()), named => ComRead.Attempt("IView.GetFirstAnnotation3", () => Lists(view, named)));
    }

    /// <summary>
    /// Deletes an annotation and verifies by re-asking whether the owner still lists it, given the
    /// annotation's name and a lookup rather than the owning COM object.
    /// </summary>
    /// <remarks>
    /// A failed read-back ends in a message saying what could not be read rather than in a verdict.
    /// </remarks>
    public static string? Remove(IModelDoc2 drawingModelDoc, IAnnotation annotation, ComRead<string> name, Func<string, ComRead<bool>> stillListed)
    {
        ComRead<bool> selected = Delete(drawingModelDoc, annotation);
        // A failed select or delete stops here with the reason, and no name lookup is tried.
        if (!selected.ValueOr(false)) return $"SolidWorks did not delete it ({selected.Source}: {selected.WhyFalse()})";
        string named = Supplied.Text(name.Value);
        if (named is null) return "its name could not be read (" + name.Describe() + "), so whether the view still lists it could not be read back";
        ComRead<bool> gone = stillListed(named);
        // A lookup that failed is reported as unknown. It does not count as proof that the
        // annotation is gone.
        if (!gone.IsMeasured) return "whether the view still lists it could not be read back (" + gone.Describe() + ")";
        // Null means success: the delete was reported and the name is no longer listed.
        return gone.Value ? "SolidWorks still lists it in the view after deleting it" : null;
    }

    public static ComRead<bool> Delete(IModelDoc2 drawingModelDoc, IAnnotation annotation)
    {
        // Select3 with false replaces the current selection rather than adding to it, so
        // DeleteSelection2 removes only this annotation and its children.
        ComRead<bool> selected = ComRead.Attempt("IAnnotation.Select3", () => annotation.Select3(false, null));
        if (!selected.ValueOr(false)) return selected;
        return ComRead.Attempt("IModelDocExtension.DeleteSelection2", () => drawingModelDoc.Extension.DeleteSelection2((int)swDeleteSelectionOptions_e.swDelete_Children));
    }

    private static bool Lists(IView view, string name)
    {
        // The comparison is ordinal and case-sensitive, unlike the case-insensitive name sets
        // above. Exceptions here are caught by the ComRead around the caller.
        for (IAnnotation? annotation = view.GetFirstAnnotation3(); annotation is not null; annotation = annotation.GetNext3())
            if (string.Equals(annotation.GetName(), name, StringComparison.Ordinal)) return true;
        return false;
    }
}
