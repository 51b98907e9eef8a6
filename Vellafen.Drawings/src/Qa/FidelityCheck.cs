namespace Vellafen.Drawings.Qa;

/// <summary>
/// Codes for whether the sheet being measured actually carries the views and annotations
/// the operation built. Fidelity compares the sheet to the build request rather than to
/// layout rules, so a sheet can score well on layout and still contradict the part.
/// </summary>
public static class FidelityCheckCodes
{
    /// <summary>
    /// These codes are separate from the layout codes, except PlannedViewMissing, which uses the
    /// same string as a layout issue code.
    /// </summary>
    public const string AssemblyBomMissing = "assembly_bom_missing";
    public const string AssemblyBalloonsMissing = "assembly_balloons_missing";

    public const string HoleGroupUncalled = "hole_group_uncalled";
    public const string EnvelopeDimensionMissing = "envelope_dimension_missing";
    public const string SectionMissingForInternalFeatures = "section_missing_for_internal_features";
    public const string DimensionValueNotInModel = "dimension_value_not_in_model";
    public const string PlannedViewMissing = "planned_view_missing";
    public const string TitleBlockScaleDisagrees = "title_block_scale_disagrees";
    public const string LayoutErrorPresent = "layout_error_present";
    public const string NoDimensionsAtAll = "no_dimensions_at_all";

    /// <summary>
    /// No per-part geometry index records were available for the sheet, so per-part repair
    /// has nothing to address and only whole-sheet retries remain.
    /// </summary>
    public const string GeometryIndexUnavailable = "geometry_index_unavailable";

    /// <summary>
    /// Every constant declared above appears here exactly once, so a new code must also be added to
    /// this list.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
        new[]
        {
            HoleGroupUncalled, EnvelopeDimensionMissing, SectionMissingForInternalFeatures,
            DimensionValueNotInModel, PlannedViewMissing, TitleBlockScaleDisagrees,
            LayoutErrorPresent, NoDimensionsAtAll, AssemblyBomMissing, AssemblyBalloonsMissing,
            GeometryIndexUnavailable,
        };
}

/// <summary>
/// A single fidelity contradiction: the sheet saying something false about the part,
/// never a layout fault.
/// </summary>
public sealed record FidelityFinding(string Code, string Message, bool Blocking);
