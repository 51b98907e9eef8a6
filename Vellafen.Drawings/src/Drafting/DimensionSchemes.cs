using System.Text.Json.Nodes;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Contracts.Standard;
using Vellafen.Drawings.Families;
using Vellafen.FeatureEngine.Base;

namespace Vellafen.Drawings.Drafting;

/// <summary>
/// Where the first dimension band sits off a view and how far apart the bands
/// after it are: the measured habit where the family can draw it, the family's
/// own value otherwise.
/// </summary>
public static class DimensionBandDefaults
{
    /// <summary>The offset of the first band, in metres.</summary>
    public static double FirstOffsetMetres(DimensionHabit? habit, string? draftingStandard = null)
    {
        var family = FamilyTables.ForDraftingStandard(draftingStandard);
        // A missing habit, or one outside the drawable range, falls back to the family's drawn
        // offset.
        return Drawable(family, habit?.FirstOffsetMm, FamilyClauses.DimensionOffsetDrawableMaxMm) is { } mm
            ? UnitConvert.MmToMeters(mm)
            : family.Metres(FamilyClauses.DimensionFirstOffsetDrawnMm);
    }

    /// <summary>The spacing between bands, in metres.</summary>
    public static double PitchMetres(DimensionHabit? habit, string? draftingStandard = null)
    {
        var family = FamilyTables.ForDraftingStandard(draftingStandard);
        // The pitch shares the band minimum with the first offset but has its own maximum.
        return Drawable(family, habit?.PitchMm, FamilyClauses.DimensionPitchDrawableMaxMm) is { } mm
            ? UnitConvert.MmToMeters(mm)
            : family.Metres(FamilyClauses.DimensionPitchMm);
    }

    /// <summary>The measured value when it lies within what the family can draw, otherwise null.</summary>
    private static double? Drawable(FamilyTable family, double? measuredMm, FamilyClause largest) =>
        measuredMm is { } mm
            && mm >= family.Mm(FamilyClauses.DimensionBandDrawableMinMm)
            && mm <= family.Mm(largest)
            ? mm
            : null;
}

/// <summary>
/// How many dimensions a drawing is <i>allowed</i> to carry.
/// <para>
/// The rule states a per-drawing budget for each role; their sum is the
/// ceiling. When the program proposes more, the surviving set is chosen by a
/// stated quality — the reference's own dimensions first, then by kind, then
/// by value — and <c>dimension.over_budget</c> says how many were dropped and
/// why.
/// </para>
/// </summary>
public static class DimensionBudget
{
    /// <summary>The budget a drafting procedure states, or null for no ceiling.</summary>
    public static int? Of(StandardRule? rule)
    {
        if (rule?.Value is not JsonArray value)
        {
            return null;
        }
        // Entries that are not objects are skipped, and a role without a numeric perDrawing adds
        // 0.
        return Whole(value.OfType<JsonObject>().Sum(role =>
            RuleValue.Number(role["perDrawing"]) ?? 0));
    }

    /// <summary>
    /// Keeps what the rule's budget allows, drops the rest, and says so.
    /// Kept entries keep their order in <see cref="DrawingProgram.Dimensions"/>.
    /// </summary>
    public static void Apply(DrawingProgram program, StandardRule? rule)
    {
        ArgumentNullException.ThrowIfNull(program);
        // Whole rounds the summed budget, so a small positive sum such as 0.4 can come back as 0.
        // A limit of 0 or below is treated as no ceiling rather than as dropping everything.
        if (Of(rule) is not { } limit || limit <= 0 || program.Dimensions.Count <= limit)
        {
            return;
        }

        // The order decides which dimensions survive. Reference-drawn ones come first, since true
        // sorts before false when descending. Then come the kinds in MattersMostFirst order, then
        // larger values. Feature, axis and id only break ties, so the same input always keeps the
        // same set.
        var kept = program.Dimensions
            .OrderByDescending(TheReferenceDrewIt)
            .ThenBy(Rank)
            .ThenByDescending(intent => intent.ValueMm ?? 0)
            .ThenBy(intent => intent.Feature ?? "", StringComparer.Ordinal)
            .ThenBy(intent => intent.Axis ?? int.MaxValue)
            .ThenBy(intent => intent.Id ?? "", StringComparer.Ordinal)
            .Take(limit)
            .ToHashSet();
        // This is worked out before the removal, while Count still holds the proposed total. For
        // example, 12 proposed with a limit of 8 gives 4 dropped.
        var dropped = program.Dimensions.Count - limit;
        // RemoveAll keeps the survivors in their original list order, not the ranking order.
        program.Dimensions.RemoveAll(intent => !kept.Contains(intent));
        program.Markers.Add(new ProgramMarker
        {
            Code = "dimension.over_budget",
            Message = $"The references carry about {limit} dimension(s) on a drawing of this kind and the drafting " +
                $"procedure proposed {limit + dropped}, so the {dropped} that state the least are left out; the ones " +
                "the references drew themselves are kept first. Ask for any of them by name."
        });
        program.Rationale.Add($"{limit} dimension(s) kept of {limit + dropped}, which is what the references carry");
    }

    /// <summary>
    /// An intent whose step came from the rule counts as one the references drew themselves.
    /// </summary>
    private static bool TheReferenceDrewIt(DimensionIntent intent) =>
        string.Equals(intent.Step?.Source, "rule", StringComparison.Ordinal);

    /// <summary>The order the budget keeps first.</summary>
    private static readonly string[] MattersMostFirst = ["overall", "location", "size_linear", "size_diameter", "pitch", "callout"];

    private static int Rank(DimensionIntent intent)
    {
        // A kind missing from the list, including a null kind, ranks after every listed kind.
        var index = Array.IndexOf(MattersMostFirst, intent.Kind);
        return index < 0 ? MattersMostFirst.Length : index;
    }

    /// <summary>
    /// For example, 7.6 becomes 8. A sum of 0 or less gives null, which means no ceiling.
    /// </summary>
    private static int? Whole(double value) => value <= 0 ? null : (int)Math.Round(value);
}

/// <summary>
/// What a drafting scheme is asked about: the geometry, the drafting decisions
/// already taken, and where each view sits. A scheme reads these and names the
/// values that locate its reference planes and features — it builds no
/// geometry and owns no dimension.
/// </summary>
public sealed class DimensionSchemeInput
{
    public required ModelGeometryIndex Geometry { get; init; }
    public required ArchetypeDecision Archetype { get; init; }
    public required OrientationDecision Orientation { get; init; }
    public required IReadOnlyList<ProgramView> Views { get; init; }

    /// <summary>
    /// The edge-break note threshold, in millimetres, from the drawing's
    /// family table.
    /// </summary>
    public double EdgeBreakThresholdMm => Family.Mm(FamilyClauses.EdgeBreakNoteThresholdMm);

    /// <summary>
    /// The drawing's own family table, so a scheme prefers its standard's
    /// convention to the table's drawn default.
    /// </summary>
    public FamilyTable Family { get; init; } = FamilyTables.Default;

    /// <summary>
    /// Which drafting-quality scheme to build.
    /// <list type="bullet">
    ///   <item><term>baseline</term><description>the default.</description></item>
    /// </list>
    /// </summary>
    public string Scheme { get; init; } = "baseline";
}

/// <summary>
/// One authored drafting scheme's output: the sheets to carry and the intents
/// to validate.
/// </summary>
/// <param name="Datums">the datums the scheme plans</param>
/// <param name="Dimensions">the scheme's dimensions</param>
/// <param name="Coverage">what the scheme covers of the model</param>
public sealed record DimensionSchemeResult(
    List<DatumPlan> Datums,
    List<DimensionIntent> Dimensions,
    CoverageReport Coverage,
    List<ProgramMarker> Markers,
    List<string> Notes);
