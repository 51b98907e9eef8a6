using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.HelixCreate;

/// <summary>
/// Converts the wire-format fields into a typed <see cref="HelixCreateSpec"/>.
///
/// Fields are read by exact key name or by named aliases. Millimetre keys are
/// converted to metres; the first value found for a field wins.
/// </summary>
public static partial class HelixCreateInputNormalizer
{
    /// <summary>
    /// Upper bound on revolutions after any derived value is worked out; Validate refuses more
    /// because InsertHelix would clamp to this count and still report a feature.
    /// </summary>
    public const double MaxRevolutions = 1000d;

    /// <summary>Smallest pitch accepted. Below it InsertHelix silently substitutes
    /// the previous helix's pitch instead of failing.</summary>
    public const double MinPitchMeters = 1e-6;
    /// <summary>1 metre of pitch is never a thread or a spring — it is the number
    /// someone meant in millimetres.</summary>
    public const double MaxPitchMeters = 1;
    /// <summary>10 m of axial height. A taller "helix" is a confused value.</summary>
    public const double MaxHeightMeters = 10;
    /// <summary>
    /// Taper is accepted in [0, 89]; Validate rejects anything outside that closed range.
    /// </summary>
    public const double MaxTaperAngleDegrees = 89d;

    /// <summary>Relative tolerance within which pitch × revolutions counts as matching the height.</summary>
    private const double ConsistentTripleTolerance = 0.001;

    /// <summary>
    /// Returns exactly one non-null half: a spec on success, or the failure that stopped parsing,
    /// resolution or validation.
    /// </summary>
    public static (HelixCreateSpec spec, OperationResult failure) Parse(string inputJson)
    {
        if (!ToolInputDocument.TryParse(inputJson, "create_helix", out var document, out var invalid))
            return (null, invalid);

        // The parsed document owns pooled buffers, so every return below happens inside this block
        // to dispose it.
        using (document)
        {
            string sketchName = null;
            HelixDefinition? definedBy = null;
            double? pitchMeters = null;
            double? revolutions = null;
            double? heightMeters = null;
            double startAngle = 0d;
            HelixHandedness? handedness = null;
            bool? clockwise = null;
            bool reverseDirection = false;
            double taperAngle = 0d;
            bool taperOutward = false;

            // Properties are read in document order, so when two aliases for one field are sent,
            // the earlier one wins and later ones are skipped by the null checks.
            foreach (var property in document.RootElement.EnumerateObject())
            {
                var key = property.Name;

                // A blank or whitespace name leaves sketchName null, so a later alias can still
                // supply it.
                if (sketchName is null && SketchProfileReference.IsKey(key))
                {
                    var raw = JsonScalarReader.ReadString(property.Value);
                    if (!string.IsNullOrWhiteSpace(raw)) sketchName = raw.Trim();
                    continue;
                }

                // An unreadable definedBy fails the whole request at once rather than falling back
                // to inference, but a blank one is treated as absent.
                if (definedBy is null && DefinedByKeys.Contains(key))
                {
                    var raw = JsonScalarReader.ReadString(property.Value);
                    if (!string.IsNullOrWhiteSpace(raw))
                    {
                        if (!TryParseDefinition(raw, out var parsed))
                            return (null, OperationResult.ValidationFailed($"definedBy='{raw}' is not a recognised helix definition. " +
                                        "Use 'pitchAndRevolution', 'heightAndRevolution', 'heightAndPitch', or 'spiral'."));
                        definedBy = parsed;
                    }
                    continue;
                }

                // Metre keys are checked before millimetre keys only within one property; across
                // properties, whichever alias comes first fixes the pitch.
                if (pitchMeters is null && PitchMetersKeys.Contains(key))
                    pitchMeters = JsonScalarReader.TryReadDouble(property.Value);
                else if (pitchMeters is null && PitchMmKeys.Contains(key))
                {
                    var mm = JsonScalarReader.TryReadDouble(property.Value);
                    // A non-numeric value leaves pitch unset so a later alias may still fill it.
                    // For example, pitchMm 1.75 becomes 0.00175 m.
                    if (mm is not null) pitchMeters = UnitConvert.MmToMeters(mm.Value);
                }
                else if (revolutions is null && RevolutionKeys.Contains(key))
                    revolutions = JsonScalarReader.TryReadDouble(property.Value);
                else if (heightMeters is null && HeightMetersKeys.Contains(key))
                    heightMeters = JsonScalarReader.TryReadDouble(property.Value);
                else if (heightMeters is null && HeightMmKeys.Contains(key))
                {
                    var mm = JsonScalarReader.TryReadDouble(property.Value);
                    if (mm is not null) heightMeters = UnitConvert.MmToMeters(mm.Value);
                }
                else if (StartAngleKeys.Contains(key))
                    startAngle = JsonScalarReader.TryReadDouble(property.Value) ?? 0d;
                else if (handedness is null && HandednessKeys.Contains(key))
                {
                    var raw = JsonScalarReader.ReadString(property.Value);
                    if (!string.IsNullOrWhiteSpace(raw))
                    {
                        if (!TryParseHandedness(raw, out var parsed))
                            return (null, OperationResult.ValidationFailed($"handedness='{raw}' is not recognised. Use 'right' (RH — the default for threads and springs) or 'left'."));
                        handedness = parsed;
                    }
                }
                else if (clockwise is null && ClockwiseKeys.Contains(key))
                    clockwise = JsonScalarReader.TryReadBool(property.Value);
                else if (ReverseKeys.Contains(key))
                    reverseDirection = JsonScalarReader.TryReadBool(property.Value) ?? false;
                else if (TaperAngleKeys.Contains(key))
                    taperAngle = JsonScalarReader.TryReadDouble(property.Value) ?? 0d;
                else if (TaperOutwardKeys.Contains(key))
                    taperOutward = JsonScalarReader.TryReadBool(property.Value) ?? false;
            }

            // Inference sees the raw nullable values, so zero or missing dimensions count as
            // absent when it picks which two drive the helix.
            var (resolvedDefinition, definitionFailure) = ResolveDefinition(definedBy, pitchMeters, revolutions, heightMeters);
            if (definitionFailure is not null) return (null, definitionFailure);

            // Missing dimensions become 0 here; Validate then rejects a 0 only when the chosen
            // definition needs that field.
            var spec = new HelixCreateSpec
            {
                SketchName = sketchName,
                DefinedBy = resolvedDefinition,
                PitchMeters = pitchMeters ?? 0d,
                Revolutions = revolutions ?? 0d,
                HeightMeters = heightMeters ?? 0d,
                StartAngleDegrees = startAngle,
                // An explicit handedness wins; a clockwise flag is only consulted when it does not.
                Handedness = handedness ?? DeriveHandedness(clockwise, reverseDirection),
                ReverseDirection = reverseDirection,
                TaperAngleDegrees = taperAngle,
                TaperOutward = taperOutward
            };
            // Parse-level and value-level checks share Validate, so a spec built directly is held
            // to the same rules.
            var invalidSpec = Validate(spec);
            return invalidSpec is not null ? (null, invalidSpec) : (spec, null);
        }
    }

    /// <summary>Value-level checks for a parsed spec, shared with tests constructing specs directly.</summary>
    public static OperationResult Validate(HelixCreateSpec spec)
    {
        // The dimensions the named definition needs must be present and must
        // actually be dimensions.
        foreach (var needed in RequiredFields(spec.DefinedBy))
        {
            // Any field name not matched falls to height, so RequiredFields must only yield these
            // three names.
            var value = needed switch
            {
                nameof(HelixCreateSpec.PitchMeters) => spec.PitchMeters,
                nameof(HelixCreateSpec.Revolutions) => spec.Revolutions,
                _ => spec.HeightMeters
            };
            // Written as !(value > 0) so NaN, which compares false, is refused along with zero and
            // negatives.
            if (!(value > 0) || double.IsNaN(value) || double.IsInfinity(value))
            {
                return OperationResult.ValidationFailed(
                    $"definedBy='{Wire(spec.DefinedBy)}' requires a positive {WireName(needed)}. {DefinitionSummary(spec.DefinedBy)}");
            }
        }

        // Below 1 μm InsertHelix silently substitutes the previous helix's
        // pitch instead of failing.
        var parameters = HelixParameters.FromSpec(spec);
        // The checks below use the derived values, so a pitch computed from height ÷ revolutions
        // is bounded too. For example, 0.001 m over 2000 turns gives 5e-7 m and is refused.
        if (parameters.PitchMeters < MinPitchMeters)
        {
            return OperationResult.ValidationFailed(
                $"The helix pitch works out to {Mm(parameters.PitchMeters)}, below the smallest pitch SolidWorks " +
                $"accepts ({Mm(MinPitchMeters)}). Below it InsertHelix silently substitutes the previous helix's " +
                $"pitch instead of failing. {DefinitionSummary(spec.DefinedBy)}");
        }
        if (parameters.PitchMeters > MaxPitchMeters)
        {
            return OperationResult.ValidationFailed(
                $"The helix pitch works out to {Mm(parameters.PitchMeters)}, past the plausible limit " +
                $"({Mm(MaxPitchMeters)}). Pitch is the axial rise per turn, in millimetres — 1.75 for an M12 " +
                "thread, not 1750.");
        }
        // Above 1000 revolutions InsertHelix quietly clamps and still reports
        // a feature, so the request is refused here instead.
        if (parameters.Revolutions > MaxRevolutions)
        {
            return OperationResult.ValidationFailed(
                $"The helix works out to {Turns(parameters.Revolutions)} revolutions, past the {MaxRevolutions:0} " +
                "SolidWorks accepts. Above 1000 InsertHelix silently clamps to 1000 and still reports a feature, " +
                $"so the request is refused here instead. {DefinitionSummary(spec.DefinedBy)}");
        }
        if (parameters.HeightMeters > MaxHeightMeters)
        {
            return OperationResult.ValidationFailed(
                $"The helix works out to {Mm(parameters.HeightMeters)} tall, past the plausible limit " +
                $"({Mm(MaxHeightMeters)}). Height is the total axial length of the helix, in millimetres.");
        }

        // An out-of-range start angle is not an error SolidWorks raises — the
        // angle is stored in radians without a range check and silently
        // produces a helix starting somewhere the caller did not intend.
        if (spec.StartAngleDegrees < 0 || spec.StartAngleDegrees >= 360)
        {
            return OperationResult.ValidationFailed(
                $"startAngleDeg={spec.StartAngleDegrees.ToString("0.####", CultureInfo.InvariantCulture)} " +
                "must be in [0, 360). SolidWorks stores the value in radians without range-checking it, so an " +
                "out-of-range angle silently produces a helix starting somewhere else.");
        }

        // A negative taper is refused; outward growth is asked for with TaperOutward, not with a
        // sign.
        if (spec.TaperAngleDegrees < 0 || spec.TaperAngleDegrees > MaxTaperAngleDegrees)
        {
            return OperationResult.ValidationFailed(
                $"taperAngleDeg={spec.TaperAngleDegrees.ToString("0.####", CultureInfo.InvariantCulture)} must be " +
                $"in [0, {MaxTaperAngleDegrees:0}]. Omit it (or pass 0) for a constant-diameter helix.");
        }

        // A spiral is flat, so a tapered spiral is refused.
        if (spec.DefinedBy == HelixDefinition.Spiral && spec.IsTapered)
        {
            return OperationResult.ValidationFailed(
                "A spiral is flat and has no taper. Drop taperAngleDeg, or use a helix definition with a height.");
        }

        return null;
    }

    /// <summary>
    /// A helix is driven by two of pitch, revolutions and height, so without an
    /// explicit definition the normaliser settles the pair itself. Someone who
    /// passes all three and the numbers agree gets HeightAndPitch. Someone who
    /// passes all three and the numbers do NOT agree is refused.
    /// </summary>
    private static (HelixDefinition definedBy, OperationResult failure) ResolveDefinition(
        HelixDefinition? explicitDefinition,
        double? pitch,
        double? revolutions,
        double? height)
    {
        // An explicit definition is returned unchecked; Validate later enforces the fields it
        // needs.
        if (explicitDefinition is { } chosen) return (chosen, null);

        var havePitch = pitch is > 0;
        var haveRevolutions = revolutions is > 0;
        var haveHeight = height is > 0;

        // With all three present, HeightAndPitch is picked only if they agree. For example, pitch
        // 0.002 × 10 turns implies 0.02 m; a height of 0.02001 is within 0.1% of 0.02001, which is
        // 2.001e-5, so it is accepted.
        if (havePitch && haveRevolutions && haveHeight)
        {
            var implied = pitch.Value * revolutions.Value;
            // The tolerance scales with the larger value, so the same relative error is allowed at
            // any size.
            var tolerance = Math.Max(implied, height.Value) * ConsistentTripleTolerance;
            if (Math.Abs(height.Value - implied) <= tolerance)
                return (HelixDefinition.HeightAndPitch, null);

            // The definition returned with a failure is a placeholder; callers only look at the
            // failure.
            return (HelixDefinition.PitchAndRevolution, OperationResult.ValidationFailed(
                $"pitchMm × revolutions implies heightMm={UnitConvert.MetersToMm(implied):0.###}, but " +
                $"heightMm={UnitConvert.MetersToMm(height.Value):0.###} was sent — the three disagree by " +
                $"{UnitConvert.MetersToMm(Math.Abs(height.Value - implied)):0.###} mm. Drop the one you did not " +
                "mean, or pass definedBy ('pitchAndRevolution', 'heightAndRevolution', 'heightAndPitch') to " +
                "say which two drive it."));
        }
        // Order matters only when fewer than three are present; exactly one pair can be true here.
        if (havePitch && haveRevolutions) return (HelixDefinition.PitchAndRevolution, null);
        if (haveHeight && haveRevolutions) return (HelixDefinition.HeightAndRevolution, null);
        if (haveHeight && havePitch) return (HelixDefinition.HeightAndPitch, null);

        // One or no dimensions reach this point; spiral is never inferred and must be asked for.
        return (HelixDefinition.PitchAndRevolution, OperationResult.ValidationFailed(
            "A helix needs exactly two of pitchMm, revolutions and heightMm. Springs are usually pitchMm + " +
            "revolutions; threads are usually pitchMm + heightMm (pitchMm = thread pitch, heightMm = threaded " +
            "length). For a flat spiral pass definedBy='spiral' with pitchMm (radial growth per turn) and revolutions."));
    }

    /// <summary>
    /// Resolves a clockwise flag into a handedness, taking the reverse flag into
    /// account so the two cannot contradict each other. Without a clockwise flag
    /// the helix is right-handed.
    /// </summary>
    private static HelixHandedness DeriveHandedness(bool? clockwise, bool reverseDirection)
    {
        // With no clockwise flag the reverse flag does not change the hand; it stays right-handed.
        if (clockwise is not { } wantClockwise) return HelixHandedness.Right;
        // The direction actually produced is rotation × the reverse flag,
        // so the reverse flag flips the apparent winding. Solving for
        // handedness keeps the resulting direction honest.
        var producedCounterclockwise = wantClockwise != reverseDirection;
        return producedCounterclockwise ? HelixHandedness.Left : HelixHandedness.Right;
    }

    /// <summary>
    /// Names come from nameof so Validate's switch and WireName match them exactly.
    /// </summary>
    private static IReadOnlyList<string> RequiredFields(HelixDefinition definedBy) => definedBy switch
    {
        HelixDefinition.PitchAndRevolution => new[] { nameof(HelixCreateSpec.PitchMeters), nameof(HelixCreateSpec.Revolutions) },
        HelixDefinition.HeightAndRevolution => new[] { nameof(HelixCreateSpec.HeightMeters), nameof(HelixCreateSpec.Revolutions) },
        HelixDefinition.HeightAndPitch => new[] { nameof(HelixCreateSpec.HeightMeters), nameof(HelixCreateSpec.PitchMeters) },
        // Spiral takes pitch (radial growth per turn) + revolutions — there is no height.
        _ => new[] { nameof(HelixCreateSpec.PitchMeters), nameof(HelixCreateSpec.Revolutions) }
    };

    private static string WireName(string field) => field switch
    {
        nameof(HelixCreateSpec.PitchMeters) => "pitchMm",
        nameof(HelixCreateSpec.Revolutions) => "revolutions",
        _ => "heightMm"
    };

    /// <summary>
    /// Any value outside the first three maps to "spiral", matching DefinitionSummary and
    /// RequiredFields.
    /// </summary>
    public static string Wire(HelixDefinition definedBy) => definedBy switch
    {
        HelixDefinition.PitchAndRevolution => "pitchAndRevolution",
        HelixDefinition.HeightAndRevolution => "heightAndRevolution",
        HelixDefinition.HeightAndPitch => "heightAndPitch",
        _ => "spiral"
    };

    public static string DefinitionSummary(HelixDefinition definedBy) => definedBy switch
    {
        HelixDefinition.PitchAndRevolution => "pitchAndRevolution drives the helix from pitchMm + revolutions; height is derived.",
        HelixDefinition.HeightAndRevolution => "heightAndRevolution drives the helix from heightMm + revolutions; pitch is derived.",
        HelixDefinition.HeightAndPitch => "heightAndPitch drives the helix from heightMm + pitchMm; revolutions is derived.",
        _ => "spiral drives a FLAT spiral from pitchMm (radial growth per turn) + revolutions; there is no height."
    };

    /// <summary>
    /// Matching runs on Canonical(raw), so the case labels must stay in that normalised form.
    /// </summary>
    private static bool TryParseDefinition(string raw, out HelixDefinition definedBy)
    {
        definedBy = HelixDefinition.PitchAndRevolution;
        if (string.IsNullOrWhiteSpace(raw)) return false;
        switch (ToolInputFields.Canonical(raw))
        {
            case "pitchandrevolution" or "pitchandrevolutions" or "pitchrevolution" or "pitchrevolutions":
                definedBy = HelixDefinition.PitchAndRevolution; return true;
            case "heightandrevolution" or "heightrevolution" or "heightandrevolutions" or "heightrevolutions":
                definedBy = HelixDefinition.HeightAndRevolution; return true;
            case "heightandpitch" or "heightpitch":
                definedBy = HelixDefinition.HeightAndPitch; return true;
            case "spiral" or "flatspiral":
                definedBy = HelixDefinition.Spiral; return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// The single letters "r" and "l" are accepted as hands here, though "r" is kept out of
    /// RevolutionKeys.
    /// </summary>
    private static bool TryParseHandedness(string raw, out HelixHandedness handedness)
    {
        handedness = HelixHandedness.Right;
        if (string.IsNullOrWhiteSpace(raw)) return false;
        switch (ToolInputFields.Canonical(raw))
        {
            case "right" or "rh" or "righthand" or "righthanded" or "r":
                handedness = HelixHandedness.Right; return true;
            case "lh" or "left" or "lefthand" or "lefthanded" or "l":
                handedness = HelixHandedness.Left; return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Invariant culture keeps the decimal point a dot in messages whatever the host locale is.
    /// </summary>
    private static string Mm(double meters) => UnitConvert.MetersToMm(meters).ToString("0.####", CultureInfo.InvariantCulture) + " mm";

    private static string Turns(double revolutions) => revolutions.ToString("0.####", CultureInfo.InvariantCulture);

    private static readonly HashSet<string> DefinedByKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "definedBy", "defined_by", "definedby", "definition", "helixDefinition", "mode"
    };

    // A spring's coil spacing, a thread's lead and a screw's pitch are all the same number —
    // axial rise per turn. A *millimetre* name routes through MmToMeters; confusing the two
    // would ask for a 1750-metre pitch instead of a 1.75 mm one.
    private static readonly HashSet<string> PitchMmKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "pitchMm", "pitch_mm", "pitchmm", "pitch",
        "lead", "leadMm", "lead_mm",
        "threadPitch", "threadPitchMm", "thread_pitch", "thread_pitch_mm",
        "spacing", "spacingMm", "coilSpacingMm", "coilSpacing"
    };

    /// <summary>
    /// Metre-named keys skip conversion; sending a millimetre number under one of these names gives
    /// a pitch 1000 times too large, which MaxPitchMeters then catches.
    /// </summary>
    private static readonly HashSet<string> PitchMetersKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "pitchMeters", "pitch_meters", "pitchM", "pitch_m"
    };

    // "r" / "R" are NOT revolution keys: they usually name a radius.
    private static readonly HashSet<string> RevolutionKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "revolutions", "revolution", "revs", "rev", "turns", "numberOfRevolutions", "number_of_revolutions",
        "revolutionCount", "coils", "coilCount", "numCoils", "num_coils"
    };

    /// <summary>
    /// Bare "height" and "length" are taken as millimetres, like bare "pitch".
    /// </summary>
    private static readonly HashSet<string> HeightMmKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "heightMm", "height_mm", "heightmm", "height", "lengthMm", "length_mm", "length",
        "axialLength", "axialLengthMm", "freeLength", "freeLengthMm", "free_length", "threadLength", "threadLengthMm"
    };

    private static readonly HashSet<string> HeightMetersKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "heightMeters", "height_meters", "heightM", "height_m"
    };

    private static readonly HashSet<string> StartAngleKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "startAngleDeg", "start_angle_deg", "startAngle", "start_angle", "startAngleDegrees",
        "startingAngle", "starting_angle", "phaseDeg", "phase"
    };

    private static readonly HashSet<string> HandednessKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        // A thread's hand is a property of the thread, so it is also spelled as a thread attribute.
        "handedness", "hand", "helixHand", "threadHand", "helixHandedness", "threadHandedness",
        "threadDirection", "thread_direction", "twist"
    };

    private static readonly HashSet<string> ClockwiseKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "clockwise", "clockWise", "isClockwise", "is_clockwise"
    };

    private static readonly HashSet<string> ReverseKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "reverseDirection", "reverse_direction", "reverse", "reversed", "flipDirection", "flip",
        "oppositeDirection", "downward"
    };

    private static readonly HashSet<string> TaperAngleKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "taperAngleDeg", "taper_angle_deg", "taperAngle", "taper_angle", "taperAngleDegrees",
        "taper", "taperDeg", "coneAngleDeg", "coneAngle"
    };

    private static readonly HashSet<string> TaperOutwardKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "taperOutward", "taper_outward", "outward", "taperOut", "flareOutward", "flare"
    };
}
