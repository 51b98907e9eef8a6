using System.Globalization;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Families;

namespace Vellafen.Drawings.Planning;

/// <summary>Resolves hold-plan scale from learned evidence, drafting-standard ladders, and a deterministic fallback.</summary>
internal static class PlanScaleResolver
{
    /// <summary>
    /// The scale assumed when nothing was learned, still snapped down onto the standard's ladder.
    /// </summary>
    private const double UnlearnedScale = 0.5;

    /// <summary>Resolve hold-plan scale: learned part-specific, then learned common, then measured sheet layout.</summary>
    public static double ResolveScale(CompanyDrawingStandard standard, string partType)
    {
        var learned = LearnedScale(standard, partType);
        var draftingStandard = DraftingStandardOf(standard);
        // The result is the ladder step at or below the learned scale, so a learned scale between
        // steps rounds toward the smaller drawing.
        return StandardScaleLadder.AtOrBelow(
            StandardScaleLadder.ForStandard(draftingStandard),
            learned ?? UnlearnedScale);
    }

    /// <summary>
    /// The largest scale the planner may ask for — the strongest standard scale that does not
    /// exceed this standard's own learned scale — or null when the standard has no learned scale.
    /// It bounds only the request; what the drawing is actually drawn at is still fitted to the
    /// sheet (see <see cref="ClampToDrawableRange"/>).
    /// </summary>
    public static double? LearnedCeiling(CompanyDrawingStandard standard, string partType)
    {
        // A learned scale of zero or below counts as unlearned, so no ceiling is given.
        if (LearnedScale(standard, partType) is not double learned || learned <= 0) return null;

        return StandardScaleLadder.AtOrBelow(
            StandardScaleLadder.ForStandard(DraftingStandardOf(standard)), learned);
    }

    /// <summary>
    /// The finest scale this drawing promises to remain legible at, taken from the standard's
    /// scale ladder at its learned scale, or null when the standard has no learned scale.
    /// </summary>
    public static double? StandardFidelityFloor(CompanyDrawingStandard standard, string partType)
    {
        if (LearnedScale(standard, partType) is not double learned || learned <= 0) return null;

        return StandardScaleLadder.FidelityFloor(
            StandardScaleLadder.ForStandard(DraftingStandardOf(standard)), learned);
    }

    /// <summary>The scale a drawing was made at, learned for <paramref name="partType"/>, or null when this standard never said which.</summary>
    public static double? LearnedScale(CompanyDrawingStandard standard, string partType)
    {
        var part = standard.Common.ObservedScales
            .Where(scale => string.Equals(scale.PartType, partType, StringComparison.OrdinalIgnoreCase));

        // Scales observed for this part type come first, then any observed scale, and only then
        // one measured from the sheet layout.
        return BestObserved(part) ?? BestObserved(standard.Common.ObservedScales) ?? MeasuredSheetScale(standard, partType);
    }

    /// <summary>
    /// The sheet scale measured from the layout, for a standard that observed no scales: the
    /// part type's layout, else the common one, taking the sheet-scaled view with a positive
    /// scale that the most drawings agree on.
    /// </summary>
    private static double? MeasuredSheetScale(CompanyDrawingStandard standard, string partType)
    {
        // A part type whose rule has no layout falls back to the common layout policy, just as one
        // with no rule does.
        var layout = standard.PartTypeRules.TryGetValue(partType, out var rule) ? rule.Layout : null;
        layout ??= standard.Common.LayoutPolicy;
        var views = layout?.Views ?? [];

        return views
            .Where(view => string.Equals(view.ScaleMode, "sheet", StringComparison.OrdinalIgnoreCase)
                           && view.ScaleDecimal is > 0)
            .OrderByDescending(view => view.SourceCount)
            .Select(view => (double?)view.ScaleDecimal!.Value)
            .FirstOrDefault();
    }

    /// <summary>
    /// The drafting standard this standard's evidence names, normalized, or null when the
    /// evidence never said.
    /// </summary>
    public static string? DraftingStandardOf(CompanyDrawingStandard standard) =>
        PlanMetaBuilder.NormalizeStandard(Drafting.RuleValue.Text(standard.Common.Standard?.Value));

    /// <summary>Fit a ladder scale into the drawable ascending range; refusal describes any hold.</summary>
    public static double? ClampToDrawableRange(
        double? requestedScale, string? draftingStandard, out string? refusal)
    {
        refusal = null;
        if (requestedScale is not double requested) return null;

        var ladder = StandardScaleLadder.ForStandard(draftingStandard);
        // The ladder's first entry is its largest scale and its last is its smallest; the range
        // check below relies on that order.
        var ascending = ladder[0];
        var descending = ladder[^1];
        if (requested <= ascending && requested >= descending)
            return requested;

        // Only a scale outside the range is clamped, and a refusal is written only then; a scale
        // inside it is returned as asked, even if it is not a ladder step.
        var clamped = requested > ascending ? ascending : descending;
        refusal =
            $"a scale of {ScaleDisplay(requested)} was asked for; {FamilyNames.Canonical(draftingStandard)} " +
            $"draws between {ScaleDisplay(ascending)} and {ScaleDisplay(descending)}, so the sheet holds {ScaleDisplay(clamped)} instead — " +
            "a drawing outside that range is not one anybody can read";
        return clamped;
    }

    private static double? BestObserved(IEnumerable<ObservedScale> observed) => observed
        .OrderByDescending(scale => scale.SourceCount)
        .ThenByDescending(scale => scale.Confidence)
        .Select(scale => WrittenScales.Of(scale.Value) ?? WrittenScales.StatedIn(scale.Value))
        .FirstOrDefault(scale => scale is not null);

    public static string ScaleDisplay(double scale)
    {
        if (scale >= 1)
        {
            var rounded = Math.Round(scale, 2);
            return rounded == Math.Floor(rounded)
                ? $"{rounded:0}:1"
                : $"{rounded.ToString(CultureInfo.InvariantCulture)}:1";
        }

        // Scales below one are shown as 1:n; 0.02 gives 1:50, while 0.3 gives 1:3.33 after
        // rounding to two places.
        var inverse = Math.Round(1 / scale, 2);
        return inverse == Math.Floor(inverse)
            ? $"1:{inverse:0}"
            : $"1:{inverse.ToString(CultureInfo.InvariantCulture)}";
    }
}
