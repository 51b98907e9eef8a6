/*
 * Combines yes/no answers from several critique runs into one verdict per rubric item. Each
 * verdict counts missing answers, collects trimmed notes and scores how far the answered runs
 * agree.
 */
using Vellafen.Drawings.Contracts.Critique;
namespace Vellafen.Drawings.Qa.Critique;
public static class CriticAggregator
{
    public static List<CriticVerdict> Aggregate(IReadOnlyList<CritiqueItem> items, IReadOnlyList<IReadOnlyList<CritiqueAnswer>> samples)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(samples);
        var verdicts = new List<CriticVerdict>();
        foreach (CritiqueItem item in items)
        {
            var verdict = new CriticVerdict { Item = item };
            foreach (IReadOnlyList<CritiqueAnswer> run in samples)
            {
                // Item ids match without regard to case, and only the first answer per item in
                // each run counts; a run with no answer, or a null Yes, adds to Unanswered.
                CritiqueAnswer? answer = run.FirstOrDefault(a => string.Equals(a.ItemId, item.Id, StringComparison.OrdinalIgnoreCase));
                if (answer?.Yes is null) { verdict.Unanswered++; continue; }
                if (answer.Yes == true) verdict.Yes++; else verdict.No++;
                if (!string.IsNullOrWhiteSpace(answer.Note)) verdict.Notes.Add(answer.Note.Trim());
            }
            // Agreement is the majority count over Answered, rounded to three places: with
            // Answered at 4 and 3 yes it is 0.75. With nothing answered it is 0, which avoids
            // dividing by zero.
            verdict.Agreement = verdict.Answered == 0 ? 0 : Math.Round((double)Math.Max(verdict.Yes, verdict.No) / verdict.Answered, 3);
            verdicts.Add(verdict);
        }
        return verdicts;
    }
}
