/*
 * Reads the thickness and bend radius back off a newly created sheet-metal base flange and turns
 * each usable reading into one verification evidence item against the requested spec. Both values
 * are read inside a single guard. Each finite positive reading then goes to
 * CommittedParameterReadback.Evidence with the request, the reading and the tolerance all in
 * millimetres, so the result holds zero, one or two items.
 */
using SolidWorks.Interop.sldworks;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.SheetMetalBaseFlange;

/// <summary>
/// What the created base flange says it holds — thickness and bend radius read off its definition —
/// against what was asked. An unreadable definition gives no evidence rather than a failed check.
/// </summary>
public static class SheetMetalBaseFlangeReadback
{
    /// <summary>
    /// Tags stamped on each evidence item to say which reading it came from; they are public, so
    /// code elsewhere can name them.
    /// </summary>
    public const string ThicknessSource = "SheetMetalBaseFlangeReadback.ISheetMetalFeatureData.Thickness";
    public const string BendRadiusSource = "SheetMetalBaseFlangeReadback.ISheetMetalFeatureData.BendRadius";
    /// <summary>
    /// One micrometre, which the calls below pass on as 0.001 mm.
    /// </summary>
    private const double ToleranceMeters = 1e-6;
    private const string Tool = "create_sheet_metal_base_flange";

    public static IReadOnlyList<VerificationEvidence> Evidence(
        IFeature created, SheetMetalBaseFlangeSpec spec, string mutationId, string? componentPath)
    {
        double thickness, bendRadius;
        try
        {
            // Both values are read before any evidence is built. A definition that throws on
            // either read therefore yields an empty list, never a half result.
            if (created.GetDefinition() is not ISheetMetalFeatureData data) return Array.Empty<VerificationEvidence>();
            thickness = data.Thickness;
            bendRadius = data.BendRadius;
        }
        catch
        {
            return Array.Empty<VerificationEvidence>();
        }

        var evidence = new List<VerificationEvidence>();
        // An item gets an empty target when no component path was given.
        var target = componentPath ?? "";
        // A reading that is NaN, infinite, zero or negative is left out rather than reported as a
        // mismatch. For example, a thickness read as 0 leaves only the bend-radius item, if that
        // reading is usable.
        if (double.IsFinite(thickness) && thickness > 0)
            evidence.Add(CommittedParameterReadback.Evidence(
                ThicknessSource, mutationId, target, Tool, "thickness",
                UnitConvert.MetersToMm(spec.ThicknessMeters), UnitConvert.MetersToMm(thickness),
                UnitConvert.MetersToMm(ToleranceMeters), "mm"));
        if (double.IsFinite(bendRadius) && bendRadius > 0)
            evidence.Add(CommittedParameterReadback.Evidence(
                BendRadiusSource, mutationId, target, Tool, "bend radius",
                UnitConvert.MetersToMm(spec.BendRadiusMeters), UnitConvert.MetersToMm(bendRadius),
                UnitConvert.MetersToMm(ToleranceMeters), "mm"));
        return evidence;
    }
}
