/*
 * Each method returns a GeometryVerdict that carries a consistency level, the declared effect, the
 * delta, a message and, for failures, an optional resolution. Evaluate is given a ready
 * GeometryDelta, while the other methods build theirs from the before and after counts through
 * GeometryDelta.Between. Evaluate checks in a fixed order: no declared effect, nothing measured,
 * an emptied part, and then the rules for each effect. The value, merge, contact and spatial
 * checks each test one thing and are consistent whenever their inputs are missing.
 */
using Vellafen.FeatureEngine.Context;

namespace Vellafen.FeatureEngine.Base;

/// <summary>
/// Judges a feature's declared geometric effect against the counts and volume measured before
/// and after it. Each check returns a verdict; <c>FeatureOperatorBase.ComposeVerdict</c> keeps the
/// worst one. Nothing measured is never an inconsistency: an unread snapshot proves nothing.
/// </summary>
internal static class GeometryOutcomeEvaluator
{
    public static GeometryVerdict Evaluate(GeometricEffect expected, GeometryDelta delta)
    {
        GeometryVerdict Verdict(GeometryConsistency c, string message, string? resolution = null)
            => new(c, expected, delta, message, resolution);

        // A declared None is consistent even when the part was emptied, because this check comes
        // before the emptied check.
        if (expected == GeometricEffect.None)
            return Verdict(GeometryConsistency.Consistent, "No geometric effect was declared.");
        if (!delta.CountsKnown && !delta.VolumeKnown)
            return Verdict(GeometryConsistency.Consistent, "Geometry was not measured; the effect is unverified.");
        // Past the first two checks, an emptied part is always a hard inconsistency: here for
        // every effect but removal, and in the removal case below with its own message.
        if (delta.PartWasEmptied && expected != GeometricEffect.RemovesMaterial)
            return Verdict(GeometryConsistency.HardInconsistency, "The operation left the part with no bodies.",
                "Check the feature's direction and extent.");

        switch (expected)
        {
            case GeometricEffect.AddsMaterial:
                if (delta.VolumeDecreased)
                    return Verdict(GeometryConsistency.HardInconsistency, "Material was expected to be added, but the volume decreased.",
                        "Reverse the direction or check that the feature is a boss, not a cut.");
                // A "nothing changed" verdict needs counts that are known to be unchanged, so
                // unknown counts with no change pass.
                if (!delta.HadChange && delta.CountsConfirmedUnchanged)
                    return Verdict(GeometryConsistency.HardInconsistency, "Material was expected to be added, but nothing changed.",
                        "Check the profile and the end condition.");
                break;
            case GeometricEffect.RemovesMaterial:
                if (delta.PartWasEmptied)
                    return Verdict(GeometryConsistency.HardInconsistency, "The cut removed every body of the part.",
                        "Check the cut's depth and direction.");
                if (delta.VolumeIncreased)
                    return Verdict(GeometryConsistency.HardInconsistency, "Material was expected to be removed, but the volume increased.",
                        "Check that the feature is a cut, not a boss.");
                if (!delta.HadChange && delta.CountsConfirmedUnchanged)
                    return Verdict(GeometryConsistency.HardInconsistency, "Material was expected to be removed, but nothing changed.",
                        "The cut may miss the body; check its position and direction.");
                break;
            // Change and replication share the same checks, and both give only soft verdicts.
            case GeometricEffect.ChangesTopology:
            case GeometricEffect.ReplicatesTopology:
                if (delta.CountsConfirmedUnchanged)
                    return Verdict(GeometryConsistency.SoftInconsistency, "The topology was expected to change, but the face and edge counts are the same.");
                if (delta.TopologyWentBackwards)
                    return Verdict(GeometryConsistency.SoftInconsistency, "A body was added while faces or edges disappeared.");
                break;
            case GeometricEffect.PreservesTopology:
                // A lost body is checked before any other count change, so it gives a hard verdict
                // and not the soft one.
                if (delta.BodiesDisappeared)
                    return Verdict(GeometryConsistency.HardInconsistency, "The topology was expected to stay, but a body disappeared.");
                if (delta.AnyCountChange)
                    return Verdict(GeometryConsistency.SoftInconsistency, "The topology was expected to stay, but the counts changed.");
                break;
            case GeometricEffect.ChangesGeometry:
                // Volume must also be known, so an unchanged shape whose volume could not be read
                // passes.
                if (!delta.HadChange && delta.CountsConfirmedUnchanged && delta.VolumeKnown)
                    return Verdict(GeometryConsistency.SoftInconsistency, "The geometry was expected to change, but nothing measured changed.");
                break;
        }
        // Effects with no case in the switch, and every check that passes, end here.
        return Verdict(GeometryConsistency.Consistent, "The measured change agrees with the declared effect.");
    }

    public static GeometryVerdict EvaluateValue(GeometryValueExpectation expectation, GeometryCounts before, GeometryCounts after)
    {
        var delta = GeometryDelta.Between(before, after);
        // Any metric other than VolumeRatio, a missing volume, or a before volume within the
        // epsilon of zero gives a consistent "not measured" verdict; the epsilon test keeps the
        // ratio from dividing by zero.
        if (expectation.Metric != GeometryValueMetric.VolumeRatio
            || before.VolumeM3 is not { } v0 || after.VolumeM3 is not { } v1 || Math.Abs(v0) <= GeometryDelta.VolumeEpsilonM3)
            return new(GeometryConsistency.Consistent, GeometricEffect.None, delta, $"{expectation.Description}: not measured.");

        double ratio = v1 / v0;
        // The deviation is relative to the expected ratio, with the denominator floored at
        // NegligibleMagnitude. For example, a volume going from 2e-4 to 1.5e-4 gives a ratio of
        // 0.75; against an expected 0.8 the deviation is 0.0625, so a tolerance of 0.05 gives a
        // hard verdict.
        double deviation = Math.Abs(ratio - expectation.Expected) / Math.Max(Math.Abs(expectation.Expected), GeometryEpsilon.NegligibleMagnitude);
        return deviation <= expectation.RelativeTolerance
            ? new(GeometryConsistency.Consistent, GeometricEffect.None, delta,
                $"{expectation.Description}: volume ratio {ratio:0.###} matches the expected {expectation.Expected:0.###}.")
            : new(GeometryConsistency.HardInconsistency, GeometricEffect.None, delta,
                $"{expectation.Description}: volume ratio {ratio:0.###}, expected {expectation.Expected:0.###}.",
                "Check the value the feature was given.");
    }

    public static GeometryVerdict EvaluateMergeIntent(GeometricEffect expected, GeometryCounts before, GeometryCounts after)
    {
        var delta = GeometryDelta.Between(before, after);
        // A merge adds no body, so a body more than before says the new material stayed separate.
        if (expected == GeometricEffect.AddsMaterial && delta.CountsKnown && before.Bodies > 0 && delta.BodyDelta > 0)
            return new(GeometryConsistency.SoftInconsistency, expected, delta,
                $"The feature was declared to merge, but it left {delta.BodyDelta} new separate bod{(delta.BodyDelta == 1 ? "y" : "ies")}.",
                "Make the profile touch the existing body, or turn merge off.");
        return new(GeometryConsistency.Consistent, expected, delta, "The body count agrees with the merge intent.");
    }

    public static GeometryVerdict EvaluateSeparateBodyContact(
        GeometricEffect expected, GeometryCounts before, GeometryCounts after, IBodyContactProbe? contactProbe)
    {
        var delta = GeometryDelta.Between(before, after);
        // Skipped when there is no probe, the counts are unknown, no body was added, or there was
        // no prior body.
        if (contactProbe is null || !delta.CountsKnown || delta.BodyDelta <= 0 || before.Bodies == 0)
            return new(GeometryConsistency.Consistent, expected, delta, "No separate body contact to judge.");

        // Bodies past the count before are the new ones; each is judged against every prior body.
        for (int added = before.Bodies; added < after.Bodies; added++)
            for (int prior = 0; prior < before.Bodies; prior++)
                if (contactProbe.Classify(added, prior, distinguishInterference: true) == BodyContact.Interpenetrating)
                    return new(GeometryConsistency.SoftInconsistency, expected, delta,
                        "A new separate body overlaps an existing body.",
                        "Merge the bodies, or move the new body clear of the existing one.");
        return new(GeometryConsistency.Consistent, expected, delta, "The new separate bodies do not overlap the existing ones.");
    }

    public static GeometryVerdict EvaluateSpatial(
        SpatialExpectation expectation, FeatureSpatialSnapshot before, FeatureSpatialSnapshot after,
        string featureName, GeometryDelta delta)
    {
        var target = expectation.TargetBoxMm;
        // The boxes are the after snapshot's boxes for features whose names match
        // case-insensitively and that have six values, with the minimums in indexes 0 to 2 and the
        // maximums in 3 to 5.
        var boxes = after.IsMeasured
            ? after.Features.Where(f => string.Equals(f.FeatureName, featureName, StringComparison.OrdinalIgnoreCase)
                                        && f.BoxMm is { Length: 6 }).Select(f => f.BoxMm).ToList()
            : new List<double[]>();
        // A target without six values, or no matching boxes, gives Unchecked rather than a
        // violation.
        if (target is not { Length: 6 } || boxes.Count == 0)
            return new(GeometryConsistency.Consistent, GeometricEffect.None, delta,
                $"{expectation.Description}: the position of '{featureName}' could not be read.") { Spatial = SpatialOutcome.Unchecked };

        // All matching boxes are merged into one bounding box that encloses them all.
        var box = new double[6];
        for (int i = 0; i < 3; i++)
        {
            box[i] = boxes.Min(b => b[i]);
            box[i + 3] = boxes.Max(b => b[i + 3]);
        }
        double tol = expectation.ToleranceMm;
        bool holds = true;
        // Contained requires the merged box to lie inside the target, widened by the tolerance, on
        // all three axes; the other fit only requires overlap on each axis. For example, target
        // [0,0,0,10,10,10] with a tolerance of 0.5 contains [2,2,2,10.4,5,5], because 10.4 ≤ 10.5.
        for (int i = 0; i < 3; i++)
            holds &= expectation.Fit == SpatialFit.Contained
                ? box[i] >= target[i] - tol && box[i + 3] <= target[i + 3] + tol
                : box[i] <= target[i + 3] + tol && box[i + 3] >= target[i] - tol;

        if (holds)
            return new(GeometryConsistency.Consistent, GeometricEffect.None, delta, $"{expectation.Description}: holds.")
            { Spatial = expectation.Fit == SpatialFit.Contained ? SpatialOutcome.Contained : SpatialOutcome.Reached };
        // A failed fit is only a soft inconsistency.
        return new(GeometryConsistency.SoftInconsistency, GeometricEffect.None, delta,
            $"{expectation.Description}: '{featureName}' lies outside the target.",
            "Check the feature's position against the target.") { Spatial = SpatialOutcome.Violated };
    }
}
