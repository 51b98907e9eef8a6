/*
 * Turns a list of per-item batch results into one summary sentence. Of sorts the items into
 * changed, already as requested, declared exceptions and other failures, and keeps the exception
 * names. Sentence then reads those counts back with the subject's words from the English table and
 * joins the clauses with semicolons. The text is built only from the record's own fields.
 */
namespace Vellafen.FeatureEngine.Contracts;

/// <summary>
/// The one sentence every batch edit is allowed to answer "what changed?" with —
/// composed from the attempts themselves, so it cannot diverge from them and cannot
/// say anything the per-item lines do not already carry.
/// </summary>
public sealed record BatchSummary(
    BatchSubject Subject,
    int Changed,
    int ChangedInstances,
    int AlreadyAsRequested,
    int Failed,
    int Parts,
    IReadOnlyList<string> LeftUnchanged)
{
    private sealed record Words(string Verb, string Feature, string Features, string Instance, string Instances);

    // What the sentence may name before it says "and N more".
    private const int NamedInTheSentence = 6;

    public static BatchSummary Of(BatchSubject subject, IReadOnlyList<BatchItemResult> items, int parts)
    {
        // Successes that were already as requested are left out here, so they are counted only in
        // their own clause.
        var changed = items.Where(item => item.Success && !item.AlreadyAsRequested).ToList();
        // Declared exceptions are named under LeftUnchanged rather than counted as failed, so no
        // item lands in both.
        var failed = items.Count(item => !item.Success && !BatchItemTally.IsDeclaredException(item));
        return new BatchSummary(
            subject,
            changed.Count,
            changed.Sum(item => item.Instances),
            items.Count(item => item.AlreadyAsRequested),
            failed,
            parts,
            items.Where(BatchItemTally.IsDeclaredException).Select(item => item.TargetName).ToList());
    }

    /// <summary>The sentence the model repeats aloud and the operator sees above the detail.</summary>
    public string Sentence()
    {
        // Subject must be a key of English; any other value makes this indexer throw.
        var words = English[Subject];
        var clauses = new List<string>();
        if (Changed == 0)
        {
            clauses.Add($"No {words.Instances} changed");
        }
        else
        {
            // With 5 holes in 2 features across 3 parts, this reads "Resized 5 holes in 2 hole
            // features across 3 parts". When instances equal features, the "in" phrase is dropped.
            clauses.Add(
                $"{words.Verb} {Count(ChangedInstances, words.Instance, words.Instances)}"
                + (ChangedInstances != Changed
                    ? $" in {Count(Changed, words.Feature, words.Features)}"
                    : "")
                + (Parts > 1 ? $" across {Parts} parts" : ""));
        }

        if (AlreadyAsRequested > 0)
        {
            clauses.Add($"{AlreadyAsRequested} already as requested");
        }

        if (LeftUnchanged.Count > 0)
        {
            clauses.Add(
                $"{LeftUnchanged.Count} left unchanged with nothing this tool can change: {Named(LeftUnchanged)}");
        }

        if (Failed > 0)
        {
            clauses.Add($"{Failed} failed");
        }

        // The first clause is always added, so the result is never just a period.
        return string.Join("; ", clauses) + ".";
    }

    private static string Named(IReadOnlyList<string> names)
    {
        // With 8 names, this lists the first six and then adds "and 2 more".
        return string.Join(", ", names.Take(NamedInTheSentence))
            + (names.Count > NamedInTheSentence ? $" and {names.Count - NamedInTheSentence} more" : "");
    }

    private static string Count(int count, string one, string many)
    {
        // Only exactly 1 takes the singular word, so a count of 0 reads as "0 holes".
        return $"{count} {(count == 1 ? one : many)}";
    }

    private static readonly IReadOnlyDictionary<BatchSubject, Words> English =
        new Dictionary<BatchSubject, Words>
        {
            [BatchSubject.Hole] = new("Resized", "hole feature", "hole features", "hole", "holes"),
            [BatchSubject.Fillet] = new("Updated", "fillet feature", "fillet features", "fillet", "fillets"),
            [BatchSubject.Bend] = new("Updated", "bend feature", "bend features", "bend", "bends"),
            [BatchSubject.Rename] = new("Renamed", "item", "items", "item", "items"),
            [BatchSubject.Configuration] = new(
                "Created", "configuration", "configurations", "configuration", "configurations")
        };
}
