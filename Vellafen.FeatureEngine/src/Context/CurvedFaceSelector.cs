namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Parses the token a feature passes for the <c>curved_face</c> selector
/// (cylindrical outer, bore or any, or conical) and matches it against a
/// face's surface type, so a removal tool (hole, pocket, cut) can name "the
/// round side of this shaft" instead of a box-frame coordinate.
/// </summary>
public static class CurvedFaceSelector
{
    /// <summary>The tokens <see cref="TryParse"/> accepts — what a schema
    /// Enum should advertise.</summary>
    public const string TokenList =
        "outer/od/outside, bore/id/inner/hole, cylindrical/cylinder, conical/cone/taper";

    /// <summary>
    /// Matching is exact and case-sensitive; TokenList does not list outer_cylinder, outerdiameter,
    /// innerdiameter, round or tapered, though they are accepted here.
    /// </summary>
    public static bool TryParse(string token, out CurvedFaceKind kind)
    {
        switch (token)
        {
            case "outer" or "od" or "outside" or "outer_cylinder" or "outerdiameter":
                kind = CurvedFaceKind.OuterCylinder;
                return true;
            case "inner" or "id" or "innerdiameter" or "bore" or "hole":
                kind = CurvedFaceKind.Bore;
                return true;
            case "round" or "cylindrical" or "cylinder":
                kind = CurvedFaceKind.AnyCylinder;
                return true;
            case "taper" or "conical" or "tapered" or "cone":
                kind = CurvedFaceKind.Cone;
                return true;
            default:
                // An unknown token returns false but still sets kind to OuterCylinder, so a caller
                // that ignores the result gets the outer face.
                kind = CurvedFaceKind.OuterCylinder;
                return false;
        }
    }

    /// <summary>
    /// Whether a face with this surface type name and bore flag suits the
    /// request. A cone is its own type and is never a cylinder, however its
    /// flag reads.
    /// </summary>
    public static bool Matches(CurvedFaceKind kind, string surfaceType, bool isBore) => kind switch
    {
        CurvedFaceKind.OuterCylinder => IsCylinder(surfaceType) && !isBore,
        CurvedFaceKind.Bore => IsCylinder(surfaceType) && isBore,
        CurvedFaceKind.AnyCylinder => IsCylinder(surfaceType),
        CurvedFaceKind.Cone => IsCone(surfaceType),
        _ => false,
    };

    public static string Describe(CurvedFaceKind kind) => kind switch
    {
        CurvedFaceKind.OuterCylinder => "an outer cylindrical face",
        CurvedFaceKind.Bore => "a cylindrical bore",
        CurvedFaceKind.AnyCylinder => "a cylindrical face",
        CurvedFaceKind.Cone => "a conical face",
        _ => "a curved face",
    };

    /// <summary>
    /// The surface type name is compared ignoring case, unlike the selector tokens parsed above.
    /// </summary>
    private static bool IsCylinder(string surfaceType)
        => string.Equals(surfaceType, "cylinder", StringComparison.OrdinalIgnoreCase);

    private static bool IsCone(string surfaceType)
        => string.Equals(surfaceType, "cone", StringComparison.OrdinalIgnoreCase);
}
