using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;
using System;
using System.Linq;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Helpers shared by the two places a BOM table is inserted (a drawing op against one
/// document, and an edit composed across derived revisions) — kept here so the two extents
/// paths cannot tell different stories about whether a table actually lists anything.
/// </summary>
internal static class DrawingBomEditOps
{
    /// <summary>
    /// Turns <c>InsertBomTable4</c>'s answer — the object plus the two values the value
    /// type can only return by reference — into a result that does not over-claim on a
    /// table that lists nothing. The object is non-null for an empty BOM, and
    /// <c>InsertBomTable4</c> returns no failure code at all in either mode, so inserted
    /// alone says nothing about whether the BOM found any components.
    /// </summary>
    internal static DrawingEditResult DescribeInsertion(
        string viewName, string typeLabel, string? bomName, bool balloonsLinked, int? rowCount)
    {
        // The name is only appended when present, so a blank BOM name never produces an empty
        // quoted pair in the message.
        string what =
            $"inserted a {typeLabel} BOM on '{viewName}'" +
            (string.IsNullOrWhiteSpace(bomName) ? "" : $" as '{bomName}'");

        // Corroborate rather than assume: the count is read straight off the table and we
        // only report success when it is verified to hold something.
        if (!rowCount.HasValue)
        {
            // An unreadable count is reported as incomplete rather than as success, because the
            // inserted table alone proves nothing about its contents.
            return DrawingEditResult.Incomplete(
                what + ", but its row count could not be read, so whether it lists anything " +
                       "is unverified — the table is on the sheet; open it and check before " +
                       "releasing the drawing");
        }

        // Emptiness is judged by BomTableRows, so both insertion paths apply the same rule to the
        // raw row count.
        if (BomTableRows.ListsNoItems(rowCount.Value))
        {
            return DrawingEditResult.Incomplete(
                what + ", but it lists no items — the view references a part, or every " +
                       "component is suppressed or excluded from the BOM in the active " +
                       "configuration. The empty table is on the sheet; delete it before " +
                       "inserting another.");
        }

        // Success is reported only once the row count was read and shows at least one item; the
        // balloon caveat rides along instead of downgrading the result.
        return DrawingEditResult.Ok(
            what + $" — {BomTableRows.ItemCount(rowCount.Value)} item(s)" +
            (balloonsLinked
                ? ""
                : "; balloon text is NOT linked to it, so balloons added later will not " +
                  "follow its item numbers"));
    }

    /// <summary>
    /// The caller's view when they named one, the sheet's first model view otherwise.
    /// Tolerant of a sheet that cannot report its views: the edit then reports that none
    /// was found rather than dying somewhere less useful.
    /// </summary>
    internal static IView? ResolveView(IDrawingDoc drawing, string? viewName)
    {
        try
        {
            // A sheet that is missing or returns no view array yields null, so the caller reports
            // "no view found" instead of failing on a null cast.
            if (drawing.GetCurrentSheet() is not ISheet sheet || sheet.GetViews() is not object[] raw)
            {
                return null;
            }

            var views = raw.OfType<IView>().ToList();

            // With no name given, the first view that references a model wins; a named lookup
            // ignores case and may match a view with no model.
            return string.IsNullOrWhiteSpace(viewName)
                ? views.FirstOrDefault(HasModel)
                : views.FirstOrDefault(v =>
                    string.Equals(ViewName(v), viewName, StringComparison.OrdinalIgnoreCase));
        }
        catch { return null; }
    }

    /// <summary>A view's name, or empty if it cannot be read — never null.</summary>
    internal static string ViewName(IView view)
    {
        // A null or throwing name read becomes empty, so comparisons never see null.
        try { return view.Name ?? ""; } catch { return ""; }
    }

    /// <summary>True when the view references a model by name.</summary>
    private static bool HasModel(IView view)
    {
        try { return !string.IsNullOrWhiteSpace(view.GetReferencedModelName()); }
        catch { return false; }
    }
}
