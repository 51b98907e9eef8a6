using System.Collections.Generic;
using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Whether SolidWorks put an ordinate, or what it did instead.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="IModelDocExtension.AddOrdinateDimension"/> is one of the calls SolidWorks can
/// answer success while having placed nothing.
/// </para><para>
/// So the call's number is asked first, then the name of the view SolidWorks has
/// active, and its selection only once the number is <c>0</c> and that view is the one named.
/// A dimension already known sitting in the selection means SolidWorks took the press as a
/// pick of that dimension rather than placing the ordinate.
/// </para>
/// </remarks>
internal abstract record OrdinatePlacement
{
    private OrdinatePlacement()
    {
    }

    /// <summary>
    /// The ordinate is in the view, and it is the one this placement added: the selection is not
    /// a dimension the caller already knew.
    /// </summary>
    public sealed record Placed : OrdinatePlacement;

    /// <summary>
    /// SolidWorks refused to place it and named the refusal itself, by its error code.
    /// </summary>
    public sealed record Refused(string Why) : OrdinatePlacement;

    /// <summary>
    /// No new ordinate was placed, or what SolidWorks did could not be read.
    /// </summary>
    public sealed record NotPlaced(string Why) : OrdinatePlacement;

    private const int AllMarks = -1;

    /// <summary>The one-based first select mark the selection reads begin at.</summary>
    private const int FirstSelection = 1;

    /// <summary>Place an ordinate at a sheet point in a view and read what SolidWorks did.</summary>
    public static OrdinatePlacement At(
        IModelDoc2 doc,
        IDrawingDoc drawing,
        string view,
        swAddOrdinateDims_e axis,
        double x,
        double y,
        IReadOnlySet<string> known)
    {
        // known is dereferenced only at the end, yet it is checked here so a null fails before
        // SolidWorks is touched.
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(drawing);
        ArgumentNullException.ThrowIfNull(known);

        // The trailing 0 is the z of the sheet point; a drawing sheet is flat.
        var answer = ComRead.Attempt("IModelDocExtension.AddOrdinateDimension",
            () => doc.Extension.AddOrdinateDimension((int)axis, x, y, 0));
        // An answer that cannot be read says nothing about the view, so it is NotPlaced rather
        // than Refused.
        if (!answer.IsMeasured)
        {
            return new NotPlaced(
                $"AddOrdinateDimension's answer could not be read ({answer.Describe()})");
        }
        // Any nonzero number is SolidWorks naming its own refusal; only 0 goes on to be checked.
        if (answer.Value != 0)
        {
            return new Refused($"AddOrdinateDimension answered {Named(answer.Value)}");
        }

        // A press that SolidWorks takes as a pick can make another view active, so the active view
        // is read before the selection.
        var active = ComRead.Attempt("IDrawingDoc.ActiveDrawingView",
            () => (drawing.ActiveDrawingView as IView)?.GetName2());
        if (!active.IsMeasured || active.Value is not { } activeName)
        {
            return new NotPlaced(
                $"the view SolidWorks left active could not be read ({active.Describe()})");
        }
        // The selection is read only once the active view is the one named; in any other view it
        // would describe the wrong view.
        if (!DrawingViewNames.Answers(activeName, view))
        {
            return new NotPlaced(
                $"SolidWorks took the point as a pick of something in '{activeName}' " +
                $"and placed nothing in '{view}'");
        }

        var selection = ComRead.Attempt("ISelectionMgr.GetSelectedObject6",
            () => SelectedDimensions(doc));
        if (!selection.IsMeasured || selection.Value is not { } picked)
        {
            return new NotPlaced(
                $"the selection SolidWorks left in '{view}' could not be read ({selection.Describe()})");
        }
        // A placed ordinate leaves exactly itself selected; none, or two or more, cannot be told
        // apart from a pick.
        if (picked.Count != 1)
        {
            return new NotPlaced(
                $"SolidWorks answered success but left {picked.Count} dimensions selected in '{view}' " +
                "instead of the one ordinate it places");
        }

        // A selected ordinate the caller already knew means the point was taken as a pick of it.
        var ordinate = picked[0];
        // Placed needs a selected ordinate whose name can be read and is not in known; an unnamed
        // one is NotPlaced too.
        return DrawingViewAnnotations.IsOrdinate(ordinate)
               && DrawingViewAnnotations.NameOf(ordinate) is { } name && !known.Contains(name)
            ? new Placed()
            : new NotPlaced($"SolidWorks took the point as a pick of {DrawingViewAnnotations.NameOf(ordinate) ?? "a dimension"} in '{view}' and placed no new ordinate");
    }

    /// <summary>What is standing in the selection, from the API's own count of it.</summary>
    private static IReadOnlyList<IDisplayDimension> SelectedDimensions(IModelDoc2 doc)
    {
        // No selection manager gives an empty list, which the caller reports as zero dimensions
        // selected.
        if (doc.SelectionManager is not ISelectionMgr manager)
        {
            return [];
        }

        // AllMarks counts the selection across every select mark, not one mark alone.
        var count = manager.GetSelectedObjectCount2(AllMarks);
        // A negative count is taken as an empty selection rather than letting Range throw.
        return Enumerable.Range(FirstSelection, Math.Max(count, 0))
            .Where(index => manager.GetSelectedObjectType3(index, AllMarks) == (int)swSelectType_e.swSelDIMENSIONS)
            .Select(index => manager.GetSelectedObject6(index, AllMarks))
            .OfType<IDisplayDimension>()
            .ToList();
    }

    /// <summary>
    /// Codes outside swCreateOrdDimError_e show as their invariant-culture number, so the reason
    /// always carries a value.
    /// </summary>
    private static string Named(int code) =>
        Enum.IsDefined(typeof(swCreateOrdDimError_e), code)
            ? ((swCreateOrdDimError_e)code).ToString()
            : code.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
