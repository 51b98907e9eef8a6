using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

internal static class StatedThreadCallouts
{
    /// <summary>
    /// Deletes, from <paramref name="drawingModelDoc"/>, every cosmetic thread callout that
    /// repeats a hole callout, in every one of <paramref name="views"/>, and returns how many
    /// were removed.
    /// </summary>
    public static int RemoveWhereAHoleCalloutStatesThem(
        IModelDoc2 drawingModelDoc,
        IEnumerable<IView> views,
        List<string> warnings) =>
        views.Sum(view => RemoveIn(drawingModelDoc, view, warnings));

    /// <summary>
    /// Deletes the cosmetic thread callouts that repeat hole callouts, in the sheet views
    /// whose callout sources answer to <paramref name="calledOutView"/>.
    /// </summary>
    public static int RemoveWhereTheCalloutInStatesThem(
        IModelDoc2 drawingModelDoc,
        string calledOutView,
        IEnumerable<IView> sheetViews,
        List<string> warnings) =>
        RemoveWhereAHoleCalloutStatesThem(
            drawingModelDoc,
            sheetViews.Where(view => CalloutSources(view).Any(source =>
                DrawingViewNames.Answers(DrawingViewNames.OrEmpty(source), calledOutView))),
            warnings);

    /// <remarks>
    /// The hole callouts are collected from the view and from the base views whose
    /// features it displays (<see cref="CalloutSources"/>).
    /// </remarks>
    private static int RemoveIn(
        IModelDoc2 drawingModelDoc,
        IView view,
        List<string> warnings)
    {
        // Texts that could not be read stay in the list as null entries.
        var holeCallouts = CalloutSources(view).SelectMany(HoleCalloutTexts).ToList();

        // Without any hole callout nothing can repeat one, so the thread list is not read and no
        // warning is raised.
        if (holeCallouts.Count == 0)
            return 0;

        var threadCallouts = ThreadCalloutsIn(view, warnings);

        // The reason was already added to the warnings when the list was built.
        if (threadCallouts is null)
            return 0;

        var repeating = threadCallouts
            .Where(callout => ThreadDesignation.IsStatedByAny(callout.Text, holeCallouts))
            .ToList();

        if (repeating.Count == 0)
            return 0;

        // The view's note names before the deletion are the witness that a callout
        // printed, so its absence afterwards confirms the delete.
        var printedBefore = ComRead.Attempt("IView.GetNotes", () => NoteNames(view));

        // Each removal is confirmed on its own; the count includes only confirmed ones, and every
        // unconfirmed one adds its own warning.
        return repeating.Count(callout => Removed(
            drawingModelDoc, view, callout, printedBefore, warnings));
    }

    /// <summary>
    /// The view, its base view, and the views beneath those, in order along the chain of
    /// <c>GetBaseView</c>, keeping each view (by name) once. A base view is reached only
    /// through a view that displays its features (<see cref="ShowsItsBaseViewsFeatures"/>);
    /// a base view that cannot be read ends the chain.
    /// </summary>
    private static IEnumerable<IView> CalloutSources(IView view)
    {
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The name check in the condition stops the walk at the first repeated view name (compared
        // ignoring case), so a cycle of base views cannot loop forever; a view with no name still
        // yields once, under the empty name.
        for (var current = view;
             current is not null && visited.Add(DrawingViewNames.OrEmpty(current));
             current = ShowsItsBaseViewsFeatures(current) ? BaseViewOf(current) : null)
            yield return current;
    }

    /// <summary>
    /// A failed read gives null, which ends the chain in the loop above.
    /// </summary>
    private static IView? BaseViewOf(IView view) =>
        ComRead.Attempt("IView.GetBaseView", () => view.GetBaseView() as IView).Value;

    /// <summary>
    /// Whether the view displays the features its base view carries: a section
    /// (<c>swDrawingSectionView</c>) or detail (<c>swDrawingDetailView</c>) view. Any other
    /// view, or one whose type cannot be read, is not followed to its base.
    /// </summary>
    private static bool ShowsItsBaseViewsFeatures(IView view) =>
        ComRead.Attempt("IView.Type", () => view.Type).OrNull() is
            (int)swDrawingViewTypes_e.swDrawingSectionView or
            (int)swDrawingViewTypes_e.swDrawingDetailView;

    private static List<ThreadCallout>? ThreadCalloutsIn(
        IView view,
        List<string> warnings)
    {
        var count = ComRead.Attempt("IView.GetCThreadCount", () => view.GetCThreadCount());

        // Only a count that was actually read as zero means no threads; an unread count falls
        // through to the warning below instead of passing as empty.
        if (count.IsMeasured && count.Value == 0)
            return [];

        // When the count could not be read, its source and reason are carried into an unread list
        // so the warning names the call that failed.
        var threads = count.IsMeasured
            ? ComRead.Attempt("IView.GetCThreads", () => view.GetCThreads() as object[])
            : ComRead<object[]>.Unread(count.Source, count.Describe());

        if (threads.Value is { } values)
            return values.OfType<ICThread>().Select(CalloutOf).OfType<ThreadCallout>().ToList();

        warnings.Add(
            $"{DrawingViewNames.OrPlaceholder(view)}: its cosmetic threads could not be listed " +
            $"({threads.Describe()}), so a thread callout that repeats a hole callout may still print twice");
        // Null, unlike an empty list, tells the caller the threads could not be listed at all; the
        // caller then removes nothing in this view.
        return null;
    }

    private static ThreadCallout? CalloutOf(ICThread thread)
    {
        // A thread with no callout note, or one whose note cannot be read, yields no callout.
        var note = ComRead.Attempt("ICThread.ThreadCallout", () => thread.ThreadCallout).Value;

        if (note is null)
            return null;

        var text = ComRead.Attempt("INote.GetText", () => note.GetText()).Value;
        var annotation = ComRead.Attempt("INote.GetAnnotation", () => note.GetAnnotation() as IAnnotation).Value;

        // A callout without text cannot be matched against a hole callout, and one without an
        // annotation cannot be deleted, so either one is skipped.
        return text is { Length: > 0 } && annotation is not null
            ? new ThreadCallout(text, ComRead.Attempt("IAnnotation.GetName", () => annotation.GetName()), annotation)
            : null;
    }

    private readonly record struct ThreadCallout(
        string Text, ComRead<string?> Name, IAnnotation Annotation);

    // A removal counts only once it is confirmed; otherwise the callout may still print
    // twice, and that is reported.
    private static bool Removed(
        IModelDoc2 drawingModelDoc,
        IView view,
        ThreadCallout callout,
        ComRead<HashSet<string>?> printedBefore,
        List<string> warnings)
    {
        var unconfirmed = WhyNotConfirmedRemoved(drawingModelDoc, view, callout, printedBefore);

        if (unconfirmed is null)
            return true;

        warnings.Add(
            $"{DrawingViewNames.OrPlaceholder(view)}: the thread callout " +
            $"\"{DrawingText.Quote(callout.Text)}\" repeats a hole callout and was not " +
            $"confirmed removed ({unconfirmed}), so it may still print twice");

        return false;
    }

    private static string? WhyNotConfirmedRemoved(
        IModelDoc2 drawingModelDoc,
        IView view,
        ThreadCallout callout,
        ComRead<HashSet<string>?> printedBefore)
    {
        // The callback re-reads the view's notes after the delete and reports whether the name is
        // still present; a failed re-read comes back as a failed read, not as absence.
        var unresolved = DrawingViewAnnotations.Remove(
            drawingModelDoc, callout.Annotation, callout.Name,
            named => ComRead.Attempt("IView.GetNotes", () => NoteNames(view).Contains(named)));

        if (unresolved is not null)
            return unresolved;

        // Absence after the delete proves removal only when the name was present before, so a
        // callout that was never listed is not counted as removed.
        if (printedBefore.Value is { } before)
            return before.Contains(callout.Name.Require())
                ? null
                : "the view did not list it among its notes before the delete, " +
                  "so its absence after proves nothing";

        return "the notes the view printed before the delete could not be read (" +
               $"{printedBefore.Describe()})";
    }

    // The annotation names of the notes the view lists.
    private static HashSet<string> NoteNames(IView view) =>
        (view.GetNotes() as object[] ?? [])
            .OfType<INote>()
            .Select(note => (note.GetAnnotation() as IAnnotation)?.GetName())
            .OfType<string>()
            .ToHashSet(StringComparer.Ordinal);

    /// <remarks>
    /// A dimension whose hole-callout flag cannot be read is not taken for a hole callout.
    /// </remarks>
    private static List<string> HoleCalloutTexts(IView view) =>
        (ComRead.Attempt("IView.GetDisplayDimensions", () => view.GetDisplayDimensions() as object[]).Value ?? [])
        .OfType<IDisplayDimension>()
        .Where(dimension => ComRead.Attempt("IDisplayDimension.IsHoleCallout", () => dimension.IsHoleCallout()).ValueOr(false))
        .Select(TextOf)
        .ToList();

    // The annotation's rendered text, falling back to the dimension's own text.
    private static string? TextOf(IDisplayDimension dimension) =>
        AnnotationTextBoxReader.DisplayText(
            ComRead.Attempt("IDisplayDimension.GetAnnotation", () => dimension.GetAnnotation() as IAnnotation).Value)
            ?? ComRead.Attempt("IDisplayDimension.GetText", () => dimension.GetText(0)).Value;
}
