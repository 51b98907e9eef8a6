namespace Vellafen.FeatureEngine.Contracts;

/// <summary>
/// Collateral breakage that is REAL must survive into the receipt.
/// </summary>
public static class CollateralBreakageReceipt
{
    /// <summary>
    /// Used to detect a scan result that was already attached. Changing this value breaks that
    /// deduplication.
    /// </summary>
    public const string EvidenceSource = "FeatureOperatorBase.CollateralScan";

    /// <summary>The carried evidence, unless the already carried evidence holds a scan
    /// result of its own -- re-attaching would double-report one break.</summary>
    public static VerificationEvidence? TryCreate(
        MutationReceipt receipt,
        string? summary,
        IReadOnlyList<VerificationEvidence> alreadyCarried)
    {
        // A blank summary means the scan found nothing to report.
        if (string.IsNullOrWhiteSpace(summary))
        {
            return null;
        }

        // Only an item with this exact source blocks a new one. Collateral evidence from other
        // sources does not block it.
        foreach (var item in alreadyCarried)
        {
            if (item.Kind == VerificationEvidenceKind.CollateralBreakage
                && string.Equals(item.Source, EvidenceSource, StringComparison.Ordinal))
            {
                return null;
            }
        }

        return Evidence(receipt, summary);
    }

    /// <summary>
    /// The values are chosen so the evaluator reaches the collateral branch: it is semantic and
    /// successful, MatchesExpected is false, and ContradictsExpected is false. The target is taken
    /// from the component first, so TargetMatches accepts it.
    /// </summary>
    public static VerificationEvidence Evidence(MutationReceipt receipt, string summary) =>
        new()
        {
            Kind = VerificationEvidenceKind.CollateralBreakage,
            Source = EvidenceSource,
            MutationId = receipt.MutationId,
            Target = receipt.ComponentPath ?? receipt.TargetDocument,
            Successful = true,
            Semantic = true,
            Changed = false,
            MatchesExpected = false,
            ContradictsExpected = false,
            Before = "pre-mutation dependent state",
            After = summary,
            Summary = summary,
        };

    /// <summary>The mutation's evaluation re-run with the broken dependent reported --
    /// which downgrades a would-be VerifiedChanged to VerifiedChangedWithCollateral. The
    /// body still claimed success; the receipt is the part that must not.</summary>
    public static MutationReceipt Downgrade(MutationReceipt receipt, string summary)
    {
        // ClaimedSuccess is forced to true so that Evaluate takes the evidence branch instead of
        // the execution-failure branch. The existing rollback is carried through, and a failed
        // rollback still wins.
        var evidence = new List<VerificationEvidence>(receipt.Verification.Evidence) { Evidence(receipt, summary) };
        return MutationReceiptEvaluator.Evaluate(receipt with { ClaimedSuccess = true }, evidence, receipt.Rollback);
    }
}
