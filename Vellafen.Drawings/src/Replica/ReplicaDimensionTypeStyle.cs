namespace Vellafen.Drawings.Replica;

using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Model;

/// <summary>
/// The dimension types of the reference document, held on the replica's document.
/// </summary>
internal static class ReplicaDimensionTypeStyle
{
    /// <summary>What the log names it by.</summary>
    public const string Element = "dimension types";

    /// <summary>How many mismatches are shown in the log line.</summary>
    private const int ShownMismatches = 3;

    /// <summary>Holds the reference document's dimension types on the replica's document and records the verified preferences in <paramref name="held"/>.</summary>
    public static void Hold(ReplicaContext context, DocumentStyle held)
    {
        // A null hold means there is nothing to carry over, and nothing is logged or recorded.
        DimensionTypeHold? hold = DimensionTypeStyle.Hold(context.Doc, ReplicaStyle.StyleOf(context.Reference.Document));
        if (hold == null)
        {
            return;
        }

        // Only preferences the hold verified are copied into the held style, so unverified ones
        // never reach it.
        foreach (string preference in hold.Report.VerifiedPreferences)
        {
            held.Preferences[preference] = hold.Written.Preferences[preference];
        }

        if (hold.Held)
        {
            context.Log.Done("sheet", Element, hold.Describe());
        }
        else
        {
            // At most three mismatches are listed, keeping the log line short.
            context.Log.Approximate("sheet", Element, $"{hold.Describe()}; {string.Join("; ", hold.Report.Mismatches.Take(ShownMismatches))}");
        }
    }
}
