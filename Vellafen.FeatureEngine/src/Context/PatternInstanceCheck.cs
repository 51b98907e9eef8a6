using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Vellafen.FeatureEngine.Context;

using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using SolidWorks.Interop.sldworks;

/// <summary>
/// Decides whether a pattern that SolidWorks created actually solved.
///
/// <para><b>Why this exists.</b> SolidWorks' pattern builder wraps its own execution in <c>swSkipMessages</c>, so when an instance
/// of a pattern falls off the body or overlaps an existing feature it is added to the feature's skipped-item list instead of
/// throwing. Nothing errors and the feature is created — against a model that is now missing geometry.</para>
///
/// <para>SolidWorks treats this as a warning and not an error, so closing this hole is a matter of reading the skipped-item list and
/// the spacing back through <c>ILinearPatternFeatureData</c>/<c>ICircularPatternFeatureData</c> after the fact and refusing to call
/// a short or mis-spaced pattern successful.</para>
/// </summary>
public static class PatternInstanceCheck
{
    /// <summary>
    /// The <c>details</c> key that carries the angular pitch, in degrees, read back from a circular pattern.
    ///
    /// <para>A circular pattern's <c>Spacing</c> is an ANGLE (radians), and <see cref="Evaluate"/> never touches it — the instance
    /// count is the only quantity on the verdict — so a pitch SolidWorks replaced would otherwise go unnoticed. Reporting the actual
    /// pitch lets it be compared with what was requested.</para>
    /// </summary>
    public const string SpacingAngleDegKey = "spacingAngleDeg";

    /// <summary>
    /// Relative tolerance for read-back spacing against the requested value. <b>1%</b>: 2.0 against 2.046, a gap of more than 2 %,
    /// is caught.
    /// </summary>
    public const double SpacingRelativeTolerance = 0.01;

    /// <summary>
    /// The <c>details</c> keys that carry the pattern's uniform pitch per direction, in millimetres, read back from the feature after
    /// creation (SolidWorks' <c>D1Spacing</c>/<c>D2Spacing</c>).
    ///
    /// <para>A pattern instance count alone certifies nothing: a pattern whose every instance solved can still carry a pitch other
    /// than the one requested.</para>
    /// </summary>
    public const string D1SpacingMmKey = "d1SpacingMm";
    public const string D2SpacingMmKey = "d2SpacingMm";

    /// <summary>
    /// Everything the verdict needs, as plain counts.
    /// </summary>
    /// <param name="RequestedInstances">Instances the call asked for — the product of the direction counts for a linear pattern,
    /// or the total instance count for a circular one.</param>
    /// <param name="PatternedInstances">Instances SolidWorks places, INCLUDING the seed occurrence (it counts as one
    /// instance). <c>ILinearPatternFeatureData.D1TotalInstances</c> and <c>ICircularPatternFeatureData.TotalInstances</c> both
    /// report this, seed included.</param>
    /// <param name="SkippedInstances">How many of those instances are on the feature's skipped-item list (off the body or
    /// overlapping an existing feature). <c>PatternedInstances − SkippedInstances</c> is what actually solved.</param>
    /// <param name="SolvedInstances">Instances that actually solved, never below zero.</param>
    /// <param name="HasShortfall">Whether fewer instances solved than were requested.</param>
    public readonly record struct Verdict(int RequestedInstances, int PatternedInstances, int SkippedInstances, int SolvedInstances,
        bool HasShortfall);

    /// <summary>
    /// One read-back spacing paired with the value the call requested for it.
    /// </summary>
    /// <param name="DetailKey">The <c>details</c> key the spacing is reported under.</param>
    /// <param name="RequestedValue">The requested spacing; 0 when nothing was requested for this key.</param>
    /// <param name="ReadBackValue">The spacing SolidWorks reports after the solve.</param>
    public readonly record struct SpacingCheck(string DetailKey, double RequestedValue, double ReadBackValue);

    /// <summary>
    /// Reduces a pattern's reported counts to a verdict.
    /// </summary>
    /// <remarks>
    /// A shortfall is fewer instances solved than requested. It is only reported when something was requested and something was
    /// placed: a correct pattern has <c>SolvedInstances == RequestedInstances</c>.
    /// </remarks>
    public static Verdict Evaluate(int requestedInstances, int patternedInstances, int skippedInstances)
    {
        // A negative skipped count is clamped to zero so it can never push the solved count above
        // what was placed.
        var skipped = skippedInstances < 0 ? 0 : skippedInstances;
        // Placed minus skipped gives what solved. For example, 6 placed with 2 skipped leaves 4
        // solved, and the seed counts among the 6.
        var solved = patternedInstances - skipped;
        // If the skipped list is longer than the placed count, solved would go negative; it floors
        // at zero instead.
        if (solved < 0)
        {
            solved = 0;
        }

        // A request of zero, or a read-back of zero placed instances, means there is nothing to
        // compare, so it never counts as a shortfall. For example, a request of 6 with 6 placed
        // and 2 skipped solves 4, which is a shortfall; a request of 0 never is.
        var shortfall = requestedInstances >= 1 && patternedInstances >= 1 && solved < requestedInstances;

        return new Verdict(requestedInstances, patternedInstances, skipped, solved, shortfall);
    }

    /// <summary>
    /// The user-facing refusal for a short pattern — agent-actionable, naming the measurement and the correct next tool.
    /// </summary>
    public static string BuildShortfallMessage(string patternKind, string featureName, in Verdict v) =>
        $"{patternKind} '{featureName}' FAILED: only {v.SolvedInstances} of {v.RequestedInstances} " +
        $"requested instance(s) solved{(v.SkippedInstances > 0 ? $" ({v.SkippedInstances} on the feature's skipped-item list)" : "")}. SolidWorks " +
        $"flags unsolved pattern instances as a non-fatal warning and still creates the feature, so this short pattern is treated as " +
        $"a silent failure and the automatic revert will remove it. An instance reaches the skipped list when it lands off the body " +
        $"or in empty space, overlaps an existing feature, or (circular) the seed sits on the rotation axis. Do NOT re-issue the same " +
        $"call — measure first: get_body_topology gives the body extents, and the seed position plus spacing times count must stay " +
        $"inside them. Then re-create the pattern with a spacing, count or seed position that fits what you measured. Do NOT fall back to " +
        $"emit_solidworks_macro.";

    /// <summary>
    /// The angle, in DEGREES, between two adjacent instances of a created circular pattern.
    /// </summary>
    /// <remarks>
    /// Equal spacing makes <paramref name="spacingRadians"/> read back as zero, because SolidWorks derives the pitch itself as a full
    /// turn divided by the instance count; the honest number is then 360 / <paramref name="totalInstances"/>.
    /// </remarks>
    public static double EffectiveStepAngleDeg(bool equalSpacing, double spacingRadians, int totalInstances) =>
        equalSpacing && totalInstances >= 2 ? 360.0 / totalInstances : UnitConvert.RadiansToDegrees(spacingRadians);

    /// <summary>
    /// Whether one read-back spacing has diverged from what was requested.
    /// </summary>
    /// <remarks>
    /// Relative, not absolute, so one test covers millimetre pitches and angular ones with no per-unit tuning. A request of zero or
    /// less is not compared — there is nothing to be off by — and neither is a value that is not finite.
    /// </remarks>
    public static bool SpacingDiverges(in SpacingCheck check)
    {
        // A zero, negative, NaN or infinite request means nothing was asked for this key, so it
        // can never fail the pattern.
        if (check.RequestedValue <= 0.0 || !double.IsFinite(check.RequestedValue))
        {
            return false;
        }

        // A non-finite read-back gives no evidence either way, so it is left unjudged rather than
        // failing the pattern.
        if (!double.IsFinite(check.ReadBackValue))
        {
            return false;
        }

        // The band scales with the request. A request of 2.0 mm allows a gap of up to 0.02, so
        // 2.046 diverges and 2.015 does not. A 60° request allows 0.6°. A gap exactly on the band
        // still passes.
        return Math.Abs(check.ReadBackValue - check.RequestedValue) > check.RequestedValue * SpacingRelativeTolerance;
    }

    /// <summary>
    /// The first divergent check, or <see langword="null"/> when every compared spacing matches.
    /// </summary>
    /// <remarks>
    /// First rather than all: the verdict message names one spacing. Order is the checks' own order.
    /// </remarks>
    public static SpacingCheck? FindSpacingDivergence(IReadOnlyList<SpacingCheck>? checks)
    {
        // A missing list means there is nothing to compare, not a divergence.
        if (checks is null)
        {
            return null;
        }

        // Checks are visited in list order, so which spacing a message names depends on how the
        // list was built.
        foreach (var check in checks)
        {
            if (SpacingDiverges(check))
            {
                return check;
            }
        }

        return null;
    }

    /// <summary>
    /// The user-facing refusal for a pattern whose spacing SolidWorks rejected and replaced — agent-actionable, in the same register
    /// as <see cref="BuildShortfallMessage"/>.
    /// </summary>
    public static string BuildSpacingMismatchMessage(string patternKind, string featureName, in SpacingCheck check) =>
        $"{patternKind} '{featureName}' FAILED: {check.DetailKey} reads back {check.ReadBackValue:0.####} but {check.RequestedValue:0.####} was requested. Every instance " +
        $"solved, so the instance count alone looks correct — the pattern's geometry is not. The automatic revert will remove it. A " +
        $"pattern feature carries ONE uniform pitch per direction: if you need two different pitches, create one pattern per uniform run " +
        $"instead. Otherwise re-create the pattern with the intended spacing. Do NOT fall back to emit_solidworks_macro.";

    /// <summary>
    /// Reads a just-created pattern's counts and spacing back and turns them into an operation result.
    /// </summary>
    public static IOperationResult BuildResult(string patternKind, IFeature feature, string featureName, int requestedInstances,
        int featureCountDelta, bool circular, IReadOnlyDictionary<string, double>? requestedSpacing = null)
    {
        // Both readers assign these on every path, including a definition that does not match and
        // a thrown call.
        int total, skipped;
        // This stays empty when the definition is not of the expected kind, or after a throw.
        // PairSpacing then produces no checks.
        var readBack = new Dictionary<string, double>();
        var readBackAvailable = circular
            ? TryReadCircular(feature, out total, out skipped, readBack)
            : TryReadLinear(feature, out total, out skipped, readBack);

        return ComposeResult(patternKind, featureName, requestedInstances, featureCountDelta, readBackAvailable, total, skipped,
            PairSpacing(requestedSpacing, readBack));
    }

    /// <summary>
    /// Turns the counts of a just-created pattern into an operation result, failing it when it fell short or when a read-back
    /// spacing diverged from the request.
    /// </summary>
    /// <remarks>
    /// When the read-back is not available, a feature that was created is not called back out on no evidence: the result is a plain
    /// success.
    /// </remarks>
    public static IOperationResult ComposeResult(string patternKind, string featureName, int requestedInstances, int featureCountDelta,
        bool readBackAvailable, int patternedInstances, int skippedInstances, IReadOnlyList<SpacingCheck>? spacingChecks = null)
    {
        // No details are attached here, because counts that could not be read would only mislead
        // the caller.
        if (!readBackAvailable)
        {
            return OperationResult.Ok(featureName, featureCountDelta);
        }

        var verdict = Evaluate(requestedInstances, patternedInstances, skippedInstances);
        var details = new Dictionary<string, object>
        {
            ["requestedInstances"] = verdict.RequestedInstances,
            ["patternedInstances"] = verdict.PatternedInstances,
            ["solvedInstances"] = verdict.SolvedInstances,
            ["skippedInstances"] = verdict.SkippedInstances,
        };

        if (spacingChecks is not null)
        {
            foreach (var check in spacingChecks)
            {
                // Spacing keys sit beside the count keys. A check repeated under the same key
                // overwrites the earlier value, so the last one wins.
                details[check.DetailKey] = check.ReadBackValue;
            }
        }

        // The shortfall is checked before spacing, so a pattern that is both short and mis-spaced
        // reports only the shortfall. Its details still carry every read-back spacing.
        if (verdict.HasShortfall)
        {
            return Failed(BuildShortfallMessage(patternKind, featureName, verdict), featureName, featureCountDelta, details);
        }

        // This is reached only when every requested instance solved, so the mismatch message can
        // say the instance count looks correct.
        if (FindSpacingDivergence(spacingChecks) is { } divergence)
        {
            return Failed(BuildSpacingMismatchMessage(patternKind, featureName, divergence), featureName, featureCountDelta, details);
        }

        // This success carries the measured counts and spacing, unlike the plain success returned
        // when no read-back was available.
        return new OperationResult { Success = true, FeatureName = featureName, FeatureCountDelta = featureCountDelta, Details = details };
    }

    /// <summary>
    /// Both refusals share the SILENT_FAILURE error type. The message goes into both the
    /// user-facing text and the error list.
    /// </summary>
    private static OperationResult Failed(string message, string featureName, int featureCountDelta,
        Dictionary<string, object> details) =>
        new()
        {
            Success = false,
            ErrorType = "SILENT_FAILURE",
            FeatureName = featureName,
            FeatureCountDelta = featureCountDelta,
            UserFacingMessage = message,
            Errors = [message],
            Details = details,
        };

    /// <summary>
    /// Pairs each read-back spacing with the value requested under the same key.
    ///
    /// <para>A missing request leaves <see cref="SpacingCheck.RequestedValue"/> at 0, which <see cref="SpacingDiverges"/> skips, so
    /// a pattern created without requested spacing is unaffected.</para>
    /// </summary>
    public static IReadOnlyList<SpacingCheck> PairSpacing(IReadOnlyDictionary<string, double>? requested,
        IReadOnlyDictionary<string, double> readBack)
    {
        // There is exactly one check per read-back key. A requested key that has no read-back is
        // never compared.
        var checks = new List<SpacingCheck>(readBack.Count);
        foreach (var pair in readBack)
        {
            var requestedValue = 0.0;
            if (requested is not null && requested.TryGetValue(pair.Key, out var value))
            {
                requestedValue = value;
            }

            checks.Add(new SpacingCheck(pair.Key, requestedValue, pair.Value));
        }

        return checks;
    }

    /// <summary>
    /// Reads a created circular pattern's counts and angular pitch back.
    /// </summary>
    /// <param name="spacing">When supplied, the effective angular pitch in degrees is written under <see cref="SpacingAngleDegKey"/>.</param>
    public static bool TryReadCircular(IFeature feature, out int totalInstances, out int skippedCount,
        IDictionary<string, double>? spacing = null)
    {
        totalInstances = 0;
        skippedCount = 0;
        try
        {
            if (feature.GetDefinition() is not ICircularPatternFeatureData data)
            {
                return false;
            }

            // This total includes the seed, matching the count of placed instances that Evaluate
            // expects.
            totalInstances = data.TotalInstances;
            skippedCount = data.GetSkippedItemCount();
            if (spacing is not null)
            {
                // With equal spacing and 6 instances, the pitch is recorded as 60° rather than the
                // zero that Spacing reads back.
                spacing[SpacingAngleDegKey] = EffectiveStepAngleDeg(data.EqualSpacing, data.Spacing, totalInstances);
            }

            // A total of zero is reported as unreadable, so the caller returns a plain success
            // instead of flagging a shortfall.
            return totalInstances >= 1;
        }
        catch
        {
            // The caller treats this exactly as it treats an unreadable count — it skips the verdict instead of acting on garbage.
            totalInstances = 0;
            skippedCount = 0;
            // Any pitch written before the throw is removed, so a failed read leaves nothing for
            // PairSpacing to compare.
            spacing?.Clear();
            return false;
        }
    }

    /// <summary>
    /// Reads a created linear pattern's counts and per-direction spacing back, so a pattern whose spacing differs from the request,
    /// which an instance count cannot distinguish from a correct one, is caught.
    /// </summary>
    public static bool TryReadLinear(IFeature feature, out int totalInstances, out int skippedCount,
        IDictionary<string, double>? spacing = null)
    {
        totalInstances = 0;
        skippedCount = 0;
        try
        {
            if (feature.GetDefinition() is not ILinearPatternFeatureData data)
            {
                return false;
            }

            // Both directions multiply, as a linear pattern does. D2TotalInstances floors to 1 on a one-direction pattern.
            var d2 = data.D2TotalInstances;
            if (d2 < 1)
            {
                d2 = 1;
            }

            // For example, 3 by 2 gives 6 requested positions. A one-direction pattern of 4 gives
            // 4 once D2 is floored.
            totalInstances = data.D1TotalInstances * d2;
            skippedCount = data.GetSkippedItemCount();

            if (spacing is not null)
            {
                // D1Spacing/D2Spacing are metres. D1 is always defined; D2 is read only on a genuine two-direction pattern, so a
                // one-direction read never mistakes SolidWorks' own placeholder for either a requested-zero or a divergence.
                spacing[D1SpacingMmKey] = UnitConvert.MetersToMm(data.D1Spacing);
                // This test uses d2 after flooring, so only a real second direction of at least
                // two instances adds a D2 check.
                if (d2 > 1)
                {
                    spacing[D2SpacingMmKey] = UnitConvert.MetersToMm(data.D2Spacing);
                }
            }

            return totalInstances >= 1;
        }
        catch
        {
            totalInstances = 0;
            skippedCount = 0;
            // This mirrors the circular reader: a throw leaves zero counts and no spacing, and the
            // caller skips the verdict.
            spacing?.Clear();
            return false;
        }
    }
}
