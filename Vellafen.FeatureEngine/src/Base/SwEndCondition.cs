/*
 * Maps integer end-condition codes to display names and flags the ones tied to a model entity.
 * Codes not listed, including 8, negative codes and codes above 11, come back as "Unknown(n)"
 * instead of throwing.
 */
namespace Vellafen.FeatureEngine.Base;

public static class SwEndCondition
{
    public static string Name(int code) => code switch
    {
        0 => "Blind",
        1 => "ThroughAll",
        2 => "ThroughNext",
        3 => "UpToVertex",
        4 => "UpToSurface",
        5 => "OffsetFromSurface",
        6 => "MidPlane",
        7 => "UpToBody",
        9 => "ThroughAllBoth",
        10 => "UpToSelection",
        11 => "UpToNext",
        _ => $"Unknown({code})",
    };

    /// <summary>True for the conditions that name a specific entity in the model.</summary>
    public static bool NamesAnEntity(int code) => code switch
    {
        3 or 4 or 5 or 7 or 10 => true,
        _ => false,
    };
}
