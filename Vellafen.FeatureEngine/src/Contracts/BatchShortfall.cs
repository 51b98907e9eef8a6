namespace Vellafen.FeatureEngine.Contracts;

/// <summary>
/// What a batch that partly landed proves happened — the model is the ground truth, so
/// the sentence is composed from the per-item count readings the host actually made and
/// holds only when the host answered for every item.
/// </summary>
/// <param name="Landed">Items the host confirmed landed in the model.</param>
/// <param name="Requested">Every item the request named.</param>
/// <param name="Unconfirmed">Items the host could not confirm as landed.</param>
/// <param name="NeverMade">Items the host reports were never made.</param>
public sealed record BatchShortfall(
    int Landed,
    int Requested,
    IReadOnlyList<string> Unconfirmed,
    int NeverMade)
{
    /// <summary>
    /// The shortfall the newest verification readings prove, or null when none is proven.
    /// The one shape proven end to end is the host answering for every item; anything else
    /// stays silent rather than reporting a half-told tally.
    /// </summary>
    public static BatchShortfall? Of(IReadOnlyList<VerificationEvidence> newest)
    {
        // Readings tied to one named item; the rest may carry a whole-batch count instead.
        var perItem = newest.Where(reading => reading.BatchItem is not null).ToList();
        var wholeBatch = newest.Select(reading => reading.BatchCount).OfType<BatchCount>().ToList();
        // Per-item readings and whole-batch counts can each claim the size; the larger wins, so 3
        // item readings beside a count of 5 requested gives 5.
        var requested = Math.Max(perItem.Count, wholeBatch.Sum(count => count.Requested));
        // A single item has no partial outcome to report, so zero or one requested yields null;
        // per-item readings that do not cover every requested item leave the tally half-told.
        if (requested < 2 || (perItem.Count > 0 && perItem.Count < requested))
        {
            return null;
        }

        // Per-item matches outrank whole-batch counts; the summed Made counts are used only when
        // no item was read individually.
        var landed = perItem.Count > 0
            ? perItem.Count(reading => reading.MatchesExpected)
            : wholeBatch.Sum(count => count.Made);
        // Nothing landed or everything landed is not a shortfall, so only 1..requested-1 landed
        // produces a result.
        if (landed == 0 || landed >= requested)
        {
            return null;
        }

        // An unattributed reading that contradicts the request means the tally may be incomplete,
        // so nothing is reported.
        if (newest.Any(reading => reading.BatchItem is null && reading.BatchCount is null && reading.ContradictsExpected))
        {
            return null;
        }

        return new BatchShortfall(
            landed,
            requested,
            perItem.Where(reading => !reading.MatchesExpected)
                .Select(reading => reading.BatchItem!)
                .OfType<string>()
                .ToList(),
            wholeBatch.Sum(count => count.Missing));
    }

    /// <summary>The bounded result text shown to the model as both clauses.</summary>
    public string ForTheModel()
    {
        // The closing clause always appears, so the model keeps landed items even when no names or
        // never-made count follow.
        return
            $"The host checked every item: {Landed} of {Requested} landed as requested."
            + (Unconfirmed.Count > 0
                ? " Not confirmed: " + string.Join(", ", Unconfirmed) + "."
                : "")
            + (NeverMade > 0 ? $" Never made: {NeverMade}." : "")
            + " The items that landed are landed — repair or report only the ones named here, and do not undo the batch.";
    }

}
