using System.Globalization;
using System.Text.Json;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.ScalePart;

/// <summary>
/// Turns the caller's free-form <c>input_json</c> into a <see cref="ScalePartSpec"/>.
///
/// Callers often send the factor as a word or a string rather than a number,
/// so this normalizer is intentionally forgiving:
///
///   scaleFactor can be:
///     • number: 2.0, 0.5, 1.75
///     • numeric string: "2.0", "0.5"
///     • English word: "double" → 2.0, "half" → 0.5, "triple" → 3.0
///     • string with "x" suffix: "2x", "0.5x"
///
///   Field name accepts: scaleFactor, scale_factor, factor, multiplier, scale,
///                       by, times, scaleBy, scale_by, x, ratio, amount.
///   When several of these are present, the last one that parses wins.
///
///   Centroid key accepts: centroidType, centroid_type, centroid, about, center,
///   scaleAbout, scale_about, type, origin_type. Values: "origin"/"part origin"
///   → part origin; anything else → body centroid (the default).
/// </summary>
public static class ScalePartInputNormalizer
{
    /// <summary>
    /// Key matching ignores case, so "ScaleFactor", "SCALE" and "scalefactor" all count as the
    /// factor.
    /// </summary>
    private static readonly HashSet<string> ScaleFactorKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "scaleFactor", "scale_factor", "factor", "multiplier", "scale",
        "by", "times", "scaleBy", "scale_by", "x", "ratio", "amount",
    };

    /// <summary>
    /// Also case-insensitive. "type" and "center" are broad names, so any such field is read as the
    /// scale centre.
    /// </summary>
    private static readonly HashSet<string> CentroidTypeKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "centroidType", "centroid_type", "centroid", "about", "center",
        "scaleAbout", "scale_about", "type", "origin_type",
    };

    /// <summary>
    /// Exactly one half of the returned pair is non-null: a spec on success, a validation result on
    /// failure.
    /// </summary>
    public static (ScalePartSpec? Spec, OperationResult? Error) Parse(string? inputJson)
    {
        // Empty or whitespace input gets a usage message listing the fields, not a generic parse
        // error.
        if (string.IsNullOrWhiteSpace(inputJson))
        {
            return (null, OperationResult.ValidationFailed(
                "scale_part requires a JSON input object. " +
                "Required: scaleFactor (number, e.g. 2.0). " +
                "Optional: componentPath (string for assembly context), centroidType ('centroid' | 'origin')."));
        }

        // The document is disposed only after a successful parse; on failure there is nothing to
        // dispose.
        if (!ToolInputDocument.TryParse(inputJson, "scale_part", out var doc, out var parseError))
            return (null, parseError!);

        using (doc)
        {
            var root = doc.RootElement;

            double? factor = null;
            string? centroidTypeRaw = null;
            string? componentPath = null;

            // Properties are visited in document order, so when several factor keys appear, the
            // last one that parses overwrites earlier ones. One that does not parse leaves the
            // earlier value in place.
            foreach (var prop in root.EnumerateObject())
            {
                if (ScaleFactorKeys.Contains(prop.Name))
                {
                    // TryGetDouble fails for numbers outside double range; such a value is skipped
                    // and does not clear a factor already found.
                    if (prop.Value.ValueKind == JsonValueKind.Number
                        && prop.Value.TryGetDouble(out var n))
                    {
                        factor = n;
                    }
                    else if (prop.Value.ValueKind == JsonValueKind.String)
                    {
                        // Trailing x characters are removed before the word lookup, so "2x"
                        // becomes "2". TrimEnd removes every trailing x, so "2xx" also becomes
                        // "2".
                        var raw = prop.Value.GetString()?.Trim() ?? "";
                        // Strip trailing 'x' / 'X' suffix (e.g. "2x" → "2").
                        raw = raw.TrimEnd('x', 'X');
                        // Map common English words
                        raw = raw.ToLowerInvariant() switch
                        {
                            "double"  => "2",
                            "half"    => "0.5",
                            "triple"  => "3",
                            _         => raw,
                        };
                        // Invariant culture makes "0.5" parse the same on every machine and
                        // rejects the comma decimal "0,5". NumberStyles.Float accepts "1e3" and
                        // signed values; the sign is checked below.
                        if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var n2))
                            factor = n2;
                    }
                }
                else if (CentroidTypeKeys.Contains(prop.Name))
                {
                    // A non-string centroid value resets the choice to null, which falls back to
                    // the body centroid.
                    centroidTypeRaw = prop.Value.ValueKind == JsonValueKind.String
                        ? prop.Value.GetString()?.Trim().ToLowerInvariant()
                        : null;
                }
                else if (ComponentPathReader.IsKey(prop.Name))
                {
                    // A later component key replaces an earlier one.
                    componentPath = ComponentPathReader.Read(prop.Value);
                }
            }

            // Normalise centroid type
            var centroidType = centroidTypeRaw switch
            {
                "origin" or "part origin" or "part_origin" => "origin",
                "centroid" or "center" or "body" or "body centroid" or "body_centroid" or null => "centroid",
                _ => "centroid",
            };

            // Missing, unparseable and unknown-word factors all land here. A non-finite value
            // would be caught by the range checks below.
            if (factor is null)
            {
                return (null, OperationResult.ValidationFailed(
                    "scale_part requires 'scaleFactor' (e.g. scaleFactor=2.0 for 2x). " +
                    "Example: scale_part(scaleFactor=2.0, componentPath='Connecting Rod (1)-6')."));
            }

            // Zero and negative factors are refused before the magnitude checks, so this message
            // names the sign.
            if (factor <= 0)
            {
                return (null, OperationResult.ValidationFailed(
                    $"scaleFactor must be positive. Received: {factor}. " +
                    "Use 0.5 to halve, 2.0 to double, etc."));
            }

            // Guard against obviously wrong values: factors below 0.0001 or above 1000
            // would turn a skyscraper into a grain of sand. The user usually means
            // a ratio like 2.0 or 0.5.
            if (factor < 0.0001)
            {
                // Example: 0.00005 passes the sign check but is refused here. 0.0001 itself is
                // accepted.
                return (null, OperationResult.ValidationFailed(
                    $"scaleFactor {factor} is too small (< 0.0001). " +
                    "This would shrink the model to near-zero size."));
            }

            if (factor > PlausibleInputLimits.MaxScaleFactor)
            {
                // 1000.0 itself is accepted, and 1000.5 is refused.
                return (null, OperationResult.ValidationFailed(
                    $"scaleFactor {factor} seems implausibly large (> {PlausibleInputLimits.MaxScaleFactor:0}). " +
                    "If intentional, contact support."));
            }

            // A blank component path is stored as null, so callers test only for null.
            return (
                new ScalePartSpec
                {
                    ScaleFactor  = factor.Value,
                    CentroidType = centroidType,
                    ComponentPath = string.IsNullOrWhiteSpace(componentPath) ? null : componentPath,
                },
                null);
        }
    }
}
