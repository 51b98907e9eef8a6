namespace Vellafen.FeatureEngine.Operations.SketchRelation;

/// <summary>
/// What one automatic-definition pass did: how it ended, the solver status it reached,
/// whether its dimensions were anchored to the origin, and any restore it performed.
/// </summary>
internal readonly record struct SketchAutoConstrainOutcome(
    AutomaticDefinition Result,
    int? StatusReached,
    bool DimensionsAnchored,
    int ReturnCode = 0,
    int ExtentSpansStated = 0,
    SketchRestore? Restore = null,
    string? Fault = null)
{
    /// <summary>The outcome of a pass that was never started.</summary>
    internal static SketchAutoConstrainOutcome NotAttempted
        => new(AutomaticDefinition.NotAttempted, null, false);
}
