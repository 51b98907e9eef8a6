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
}
