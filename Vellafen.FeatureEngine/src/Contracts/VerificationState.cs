using System.Text.Json.Serialization;

namespace Vellafen.FeatureEngine.Contracts;

/// <summary>
/// The mutation verification lifecycle.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<VerificationState>))]
public enum VerificationState
{
    /// <summary>The mutation completed; its expected result has not been observed yet.</summary>
    [JsonStringEnumMemberName("verification_pending")]
    VerificationPending,

    /// <summary>The expected result was observed, and the observed delta fit inside the declared blast boundary.</summary>
    [JsonStringEnumMemberName("verified_changed")]
    VerifiedChanged,

    /// <summary>The expected result was observed, but the observed delta extends past the declared blast boundary.</summary>
    [JsonStringEnumMemberName("verified_changed_with_collateral")]
    VerifiedChangedWithCollateral,

    /// <summary>Multiple expectations resolved independently (geometry vs. topology counts).</summary>
    [JsonStringEnumMemberName("partially_verified")]
    PartiallyVerified,

    /// <summary>The operation reported success but no state change occurred and no failure evidence was measured.</summary>
    [JsonStringEnumMemberName("verified_idempotent")]
    VerifiedIdempotent,

    /// <summary>The first step failed and no collateral loss was measured.</summary>
    [JsonStringEnumMemberName("verification_failed")]
    VerificationFailed,

    /// <summary>The first step could not be settled.</summary>
    [JsonStringEnumMemberName("verification_indeterminate")]
    VerificationIndeterminate,

    /// <summary>The first step failed and the intervening rebuild removed previously-good geometry before failing.</summary>
    [JsonStringEnumMemberName("rolled_back")]
    RolledBack,

    /// <summary>A cleanup rebuild or save roundtrip raised an error even though the first step's own check passed.</summary>
    [JsonStringEnumMemberName("rollback_failed")]
    RollbackFailed,

    /// <summary>The expected result was confirmed by a fallback reading rather than the primary one.</summary>
    [JsonStringEnumMemberName("fallback_confirmed")]
    FallbackConfirmed,

    /// <summary>The readings disagree about whether the change took place.</summary>
    [JsonStringEnumMemberName("evidence_conflict")]
    EvidenceConflict,

    /// <summary>The change looks made, but a reading suggests it broke something else.</summary>
    [JsonStringEnumMemberName("breakage_suspected")]
    BreakageSuspected,

    /// <summary>The change was built, but the model did not come back the way the change expected.</summary>
    [JsonStringEnumMemberName("built_but_unexpected")]
    BuiltButUnexpected,

    /// <summary>A reading contradicts the change the operation reported.</summary>
    [JsonStringEnumMemberName("contradicted")]
    Contradicted,

    /// <summary>An undo ran but left part of the change behind.</summary>
    [JsonStringEnumMemberName("rollback_incomplete")]
    RollbackIncomplete,

    /// <summary>Verification is required and has not run yet.</summary>
    [JsonStringEnumMemberName("required")]
    Required,

    /// <summary>The change needs no verification.</summary>
    [JsonStringEnumMemberName("not_required")]
    NotRequired,

    /// <summary>Verification was skipped.</summary>
    [JsonStringEnumMemberName("skipped")]
    Skipped,

    /// <summary>No reading could be taken to verify the change.</summary>
    [JsonStringEnumMemberName("unavailable")]
    Unavailable,

    /// <summary>The change is of a kind no reading can verify.</summary>
    [JsonStringEnumMemberName("unverifiable")]
    Unverifiable,
}
