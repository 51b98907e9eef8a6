/*
 * Adds one "dimensions" replica element for each reference sheet that has dimensions. When that
 * element runs, it groups the sheet's reference dimensions by view and counts the display
 * dimensions that each matching replica view shows. A view is short when it has no replica view or
 * shows fewer dimensions than the reference. Views that could not be read are gathered into one
 * note. The result is logged as done only when nothing is short.
 */
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Replica;

/// <summary>
/// How many of the reference's dimensions on one sheet the replica's views hold once the
/// dimension elements have run: each reference view's dimensions against the display dimensions
/// its replica view now shows.
/// </summary>
internal static class ReplicaCoverage
{
    private const string Phase = "dimensions";
    private const string Separator = "; ";

    public static IEnumerable<ReplicaElement> Elements(DrawingDocumentModel reference, DdmSheet sheet)
    {
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(sheet);
        // A sheet whose reference has no dimensions has nothing to cover.
        if (!reference.Dimensions.Any(dimension => string.Equals(dimension.Sheet, sheet.Id, StringComparison.OrdinalIgnoreCase)))
            yield break;
        yield return new ReplicaElement(Phase, $"dimension coverage of '{sheet.Id}'", context => Build(context, reference, sheet), 1);
    }

    private static void Build(ReplicaContext context, DrawingDocumentModel reference, DdmSheet sheet)
    {
        string element = $"dimension coverage of '{sheet.Id}'";
        List<string> short_ = [];
        List<string> unread = [];
        int wanted = 0, held = 0;
        // Views are grouped case-insensitively, and every group counts toward wanted, including
        // those with no replica view or an unread replica view.
        foreach (var group in reference.Dimensions
                     .Where(dimension => string.Equals(dimension.Sheet, sheet.Id, StringComparison.OrdinalIgnoreCase))
                     .GroupBy(dimension => dimension.View, StringComparer.OrdinalIgnoreCase))
        {
            int expected = group.Count();
            wanted += expected;
            if (context.ViewFor(group.Key) is not { } view)
            {
                short_.Add($"'{group.Key}' has no replica view for its {expected} dimension(s)");
                continue;
            }

            var displays = ComRead.Attempt("IView.GetDisplayDimensions", () => view.GetDisplayDimensions() as object[] ?? []);
            if (!displays.IsMeasured)
            {
                unread.Add($"'{group.Key}' ({displays.Describe()})");
                continue;
            }

            int drawn = (displays.Value ?? []).OfType<IDisplayDimension>().Count();
            // Held is capped at each view's expected count, so extra dimensions in one view never
            // make up for a shortfall in another. For example, a view that wants 4 and shows 6
            // adds 4, and a view that wants 3 and shows 1 adds 1 and is reported short.
            held += Math.Min(drawn, expected);
            if (drawn < expected)
                short_.Add($"'{group.Key}' shows {drawn} of its {expected} dimension(s)");
        }

        // All unread views are joined into a single short entry, so they alone are enough to log
        // the sheet as missed.
        if (unread.Count > 0)
            short_.Add("the dimensions of " + string.Join(", ", unread) + " could not be read");
        if (short_.Count == 0)
            context.Log.Done(Phase, element, $"the replica shows all {wanted} of the reference's dimension(s) on the sheet");
        else
            context.Log.Missed(Phase, element, $"{held} of {wanted} dimension(s) are shown: {string.Join(Separator, short_)}");
    }
}
