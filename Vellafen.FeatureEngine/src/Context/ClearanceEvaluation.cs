using System.Collections.Generic;

namespace Vellafen.FeatureEngine.Context;

/// <summary>Pure clearance-contract judgment — no COM, no SolidWorks. Decides
/// whether a checked component pair meets a declared minimum clearance
/// (<c>&gt;=</c>) and totals the per-pair verdicts, so every caller speaks the
/// same language.</summary>
public static class ClearanceEvaluation
{
    /// <summary>Slack allowed when comparing a measured clearance against the
    /// requirement, so a gap this close to the requirement is judged as meeting
    /// it rather than flipping on numeric noise. This is comparison slack, not
    /// a default for any unnamed number — both values are always quoted back
    /// verbatim.</summary>
    public const double ClearanceEpsilonMm = 1e-06;

    /// <summary>One checked component pair.
    /// <para><c>Interfering</c> with no requirement is a clash and nothing else;
    /// with a requirement, clash is not clearance, so it fails even a zero one.
    /// Contact already had its exact boundary at <c>0 &gt;= 0</c>, which stays a
    /// pass.</para></summary>
    /// <param name="MeasuredClearanceMm">0 for an interfering pair, null when the
    /// pair is indeterminate, else the measured minimum distance. Never
    /// synthesized.</param>
    /// <param name="RequiredClearanceMm">Echoed back exactly as declared, or null
    /// when no clearance was required.</param>
    /// <param name="Interfering">True when the interference probe found the pair
    /// intersecting.</param>
    /// <param name="Meets">Null when the pair is indeterminate or no clearance
    /// was required.</param>
    public sealed record PairVerdict(
        string ComponentA,
        string ComponentB,
        double? MeasuredClearanceMm,
        double? RequiredClearanceMm,
        bool Interfering,
        bool Indeterminate,
        bool? Meets);

    /// <summary>Judges one pair's interference probe plus minimum-distance result
    /// against the caller's declared clearance contract.</summary>
    public static PairVerdict Evaluate(
        string componentA,
        string componentB,
        double? requiredClearanceMm,
        bool interfering,
        double? measuredClearanceMm)
    {
        // An interfering pair reports 0 mm and fails any requirement, even 0, because a clash is
        // not clearance; with no requirement Meets stays null.
        if (interfering)
            return new PairVerdict(componentA, componentB, 0, requiredClearanceMm, true, false,
                requiredClearanceMm is null ? null : false);
        // A measured clearance the engine cannot account for is not zero and is
        // not an error either — it is an answer this pass could not produce.
        if (measuredClearanceMm is not { } measured || !double.IsFinite(measured) || measured < 0)
            return new PairVerdict(componentA, componentB, null, requiredClearanceMm, false, true, null);
        // The epsilon lets a gap that sits just under the requirement from numeric noise still
        // pass: 1.9999995 + 0.000001 >= 2 is true. Without a requirement there is nothing to meet,
        // so Meets is null.
        bool? meets = requiredClearanceMm is not { } required ? null : measured + ClearanceEpsilonMm >= required;
        return new PairVerdict(componentA, componentB, measured, requiredClearanceMm, false, false, meets);
    }

    /// <summary>Totals over a per-pair contract.
    /// <para><c>AllMeet</c> is true only when at least one pair was checked and
    /// every one met — a zero-pair check is not a pass.</para></summary>
    public sealed record Summary(
        int CheckedPairs,
        int MeetingPairs,
        int FailingPairs,
        int IndeterminatePairs,
        bool AllMeet);

    /// <summary>
    /// Indeterminate pairs are counted before Meets is looked at; pairs with Meets null and not
    /// indeterminate (no requirement) land in no bucket, so they also keep AllMeet false.
    /// </summary>
    public static Summary Summarize(IReadOnlyList<PairVerdict> pairs)
    {
        var meeting = 0;
        var failing = 0;
        var indeterminate = 0;
        foreach (var pair in pairs)
            if (pair.Indeterminate)
                indeterminate++;
            else if (pair.Meets == true)
                meeting++;
            else if (pair.Meets == false)
                failing++;
        // meeting == pairs.Count makes a pair checked without a requirement block AllMeet, and
        // pairs.Count > 0 keeps an empty list from passing.
        return new Summary(pairs.Count, meeting, failing, indeterminate,
            pairs.Count > 0 && indeterminate == 0 && failing == 0 && meeting == pairs.Count);
    }

    /// <summary>Stable per-pair key: the two names in ordinal order joined by
    /// <c>|</c>, so (A, B) and (B, A) name the same pair rather than reporting
    /// the same measurement twice.</summary>
    public static string PairKey(string componentA, string componentB)
        => string.CompareOrdinal(componentA, componentB) <= 0
            ? $"{componentA}|{componentB}"
            : $"{componentB}|{componentA}";
}
