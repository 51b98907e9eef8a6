using System.Collections.Generic;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Verification outcome for one run. SawAnyProbe is vacuously true when neither leg can speak, and
/// IsVerifiedSuccess reads only State, so Satisfied and failed mutations or rollbacks do not change
/// it.
/// </summary>
public sealed record VerificationFacts(
    bool Required,
    bool Satisfied,
    bool SawHierarchyProbe,
    bool SawStructuralProbe,
    VerificationState State,
    bool AnyRunMutationFailed = false,
    IReadOnlyList<string>? FailedMutations = null,
    bool AnyRollbackFailed = false,
    bool TreeLegCanSpeak = true,
    MutationIntent TerminalIntent = MutationIntent.Unknown,
    bool StructuralLegCanSpeak = true)
{
    /// <summary>
    /// True when the state is a passed verdict or a confirmed fallback.
    /// </summary>
    public bool IsVerifiedSuccess =>
        State is VerificationState.VerifiedChanged or VerificationState.FallbackConfirmed;

    /// <summary>
    /// True when every leg that can speak produced a probe result. A leg
    /// that cannot speak is vacuous and does not withhold coverage.
    /// </summary>
    public bool SawAnyProbe =>
        (SawHierarchyProbe || !TreeLegCanSpeak) && (SawStructuralProbe || !StructuralLegCanSpeak);
}
