using System;
using System.Collections.Generic;
using System.Globalization;
using Vellafen.FeatureEngine.Base;

namespace Vellafen.FeatureEngine.Operations.HelixCreate;

/// <summary>
/// One knob that differs, with both sides already formatted, so a refusal can say
/// exactly what went wrong rather than "parameter check failed".
/// </summary>
public readonly record struct HelixParameterMismatch(string Field, string Requested, string Actual);

/// <summary>
/// Compares the parameters asked for against what SolidWorks computed and stored.
///
/// Two separate questions, because they fail differently:
///   • which knobs appear at all  — a schema question. Compared exactly.
///   • what value each knob holds — compared within <see cref="AreClose"/>, because the
///     SI conversion and SolidWorks's own round-trip through its UI units mean the stored
///     value is a float away from the authored one.
/// </summary>
public static class HelixParameterAudit
{
    /// <summary>
    /// Relative tolerance on numeric knobs. Generous on purpose: a stored value can be a
    /// float away from the authored one, and a bit-exact compare would fail every save.
    /// A *different* parameter is off by orders of magnitude more than one part in 10⁶.
    /// </summary>
    private const double RelativeTolerance = 1e-6;

    /// <summary>Absolute floor so two zeros (spiral height) compare equal rather than
    /// failing on 0 ≠ 0 × (1+ε).</summary>
    private const double AbsoluteTolerance = 1e-12;

    /// <summary>
    /// Empty when every knob the definition exposes matches. Otherwise one entry per
    /// mismatched knob — never an early return, because a partial list is the difference
    /// between "your pitch didn't take" and "something is off".
    /// </summary>
    public static IReadOnlyList<HelixParameterMismatch> Compare(HelixParameters requested, HelixParameters actual)
    {
        // This list collects every mismatch, and an empty list means the stored helix matches the
        // request.
        var mismatches = new List<HelixParameterMismatch>();

        // The definition is part of identity, not just a dimension: two helices with
        // different definitions and the same three numbers are different objects.
        if (requested.DefinedBy != actual.DefinedBy)
        {
            mismatches.Add(new HelixParameterMismatch(
                Field: "definedBy",
                Requested: requested.DefinedBy.ToString(),
                Actual: actual.DefinedBy.ToString()));
        }

        // Only the knobs the definition EXPOSES are compared. Comparing a derived value
        // against its own stored original would always report a clean helix as dirty.
        foreach (var field in DefiningFields(requested.DefinedBy))
        {
            // Any field value not listed here is skipped without a report, so a new defining field
            // needs its own case.
            switch (field)
            {
                case HelixDefiningField.Pitch:
                    // Values are compared in metres and only formatted as millimetres, so the
                    // tolerance acts on SI values.
                    AddIfDifferent(mismatches, "pitchMm", requested.PitchMeters, actual.PitchMeters, Millimetres);
                    break;
                case HelixDefiningField.Revolutions:
                    AddIfDifferent(mismatches, "revolutions", requested.Revolutions, actual.Revolutions, Plain);
                    break;
                case HelixDefiningField.Height:
                    AddIfDifferent(mismatches, "heightMm", requested.HeightMeters, actual.HeightMeters, Millimetres);
                    break;
            }
        }

        // The start angle is always compared, whatever the definition.
        AddIfDifferent(mismatches, "startAngleDeg", requested.StartAngleRadians, actual.StartAngleRadians, Degrees);

        // Handedness is reported in its combined form, so a reader sees left or right rather than
        // two raw flags.
        if (requested.Clockwise != actual.Clockwise)
        {
            mismatches.Add(new HelixParameterMismatch(
                Field: "handedness",
                Requested: Hand(requested),
                Actual: Hand(actual)));
        }

        // ReverseDirection is also reported on its own, because a difference in both flags can
        // leave the handedness unchanged while the direction still differs.
        if (requested.ReverseDirection != actual.ReverseDirection)
        {
            mismatches.Add(new HelixParameterMismatch(
                Field: "reverseDirection",
                Requested: requested.ReverseDirection.ToString(),
                Actual: actual.ReverseDirection.ToString()));
        }

        // When the taper presence differs, the angle and direction are not compared, since one
        // side has no meaningful taper values.
        if (requested.Tapered != actual.Tapered)
        {
            mismatches.Add(new HelixParameterMismatch(
                Field: "tapered",
                Requested: requested.Tapered.ToString(),
                Actual: actual.Tapered.ToString()));
        }
        else if (requested.Tapered)
        {
            AddIfDifferent(mismatches, "taperAngleDeg",
                requested.TaperAngleRadians, actual.TaperAngleRadians, Degrees);

            // Direction only once there is a taper to point anywhere.
            if (requested.TaperOutward != actual.TaperOutward)
            {
                mismatches.Add(new HelixParameterMismatch(
                    Field: "taperOutward",
                    Requested: requested.TaperOutward.ToString(),
                    Actual: actual.TaperOutward.ToString()));
            }
        }

        return mismatches;
    }

    private static IReadOnlyList<HelixDefiningField> DefiningFields(HelixDefinition definedBy)
    {
        // This must match the derivation rules in HelixParameters. A field derived there compared
        // here would always mismatch. Spiral falls to the default and compares pitch and
        // revolutions.
        return definedBy switch
        {
            HelixDefinition.PitchAndRevolution => new[] { HelixDefiningField.Pitch, HelixDefiningField.Revolutions },
            HelixDefinition.HeightAndRevolution => new[] { HelixDefiningField.Height, HelixDefiningField.Revolutions },
            HelixDefinition.HeightAndPitch => new[] { HelixDefiningField.Height, HelixDefiningField.Pitch },
            _ => new[] { HelixDefiningField.Pitch, HelixDefiningField.Revolutions },
        };
    }

    private static void AddIfDifferent(List<HelixParameterMismatch> into,
        string field,
        double requested,
        double actual,
        Func<double, string> format)
    {
        // A value within tolerance adds nothing, so a float round-trip never produces an entry.
        if (AreClose(requested, actual))
        {
            return;
        }

        // Both sides go through the same formatter, so a mismatch can render identically if it
        // falls below four decimal places of the display unit.
        into.Add(new HelixParameterMismatch(field, format(requested), format(actual)));
    }

    private static bool AreClose(double a, double b)
    {
        double absolute = Math.Abs(a - b);
        // This absolute floor catches values near zero, where a relative bound shrinks to nothing.
        if (absolute <= AbsoluteTolerance)
        {
            return true;
        }

        // The tolerance scales with the larger magnitude, so the test is symmetric in a and b. For
        // example, 0.005 m allows a difference of 5e-9 m.
        double scale = Math.Max(Math.Abs(a), Math.Abs(b));
        return absolute <= scale * RelativeTolerance;
    }

    private static string Hand(HelixParameters p)
    {
        // Equal Clockwise and ReverseDirection flags give one hand, differing flags the other.
        return (p.Clockwise == p.ReverseDirection
                ? HelixHandedness.RightHanded
                : HelixHandedness.LeftHanded)
            .ToString().ToLowerInvariant();
    }

    // Formatted in the units a customer would ask for them in, not as bare floats.
    private static string Millimetres(double meters) =>
        UnitConvert.MetersToMm(meters).ToString("0.####", CultureInfo.InvariantCulture) + " mm";

    /// <summary>
    /// Invariant culture keeps the decimal point stable across locales.
    /// </summary>
    private static string Degrees(double radians) =>
        UnitConvert.RadiansToDegrees(radians).ToString("0.####", CultureInfo.InvariantCulture) + "°";

    private static string Plain(double value) => value.ToString("0.####", CultureInfo.InvariantCulture);

    private enum HelixDefiningField
    {
        Pitch,
        Revolutions,
        Height,
    }
}
