namespace Vellafen.Drawings.Execution.Toolbox.Query;

using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Drafting;
using Vellafen.Drawings.Qa.Gates;

/// <summary>
/// One line per view in scope — type, orientation, scale, anchor, box and parent view, plus how many hidden
/// components, notes and dimensions it has.
/// </summary>
internal static class ViewsTopic
{
    /// <summary>
    /// Only views passing the scope's view filter are listed.
    /// </summary>
    public static IEnumerable<QueryItem> Items(QueryScope scope) => scope.Ddm.Views.Where(view => scope.InView(view.Name)).Select(view => Item(scope, view));

    /// <summary>
    /// Notes and dimensions are counted over the whole drawing and matched by sheet and view name.
    /// </summary>
    static QueryItem Item(QueryScope scope, DdmView view) => scope.OnSheet(new(QueryItemKinds.View, scope.Handles.Of(view)), view.Sheet)
        .With("type", QueryText.Token(view.Type))
        .With("orientation", QueryText.Name(view.OrientationName))
        .With("scale", view.ScaleDecimal is { } scale ? Drafting.ScaleSheetSolver.Ratio(scale) : QueryText.Unread)
        .With("sheetScale", QueryText.Flag(view.UseSheetScale))
        .With("anchor", QueryText.Point(view.PositionM))
        .With("box", QueryText.Box(ViewGeometry.GeometryBox(view)))
        /* The base view, or for a detail view the view it details. */
        .With("parent", QueryText.Name(view.BaseViewName ?? view.DetailSubject?.ParentView))
        .With("hidden", QueryText.Count(view.HiddenComponents.Count))
        .With("notes", QueryText.Count(scope.Ddm.Notes.Count(note => Owns(view, note.Sheet, note.OwnerView))))
        .With("dims", QueryText.Count(scope.Ddm.Dimensions.Count(dimension => Owns(view, dimension.Sheet, dimension.View))))
        .As(view.Type);

    /* A note or dimension belongs to a view when it sits on the view's sheet and names the view as its owner. */
    static bool Owns(DdmView view, string sheet, string owner) => sheet == view.Sheet && owner == view.Name;
}
