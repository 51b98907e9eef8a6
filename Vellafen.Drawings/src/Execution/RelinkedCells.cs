using Vellafen.Drawings.Contracts;
using Vellafen.FeatureEngine.Base;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Confirms pending links once the drawing has been rebuilt, and says which took and which
/// did not.
/// </summary>
internal static class RelinkedCells
{
    /// <summary>
    /// What the rebuild's warning says about cells that were re-pointed.
    /// </summary>
    private const string UntilTheNextRebuild = "those cells may show their old text until the next rebuild";

    /// <summary>
    /// Reads <paramref name="pending"/> back after a rebuild, and says which links were
    /// confirmed and which could not be.
    /// </summary>
    public static (List<string> Confirmed, List<string> Problems) Confirm(
        IModelDoc2 doc, IReadOnlyList<PendingLink> pending, string after, List<string> warnings)
    {
        var confirmed = new List<string>();
        var problems = new List<string>();

        // With nothing pending, the rebuild is skipped entirely.
        if (pending.Count == 0)
        {
            return (confirmed, problems);
        }

        // The rebuild must run before any check, because links are judged only on what is read
        // back after it.
        DrawingRebuild.After(doc, after, UntilTheNextRebuild, warnings);

        foreach (var entry in pending)
        {
            var problem = ProblemOf(entry);
            if (problem is not null)
            {
                problems.Add(problem);
            }
            else
            {
                confirmed.Add(entry.Description);
            }
        }

        return (confirmed, problems);
    }

    private static string? ProblemOf(PendingLink entry)
    {
        try
        {
            return entry.Problem();
        }
        catch (Exception ex) when (!ComConnectionLost.Describes(ex))
        {
            return $"{entry.Description} ({ex.GetType().Name}: {ex.Message})";
        }
    }
}
