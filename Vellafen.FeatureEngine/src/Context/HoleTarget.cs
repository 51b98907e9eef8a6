namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// A bore's upstream seed ranked for parametric diameter editing.
/// Mutations live on the feature-specific tools, not here.
/// </summary>
public sealed record HoleTarget(
    string SeedFeatureName,
    string SeedFeatureType,
    HoleEditStrategy Strategy,
    double DiameterMm,
    string ObservedOwnerName,
    string FacePid,
    string ComponentPath,
    string UnsupportedReason,
    IReadOnlyList<double> BoreDiametersMm)
{
    /// <summary>
    /// Defaults to one bore when the creator does not set it.
    /// </summary>
    public int BoreCount { get; init; } = 1;
    /// <summary>
    /// The ToolName switch returns an empty name for exactly this strategy, so IsEditable and an
    /// empty ToolName always agree.
    /// </summary>
    public bool IsEditable => Strategy != HoleEditStrategy.Unsupported;

    /// <summary>
    /// Primary write tool the agent should use, or empty when unsupported.
    /// </summary>
    public string ToolName => Strategy switch
    {
        HoleEditStrategy.HoleWizard => "edit_hole_wizard",
        HoleEditStrategy.SimpleHole => "set_hole_diameter",
        HoleEditStrategy.CircleSketch => "set_hole_diameter",
        HoleEditStrategy.RevolveRadialDim => "set_hole_diameter",
        _ => ""
    };
}
