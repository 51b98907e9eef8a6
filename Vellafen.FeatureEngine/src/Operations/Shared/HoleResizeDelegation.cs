using System.Text.Json;

using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// Shared hole-size fallback for wrappers whose native wizard edit has
/// a narrow protocol: builds the resize request for the delegate tool and
/// notes in the response which tool actually ran.
/// </summary>
public static class HoleResizeDelegation
{
    /// <summary>The feature-type string <c>HoleWzd</c> of hole wizard features.</summary>
    public const string WizardFeatureTypeName = "HoleWzd";

    /// <summary>
    /// Adds a warning to <paramref name="result"/> saying that
    /// <paramref name="ranTool"/> ran in place of <paramref name="askedTool"/>,
    /// so the response says what actually ran.
    /// </summary>
    public static IOperationResult Note(IOperationResult result, string ranTool, string askedTool)
    {
        // Only the concrete record type can be copied with an added warning; any other result is
        // returned unchanged.
        if (result is not OperationResult noted)
            return result;

        return noted with
        {
            Warnings = Append(
                noted.Warnings,
                $"{askedTool} does not edit this feature type, so {ranTool} ran instead — the size change landed. Call the right one next time and the round is saved.")
        };
    }

    /// <summary>
    /// The request re-aimed at the tool that edits this feature: the same name,
    /// the same component path, the same size — serialized back into the
    /// wording the delegate decodes.
    /// </summary>
    public static string BuildResizeJson(
        string featureName,
        string? componentPath,
        double? absoluteDiameterMeters,
        string? size,
        RelativeMagnitude relative)
    {
        var request = new Dictionary<string, object?>
        {
            ["featureName"] = featureName
        };

        if (!string.IsNullOrWhiteSpace(componentPath))
            request["componentPath"] = componentPath;

        // Only one size form is sent, checked in priority order: size label, scale factor,
        // millimeter delta, absolute diameter.
        if (!string.IsNullOrWhiteSpace(size))
            request["size"] = size;
        else if (relative.ScaleFactor is { } scaleFactor)
            request["scaleBy"] = scaleFactor;
        else if (relative.DeltaMm is { } deltaMm)
            request["deltaMm"] = deltaMm;
        else if (absoluteDiameterMeters is { } absolute)
            // SI -> agent unit at the trust boundary (this payload is what the
            // wrapper wizard path decodes back to SI).
            request["diameterMm"] = UnitConvert.MetersToMm(absolute);

        return JsonSerializer.Serialize(request);
    }

    private static IReadOnlyList<string> Append(
        IReadOnlyList<string> warnings,
        string note)
    {
        // Copies the list, so the original result's warnings are left unchanged.
        return new List<string>(warnings) { note };
    }
}
