namespace Vellafen.FeatureEngine.Contracts;

public static class VerificationReceiptPolicy
{
    /// <summary>The receipt after verification, falling back to the one captured before it.</summary>
    public static MutationReceipt ResolveTerminalMutation(
        MutationReceipt? beforeVerification,
        MutationReceipt? afterVerification)
        => afterVerification ?? beforeVerification!;

    public static VerificationReceipt Validate(
        MutationReceipt mutation,
        VerificationReceipt? candidate,
        Exception? verifierException = null)
    {
        // A verifier exception wins over every other input, even a missing mutation.
        if (verifierException is not null)
        {
            return Indeterminate($"Verification threw an exception: {verifierException.Message}");
        }

        if (mutation is null)
        {
            return Indeterminate("No mutation receipt was available to match verification evidence.");
        }

        if (candidate is null)
        {
            return Indeterminate("The verifier returned no typed verdict.");
        }

        // Posture: treat every candidate as raw untrusted evidence rather than a
        // claim the agent already earned. Only host-observed semantic evidence
        // authorizes VerifiedChanged/VerifiedIdempotent; everything else stays
        // indeterminate instead of inheriting an executor-supplied trajectory.
        var pending = mutation with
        {
            Verification = new VerificationReceipt
            {
                State = VerificationState.VerificationPending,
                Summary = "Candidate evidence is being host-validated."
            }
        };

        var evaluated = Vellafen.FeatureEngine.Contracts.MutationReceiptEvaluator.Evaluate(
            pending, candidate.Evidence, mutation.Rollback);

        return evaluated.Verification;
    }

    public static VerificationReceipt Indeterminate(string summary) =>
        new()
        {
            State = VerificationState.VerificationIndeterminate,
            Summary = summary,
        };

    /// <summary>Merges the build-phase evidence of the same mutation with the evidence of a
    /// fresh verifier pass. The combined receipt is left pending for re-evaluation.</summary>
    public static VerificationReceipt CombineEvidence(
        MutationReceipt? beforeVerification,
        MutationReceipt terminal,
        VerificationReceipt? passCandidate)
    {
        // A null pass becomes an indeterminate receipt without evidence.
        var pass = passCandidate ?? Indeterminate("The verifier returned no typed verdict.");

        // Build-phase evidence is merged only when both receipts describe the same mutation id.
        // Otherwise only the pass result is used.
        if (beforeVerification is null
            || terminal is null
            || !string.Equals(beforeVerification.MutationId, terminal.MutationId, StringComparison.Ordinal))
        {
            return pass;
        }

        var before = beforeVerification.Verification?.Evidence;
        if (before is null || before.Count == 0)
        {
            return pass;
        }

        // Build-phase items come first, so for the same instrument LatestPerInstrument keeps the
        // pass reading.
        var merged = new List<VerificationEvidence>(before);
        var passEvidence = passCandidate?.Evidence;
        if (passEvidence is not null && passEvidence.Count > 0)
        {
            merged.AddRange(passEvidence);
        }

        // The state is left pending, and the caller must evaluate again before it means anything.
        return new VerificationReceipt
        {
            State = VerificationState.VerificationPending,
            Summary = "Combined build-phase executor readback with verification-pass evidence.",
            Evidence = merged,
        };
    }
}
