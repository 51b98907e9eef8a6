using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Vellafen.AddIn.Core.Concepts;
using Vellafen.FeatureEngine.DesignReasoning;

namespace Vellafen.AddIn.Core.DynamicContext;

internal static class MeasurementReconciler
{
    private const double MassRelativeTolerance = 0.05;

    private const double EnvelopeToleranceMm = 1.0;
    private const double BoltCircleToleranceMm = 0.5;
    /// <summary>
    /// Caps how many quoted values, triples, circles or materials are echoed in a contradiction
    /// message.
    /// </summary>
    private const int QuotedInDetail = 3;

    internal static IReadOnlyList<MeasurementFinding> Reconcile(HostMeasurements measured, AnswerClaims claims) => new[]
    {
        Mass(measured.MassKg, claims.Masses),
        Envelope(measured.EnvelopeMm, claims.EnvelopeTriplesMm),
        Axes(measured.AxesMm, claims.AxisLengthsMm),
        SolidBodies(measured.SolidBodyCount, claims.CountsOf(ClaimTopic.SolidBody)),
        Components(measured.UniquePartCount, measured.ComponentCount, claims),
        BoltCircles(measured.BoltCircles, claims.BoltCircleDiametersMm),
        Material(measured.MaterialName, claims.Materials),
    };

    private static MeasurementFinding Mass(double? measuredKg, IReadOnlyList<ClaimedQuantity> quoted)
    {
        // A missing, zero or negative mass cannot be checked against, so the finding stays silent
        // rather than contradicted.
        if (measuredKg is not > 0 || quoted.Count == 0)
        {
            return MeasurementFinding.Silent(MeasuredSubject.Mass);
        }

        var kg = measuredKg.Value;
        // The tolerance is relative to the measured mass: at 0.8 kg any quote from 0.76 to 0.84 kg
        // agrees. Any one quote in band confirms, even when others in the same answer are off.
        if (quoted.Any(q => Math.Abs(q.Canonical - kg) <= MassRelativeTolerance * kg))
        {
            return MeasurementFinding.Confirmed(MeasuredSubject.Mass);
        }

        return MeasurementFinding.Contradicted(
            MeasuredSubject.Mass,
            "the mass is " + Grams(kg, "0.##") + " g.",
            "the answer quotes a mass that contradicts the measurement: measured "
            + Grams(kg, "0.###") + " g, answer says " + Quoted(quoted) + ".");
    }

    private static MeasurementFinding Envelope(IReadOnlyList<double>? measuredMm, IReadOnlyList<IReadOnlyList<double>> triples)
    {
        if (measuredMm is null || triples.Count == 0)
        {
            return MeasurementFinding.Silent(MeasuredSubject.Envelope);
        }

        var measured = Sorted(measuredMm);
        var claimed = triples.Select(Sorted).ToList();

        // Zip stops at the shorter list, so a claimed triple with fewer than three values is
        // compared only on the dimensions it gives, largest against largest. Each compared pair
        // must sit within 1 mm: a claim of 100 × 50 × 20 against a measured 100.4 × 49.2 × 20 is
        // confirmed.
        var confirmed = claimed.Any(t => t.Zip(measured, (a, b) => Math.Abs(a - b) <= EnvelopeToleranceMm).All(ok => ok));
        if (confirmed)
        {
            return MeasurementFinding.Confirmed(MeasuredSubject.Envelope);
        }

        return MeasurementFinding.Contradicted(
            MeasuredSubject.Envelope,
            "the overall envelope is " + Dims(measured) + " mm.",
            "the answer states an overall size that contradicts the measurement: measured "
            + Dims(measured) + " mm, answer says " + string.Join(", ", claimed.Take(QuotedInDetail).Select(Dims)) + " mm.");
    }

    // The part's own axes, straight off its bounding box. Only along an axis the model actually
    // has: a claimed length with no extent along it is excused.
    private static MeasurementFinding Axes(MeasuredEnvelopeMm? measured, IReadOnlyList<ClaimedAxisLength> claimed)
    {
        if (measured is not { } axes)
        {
            return MeasurementFinding.Silent(MeasuredSubject.EnvelopeAxes);
        }

        // An axis the model has no extent along, zero for a flat part, is dropped from the check
        // rather than counted as wrong.
        var usable = claimed.Where(c => axes.AlongAxis(c.Axis) > 0).ToList();
        if (usable.Count == 0)
        {
            return MeasurementFinding.Silent(MeasuredSubject.EnvelopeAxes);
        }

        // Every usable claim must be within 1 mm; unlike the envelope check, one wrong axis
        // contradicts even when others agree. Only the first wrong claim is quoted.
        var wrong = usable.Where(c => Math.Abs(c.Mm - axes.AlongAxis(c.Axis)) > EnvelopeToleranceMm).ToList();
        if (wrong.Count == 0)
        {
            return MeasurementFinding.Confirmed(MeasuredSubject.EnvelopeAxes);
        }

        return MeasurementFinding.Contradicted(
            MeasuredSubject.EnvelopeAxes,
            "measured along the model axes the envelope is "
            + "X " + Millimetres(axes.XMm) + " × Y " + Millimetres(axes.YMm) + " × Z " + Millimetres(axes.ZMm) + " mm.",
            "the answer names a model axis and quotes an extent that contradicts the measurement: along "
            + wrong[0].Axis + " the model measures " + Millimetres(axes.AlongAxis(wrong[0].Axis)) + " mm, answer "
            + "says " + Millimetres(wrong[0].Mm) + " mm.");
    }

    private static MeasurementFinding SolidBodies(int? measuredCount, IReadOnlyList<long> counts)
    {
        // Zero bodies is treated as unmeasured, not as a count to compare.
        if (measuredCount is not > 0 || counts.Count == 0)
        {
            return MeasurementFinding.Silent(MeasuredSubject.SolidBodyCount);
        }

        // The long list holds the measured int after widening, so exact equality is the test.
        if (counts.Contains(measuredCount.Value))
        {
            return MeasurementFinding.Confirmed(MeasuredSubject.SolidBodyCount);
        }

        return MeasurementFinding.Contradicted(
            MeasuredSubject.SolidBodyCount,
            "the model has " + Plural(measuredCount.Value, "solid body", "solid bodies") + ".",
            "the answer quotes a body count that contradicts the measurement: measured "
            + $"{measuredCount}, answer says {Counted(counts)}.");
    }

    private static MeasurementFinding Components(int? uniqueParts, int? instances, AnswerClaims claims)
    {
        var parts = claims.CountsOf(ClaimTopic.UniquePart);
        var occurrences = claims.CountsOf(ClaimTopic.ComponentInstance);

        // A count naming the wrong kind of component contradicts just as flatly as a wrong value:
        // "five instances" on a four-instance, three-part assembly is the second kind of count the
        // design reads, and calling it undetermined on the strength of the other survivor would
        // leave a wrong claim passing as unchecked.
        var mismatch = FirstWrongCount(uniqueParts, parts, "unique part") ?? FirstWrongCount(instances, occurrences, "component instance");
        if (mismatch is { } detail)
        {
            return MeasurementFinding.Contradicted(MeasuredSubject.ComponentCount, DescribeComponents(uniqueParts, instances), detail);
        }

        // Reached only when neither kind of count is contradicted. Confirmation needs at least one
        // kind where the answer actually quotes the measured value; otherwise nothing was checked.
        if (!Matches(uniqueParts, parts) && !Matches(instances, occurrences))
        {
            return MeasurementFinding.Silent(MeasuredSubject.ComponentCount);
        }

        return MeasurementFinding.Confirmed(MeasuredSubject.ComponentCount);
    }

    // A count is corroborated only when the design actually claims it. Asking merely whether the
    // design has one would let any mention of the kind of component stand in for agreement with
    // the count that was reconciled — "five instances" alongside four instances and three parts
    // would pass on the strength of "unique part" being mentioned beside the right number.
    private static bool Matches(int? measuredCount, IReadOnlyList<long> counts)
        => measuredCount.HasValue && counts.Contains(measuredCount.Value);

    private static string? FirstWrongCount(int? measuredCount, IReadOnlyList<long> counts, string label)
    {
        // A measurement that is absent or zero, no claim of this kind, or any claim equal to the
        // measurement gives no mismatch, so one right number among several quoted excuses the
        // rest.
        if (measuredCount is not > 0 || counts.Count == 0 || counts.Contains(measuredCount.Value))
        {
            return null;
        }

        return $"the answer quotes a {label} count that contradicts the measurement: measured {measuredCount}, answer says {Counted(counts)}.";
    }

    private static MeasurementFinding BoltCircles(IReadOnlyList<MeasuredBoltCircle> measured, IReadOnlyList<double> statedMm)
    {
        if (measured.Count == 0 || statedMm.Count == 0)
        {
            return MeasurementFinding.Silent(MeasuredSubject.BoltCircle);
        }

        // A diameter is agreed with when it matches the pitch circle of at least one measured ring.
        // More restrictive would call a correctly-sized two-flange assembly wrong because the answer
        // named the other flange's circle; more permissive passes any number at all.
        if (statedMm.Any(d => measured.Any(c => Math.Abs(d - c.PitchDiameterMm) <= BoltCircleToleranceMm)))
        {
            return MeasurementFinding.Confirmed(MeasuredSubject.BoltCircle);
        }

        return MeasurementFinding.Contradicted(
            MeasuredSubject.BoltCircle,
            "the measured bolt circle is " + DescribeCircles(measured) + ".",
            "the answer quotes a bolt-circle diameter that contradicts the measurement: measured "
            + DescribeCircles(measured) + ", answer says "
            + string.Join(", ", statedMm.Take(QuotedInDetail).Select(Millimetres)) + " mm.");
    }

    // A material the answer does not name, or one the library cannot classify, is not a
    // contradiction and stays unchecked.
    private static MeasurementFinding Material(string? measuredName, IReadOnlyList<ClaimedMaterial> named)
    {
        // Both sides are compared as material families, not names, so "6061" against a document
        // material of another aluminium grade confirms as long as the library puts them in the
        // same family.
        if (string.IsNullOrWhiteSpace(measuredName)
            || !MaterialLibrary.TryClassify(measuredName, out var measuredFamily)
            || named.Count == 0)
        {
            return MeasurementFinding.Silent(MeasuredSubject.Material);
        }

        // Ordinal comparison: family names must match exactly as the library and the claims spell
        // them.
        if (named.Any(m => string.Equals(m.Family, measuredFamily, StringComparison.Ordinal)))
        {
            return MeasurementFinding.Confirmed(MeasuredSubject.Material);
        }

        return MeasurementFinding.Contradicted(
            MeasuredSubject.Material,
            "the document material is " + measuredName.Trim() + ".",
            "the answer says the model is made of "
            + string.Join(", ", named.Take(QuotedInDetail).Select(m => $"'{m.Text}' ({m.Family})"))
            + $", but the document material reads '{measuredName.Trim()}' ({measuredFamily}).");
    }

    private static string DescribeComponents(int? uniqueParts, int? instances) => (uniqueParts, instances) switch
    {
        (int parts, int occurrences) => $"the assembly holds {Plural(parts, "unique part", "unique parts")} across {Plural(occurrences, "instance", "instances")}.",
        (int parts, null) => "the assembly holds " + Plural(parts, "unique part", "unique parts") + ".",
        (null, int occurrences) => "the assembly holds " + Plural(occurrences, "component instance", "component instances") + ".",
        _ => "the component count above does not match the assembly.",
    };

    private static string DescribeCircles(IReadOnlyList<MeasuredBoltCircle> measured)
        => string.Join(", ", measured.Take(QuotedInDetail).Select(c => Plural(c.HoleCount, "hole", "holes") + " on " + Millimetres(c.PitchDiameterMm) + " mm"));

    private static string Plural(int count, string singular, string plural)
        => $"{count} {(count == 1 ? singular : plural)}";

    // Three dimensions compare regardless of the order they come back in.
    private static IReadOnlyList<double> Sorted(IReadOnlyList<double> dims)
        => dims.OrderByDescending(d => d).Take(3).ToList();

    /// <summary>
    /// Sorts again so the message lists the largest dimension first whatever order the triple
    /// arrived in.
    /// </summary>
    private static string Dims(IReadOnlyList<double> dims)
        => string.Join(" × ", dims.OrderByDescending(d => d).Select(Millimetres));

    private static string Millimetres(double mm) => mm.ToString("0.###", CultureInfo.InvariantCulture);
    /// <summary>
    /// Mass is held in kilograms and shown in grams; 0.1234 kg with "0.##" reads 123.4.
    /// </summary>
    private static string Grams(double kilograms, string format) => (kilograms * 1000).ToString(format, CultureInfo.InvariantCulture);
    private static string Quoted(IReadOnlyList<ClaimedQuantity> quantities) => string.Join(", ", quantities.Take(QuotedInDetail).Select(q => q.Text));
    private static string Counted(IReadOnlyList<long> counts) => string.Join(", ", counts.Take(QuotedInDetail).Select(c => c.ToString(CultureInfo.InvariantCulture)));
}
