/*
 * Turns raw edit_fillet JSON into a FilletEditSpec with the radius in metres, or into a failure
 * result. It reads any relative field first, then makes one ordered pass over the properties,
 * filling the name, one radius and the component path from alias sets. In each category the first
 * usable key wins. The checks then run in a fixed order: missing name, absolute plus relative,
 * relative alone (returned without radius checks), missing radius, non-positive, above 1 m, and
 * too small.
 */
using System.Collections.Frozen;
using System.Text.Json;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.FilletEdit;

public static class FilletEditInputNormalizer
{
    /// <summary>
    /// Adds three fillet-specific keys to FeatureNameReader's base names; each property name is
    /// tested against the set as it stands.
    /// </summary>
    private static readonly FrozenSet<string> FeatureNameAliases =
        FeatureNameReader.Extend("filletname", "fillet_name", "fillet");

    /// <summary>
    /// Values under these keys are kept as metres, so radiusM 0.015 gives Radius 0.015. Matching
    /// ignores case, so RADIUSM also counts.
    /// </summary>
    private static readonly HashSet<string> RadiusMetersAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "radiusM", "radius_m", "radiusMeters", "radius_meters",
        "newRadiusM", "newRadius_m", "newRadiusMeters", "newRadius_meters",
    };
    /// <summary>
    /// Values under these keys go through MmToMeters. The bare keys radius, newRadius and value
    /// land here, so radius 15 means 15 mm.
    /// </summary>
    private static readonly HashSet<string> RadiusMillimetersAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "radiusMm", "radius_mm", "radiusInMm", "newRadiusMm", "newRadius_mm",
        "newRadiusInMm", "mm", "valueMm", "value_mm",
        // Bare names: radius/radiusMm are the same field in MILLIMETRES. The metres
        // meaning lives only in the explicit metre aliases above.
        "radius", "newRadius", "value",
    };

    /// <summary>
    /// Returns either a spec with a null failure or a null spec with a failure, never both; blank
    /// input fails before any parsing.
    /// </summary>
    public static (FilletEditSpec? Spec, OperationResult? Failure) Parse(string? inputJson)
    {
        if (string.IsNullOrWhiteSpace(inputJson))
        {
            return (null, OperationResult.ValidationFailed(
                "edit_fillet received empty input. Required: featureName (string), radius (millimetres)."));
        }

        if (!ToolInputDocument.TryParse(inputJson, "edit_fillet", out var document, out var parseFailure))
        {
            return (null, parseFailure);
        }

        // The parsed document is disposed when this block ends, so root is read only inside it.
        using (document)
        {
        var root = document.RootElement;

        // A relative change (reduceByPercent / scaleBy / …) detected FIRST, because it may
        // legitimately arrive without any radius — the executor resolves it.
        var (relative, relativeConflict) = RelativeMagnitudeReader.Read(root, "edit_fillet");
        // A conflict reported by RelativeMagnitudeReader is refused before any other key is
        // examined.
        if (relativeConflict is not null) return (null, OperationResult.ValidationFailed(relativeConflict));

        string? featureName = null;
        double? radiusMeters = null;
        double? rawRadiusValue = null;
        string? chosenMagnitudeKey = null;
        string? componentPath = null;

        // Property order decides ties. With {"radiusMm": 3, "radiusM": 0.5}, the first key sets 3
        // mm, and the later one falls through the else-if chain and is ignored. A key whose value
        // cannot be read leaves its slot empty for a later alias.
        foreach (var prop in root.EnumerateObject())
        {
            var key = prop.Name;
            if (featureName is null && FeatureNameAliases.Contains(key))
            {
                // A blank or unreadable value leaves featureName null, so a later alias can still
                // supply it.
                if (JsonScalarReader.TryReadIdentifier(prop.Value, out var s) &&
                    !string.IsNullOrWhiteSpace(s))
                    featureName = s.Trim();
            }
            else if (!radiusMeters.HasValue && RadiusMetersAliases.Contains(key))
            {
                if (JsonScalarReader.TryReadSuppliedMagnitude(prop.Value, out var d))
                {
                    radiusMeters = d;
                    // rawRadiusValue keeps the number in the caller's own unit, so the
                    // non-positive error can quote it as sent.
                    rawRadiusValue = d;
                    chosenMagnitudeKey = key;
                }
            }
            else if (!radiusMeters.HasValue && RadiusMillimetersAliases.Contains(key))
            {
                if (JsonScalarReader.TryReadSuppliedMagnitude(prop.Value, out var mm))
                {
                    // Converts to metres, so radius 15 becomes 0.015.
                    radiusMeters = UnitConvert.MmToMeters(mm);
                    rawRadiusValue = mm;
                    chosenMagnitudeKey = key;
                }
            }
            else if (componentPath is null && ComponentPathReader.IsKey(key))
            {
                // A null from Read leaves componentPath null, so a later component key can still
                // fill it.
                componentPath = ComponentPathReader.Read(prop.Value);
            }
            // Unknown keys: ignore. The validation/precondition step reports clear errors for
            // missing / malformed values.
        }

        if (featureName is null)
        {
            return (null, OperationResult.PreconditionFailed(
                "edit_fillet requires a feature name. Pass it as 'featureName' (e.g. \"Fillet2\").",
                "Example: edit_fillet(featureName=\"Fillet2\", radius=15)  // 15 mm"));
        }

        // Both forms at once is refused (ambiguous intent).
        if (radiusMeters is not null && relative.IsSpecified)
        {
            return (null, OperationResult.ValidationFailed(
                "edit_fillet received BOTH an absolute radius and a relative change. Pass exactly one: "
                + "radius/radiusMm (absolute) OR reduceByPercent/increaseByPercent/scaleBy/percentDelta/deltaMm (relative)."));
        }

        // A relative-only spec keeps Radius at 0, and ValidateSpec and CheckPreconditions skip the
        // radius rule because Relative.IsSpecified is true.
        if (radiusMeters is null && relative.IsSpecified)
        {
            // The executor resolves and bounds-checks it against the CURRENT radius.
            return (new FilletEditSpec { FeatureName = featureName, Relative = relative, ComponentPath = componentPath }, null);
        }

        // Reached when no radius key had a readable value and no relative field was given, for
        // example {"featureName":"Fillet2"} alone.
        if (radiusMeters is null)
        {
            return (null, OperationResult.PreconditionFailed(
                "edit_fillet requires a radius. Pass it as 'radius' or 'radiusMm' (millimetres, e.g. 15) " +
                "or as 'radiusMeters' (metres, e.g. 0.015). For a RELATIVE change pass " +
                string.Join(" / ", RelativeMagnitudeReader.CanonicalKeys)
                + ", which resolve against the fillet's own current radius.",
                "Example: edit_fillet(featureName=\"Fillet2\", radius=15)  // 15 mm"));
        }

        // For example, radius -3 fails here with "got -3 via 'radius'", showing the value in the
        // unit the caller used.
        if (radiusMeters.Value <= 0)
        {
            var rawDisplay = rawRadiusValue.HasValue
                ? rawRadiusValue.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : "?";
            return (null, OperationResult.PreconditionFailed(
                $"Radius must be greater than zero (got {rawDisplay} via '{chosenMagnitudeKey}').",
                "Provide a positive radius in millimetres (e.g. radius=3) or 'radiusMeters' for metres."));
        }

        // Plausibility: a real SolidWorks fillet can't legitimately exceed ~1 m.
        if (radiusMeters.Value > 1.0)
        {
            // Checked in metres after conversion: radiusMeters 15 (15 m) and radius 1500 (1.5 m)
            // both fail, while radius 1000 (exactly 1 m) passes.
            return (null, OperationResult.PreconditionFailed(
                $"Radius {radiusMeters.Value} m is implausibly large (passed via '{chosenMagnitudeKey}'). " +
                $"Bare 'radius' is millimetres — pass mm values as 'radius'/'radiusMm'.",
                "Example: 15 mm → radius=15 (or radiusMm=15). Not radiusMeters=15."));
        }

        // Names the mm-vs-metre slip even when the mm-shaped key was used —
        // e.g. "radiusInMm": 0.015 meaning 15 µm.
        if (FeatureSizeLimits.IsUnbuildablySmall(radiusMeters.Value))
        {
            // Runs last, so only radii already above zero and no more than 1 m reach the
            // small-size limit.
            return (null, OperationResult.PreconditionFailed(
                $"Radius {radiusMeters.Value} m is implausibly small (passed via '{chosenMagnitudeKey}').",
                "Bare 'radius' is MILLIMETRES, so radius=0.015 is a fifteen micron fillet, not " +
                "15 mm. Use radiusMm=15, or radiusMeters=0.015 if you really meant metres."));
        }

        // Builds an absolute spec: Radius is in metres and Relative stays None.
        return (new FilletEditSpec { FeatureName = featureName, Radius = radiusMeters.Value, ComponentPath = componentPath }, null);
        }
    }
}
