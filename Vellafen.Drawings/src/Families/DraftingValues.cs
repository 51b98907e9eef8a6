using System.Text.Json.Nodes;
using Vellafen.Drawings.Contracts.Standard;

namespace Vellafen.Drawings.Families;

/// <summary>
/// The values a document is drawn by: the standard's family table, over which
/// any rule the learn-from-files pass has demonstrated wins. Every consumer reads
/// values from here rather than from a family table, so one that finds nothing
/// learned gets the standard's convention for free.
/// </summary>
public sealed class DraftingValues
{
    /// <summary>
    /// Scale from the millimetres the tables and rules state to metres; 3.5 mm reads as 0.0035 m.
    /// </summary>
    private const double MmPerMetre = 1000.0;

    /// <summary>
    /// Null when only the standard's convention applies; every lookup then falls through to the
    /// family table.
    /// </summary>
    private readonly StandardRuleSet? _learned;
    /// <summary>
    /// The view scope this instance reads scoped rules under; "any" restricts lookups to global
    /// rules.
    /// </summary>
    private readonly string _scope;

    private DraftingValues(FamilyTable family, StandardRuleSet? learned, string scope)
    {
        Family = family;
        _learned = learned;
        _scope = scope;
    }

    /// <param name="draftingStandard">Anything <see cref="FamilyNames"/> accepts; the learned family wins when known.</param>
    /// <param name="learned">
    /// The learned rule set; <c>null</c> for the standard's own convention.
    /// </param>
    /// <param name="scope">
    /// The view being drawn, so a rule scoped to a projection applies there and
    /// nowhere else. A whole-document consumer passes <c>"any"</c>, which names no
    /// scope and reads only global rules.
    /// </param>
    public static DraftingValues For(
        string draftingStandard,
        StandardRuleSet? learned = null,
        string scope = "any")
    {
        // The learned family replaces the requested standard only when StandardFamilies recognises
        // it. An unknown or missing learned family leaves the caller's drafting standard to pick
        // the table.
        var family = FamilyTables.ForDraftingStandard(
            StandardFamilies.Known(learned?.Family) ? learned!.Family! : draftingStandard);
        return new DraftingValues(family, learned, scope);
    }

    /// <summary>
    /// The table that answers every clause the learned rules do not.
    /// </summary>
    public FamilyTable Family { get; }

    /// <summary>
    /// A learned distance where the file holds one, otherwise what the family
    /// table says.
    /// </summary>
    public double Mm(FamilyClause clause)
        => Learned(clause) is JsonValue value && value.TryGetValue<double>(out var mm)
            ? mm
            : Family.Mm(clause);

    /// <summary>
    /// Goes through Mm, so a learned distance also wins here; a learned 7 mm pitch reads as 0.007.
    /// </summary>
    public double Metres(FamilyClause clause) => Mm(clause) / MmPerMetre;

    /// <summary>
    /// A learned string where the file holds one, otherwise what the family
    /// table says.
    /// </summary>
    public string Text(FamilyClause clause)
        => Learned(clause) is JsonValue value && value.TryGetValue<string>(out var text) && text != null
            ? text
            : Family.Text(clause);

    /// <summary>True when the value in force is a learned one.</summary>
    public bool IsLearned(FamilyClause clause) => Learned(clause) != null;

    /// <summary>"rule" when learned, otherwise "family_table".</summary>
    public string SourceOf(FamilyClause clause)
        => IsLearned(clause) ? "rule" : "family_table";

    /// <summary>
    /// Null for a table value, and also when no rule is found for the clause.
    /// </summary>
    public string? RuleIdFor(FamilyClause clause)
        => IsLearned(clause) ? Rule(clause)?.Id : null;

    /// <summary>
    /// The references corroborating the learned value; 0 for a table value,
    /// which no file voted for.
    /// </summary>
    public int ReferencesFor(FamilyClause clause)
        => IsLearned(clause) ? Rule(clause)?.Corroboration.Of ?? 0 : 0;

    /// <summary>
    /// A clause without a RulePath is never learned. An unscoped clause is always looked up under
    /// "any", whatever view this instance was built for, so a global rule is not hidden by the
    /// current view's scope.
    /// </summary>
    private StandardRule? Rule(FamilyClause clause)
        => clause.RulePath != null
            ? _learned?.Lookup(clause.RulePath, clause.RuleIsScoped ? _scope : "any").Rule
            : null;

    /// <summary>
    /// Null means nothing learned for the clause, and callers then use the family table.
    /// </summary>
    private JsonNode? Learned(FamilyClause clause)
    {
        // Starts from the rule's whole value; with no value path, that whole value is the answer.
        JsonNode? node = Rule(clause)?.Value;
        // Walks the path one key at a time: ["pitchMm", "median"] reads value.pitchMm.median.
        foreach (var key in clause.RuleValuePath ?? [])
        {
            // A step into anything but an object ends the walk with null rather than throwing, so
            // a rule of an unexpected shape counts as not learned.
            if (node is not JsonObject obj)
                return null;
            // A missing key yields null, which the next step or the return passes on.
            node = obj[key];
        }

        return node;
    }
}
