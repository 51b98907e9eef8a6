// ReviewRules - the shop's own rules, as the model is shown them and as the picture is annotated.
//
// A rule in the catalogue is picked because enough of this shop's own drawings do the same thing the same way
// to have settled the question.
//
// An id is R.RULE1..R.RULEn in the order the catalogue lists the rules.
//
// THE PROMPT IS TEXT, NOT JSON
// The model is told one rule per line. A line can be cut at its end without breaking the ones above it.
namespace Vellafen.Drawings.Qa.Review;

using Vellafen.Drawings.Reference;

public sealed class ReviewRules
{
    public const string IdPrefix = "R.RULE";

    public const string UnavailableTrace = "rules unavailable";

    public static readonly ReviewRules Unavailable = new(ConventionSet.Unavailable);

    private ReviewRules(ConventionSet conventions)
    {
        Conventions = conventions;
        // Ids follow the catalogue's own order, one-based, so the first shared rule is R.RULE1 and
        // the third is R.RULE3.
        Ordered = conventions.Shared
            .Select((value, i) => ($"{IdPrefix}{i + 1}", value))
            .ToList();
        // Ordinal lookup, so an id matches only with the exact prefix case.
        ById = Ordered.ToDictionary(rule => rule.Item1, rule => rule.Item2, StringComparer.Ordinal);
    }

    public static ReviewRules Of(ConventionSet conventions) => new(conventions);

    /// <summary>Every cleared rule, in the order it is numbered.</summary>
    public IReadOnlyList<(string Id, ConventionValue Value)> Ordered { get; }

    public ConventionSet Conventions { get; }

    public bool Available => Conventions.Available;

    public IReadOnlyDictionary<string, ConventionValue> ById { get; }

    /// <summary>
    /// The id is trimmed first, so " R.RULE2 " finds the same rule as "R.RULE2"; a missing id gives
    /// null.
    /// </summary>
    public ConventionValue? Find(string id) => ById.TryGetValue(id.Trim(), out var value) ? value : null;

    /// <summary>
    /// One line per rule, as the model reads them, kept to what the drawing's budget allows. When the budget runs
    /// out, a last line says how many rules were left out.
    /// </summary>
    public IReadOnlyList<string> Lines()
    {
        // A fresh budget each call, so every call starts from the same allowance.
        var budget = PackBudget.ForDrawing();
        var lines = new List<string>();
        foreach (var (id, value) in Ordered)
        {
            var label = value.Family.Replace('_', ' ');
            var line = $"{id} {label} {PackText.Quoted(PackText.Clean(value.Value, 240))}: "
                       + $"{value.Support} of {value.Of} references{(ConventionFamilies.IsSheetWide(value.Family) ? string.Empty : " of this type")}";
            // Rules are taken in order until one does not fit; nothing after it is tried, even a
            // shorter line.
            if (!budget.TryTake("rules", line))
            {
                // The count is every rule not yet listed, the one that failed included: with 10
                // rules and 4 taken, it says "+6 more".
                lines.Add($"(+{ById.Count - lines.Count} more not listed)");
                break;
            }

            lines.Add(line);
        }

        return lines;
    }
}
