/*
 * Turns the raw JSON of an edit_hole_wizard call into a HoleWizardEditSpec, or into a failure
 * result that stops the call. The text is parsed once, the relative diameter change is read from
 * the whole root, and then a single pass over the supplied properties fills each field from the
 * first alias that yields a value. A parsed target reference fills in a missing feature name and
 * component path. Lengths are then converted to meters using the optional unit hint and
 * range-checked, the end condition is mapped to one of two canonical words, and the request is
 * refused unless it asks to change something.
 */
using System.Text.Json;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.HoleWizardEdit;

/// <summary>
/// Normalises heterogeneous AI input into a <see cref="HoleWizardEditSpec"/>.
/// Recognised keys: FeatureName ("featureName"/"feature_name"/…/"holeName"),
/// and at least one of Size, DiameterMm ("diameterMm"/"diameter_mm"/"diameter",
/// millimetres), DepthMm ("depthMm"/"depth_mm"/"depth", millimetres),
/// EndCondition, or a relative diameter change.
/// </summary>
public static class HoleWizardEditInputNormalizer
{
    /// <summary>
    /// The shared feature-name aliases plus three hole-specific ones, so a caller may also name the
    /// target as holeName, hole_name or hole.
    /// </summary>
    private static readonly System.Collections.Frozen.FrozenSet<string> FeatureNameKeys =
        Operations.Shared.FeatureNameReader.Extend("holeName", "hole_name", "hole");

    private static readonly System.Collections.Generic.IReadOnlySet<string> FeaturePidKeys =
        InputAliases.FeaturePid;

    private static readonly System.Collections.Generic.IReadOnlySet<string> SizeKeys =
        InputAliases.HoleSize;

    /// <summary>
    /// Both local alias tables ignore case, so DiameterMM or DEPTH also match. A key found in none
    /// of the sets is passed over by the loop in Parse without any error.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> DiameterMmKeys =
        new(System.StringComparer.OrdinalIgnoreCase) { "diameterMm", "diameter_mm", "diametermm", "diameter", "holeDiameterMm", "hole_diameter_mm", "holeDiameter" };

    private static readonly System.Collections.Generic.HashSet<string> DepthMmKeys =
        new(System.StringComparer.OrdinalIgnoreCase) { "depthMm", "depth_mm", "depthmm", "depth", "holeDepthMm", "hole_depth_mm", "holeDepth" };

    private static readonly System.Collections.Generic.IReadOnlySet<string> EndConditionKeys =
        InputAliases.EndCondition;

    /// <summary>
    /// Each refusal returns a null spec, and success returns a spec with a null error. Checks run
    /// in a fixed order, so a request with several problems reports only the first one: blank or
    /// unparsable input, relative fields, a bad target reference, missing feature name, unknown
    /// unit, out-of-range diameter, out-of-range depth, unknown end condition, and finally nothing
    /// to change.
    /// </summary>
    public static (HoleWizardEditSpec? Spec, OperationResult? Error) Parse(string inputJson)
    {
        // Blank input is refused before any JSON parsing, with a message listing the fields a
        // valid call needs.
        if (string.IsNullOrWhiteSpace(inputJson))
        {
            return (null, OperationResult.ValidationFailed(
                "edit_hole_wizard received empty input. " +
                "Required: featureName + at least one of size, diameterMm, depthMm, endCondition."));
        }

        if (!ToolInputDocument.TryParse(inputJson, "edit_hole_wizard", out var doc, out var parseError))
            return (null, parseError);

        // The parsed document is disposed when this block ends, so the elements read from it are
        // used only inside the block, and every value put into the spec is read out of them first.
        using (doc)
        {
            var root = doc.RootElement;

            // The relative change is read from the root as a whole, before the property loop, and
            // any error it reports is returned as a validation failure ahead of every later check.
            var (relative, relativeError) = RelativeMagnitudeReader.Read(root, "edit_hole_wizard");
            if (relativeError is not null) return (null, OperationResult.ValidationFailed(relativeError));

            string? featureName = null, size = null, endCondition = null,
                    componentPath = null, hintUnitRaw = null, featurePid = null;
            double? diameterValue = null, depthValue = null;
            string? diameterKey = null;
            // Only a target ref that actually parsed may name the wizard.
            CadTargetRef? refTarget = null;

            foreach (var prop in OptionalJsonValue.SuppliedProperties(root))
            {
                var jsonName = prop.Name;

                // "target" is a compatibility alias for targetRef: the first ref that parses is kept,
                // and one that does not parse refuses the request.
                if (jsonName.Equals("targetRef", System.StringComparison.OrdinalIgnoreCase)
                    || jsonName.Equals("target", System.StringComparison.OrdinalIgnoreCase))
                {
                    // Only the first reference that parses is kept, and continue stops its key
                    // from reaching the field checks below. Once one is held, a later target or
                    // targetRef key is not parsed again and simply falls through to those checks.
                    if (refTarget is null)
                    {
                        if (CadTargetRef.TryParse(prop.Value, out refTarget, out var refError))
                            continue;
                        return (null, refError);
                    }
                }

                // Each property fills at most one field, tried in this order, and a field already
                // filled is skipped, so with duplicate aliases the first one in the input wins. A
                // read that yields null leaves the field open for a later alias. The unit hint
                // alone has no such guard, so the last hint key seen wins.
                if (featurePid is null && FeaturePidKeys.Contains(jsonName))
                    featurePid = JsonScalarReader.ReadString(prop.Value)?.Trim();
                else if (featureName is null && FeatureNameKeys.Contains(jsonName))
                    featureName = JsonScalarReader.ReadString(prop.Value)?.Trim();
                else if (size is null && SizeKeys.Contains(jsonName))
                    size = JsonScalarReader.ReadString(prop.Value)?.Trim();
                else if (diameterValue is null && DiameterMmKeys.Contains(jsonName))
                {
                    // diameterKey records the alias that filled the diameter and travels into the
                    // spec as DiameterKey.
                    diameterValue = JsonScalarReader.TryReadSuppliedMagnitude(prop.Value);
                    diameterKey = jsonName;
                }
                else if (depthValue is null && DepthMmKeys.Contains(jsonName))
                    depthValue = JsonScalarReader.TryReadSuppliedMagnitude(prop.Value);
                else if (endCondition is null && EndConditionKeys.Contains(jsonName))
                    endCondition = JsonScalarReader.ReadString(prop.Value)?.Trim();
                else if (componentPath is null && ComponentPathReader.IsKey(jsonName))
                    componentPath = ComponentPathReader.Read(prop.Value);
                else if (Base.LinearUnits.IsHintKey(jsonName))
                    hintUnitRaw = JsonScalarReader.ReadString(prop.Value)?.ToLowerInvariant();
            }

            // Explicit fields take priority, and the target reference only fills those still null.
            // A featureName sent as blank trims to an empty string, which is not null, so it
            // blocks this fallback and is refused just below.
            featureName ??= refTarget?.OwningFeature;
            componentPath ??= refTarget?.ComponentPath;

            if (string.IsNullOrWhiteSpace(featureName))
            {
                return (null, OperationResult.PreconditionFailed(
                    "edit_hole_wizard requires 'featureName' — the Hole Wizard feature to edit.",
                    "Call list_features() (Hole Wizard features are typed 'HoleWzd') and pass the exact name."));
            }

            // An unrecognised unit hint is refused here, before either length is converted,
            // because the same hint applies to both diameter and depth.
            if (!Base.LinearUnits.TryParse(hintUnitRaw, out var hintUnit))
            {
                return (null, OperationResult.ValidationFailed(
                    $"{"edit_hole_wizard"} received an unrecognized unit '{hintUnitRaw}'. " +
                    $"Supported linear units: {Base.LinearUnits.SupportedHints}. " +
                    "Bare values with no unit are millimetres."));
            }

            // A unit hint converts the number; bare values are millimetres. Either way the result is meters.
            double? MaybeInHintUnit(double? mmDefault) =>
                mmDefault is null
                    ? null
                    : hintUnit is null
                        ? Base.UnitConvert.MmToMeters(mmDefault.Value)
                        : Base.LinearUnits.ToMeters(mmDefault.Value, hintUnit.Value);

            // With no hint, diameterMm 8 becomes 0.008 m and depthMm 20 becomes 0.02 m; an absent
            // value stays null and so skips the range checks below.
            double? diameterMeters = MaybeInHintUnit(diameterValue);
            double? depthMeters = MaybeInHintUnit(depthValue);

            // The accepted range is above 0 and at most 1.0 m (1000 mm after conversion), so 0, a
            // negative value or 1500 mm is refused. The pattern only matches a non-null value,
            // which is why .Value in the message cannot throw.
            if (diameterMeters is <= 0.0 or > 1.0)
            {
                return (null, OperationResult.PreconditionFailed(
                    $"{"edit_hole_wizard"} diameter {Base.UnitConvert.MetersToMm(diameterMeters.Value):F2} mm is " +
                    $"outside the plausible range (0, {PlausibleInputLimits.MaxLocalFeatureSizeMm:F0}] mm.",
                    "Pass the diameter in millimetres, e.g. diameterMm=8."));
            }

            // Depth uses the same (0, 1 m] range, with the 1000 mm bound written directly into its
            // message.
            if (depthMeters is <= 0.0 or > 1.0)
            {
                return (null, OperationResult.PreconditionFailed(
                    $"edit_hole_wizard depth {Base.UnitConvert.MetersToMm(depthMeters.Value):F1} mm is outside " +
                    "the plausible range (0, 1000] mm.",
                    "Pass the depth in millimetres, e.g. depthMm=20."));
            }

            // Normalise loose wording.
            string? canonicalEnd = null;
            // A whitespace-only end condition counts as not sent. Matching is on the lower-cased
            // text: 'Through All' becomes 'through_all' and 'fixed' becomes 'blind', while a
            // spelling not in the table, such as 'thru-all', is refused.
            if (!string.IsNullOrWhiteSpace(endCondition))
            {
                canonicalEnd = endCondition.ToLowerInvariant() switch
                {
                    "blind" or "fixed" => "blind",
                    "throughall" or "through_all" or "through all" or "thruall" or "through" or "thru_all" or "thru" => "through_all",
                    _ => null
                };

                if (canonicalEnd is null)
                {
                    return (null, OperationResult.PreconditionFailed(
                        $"edit_hole_wizard: unknown endCondition '{endCondition}'. Supported: 'blind' " +
                        "(with depthMm) or 'through_all'.",
                        "Example: edit_hole_wizard(featureName='M6 Tapped Hole1', endCondition='through_all')."));
                }
            }

            // A relative change alone counts as a diameter edit.
            if (size is null && diameterMeters is null && depthMeters is null && canonicalEnd is null && !relative.IsSpecified)
            {
                // Refused only when no size, diameter, depth, end condition or relative change was
                // sent. A featurePid, componentPath or target reference on its own does not count
                // as a change.
                return (null, OperationResult.PreconditionFailed(
                    $"edit_hole_wizard: nothing to change — provide at least one of size, diameterMm, " +
                    $"depthMm, endCondition, or a relative diameter change " +
                    $"({string.Join(" / ", RelativeMagnitudeReader.CanonicalKeys)}).",
                    "Example: edit_hole_wizard(featureName='M6 Tapped Hole1', increaseByPercent=50)."));
            }

            // Blank Size, ComponentPath and FeaturePid are stored as null. featureName is known to
            // be non-blank after the earlier check, and DiameterKey falls back to 'the relative
            // change' when no diameter alias was seen.
            return (new HoleWizardEditSpec
            {
                FeatureName   = featureName!,
                Size          = string.IsNullOrWhiteSpace(size) ? null : size,
                DiameterMeters = diameterMeters,
                DiameterKey   = diameterKey ?? "the relative change",
                DepthMeters   = depthMeters,
                EndCondition  = canonicalEnd,
                ComponentPath = string.IsNullOrWhiteSpace(componentPath) ? null : componentPath,
                Relative      = relative,
                TargetRef     = refTarget,
                FeaturePid    = string.IsNullOrWhiteSpace(featurePid) ? null : featurePid
            }, null);
        }
    }
}
