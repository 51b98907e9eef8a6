/*
 * Turns a revolve tool's JSON input into either a validated RevolveSpec or a failure result. Empty
 * input is refused with a usage hint. Otherwise the document is parsed and each property is
 * matched against the alias sets in RevolveInputVocabulary, where the first matching set claims
 * it. After the loop, values are resolved in a fixed order: the angle fallback, refusal of an
 * unrecognised revolve type, dropping a second angle the mode cannot use, then angle and thickness
 * validation. The variant supplies the tool name used in messages and decides whether merge keys
 * are read at all.
 */
using System;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.Shared;

public static class RevolveInputParser
{
    public static (RevolveSpec? Spec, OperationResult? Failure) Parse(
        string? inputJson, RevolveVariant variant)
    {
        // Checked before parsing, so an empty call gets a message naming the
        // defaults and the optional keys.
        if (string.IsNullOrWhiteSpace(inputJson))
        {
            return (null, OperationResult.ValidationFailed(
                $"{variant.ToolName} received empty input. " +
                $"angleDeg defaults to {RevolveAngleRange.DefaultDegrees:0} for a full {variant.Noun}. " +
                "Optional: sketchName, revolveType (single/midPlane), axisName, thinFeature, wallThicknessMm."));
        }

        if (!ToolInputDocument.TryParse(inputJson, variant.ToolName, out var document, out var failure))
        {
            return (null, failure);
        }

        // Disposing the parsed document here covers every return inside the block, including the
        // early refusals.
        using (document)
        {
            var root = document.RootElement;
            string? sketchName = null;
            double? angleDeg = null;
            double? angleRad = null;
            double? angle2Deg = null;
            RevolveDirectionMode? revolveType = null;
            UnmappedChoice unmapped = default;
            bool reverseDir = false;
            string? axisName = null;
            string? axisPid = null;
            string axisEntityType = "AXIS";
            bool thinFeature = false;
            double? wallThicknessMeters = null;
            string? componentPath = null;
            bool merge = true;

            foreach (var property in root.EnumerateObject())
            {
                var name = property.Name;

                // The null guards make the first key that yields a value win. A key whose value
                // reads as null leaves the slot open for a later alias.
                if (sketchName == null && SketchProfileReference.IsKey(name))
                {
                    sketchName = DependentReference.Read(property.Value);
                    continue;
                }

                if (angleDeg == null && RevolveInputVocabulary.AngleDegKeys.Contains(name))
                {
                    angleDeg = JsonScalarReader.TryReadSuppliedMagnitude(property.Value);
                    continue;
                }

                if (angleRad == null && RevolveInputVocabulary.AngleRadKeys.Contains(name))
                {
                    var supplied = JsonScalarReader.TryReadSuppliedMagnitude(property.Value);
                    if (supplied != null)
                    {
                        // Radian input is converted at once, so angleRad holds degrees: 3.14159
                        // becomes about 180.
                        angleRad = UnitConvert.RadiansToDegrees(supplied.Value);
                    }
                    continue;
                }

                if (angle2Deg == null && RevolveInputVocabulary.Angle2DegKeys.Contains(name))
                {
                    angle2Deg = JsonScalarReader.TryReadSuppliedMagnitude(property.Value);
                    continue;
                }

                if (revolveType == null && RevolveInputVocabulary.RevolveTypeKeys.Contains(name))
                {
                    revolveType = RevolveTypeVocabulary.Parse(property.Value);

                    // A value matching no mode under a key that only ever
                    // means a revolve mode is recorded and refused below.
                    if (revolveType == null && !RevolveInputVocabulary.RevolveTypeKeysThatMayMeanSomethingElse.Contains(name))
                    {
                        unmapped.Note(name, property.Value);
                    }
                    continue;
                }

                // This flag has no null guard, so the last matching key wins, and an unreadable
                // value resets it to false.
                if (RevolveInputVocabulary.ReverseDirKeys.Contains(name))
                {
                    reverseDir = JsonScalarReader.TryReadBool(property.Value) ?? false;
                    continue;
                }

                if (axisPid == null && RevolveInputVocabulary.AxisPidKeys.Contains(name))
                {
                    var raw = JsonScalarReader.ReadString(property.Value);
                    if (!string.IsNullOrWhiteSpace(raw))
                    {
                        axisPid = raw.Trim();
                    }
                    continue;
                }

                if (axisName == null && RevolveInputVocabulary.AxisNameKeys.Contains(name))
                {
                    var raw = JsonScalarReader.ReadString(property.Value);
                    if (!string.IsNullOrWhiteSpace(raw))
                    {
                        axisName = raw.Trim();
                    }
                    continue;
                }

                if (RevolveInputVocabulary.AxisEntityTypeKeys.Contains(name))
                {
                    var raw = JsonScalarReader.ReadString(property.Value);
                    if (!string.IsNullOrWhiteSpace(raw))
                    {
                        // Upper-cased, so "axis" and "Axis" both become the default "AXIS". Here
                        // too the last matching key wins.
                        axisEntityType = raw.Trim().ToUpperInvariant();
                    }
                    continue;
                }

                if (RevolveInputVocabulary.ThinFeatureKeys.Contains(name))
                {
                    thinFeature = JsonScalarReader.TryReadBool(property.Value) ?? false;
                    continue;
                }

                // For a variant that does not honour merge, neither merge key is read and merge
                // stays at its default of true.
                if (variant.HonoursMerge && RevolveInputVocabulary.MergeKeys.Contains(name))
                {
                    merge = JsonScalarReader.TryReadBool(property.Value) ?? true;
                    continue;
                }

                if (variant.HonoursMerge && RevolveInputVocabulary.SeparateBodyKeys.Contains(name))
                {
                    // Only an explicit true turns merging off; false leaves
                    // the default in place.
                    if (JsonScalarReader.TryReadBool(property.Value) == true)
                    {
                        merge = false;
                    }
                    continue;
                }

                // The millimetre and meter keys fill one slot, so whichever comes first wins. A
                // value of 2 under a millimetre key is stored as 0.002.
                if (wallThicknessMeters == null && RevolveInputVocabulary.WallThicknessMmKeys.Contains(name))
                {
                    var number = JsonScalarReader.TryReadDouble(property.Value);
                    if (number != null)
                    {
                        wallThicknessMeters = UnitConvert.MmToMeters(number.Value);
                    }
                    continue;
                }

                if (wallThicknessMeters == null && RevolveInputVocabulary.WallThicknessMetersKeys.Contains(name))
                {
                    // Meter input is stored as given. An unreadable value leaves the slot open for
                    // a later key.
                    wallThicknessMeters = JsonScalarReader.TryReadDouble(property.Value);
                    continue;
                }

                // This is the last check in the loop, so no continue is needed. A key matching
                // nothing is skipped silently.
                if (componentPath == null && ComponentPathReader.IsKey(name))
                {
                    componentPath = ComponentPathReader.Read(property.Value);
                }
            }

            // Degree keys win over radian keys whatever their order in the input:
            // {"angle":90,"angleRad":1} gives 90. With neither present, the range's default
            // applies.
            var angle = angleDeg ?? angleRad ?? RevolveAngleRange.DefaultDegrees;
            var secondAngle = angle2Deg ?? 0;

            // Checked after the loop rather than on sight, so the whole input is read first and
            // this refusal comes before any angle is validated.
            if (unmapped.WasSent)
            {
                return (null, unmapped.Refusal(
                    variant.ToolName,
                    RevolveTypeVocabulary.Accepted,
                    RevolveTypeVocabulary.SeparatorNote));
            }

            // A missing revolve type, or one under a generic key that did not parse, means a
            // single-direction revolve.
            var resolvedMode = revolveType ?? RevolveDirectionMode.Single;

            var ignored = new System.Collections.Generic.List<string>();

            // Outside twoDirection, a supplied second angle is zeroed and a note is recorded
            // instead of failing. For example, midPlane with angle2Deg 30 yields Angle2Deg 0 and
            // one entry in IgnoredInputs.
            if (angle2Deg != null && resolvedMode != RevolveDirectionMode.TwoDirection)
            {
                ignored.Add(RevolveTypeVocabulary.SecondAngleIgnored(variant.ToolName, resolvedMode));
                secondAngle = 0;
            }

            var firstAngleFailure = RevolveAngleRange.Validate("angleDeg", angle, "");
            if (firstAngleFailure != null)
            {
                return (null, firstAngleFailure);
            }

            // The second angle is range-checked only when it is used, so a zeroed, ignored value
            // never trips validation.
            if (resolvedMode == RevolveDirectionMode.TwoDirection)
            {
                var secondAngleFailure = RevolveAngleRange.Validate("angle2Deg", secondAngle, "For revolveType=twoDirection,");
                if (secondAngleFailure != null)
                {
                    return (null, secondAngleFailure);
                }
            }

            // Runs after both angle checks, so an input with a bad angle and a bad thickness
            // reports the angle.
            var thicknessFailure = ThinFeatureThickness.Validate(thinFeature, wallThicknessMeters);
            if (thicknessFailure != null)
            {
                return (null, thicknessFailure);
            }

            // Blank axis and component strings become null, and an absent wall thickness becomes
            // 0.
            return (new RevolveSpec
            {
                SketchName = sketchName,
                IgnoredInputs = ignored,
                AngleDeg = angle,
                RevolveType = resolvedMode,
                Angle2Deg = secondAngle,
                ReverseDir = reverseDir,
                AxisName = string.IsNullOrWhiteSpace(axisName) ? null : axisName,
                AxisPid = string.IsNullOrWhiteSpace(axisPid) ? null : axisPid,
                AxisEntityType = axisEntityType,
                ThinFeature = thinFeature,
                WallThicknessMeters = wallThicknessMeters ?? 0,
                ComponentPath = string.IsNullOrWhiteSpace(componentPath) ? null : componentPath,
                Merge = merge,
            }, null);
        }
    }
}
