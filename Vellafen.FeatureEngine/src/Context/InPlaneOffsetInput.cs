using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Interprets placement offset keys on placement tools, whose position is an IN-PLANE
/// offset from a reference point on the target face's sketch plane. Keys that name a
/// model-space coordinate, or a third axis, cannot be consumed by that contract.
/// </summary>
public static class InPlaneOffsetInput
{
    /// <summary>
    /// The trap key set: any placement offset expressing a THIRD-AXIS value. There is no
    /// such axis in a sketch plane, so stating one promises a model-space position the
    /// plane cannot supply. Matching is case-insensitive.
    /// </summary>
    private static readonly HashSet<string> ThirdAxisKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "z", "zm", "zmm", "z_m", "z_mm",
        "positionz", "position_z", "posz", "pos_z",
        "offsetz", "offset_z", "anchorz", "anchor_z",
        "positionzmm", "position_z_mm", "poszmm", "pos_z_mm",
        "zmillimeters", "zmillimetres",
        "positionzm", "position_z_m", "poszm", "pos_z_m",
        "positionzmeters", "position_z_meters",
    };

    /// <summary>
    /// Model-space coordinate keys (centroid, midpoint and model coordinates), refused
    /// whatever their value: a sketch-plane offset has no axis for these either.
    /// </summary>
    private static readonly HashSet<string> ModelSpaceKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "centroidx", "centroidy", "centroidz",
        "centroidxmm", "centroidymm", "centroidzmm",
        "centroid_x_mm", "centroid_y_mm", "centroid_z_mm",
        "midpointx", "midpointy", "midpointz",
        "midpointxmm", "midpointymm", "midpointzmm",
        "midpoint_x_mm", "midpoint_y_mm", "midpoint_z_mm",
        "modelx", "modely", "modelz",
        "modelxmm", "modelymm", "modelzmm",
    };

    /// <summary>
    /// True when the supplied offset key is a model-space coordinate the in-plane placement
    /// contract cannot consume: a model-space key, or a third-axis key with a value.
    /// </summary>
    public static bool IsModelSpaceCoordinate(string key, double? suppliedValue) =>
        ModelSpaceKeys.Contains(key) || (ThirdAxisKeys.Contains(key) && suppliedValue is not null);

    /// <summary>
    /// The refusal result for a model-space coordinate given as an in-plane offset. It names
    /// how to name the face (`facePid` / `faceSelector`) and how to give the offset from
    /// `positionRef`.
    /// </summary>
    public static OperationResult Refusal(string toolName, string key, string where) =>
        OperationResult.ValidationFailed(
            $"{toolName} {where} carries '{key}', which names a MODEL-space coordinate. " +
            "Placement here is an IN-PLANE offset from positionRef: two numbers on the target " +
            "face's own sketch plane, with no third axis. locate_face's centroidXMm/centroidYMm/" +
            "centroidZMm are model coordinates in a different space, so feeding one in as an " +
            "offset puts the feature somewhere nobody asked for. Name the face with facePid or " +
            "faceSelector and give the offset from positionRef (positionRef=\"faceCenter\", " +
            "positionX=0, positionY=0 is the middle of that face). '" + key + "' is refused " +
            "rather than silently dropped because the drop is what mis-places it.");
}
