/*
 * Builds a question rubric for one sheet of a drawing document model. Marks (V1…, D1…, N1) locate
 * views, dimensions and the notes region by box, and each item asks a yes/no question about a mark
 * or the whole sheet. Build gets its view marks from ViewMarks, which uses ViewBox to drop views
 * without a usable box. It then adds front, per-view, dimension, notes and sheet-wide items in
 * that order. Item ids embed mark ids, and items with ExpectedYes false expect "no" as the answer.
 */
using System.Globalization;
using Vellafen.Drawings.Contracts.Critique;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Reference.Ddm;
namespace Vellafen.Drawings.Qa.Critique;
public sealed record CritiqueRubric(IReadOnlyList<CritiqueMark> Marks, IReadOnlyList<CritiqueItem> Items, string Sheet)
{
    /// <summary>
    /// These limits bound how many dimensions and views get items, so a busy sheet still gives a
    /// rubric of limited size.
    /// </summary>
    public const int MaxDimensionItems = 24;
    public const int MaxViewItems = 8;

    public static CritiqueRubric Build(DrawingDocumentModel ddm, string? sheetId = null)
    {
        ArgumentNullException.ThrowIfNull(ddm);
        // With no sheet id the first sheet is used; if there are no sheets, only entities whose
        // Sheet equals the empty string are picked up.
        string sheet = sheetId ?? ddm.Sheets.FirstOrDefault()?.Id ?? "";
        var marks = new List<CritiqueMark>();
        var items = new List<CritiqueItem>();
        var views = ddm.Views.Where(v => v.Sheet == sheet).ToList();
        var view_marks = ViewMarks(ddm, sheet);
        // Maps view name to mark id; if two views share a name, the last mark wins and items for
        // both point at it.
        var view_name_by_mark = view_marks.GroupBy(m => m.View.Name, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Last().Mark.Id, StringComparer.Ordinal);
        marks.AddRange(view_marks.Select(m => m.Mark));
        // Only the first front-role view is checked, and it gets an item only if it has a mark,
        // that is, a usable box.
        var front = views.FirstOrDefault(x => DdmViewRoles.RoleOf(x, ddm) == "front");
        if (front is not null && view_name_by_mark.TryGetValue(front.Name, out string? front_mark))
            items.Add(new CritiqueItem { Id = "front.descriptive", Kind = "front.descriptive", Mark = front_mark, View = front.Name,
                Question = $"Is {front_mark}, the front view, the most descriptive orientation of this part (the view a drafter would choose as the front)?" });
        // Take runs before the mark check, so views without a box still use up the eight slots.
        foreach (DdmView view in views.Take(MaxViewItems))
        {
            if (!view_name_by_mark.TryGetValue(view.Name, out string? mark))
                continue;
            string role = DdmViewRoles.RoleOf(view, ddm);
            // Isometric views get no redundancy question; every marked view gets a clutter
            // question, and section views also get a placement question.
            if (role != "isometric")
                items.Add(new CritiqueItem { Id = $"view.redundant.{mark}", Kind = "view.redundant", Mark = mark, View = view.Name, ExpectedYes = false,
                    Question = $"Does {mark} ({role}) show nothing that another view does not already show, so that it could be removed without losing information?" });
            items.Add(new CritiqueItem { Id = $"view.cluttered.{mark}", Kind = "view.cluttered", Mark = mark, View = view.Name, ExpectedYes = false,
                Question = $"Is {mark} ({role}) cluttered, with dimensions or notes crowding or crossing each other?" });
            if (role == "section")
                items.Add(new CritiqueItem { Id = $"section.placement.{mark}", Kind = "section.placement", Mark = mark, View = view.Name,
                    Question = $"Is {mark}, the section view, placed and oriented as its cutting-line arrows indicate?" });
        }
        // Dimension marks count only dimensions that have a text box of four or more values, so
        // the numbering D1, D2… has no gaps.
        int i = 0;
        foreach (DdmDimension dim in ddm.Dimensions.Where(x => x.Sheet == sheet && x.TextBoxM is { Length: >= 4 }).Take(MaxDimensionItems))
        {
            i++;
            string mark = $"D{i}";
            marks.Add(new CritiqueMark { Id = mark, Kind = "dimension", Name = DdmDimensionText.Rendered(dim) ?? dim.Id, BoxM = dim.TextBoxM });
            // The label prefers the numeric value in invariant format with at most two decimals:
            // 12.5 stays 12.5, 12.0 becomes 12 and 3.14159 becomes 3.14. Without a value it falls
            // back to the rendered text, then to empty.
            string label = dim.Value?.ToString("0.##", CultureInfo.InvariantCulture) ?? DdmDimensionText.Rendered(dim) ?? "";
            items.Add(new CritiqueItem { Id = $"dimension.side.{mark}", Kind = "dimension.side", Mark = mark, View = dim.View, Entity = dim.Id,
                Question = $"Is dimension {mark} ({label}) placed on a sensible side of the view, outside the geometry, where a drafter would put it?" });
            items.Add(new CritiqueItem { Id = $"dimension.legible.{mark}", Kind = "dimension.legible", Mark = mark, View = dim.View, Entity = dim.Id,
                Question = $"Is dimension {mark} ({label}) legible, with its text clear of lines and other text?" });
        }
        // Notes with FormatOwned true are left out; a null flag counts as not owned, so those
        // notes stay in.
        var notes = ddm.Notes.Where(x => x.Sheet == sheet && x.FormatOwned != true && x.ExtentM is { Length: >= 4 }).ToList();
        if (notes.Count > 0)
        {
            // One box spans all notes: minimum of the first two extent values, maximum of the last
            // two. For example, [0,0,1,1] and [2,2,3,3] give [0,0,3,3].
            double[] region = [notes.Min(n => n.ExtentM![0]), notes.Min(n => n.ExtentM![1]), notes.Max(n => n.ExtentM![2]), notes.Max(n => n.ExtentM![3])];
            marks.Add(new CritiqueMark { Id = "N1", Kind = "notes", Name = $"{notes.Count} note(s)", BoxM = region });
            items.Add(new CritiqueItem { Id = "notes.readable", Kind = "notes.readable", Mark = "N1",
                Question = "Are the notes at N1 readable and clear of the views and the title block?" });
        }
        // The sheet-balance question is always added, even when the sheet yields no marks at all.
        items.Add(new CritiqueItem { Id = "sheet.balanced", Kind = "sheet.balanced",
            Question = "Is the sheet balanced, with the views filling the drawable area without crowding one corner or leaving most of the sheet empty?" });
        return new CritiqueRubric(marks, items, sheet);
    }

    /// <summary>
    /// View marks are numbered from the list's own count, so only views with a box use up a number.
    /// Build relies on this order to map names to marks.
    /// </summary>
    public static IReadOnlyList<(CritiqueMark Mark, DdmView View)> ViewMarks(DrawingDocumentModel ddm, string sheet)
    {
        ArgumentNullException.ThrowIfNull(ddm);
        var view_marks = new List<(CritiqueMark, DdmView)>();
        foreach (DdmView view in ddm.Views.Where(v => v.Sheet == sheet))
        {
            double[]? box = ViewBox(view);
            if (box is null)
                continue;
            var mark = new CritiqueMark { Id = $"V{view_marks.Count + 1}", Kind = "view", Name = $"{DdmViewRoles.RoleOf(view, ddm)} view ({view.Name})", BoxM = box };
            view_marks.Add((mark, view));
        }
        return view_marks;
    }

    public static double[]? ViewBox(DdmView view)
    {
        ArgumentNullException.ThrowIfNull(view);
        // Prefers the decoded polylines' sheet bounding box when it has four values; otherwise it
        // uses the view outline, and it returns null if neither has four values.
        double[]? box = view.Polylines is { Decoded: true, BboxSheetM: { Length: >= 4 } poly } ? poly : view.OutlineM;
        return box is { Length: >= 4 } ? box : null;
    }
}
