/*
 * Describes a model mutation and decides how far host evidence backs it. Pending creates the
 * receipt, MutationReceiptScoping can prefix its id with a request id, and
 * MutationReceiptEvaluator.Evaluate turns a list of evidence into a verification state. Evaluate
 * first keeps evidence that is semantic, successful, carries the receipt's exact id and names its
 * target. It then drops evidence that may not authorize this intent and keeps only the newest item
 * per kind, source and target. Finally it picks the state in a fixed order of precedence. Every
 * step returns a new record rather than changing the one passed in.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Text.Json;

namespace Vellafen.FeatureEngine.Contracts;

/// <summary>
/// Updates go through `with` copies, so callers must keep the receipt that Evaluate or
/// WithRequestScope returns.
/// </summary>
public sealed record MutationReceipt
{
    public required string MutationId { get; init; }

    public required string ToolName { get; init; }

    public required bool ClaimedSuccess { get; init; }

    public MutationIntent Intent { get; init; } = MutationIntent.Unknown;

    public string? TargetDocument { get; init; }

    public string? ParentDocument { get; init; }

    public string? ComponentPath { get; init; }

    public string? ComponentDocument { get; init; }

    public string? ExpectedFeatureName { get; init; }

    public required VerificationReceipt Verification { get; init; }

    public RollbackReceipt? Rollback { get; init; }

    public IReadOnlyList<string> Substitutions { get; init; } = [];

    /// <summary>
    /// A missing rollback does not block success, because `Rollback?.Failed != true` is true when
    /// Rollback is null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool VerifiedSuccess => Verification.IsVerifiedSuccess && Rollback?.Failed != true;

    /// <summary>
    /// Only a claimed success can be contradicted, so a receipt that Pending starts as
    /// VerificationFailed after a claimed failure reports false here.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Contradicted =>
        ClaimedSuccess
        && Verification.State is VerificationState.VerificationFailed or VerificationState.RollbackFailed;

    /// <summary>True only when the host itself re-read the model after the mutation and
    /// confirmed the expected structural change, rather than the executor or a proxy saying so.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HostReadTheModelItself => VerifiedSuccess && Verification.RestsOnIndependentEvidence;

    /// <summary>
    /// Creates the unevaluated receipt. A null mutationId gets a fresh 32-character hex GUID. A
    /// claimed failure starts as VerificationFailed rather than pending.
    /// </summary>
    public static MutationReceipt Pending(
        string toolName,
        bool claimedSuccess,
        string? targetDocument = null,
        string? parentDocument = null,
        string? componentPath = null,
        string? componentDocument = null,
        string? expectedFeatureName = null,
        string? mutationId = null,
        MutationIntent? intent = null) =>
        new()
        {
            MutationId = mutationId ?? Guid.NewGuid().ToString("N"),
            ToolName = toolName,
            ClaimedSuccess = claimedSuccess,
            Intent = intent ?? MutationIntentPolicy.Infer(toolName),
            TargetDocument = targetDocument,
            ParentDocument = parentDocument,
            ComponentPath = componentPath,
            ComponentDocument = componentDocument,
            ExpectedFeatureName = expectedFeatureName,
            Verification = new VerificationReceipt
            {
                State = claimedSuccess ? VerificationState.VerificationPending : VerificationState.VerificationFailed,
                Summary = claimedSuccess
                    ? "The mutation reported success but has not been verified."
                    : "The mutation reported failure."
            }
        };

}

public static class MutationReceiptScoping
{
    public const char RequestScopeSeparator = ':';

    /// <summary>
    /// Ids are joined with the separator, for example request "r1" and mutation "abc" give
    /// "r1:abc". A blank request id returns the mutation id unchanged.
    /// </summary>
    public static string ScopedMutationId(string? requestId, string mutationId)
    {
        return string.IsNullOrWhiteSpace(requestId)
            ? mutationId
            : requestId + RequestScopeSeparator + mutationId;
    }

    public static MutationReceipt WithRequestScope(MutationReceipt mutation, string? requestId)
    {
        if (mutation is null)
        {
            throw new ArgumentNullException(nameof(mutation));
        }

        if (string.IsNullOrWhiteSpace(requestId))
        {
            return mutation;
        }

        // Returning early when the id already starts with "requestId:" makes a repeated call
        // harmless, so "r1:abc" never becomes "r1:r1:abc".
        var scoped = ScopedMutationId(requestId, mutation.MutationId);
        if (string.Equals(scoped, mutation.MutationId, StringComparison.Ordinal)
            || mutation.MutationId.StartsWith(requestId + RequestScopeSeparator, StringComparison.Ordinal))
        {
            return mutation;
        }

        // Only evidence whose id equals the old mutation id is renamed, so Matched's ordinal id
        // check keeps accepting it after the rename. Evidence for other mutations keeps its id and
        // stays unmatched.
        List<VerificationEvidence> scopedEvidence = new(mutation.Verification.Evidence.Count);
        foreach (var item in mutation.Verification.Evidence)
        {
            scopedEvidence.Add(string.Equals(item.MutationId, mutation.MutationId, StringComparison.Ordinal)
                ? item with { MutationId = scoped }
                : item);
        }

        return mutation with
        {
            MutationId = scoped,
            Verification = mutation.Verification with { Evidence = scopedEvidence },
        };
    }

    /// <summary>
    /// Blank evidence targets are filled with ComponentPath. Without this, TargetMatches would
    /// reject them whenever the receipt has a component path. With no component path or no
    /// evidence, the original list is returned as is.
    /// </summary>
    public static IReadOnlyList<VerificationEvidence> ToReceiptScope(MutationReceipt mutation)
    {
        var evidence = mutation.Verification.Evidence;
        if (string.IsNullOrWhiteSpace(mutation.ComponentPath) || evidence.Count == 0)
        {
            return evidence;
        }

        List<VerificationEvidence> scoped = new(evidence.Count);
        foreach (var item in evidence)
        {
            scoped.Add(string.IsNullOrWhiteSpace(item.Target)
                ? item with { Target = mutation.ComponentPath }
                : item);
        }

        return scoped;
    }
}

public static class MutationReceiptEvaluator
{
    public static MutationReceipt Evaluate(
        MutationReceipt mutation,
        IReadOnlyList<VerificationEvidence> evidence,
        RollbackReceipt? rollback = null)
    {
        if (mutation is null)
        {
            throw new ArgumentNullException(nameof(mutation));
        }

        // Null evidence is treated as an empty list, so a claimed success with no evidence ends as
        // VerificationIndeterminate.
        evidence ??= [];

        VerificationReceipt verification;

        // A failed rollback outranks everything, including a claimed success and any confirming
        // evidence.
        if (rollback?.Failed == true)
        {
            verification = Receipt(
                VerificationState.RollbackFailed,
                "Rollback failed; the model may contain an unverified partial mutation.",
                evidence);
        }
        else if (!mutation.ClaimedSuccess)
        {
            // Index 1 selects RolledBack only when the rollback reports that state. Any other
            // case, including no rollback, gives VerificationFailed.
            verification = Receipt(
                new[] { VerificationState.VerificationFailed, VerificationState.RolledBack }[rollback?.State == VerificationState.RolledBack ? 1 : 0],
                rollback?.State == VerificationState.RolledBack
                    ? "The failed mutation was rolled back and the rollback was verified."
                    : "The mutation did not execute successfully.",
                evidence);
        }
        else
        {
            // Each branch below stores `matched` as the receipt's evidence, not the narrowed
            // lists. ShortfallOf can therefore repeat the same filtering later from the stored
            // evidence.
            var matched = Matched(mutation, evidence);

            // The contradiction and collateral checks use `newest`, so a superseded reading is
            // ignored. For example, an old contradicting Readback followed by a matching, changed
            // Readback from the same source and target yields VerifiedChanged. The changed and
            // idempotent checks scan all of `authorized`.
            var authorized = matched.FindAll(item => EvidenceCanAuthorize(mutation, item));
            var newest = LatestPerInstrument(authorized);

            // A per-item verdict is the TRUE state of a partial batch, so it
            // outranks both an optimistic VerifiedChanged and a ContradictsExpected
            // failure. The contradiction sweep below must not run first and hide the shortfall.
            if (PerItemVerdict(newest, matched) is { } perItem)
            {
                verification = perItem;
            }
            else if (newest.Exists(item => item.ContradictsExpected))
            {
                verification = Receipt(VerificationState.VerificationFailed, "Host evidence contradicts the requested mutation.", matched);
            }
            else if (newest.Exists(item => item.Kind == VerificationEvidenceKind.CollateralBreakage
                && !item.MatchesExpected))
            {
                // The edit landed and the target changed, but it broke something
                // downstream. That is not a clean success; never report it as one.
                verification = Receipt(
                    VerificationState.VerifiedChangedWithCollateral,
                    "The requested change landed, but the host observed collateral breakage (a downstream feature error or a dangled/broken dependent sketch relation). The edit must be repaired or reported, not reported as a clean success.",
                    matched);
            }
            else if (authorized.Exists(item => item.MatchesExpected && item.Changed))
            {
                verification = Receipt(VerificationState.VerifiedChanged, "Host evidence confirms the requested model state changed.", matched);
            }
            else if (authorized.Exists(IsVerifiedIdempotent))
            {
                verification = Receipt(VerificationState.VerifiedIdempotent, "Host readback confirms the requested state already held.", matched);
            }
            else
            {
                verification = Receipt(VerificationState.VerificationIndeterminate, "Verification did not produce matched semantic evidence for this mutation.", matched);
            }
        }

        // A rollback passed in replaces the stored one, while null keeps the rollback the receipt
        // already carried.
        return mutation with
        {
            Verification = verification,
            Rollback = rollback ?? mutation.Rollback
        };
    }

    /// <summary>The per-item verdict for a grouped batch.</summary>
    private static VerificationReceipt? PerItemVerdict(
        List<VerificationEvidence> newest,
        List<VerificationEvidence> matched)
    {
        // A null shortfall means no per-item verdict, so Evaluate falls through to its remaining
        // checks.
        var shortfall = BatchShortfall.Of(newest);
        return shortfall is null
            ? null
            : Receipt(VerificationState.PartiallyVerified, shortfall.ForTheModel(), matched);
    }

    /// <summary>The per-item shortfall of an already-evaluated receipt, for callers that
    /// must re-run an operation at the granularity the verdict reports.</summary>
    public static BatchShortfall? ShortfallOf(MutationReceipt mutation)
    {
        // The stored evidence is filtered the same way Evaluate filters it, so the shortfall
        // matches the one behind the recorded verdict.
        return BatchShortfall.Of(Newest(mutation, mutation.Verification.Evidence));
    }

    private static List<VerificationEvidence> Newest(
        MutationReceipt mutation,
        IReadOnlyList<VerificationEvidence> evidence) =>
        LatestPerInstrument(Matched(mutation, evidence).FindAll(item =>
            EvidenceCanAuthorize(mutation, item)));

    /// <summary>
    /// The id comparison is ordinal and case-sensitive, whereas TargetMatches compares targets
    /// ignoring case.
    /// </summary>
    private static List<VerificationEvidence> Matched(MutationReceipt mutation, IReadOnlyList<VerificationEvidence> evidence)
    {
        List<VerificationEvidence> matched = [];
        foreach (var item in evidence)
        {
            if (item.Semantic
                && item.Successful
                && string.Equals(item.MutationId, mutation.MutationId, StringComparison.Ordinal)
                && TargetMatches(mutation, item))
            {
                matched.Add(item);
            }
        }

        return matched;
    }

    /// <summary>
    /// All five conditions must hold: a Readback that matches, reports no change, has a non-blank
    /// Expected, and has Before equal to After ordinally, for example "10mm" and "10mm".
    /// </summary>
    private static bool IsVerifiedIdempotent(VerificationEvidence evidence)
    {
        return evidence.Kind == VerificationEvidenceKind.Readback
            && evidence.MatchesExpected
            && !evidence.Changed
            && !string.IsNullOrWhiteSpace(evidence.Expected)
            && string.Equals(evidence.Before, evidence.After, StringComparison.Ordinal);
    }

    /// <summary>
    /// Uses two passes. The first records the last index of each instrument key, and the second
    /// keeps only items sitting at that index, so input order is preserved. For example, [Readback
    /// s/t, FeatureTree s/t, Readback s/t] keeps the FeatureTree item and the second Readback.
    /// </summary>
    private static List<VerificationEvidence> LatestPerInstrument(List<VerificationEvidence> evidence)
    {
        var lastIndex = new Dictionary<(VerificationEvidenceKind, string, string), int>();
        for (var i = 0; i < evidence.Count; i++)
        {
            lastIndex[InstrumentOf(evidence[i])] = i;
        }

        var kept = new List<VerificationEvidence>(lastIndex.Count);
        for (var i = 0; i < evidence.Count; i++)
        {
            if (lastIndex[InstrumentOf(evidence[i])] == i)
            {
                kept.Add(evidence[i]);
            }
        }

        return kept;
    }

    /// <summary>
    /// Null and empty sources or targets map to the same empty key, so they count as the same
    /// instrument.
    /// </summary>
    private static (VerificationEvidenceKind Kind, string Source, string Target) InstrumentOf(
        VerificationEvidence evidence) =>
        (evidence.Kind, evidence.Source ?? string.Empty, evidence.Target ?? string.Empty);

    /// <summary>
    /// Compatibility-only evidence never authorizes a verdict, though it still appears among the
    /// matched evidence stored on the receipt.
    /// </summary>
    private static bool EvidenceCanAuthorize(MutationReceipt mutation, VerificationEvidence evidence)
    {
        if (evidence.IsCompatibilityOnly)
        {
            return false;
        }

        // FeatureTree evidence verifies that the model DID something, not what it did, so it
        // counts only for intents whose result the feature tree can verify.
        if (evidence.Kind == VerificationEvidenceKind.FeatureTree
            && !MutationIntentPolicy.FeatureTreeCanVerify(mutation.Intent, mutation.ToolName))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Evidence with a blank target matches only a receipt with no component path. Otherwise the
    /// target must equal ComponentPath or TargetDocument, ignoring case.
    /// </summary>
    private static bool TargetMatches(MutationReceipt mutation, VerificationEvidence evidence)
    {
        if (string.IsNullOrWhiteSpace(evidence.Target))
        {
            return string.IsNullOrWhiteSpace(mutation.ComponentPath);
        }

        return string.Equals(evidence.Target, mutation.ComponentPath, StringComparison.OrdinalIgnoreCase)
            || string.Equals(evidence.Target, mutation.TargetDocument, StringComparison.OrdinalIgnoreCase);
    }

    private static VerificationReceipt Receipt(
        VerificationState state,
        string summary,
        IReadOnlyList<VerificationEvidence> evidence)
    {
        // Only State, Summary and Evidence are set here, so the summary text is the sole
        // explanation a verdict carries.
        return new VerificationReceipt
        {
            State = state,
            Summary = summary,
            Evidence = evidence
        };
    }
}
