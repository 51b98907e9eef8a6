using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// One independently-measured before/after value of a single feature, as a native build reports it.
/// </summary>
/// <param name="MismatchIsContradiction">
/// False when the readback is a readability proxy rather than the written value itself: a thread's
/// pitch is read off its callout text, and a value we cannot read back is not evidence that the write
/// disagreed -- only that the build label cannot show it.
/// </param>
public readonly record struct ValueReadback(
    string Target,
    string? Before,
    string? After,
    string Expected,
    bool MismatchIsContradiction = true);

/// <summary>
/// Builds the semantic verification evidence for a feature mutation from independently-read back
/// values, and assembles the mutation receipt that carries it.
///
/// WHY THIS EXISTS SEPARATELY FROM DimensionChangeVerifier
/// -------------------------------------------------------
/// set_dimension changes a SketchSegment parameter, which owns a dimensional value that can be read
/// back with GetDimension2. A hole wizard, a thread, a hem, the jog angle, a thickness curve point --
/// none of these are sketch segments. Looking one up through GetParameter(name) or a name-pattern
/// search is not "reading the value back": those paths also resolve the RESULTING geometry's own
/// dimensions, which share names across the feature tree, and return the larger of the sizes the
/// model produced -- an enclosing cover's length for a flange's width, the cosmetic thread's depth
/// for a hole's -- so every mutation here was verified against the wrong quantity.
/// </summary>
public static class ValueReadbackEvidence
{
    public static MutationReceipt Receipt(
        string toolName, string quantity, params ValueReadback[] readings) =>
        Receipt(toolName, quantity, (IEnumerable<ValueReadback>)readings);

    public static MutationReceipt Receipt(
        string toolName, string quantity, IEnumerable<ValueReadback> readings)
    {
        // The receipt is created first so that its MutationId can be stamped onto every evidence
        // entry built from it.
        MutationReceipt pending = MutationReceipt.Pending(toolName, claimedSuccess: true);
        List<VerificationEvidence> evidence = readings
            .Where(reading => reading.After is not null)
            .Select(reading => Evidence(toolName, pending.MutationId, quantity, reading))
            .ToList();
        return evidence.Count == 0
            ? pending
            : pending with { Verification = pending.Verification with { Evidence = evidence } };
    }

    private static VerificationEvidence Evidence(
        string toolName, string mutationId, string quantity, ValueReadback reading)
    {
        // Values are compared as text, ignoring case, with no numeric tolerance. "10" and "10.0"
        // therefore count as a mismatch.
        bool matches = string.Equals(reading.After, reading.Expected, StringComparison.OrdinalIgnoreCase);
        // Changed is true when exactly one side is null, since Before may be null while After is
        // not.
        bool changed = !string.Equals(
            reading.Before, reading.After, StringComparison.OrdinalIgnoreCase);
        // Successful stays true even when the values disagree. Disagreement is carried only by
        // MatchesExpected and ContradictsExpected.
        return new VerificationEvidence
        {
            Kind = VerificationEvidenceKind.Readback,
            Source = $"{toolName}.{quantity}.{reading.Target}",
            MutationId = mutationId,
            Target = null,
            Successful = true,
            Semantic = true,
            Changed = changed,
            MatchesExpected = matches,
            ContradictsExpected = !matches && reading.MismatchIsContradiction,
            Before = reading.Before ?? "",
            After = reading.After ?? "",
            Expected = reading.Expected,
            Summary = matches
                ? $"{quantity} of '{reading.Target}' reads back as '{reading.After}', matching the requested '{reading.Expected}'."
                : $"{quantity} of '{reading.Target}' reads back as '{reading.After}', not the requested '{reading.Expected}'."
        };
    }
}
