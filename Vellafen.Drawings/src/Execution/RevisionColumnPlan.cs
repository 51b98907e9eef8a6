using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution;

/// <summary>One move on a revision table's columns: where one was and where it belongs.</summary>
internal sealed record RevisionColumnStep(
    RevisionColumnAction Action, int Index, int Destination, string Kind);

/// <summary>What a revision table's columns are to end up being, as SOLIDWORKS moves and retypes.</summary>
/// <remarks>
/// A SOLIDWORKS revision table holds exactly five column kinds: zone, revision, description,
/// date and approved. A reference whose columns are not all of these cannot be reproduced.
/// </remarks>
internal static class RevisionColumnPlan
{
    private static readonly IReadOnlyList<string> KindsARevisionTableHolds =
    [
        "swRevisionTableColumnType_Zone",
        "swRevisionTableColumnType_Revision",
        "swRevisionTableColumnType_Description",
        "swRevisionTableColumnType_Date",
        "swRevisionTableColumnType_Approved",
    ];

    /// <summary>Why a table's column kinds cannot be what its titles were, or null if they can.</summary>
    public static string? Unreproducible(RevisionTablePlan recipe)
    {
        if (recipe.Form is not { } form)
            return
                "the reference's title row and the kind of each of its columns were not recorded";
        if (!form.Fits(recipe.Columns))
            return
                $"the reference's {recipe.Columns.Count} column title(s) and {form.ColumnKinds.Count} column kind(s) do not pair up";
        // Pairs each kind with the title at the same index; Fits has already checked the two line
        // up.
        var held = form.ColumnKinds.Select((kind, index)
                => (Kind: kind, Title: recipe.Columns[index]))
            .FirstOrDefault(column => !KindsARevisionTableHolds.Contains(
                column.Kind, StringComparer.Ordinal));
        // A default tuple has a null Kind, meaning every column's kind is one a revision table
        // holds.
        return held.Kind is null
            ? null
            : $"its column '{held.Title}' is not one of the zone, revision, description, " +
              "date and approved columns a SolidWorks revision table holds";
    }

    /// <summary>The kind moves taking <paramref name="current"/> to <paramref name="wanted"/>.</summary>
    /// <remarks>Surplus columns are deleted first, rightmost first; then each wanted column is
    /// moved into place, or inserted where the table has no column of that kind left.</remarks>
    public static IReadOnlyList<RevisionColumnStep> Resolve(
        IReadOnlyList<string> current, IReadOnlyList<string> wanted)
    {
        var steps = new List<RevisionColumnStep>();
        var kinds = current.ToList();
        // Walking right to left keeps the lower indices valid after each RemoveAt.
        for (var index = kinds.Count - 1; index >= 0; index--)
        {
            var kind = kinds[index];
            // Keeps the leftmost copies a wanted list asks for: current [Rev, Rev, Date] against
            // wanted [Rev] deletes Date at 2, then Rev at 1.
            var earlier = kinds.Take(index).Count(other => other == kind);
            var asked = wanted.Count(other => other == kind);
            if (earlier >= asked)
            {
                steps.Add(new RevisionColumnStep(
                    RevisionColumnAction.Delete, Index: index, Destination: index,
                    Kind: kind));
                kinds.RemoveAt(index);
            }
        }

        for (var target = 0; target < wanted.Count; target++)
        {
            // Searches from target only, so columns already placed to its left are never taken
            // again.
            var from = kinds.FindIndex(target, kind => kind == wanted[target]);
            if (from == target) continue;
            if (from < 0)
            {
                // No column of this kind is left to move, so one is inserted in its place.
                steps.Add(new RevisionColumnStep(
                    RevisionColumnAction.Insert, Index: target, Destination: target,
                    Kind: wanted[target]));
                kinds.Insert(target, wanted[target]);
            }
            else
            {
                steps.Add(new RevisionColumnStep(
                    RevisionColumnAction.Move, Index: from, Destination: target,
                    Kind: wanted[target]));
                kinds.RemoveAt(from);
                // Replays the move on the working list so later indices match the table after this
                // step.
                kinds.Insert(target, wanted[target]);
            }
        }

        return steps;
    }
}
