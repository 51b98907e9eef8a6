namespace Vellafen.Drawings.Replica;

/// <summary>Turns a replica's record into the sentences that say what it did and what it left out.</summary>
public static class ReplicaSummary
{
    /// <summary>A drawn element a deviation is shown at, with the phase it is reported under and
    /// how it came out; two distinct elements that merely share a name stay two entries.</summary>
    private sealed record DeviatedElement(string Phase, string Name, string Status);

    /// <summary>The element classes a replica is counted by, each with its singular and plural
    /// name, in the order the summary lists them.</summary>
    private static readonly (string Phase, string One, string Many)[] Classes =
    {
        ("views", "view", "views"),
        ("details", "detail view", "detail views"),
        ("sections", "section view", "section views"),
        ("tables", "table", "tables"),
        ("notes", "note", "notes"),
        ("format notes", "format note", "format notes"),
        ("balloons", "balloon", "balloons"),
        ("welds", "weld symbol", "weld symbols"),
        ("centre lines", "centre line", "centre lines"),
        ("dimensions", "dimension", "dimensions"),
        ("hole callouts", "hole callout", "hole callouts"),
        ("chamfer dimensions", "chamfer dimension", "chamfer dimensions"),
        ("geometric tolerances", "GD&T frame", "GD&T frames"),
        ("datum tags", "datum", "datums"),
        ("datum targets", "datum target", "datum targets"),
        ("surface finishes", "surface-finish symbol", "surface-finish symbols"),
        ("symbols", "symbol", "symbols")
    };

    /// <summary>Elements the replica seeds on the drawing itself, never part of what the
    /// reference laid out.</summary>
    private static readonly string[] Bookkeeping = { "document units" };

    /// <summary>What the replica drew, per element class, counted over the distinct elements
    /// the record shows it gave it: those that came out, and those that came out close but not
    /// identical. A class the record has none of is left out of the tally.</summary>
    public static IReadOnlyList<ReplicaTally> Tallies(ReplicaResult result) =>
        Classes.Select(c => TallyOf(result, c.Phase)).Where(tally => tally.Total > 0).ToList();

    /// <summary>Whether every element the reference has was drawn as it has — nothing missed or
    /// dimensioned differently, and nothing left unchecked.</summary>
    public static bool IsExact(ReplicaResult result) =>
        Gaps(result, Tallies(result), NotRecreated).Count == 0;

    /// <summary>The tool's closing line once a reference has been replicated.</summary>
    public static string For(ReplicaResult result, string referenceFile)
    {
        // The same tallies feed both the count phrases and the gaps, so the counts and the closing
        // sentences always agree on which elements were missed.
        var tallies = Tallies(result);
        // A class whose every element was missed is left out of this list and is reported only
        // among the gaps. When some were drawn but not all, it reads as, say, "4 of 5 notes".
        var counted = tallies
            .Where(tally => tally.Total > tally.Missed)
            .Select(tally => tally.Drawn == tally.Total
                ? Counted(tally.Phase, tally.Total)
                : $"{tally.Drawn} of {Counted(tally.Phase, tally.Total)}")
            .ToList();
        // With no gaps, the sentence ends on Exact. Otherwise it ends on the missed classes, then
        // the number that differ, then the unchecked views, in that order.
        var gaps = Gaps(result, tallies, NotRecreated);

        // A null drawing path still yields a sentence, with an empty file name between the
        // backticks.
        return $"Recreated `{Path.GetFileName(result.DrawingPath ?? "")}` from `{referenceFile}`" +
               (counted.Count == 0 ? "" : ": " + string.Join(", ", counted)) + ". " +
               (gaps.Count == 0 ? Exact : string.Join(" ", gaps));
    }

    /// <summary>The report when the replica drew only part of the reference.</summary>
    public static string Drawn(ReplicaResult result, string referenceFile)
    {
        var tallies = Tallies(result);
        // Unlike For, this report lists only what was drawn, with no "of" totals. A class with
        // nothing drawn is left out.
        var counted = tallies
            .Where(tally => tally.Drawn > 0)
            .Select(tally => Counted(tally.Phase, tally.Drawn))
            .ToList();
        // This report uses NotDrawn, so the missed classes carry the "check them before release"
        // warning instead of "Not recreated".
        var gaps = Gaps(result, tallies, NotDrawn);

        return $"Drew `{Path.GetFileName(result.DrawingPath ?? "")}` from `{referenceFile}`" +
               (counted.Count == 0 ? "" : ": " + string.Join(", ", counted)) + "." +
               (gaps.Count == 0 ? "" : " " + string.Join(" ", gaps));
    }

    /// <summary>Everything the reference had that the replica did not reproduce as it has.</summary>
    private static string NotRecreated(IReadOnlyList<string> leftOut) =>
        "Not recreated: " + string.Join(", ", leftOut) + ".";

    /// <summary>Everything the reference had that the replica did not draw.</summary>
    private static string NotDrawn(IReadOnlyList<string> leftOut) =>
        "Not drawn: " + string.Join(", ", leftOut) + "; check them before release.";

    /// <summary>What the replica did not put down as the reference has it: the classes with
    /// something missed, then how many elements differ, then the views not checked.</summary>
    private static IReadOnlyList<string> Gaps(ReplicaResult result, IReadOnlyList<ReplicaTally> tallies,
        Func<IReadOnlyList<string>, string> leftOutSaid)
    {
        // Each class appears with its own missed count, for example "2 balloons", in the order of
        // Classes.
        var leftOut = tallies
            .Where(tally => tally.Missed > 0)
            .Select(tally => Counted(tally.Phase, tally.Missed))
            .ToList();
        // This sum runs across all classes, so a single sentence covers every approximate element
        // on the drawing.
        var approximate = tallies.Sum(tally => tally.Approximate);
        return new[]
        {
            leftOut.Count == 0 ? null : leftOutSaid(leftOut),
            approximate == 0 ? null : $"{approximate} {(approximate == 1 ? "differs" : "differ")} from the reference, each listed in the drawing log.",
            Unchecked(result)
        }.OfType<string>().ToList();
    }

    /// <summary>The closing sentence naming the views that were not checked against the
    /// reference, or null when the record has none.</summary>
    private static string? Unchecked(ReplicaResult result)
    {
        // A null record means every view was checked, and no sentence is produced.
        var notChecked = result.Unchecked;
        // "was" or "were" follows the view count. For example, 1 view gives "1 view was", and 3
        // views on sheets 2 and 3 give "3 views on sheets 2, 3 were".
        return notChecked is null ? null : $"{Counted("views", notChecked.Views)}{OnSheets(notChecked)} " +
               $"{(notChecked.Views == 1 ? "was" : "were")} not checked against the reference.";
    }

    /// <summary>" on sheet 2" for views on a multi-sheet drawing, naming the sheets they are on;
    /// empty on a one-sheet drawing.</summary>
    private static string OnSheets(ReplicaUnchecked notChecked) =>
        notChecked.SheetCount > 1
            ? " on " + (notChecked.Sheets.Count == 1 ? "sheet" : "sheets") + " " + string.Join(", ", notChecked.Sheets)
            : "";

    /// <summary>One class's count and outcome over the distinct elements the record shows it gave it.</summary>
    private static ReplicaTally TallyOf(ReplicaResult result, string phase)
    {
        // Bookkeeping steps are dropped here, so they never enter a tally. Deviations still
        // reports them, under "sheet". The grouping is ordinal, so ids that differ only in case
        // count as separate elements.
        var outcomes = result.Steps
            .Where(step => step.Phase == phase && Counts(step) && !IsBookkeeping(step))
            .GroupBy(ElementOf, StringComparer.Ordinal)
            .Select(group => DeviationOf(group.ToList()))
            .ToList();

        // The first count leaves out missed elements, while outcomes.Count includes every distinct
        // element. For example, 5 elements with 1 missed and 1 approximate give 4, 5 and 1.
        var total = outcomes.Count(status => status != "missed");
        var approximate = outcomes.Count(status => status == "approximate");
        return new ReplicaTally(phase, total, outcomes.Count, approximate);
    }

    /// <summary>The approximate and missed elements the tallies reduce to counts, but with their
    /// names, grouped by the phase each is reported under and by how it came out.</summary>
    public static IReadOnlyList<ReplicaDeviation> Deviations(ReplicaResult result) =>
        (from step in result.Steps
         where Counts(step)
         group step by (Phase: DeviationPhaseOf(step), Element: ElementOf(step)))
        .Select(element => DeviationOf(element.ToList()) is { } status
            ? new DeviatedElement(element.Key.Phase, NameOf(element.Key.Element, element), status)
            : null)
        .OfType<DeviatedElement>()
        .GroupBy(element => (element.Phase, element.Status))
        .Select(group => new ReplicaDeviation(group.Key.Phase, group.Key.Status,
            group.Select(element => element.Name).ToList()))
        .ToList();

    /// <summary>How an element's steps came out, reduced to one: missed when all were missed,
    /// approximate when any was approximate or missed, otherwise null.</summary>
    private static string? DeviationOf(IReadOnlyCollection<ReplicaStep> element)
    {
        // Every group has at least one step, so the vacuous true that All returns on an empty set
        // never arises here. A mix of missed and reproduced steps counts as approximate, not
        // missed.
        if (element.All(step => step.Status == "missed")) return "missed";
        return element.Any(step => step.Status is "approximate" or "missed") ? "approximate" : null;
    }

    /// <summary>The reference name an element is shown by: the first its steps carry, or the id.</summary>
    private static string NameOf(string element, IEnumerable<ReplicaStep> steps) =>
        steps.Select(step => step.Printed).FirstOrDefault(printed => printed is { Length: > 0 }) ?? element;

    /// <summary>Whether a step's element is counted at all: everything the replica reproduced or
    /// could not place, but not a step it only noted or skipped.</summary>
    private static bool Counts(ReplicaStep step) => step.Status is not ("noted" or "skipped");

    /// <summary>The phase a deviation is reported under: bookkeeping on the drawing itself goes
    /// under "sheet", every other step under its own phase.</summary>
    private static string DeviationPhaseOf(ReplicaStep step) => IsBookkeeping(step) ? "sheet" : step.Phase;

    /// <summary>Whether a step is bookkeeping the replica seeds on the drawing — never one of the
    /// reference's elements, so never part of the tallies.</summary>
    private static bool IsBookkeeping(ReplicaStep step) =>
        Bookkeeping.Contains(step.Element, StringComparer.OrdinalIgnoreCase);

    /// <summary>A step's element id; a table's cells are cut back to their table's id, so they
    /// count as the one table they belong to.</summary>
    private static string ElementOf(ReplicaStep step) => step.Phase == "tables" ? TableOf(step.Element) : step.Element;

    /// <summary>The id up to and including its first closing bracket, or the whole id when it has none.</summary>
    private static string TableOf(string part)
    {
        // Everything after the first ')' is cut away. For example, "table(1)/A2" becomes
        // "table(1)", so all of a table's cells group as that one table.
        var close = part.IndexOf(TableTypeClose);
        return close < 0 ? part : part[..(close + 1)];
    }

    /// <summary>The count phrases for a set of phases, each class once, in the classes' order.</summary>
    internal static string Counted(IEnumerable<string> phases)
    {
        // Phases that are not in Classes are dropped silently, and repeated phases are counted.
        // For example, "notes", "views", "notes" gives "1 view, 2 notes".
        var counts = phases.GroupBy(phase => phase).ToDictionary(phase => phase.Key, phase => phase.Count());
        return string.Join(", ", Classes.Where(c => counts.ContainsKey(c.Phase)).Select(c => Counted(c.Phase, counts[c.Phase])));
    }

    private static string Counted(string phase, int count)
    {
        // The phase must be one of the Classes entries. First throws InvalidOperationException for
        // any other phase.
        var entry = Classes.First(c => c.Phase == phase);
        return $"{count} {(count == 1 ? entry.One : entry.Many)}";
    }

    /// <summary>A cell part's closing bracket over an id's opening one.</summary>
    private const char TableTypeClose = ')';

    /// <summary>The separator a listed set of class names or element ids reads with.</summary>
    private const string ListSeparator = ", ";

    /// <summary>A count of one, the boundary between a class's singular and plural names.</summary>
    private const int Single = 1;

    /// <summary>The closing sentence for a replica in which nothing was left out.</summary>
    private const string Exact = "Every element sits where the reference has it.";
}
