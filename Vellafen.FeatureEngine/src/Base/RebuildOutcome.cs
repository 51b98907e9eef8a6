namespace Vellafen.FeatureEngine.Base;

/// <summary>
/// The verdict on a rebuild, with every fault class kept separate so a caller that wants to fail
/// fast can tell WHICH faults justify it.
/// <list type="bullet">
/// <item><term>CreatedFeatureErrors</term><description>New errors on the feature the operation created or edited, or on any part feature when no target was named. These set ShouldFail.</description></item>
/// <item><term>NewOtherPartErrors</term><description>New errors on other part features, and new warnings on features other than the target. These set CollateralBreakage but do not fail the operation.</description></item>
/// <item><term>PreExistingPartErrors</term><description>Faults already present before the operation at the same or a higher severity. They never fail a NEW operation.</description></item>
/// <item><term>AssemblyIssues</term><description>Mate/reference conflicts, reached through the assembly's own tree. Non-fatal.</description></item>
/// <item><term>CreatedFeatureWarnings</term><description>New warnings on the target feature. Non-fatal.</description></item>
/// </list>
/// </summary>
public sealed record RebuildOutcome(
    bool ShouldFail,
    IReadOnlyList<RebuildDiagnostic> CreatedFeatureErrors,
    IReadOnlyList<RebuildDiagnostic> NewOtherPartErrors,
    IReadOnlyList<RebuildDiagnostic> PreExistingPartErrors,
    IReadOnlyList<RebuildDiagnostic> AssemblyIssues,
    bool CollateralBreakage = false,
    IReadOnlyList<RebuildDiagnostic>? CreatedFeatureWarnings = null)
{
    /// <summary>Warnings reported by the edited/created feature, or empty when none applied.</summary>
    public IReadOnlyList<RebuildDiagnostic> OwnFeatureWarnings => CreatedFeatureWarnings ?? Array.Empty<RebuildDiagnostic>();
}
