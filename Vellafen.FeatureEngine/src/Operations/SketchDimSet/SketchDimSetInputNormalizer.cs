using System.Collections.Frozen;
using System.Text.Json;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.SketchDimSet;

/// <summary>
/// Normalizes and validates the loosely-typed JSON payload of <c>sketch_set_dimension</c>
/// into a strongly-typed <see cref="SketchDimSetSpec"/>. Pure — no SolidWorks dependency.
/// </summary>
public static class SketchDimSetInputNormalizer
{
    /// <summary>
    /// Accepted spellings for the sketch identifier — the shared "feature name" aliases minus
    /// the bare "name" (which is too ambiguous for a top-level tool).
    /// </summary>
    private static readonly FrozenSet<string> SketchNameKeys =
        FeatureNameReader.ExtendExcept(["name"], ["sketchName", "sketch_name", "sketchname", "sketch",
                                                  "featureScope", "feature_scope"]);

    /// <summary>
    /// The shared sketch-dimension-name aliases — the same arguments other dimension tools
    /// use to identify a dimension.
    /// </summary>
    private static readonly IReadOnlySet<string> DimNameKeys = InputAliases.DimensionName;

    /// <summary>
    /// Accepted spellings for the target value in millimetres.
    /// </summary>
    private static readonly HashSet<string> ValueMmKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "valueMm", "value_mm", "valuemm",
        "newValueMm", "new_value_mm",
        "targetMm", "target_mm",
        "depthMm", "depth_mm",
        "lengthMm", "length_mm",
        "widthMm", "width_mm",
        "heightMm", "height_mm",
    };

    /// <summary>Explicit metres-named aliases.</summary>
    private static readonly IReadOnlySet<string> ValueMetersKeys = InputAliases.ValueMeters;

    /// <summary>Generic value aliases; sketch-name keys among them are skipped when reading.</summary>
    private static readonly IReadOnlySet<string> ValueRawKeys = InputAliases.DimensionValue;

    private static readonly HashSet<string> OrientationKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "orientation", "direction",
        "dimType", "dim_type", "dimensionType", "dimension_type", "type",
    };

    /// <summary>
    /// Parses and validates the raw JSON input of a <c>sketch_set_dimension</c> call.
    /// </summary>
    /// <returns>
    /// <c>spec = null</c> + a non-success <paramref name="error"/> on any failure;
    /// otherwise a populated spec with <c>error = null</c>. Unit handling: the value is
    /// returned in METRES — the SolidWorks API's native dimension unit. When <c>valueMm</c> is
    /// given it is converted (÷1000) here; metre values pass through. A generic value is read
    /// with its unit hint, and as millimetres when it has none.
    /// </returns>
    public static (SketchDimSetSpec? spec, OperationResult? error) Parse(string? inputJson)
    {
        if (string.IsNullOrWhiteSpace(inputJson))
            return (null, OperationResult.ValidationFailed(
                "sketch_set_dimension requires a JSON input object. " +
                "Required: sketchName (string), valueMm (number). " +
                "Optional: dimensionName (string), orientation (\"horizontal\" | \"vertical\")."));

        if (!ToolInputDocument.TryParse(inputJson, OperationNames.SketchSetDimension,
                out var doc, out var parseError))
            return (null, parseError);

        using (doc)
        {
        var root = doc.RootElement;

        string? sketchName     = null;
        string? dimName        = null;
        double? valueMm        = null;
        double? valueMeters    = null;
        double? valueRaw       = null;
        string? unitHint       = null;
        string? orientation    = null;
        bool    orientationGiven = false;
        string? explicitPath   = null;

        foreach (var prop in root.EnumerateObject())
        {
            var key = prop.Name;

            // Only the first sketch-name alias found is kept; later aliases such as a second
            // "sketch" key are ignored. Dimension names and values work the other way: the last
            // matching key wins.
            if (SketchNameKeys.Contains(key) && sketchName == null)
                sketchName = JsonScalarReader.ReadString(prop.Value)?.Trim();
            else if (DimNameKeys.Contains(key))
                dimName = JsonScalarReader.ReadString(prop.Value)?.Trim();
            else if (ValueMmKeys.Contains(key))
            {
                var v = JsonScalarReader.TryReadDouble(prop.Value);
                // Millimetre keys are converted here, when they are read. For example, valueMm=150
                // is stored as 0.15 m, so all later checks work in metres.
                if (v.HasValue) valueMm = UnitConvert.MmToMeters(v.Value);
            }
            else if (ValueMetersKeys.Contains(key))
            {
                var v = JsonScalarReader.TryReadDouble(prop.Value);
                if (v.HasValue) valueMeters = v.Value;
            }
            else if (ValueRawKeys.Contains(key) && !SketchNameKeys.Contains(key))
            {
                // Generic value; its unit is resolved after the loop from the unit hint.
                var v = JsonScalarReader.TryReadDouble(prop.Value);
                if (v.HasValue) valueRaw = v.Value;
            }
            else if (LinearUnits.IsHintKey(key))
            {
                // A hint that is not a string clears the hint. The raw value is then resolved as
                // if no unit were given, which means millimetres.
                unitHint = prop.Value.ValueKind == JsonValueKind.String
                    ? prop.Value.GetString()?.ToLowerInvariant()
                    : null;
            }
            else if (OrientationKeys.Contains(key))
            {
                // A non-string orientation becomes null and later falls back to "horizontal". It
                // still counts as explicit, because orientationGiven is set anyway.
                orientation = prop.Value.ValueKind == JsonValueKind.String
                    ? prop.Value.GetString()?.Trim().ToLowerInvariant()
                    : null;
                // An explicit orientation overrides the autonomous length-axis pick.
                orientationGiven = true;
            }
            else if (ComponentPathReader.IsKey(key))
                explicitPath = ComponentPathReader.Read(prop.Value);
        }

        // Resolve the value to METRES. valueMm wins over a metres value, which wins over a
        // generic value; with none of them the call is rejected below.
        double? resolved;
        // This order decides which value wins when a caller sends several value fields. For
        // example, valueMm=150 together with valueMeters=2 resolves to 0.15 m.
        if (valueMm.HasValue)
            resolved = valueMm.Value;
        else if (valueMeters.HasValue)
            resolved = valueMeters.Value;
        else if (valueRaw.HasValue)
        {
            // A raw 'value' may carry its own unit ('mm', 'in', ...); a bare number is millimetres.
            resolved = LinearUnits.TryResolveToMeters(valueRaw.Value, unitHint);
            // Null here means the unit hint was not recognised. A raw value with no hint does not
            // end up here.
            if (resolved == null)
                return (null, OperationResult.ValidationFailed(
                    $"{OperationNames.SketchSetDimension} received an unrecognized unit '{unitHint}'. " +
                    $"Supported linear units: {LinearUnits.SupportedHints}. " +
                    $"A bare 'value' with no unit is millimetres."));
        }
        else
            resolved = null;

        // There are no "depth" SKETCH orientations — 'depth' is the extruded distance.
        // Reject it by name with a routing message instead of silently aliasing it.
        if (string.Equals(orientation, "depth", StringComparison.OrdinalIgnoreCase))
            return (null, OperationResult.ValidationFailed(
                $"{OperationNames.SketchSetDimension} has no 'depth' orientation. A sketch has " +
                $"only two axes: 'horizontal' (width/length, X) and 'vertical' (height, Y). " +
                $"Depth is the EXTRUDE distance, not a sketch dimension — change it with " +
                $"edit_extrude(depthMm=...)."));

        // Normalize orientation synonyms ("width"/"length" = horizontal, "h" = horizontal,
        // "height" = vertical, "v" = vertical) — no one should need the exact enum spelling.
        orientation = orientation switch
        {
            "horiz" or "width"  or "horizontal" or "length" or "h" or "x" => "horizontal",
            "height" or "vert" or "vertical"  or "v" or "y"               => "vertical",
            _                                                              => orientation ?? "horizontal"
        };

        // Validate the required fields.
        if (string.IsNullOrWhiteSpace(sketchName))
            return (null, OperationResult.PreconditionFailed(
                $"{OperationNames.SketchSetDimension} requires 'sketchName'. " +
                $"Example: sketch_set_dimension(sketchName='Sketch1', valueMm=150). " +
                $"Use list_features() to discover sketch names.", resolution: ""));

        // This also covers a numeric field that held something other than a number. TryReadDouble
        // gives no value, so the field looks as if it was never sent.
        if (resolved == null)
            return (null, OperationResult.PreconditionFailed(
                $"{OperationNames.SketchSetDimension} requires 'valueMm' (target dimension value " +
                $"in millimetres). Example: sketch_set_dimension(sketchName='Sketch1', " +
                $"valueMm=150).", resolution: ""));

        // Zero and negative values are rejected. The message reports the value back in
        // millimetres, with four decimals.
        if (resolved.Value <= 0)
            return (null, OperationResult.PreconditionFailed(
                $"'valueMm' must be positive. Received: " +
                $"{UnitConvert.MetersToMm(resolved.Value):F4} mm. " +
                $"SolidWorks dimensions must be greater than zero.", resolution: ""));

        // Anything above 10 m is treated as a likely unit mistake. For example, value=150 with
        // hint "m" gives 150 m and is rejected, while valueMm=150 gives 0.15 m and passes.
        if (resolved.Value > 10.0)
            return (null, OperationResult.PreconditionFailed(
                $"Computed value {resolved.Value:F3} m ({UnitConvert.MetersToMm(resolved.Value):F0} mm) seems too large. " +
                $"If the value is in mm, use 'valueMm' instead of 'value'. " +
                $"If intentional, contact support.", resolution: ""));

        // Validate orientation against the allowed values.
        var validOrientations = new[] { "horizontal", "vertical" };
        // Unknown spellings survive the synonym switch unchanged, so they are caught here rather
        // than being silently defaulted.
        if (!validOrientations.Contains(orientation))
            return (null, OperationResult.ValidationFailed(
                $"'orientation' must be \"horizontal\" or \"vertical\", got \"{orientation}\". " +
                $"Omit it to default to \"horizontal\"."));

        // A blank dimension name or component path is stored as null, so later steps only need to
        // check for null.
        var spec = new SketchDimSetSpec
        {
            SketchName = sketchName,
            DimensionName = string.IsNullOrWhiteSpace(dimName) ? null : dimName,
            ValueMeters = resolved.Value,
            Orientation = orientation,
            IsOrientationExplicit = orientationGiven,
            ComponentPath = string.IsNullOrWhiteSpace(explicitPath) ? null : explicitPath,
        };

        return (spec, null);
        }
    }
}
