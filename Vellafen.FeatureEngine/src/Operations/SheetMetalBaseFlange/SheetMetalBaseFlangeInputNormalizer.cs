/*
 * Turns the model's JSON arguments into a SheetMetalBaseFlangeSpec held in metres, or into a
 * validation failure. After blank input and unparsable JSON are refused, it walks the top-level
 * properties once, in document order. Each name is matched case-insensitively against one alias
 * set per field; millimetre names are converted to metres and metre names are kept as given.
 * Flange-length keys end the parse with a refusal, unknown keys are skipped, and only thickness
 * and bend radius must be present. No range is checked here: a zero thickness still yields a spec,
 * which SheetMetalBaseFlangeExecutor.ValidateSpec then refuses.
 */
namespace Vellafen.FeatureEngine.Operations.SheetMetalBaseFlange;

using System.Text.Json;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;

/// <summary>
/// Parses the model's tool call into a spec.
///
/// <para>The flange lengths come from the sketch; the only length taken from the
/// parameters is the width across the bend.</para>
/// </summary>
public static class SheetMetalBaseFlangeInputNormalizer
{
    /// <summary>
    /// Every name here is read as millimetres, including gauge, whose number is converted as a
    /// millimetre figure and not looked up as a gauge.
    /// </summary>
    private static readonly HashSet<string> ThicknessMmAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "thicknessmm", "thickness_mm",
        "sheetthickness", "sheet_thickness",
        "sheetthicknessmm", "sheet_thickness_mm",
        "materialthickness", "material_thickness",
        "materialthicknessmm",
        "gauge", "gaugemm",
        "thickness", "thick", "t",
    };

    /// <summary>
    /// The metre-valued thickness names come from the shared InputAliases, and a value found under
    /// one of them goes into the spec unconverted.
    /// </summary>
    private static readonly IReadOnlySet<string> ThicknessMetersAliases =
        InputAliases.ThicknessMeters;

    private static readonly HashSet<string> BendRadiusMmAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "bendradiusmm", "bend_radius_mm",
        "bendradius", "bend_radius",
        "insideradius", "inside_radius",
        "insideradiusmm", "inside_radius_mm",
        "radiusmm", "radius_mm", "radius",
        "r",
    };

    private static readonly HashSet<string> BendRadiusMetersAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "bendradiusmeters", "bend_radius_meters", "bendradiusm", "bend_radius_m",
    };

    /// <summary>
    /// extrudedistancemm belongs here because the executor passes the width to SolidWorks as the
    /// base flange's first extrude distance.
    /// </summary>
    private static readonly HashSet<string> WidthMmAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "widthmm", "width_mm", "width",
        "partwidth", "part_width", "partwidthmm",
        "extrudedistancemm", "extrude_distance_mm",
        "acrossbendmm", "across_bend_mm",
    };

    private static readonly HashSet<string> WidthMetersAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "widthmeters", "width_meters", "widthm", "width_m",
    };

    /// <summary>
    /// Keys this tool refuses outright rather than treating as unknown.
    ///
    /// <para><b>Why not just ignore them.</b> The flange lengths they would name are the legs of
    /// the open sketch, so a value passed here could never reach the build. Quietly dropping it
    /// would let the model believe the instruction was obeyed.</para>
    /// </summary>
    private static readonly HashSet<string> FlangeLengthKeysThatMeanTheWrongThing =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "flangelengthmm", "flange_length_mm", "flangelength", "flange_length",
            "leglengthmm", "leg_length_mm", "leglength", "leg_length",
            "bendlengthmm", "bend_length_mm",
            "heightmm", "flangeheightmm", "flange_height_mm",
        };

    /// <summary>
    /// A K-factor is a ratio, so it is stored without unit conversion; its strict 0 to 1 range is
    /// enforced later by ValidateSpec.
    /// </summary>
    private static readonly HashSet<string> KFactorAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "kfactor", "k_factor", "k", "bendallowancekfactor", "bend_allowance_k_factor",
    };

    private static readonly HashSet<string> SketchNameAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "sketchname", "sketch_name", "sketch",
        "profilesketch", "profile_sketch",
        "outlinesketch", "outline_sketch",
        "profile", "flatsketch", "flat_sketch",
    };

    public static (SheetMetalBaseFlangeSpec? Spec, OperationResult? Error) Parse(string inputJson)
    {
        if (string.IsNullOrWhiteSpace(inputJson))
            return (null, OperationResult.ValidationFailed(
                "create_sheet_metal_base_flange received empty input. Required fields: thicknessMm and bendRadiusMm, both in millimetres (e.g. thicknessMm=2, bendRadiusMm=2)."));

        if (!ToolInputDocument.TryParse(inputJson, "create_sheet_metal_base_flange", out var document, out var parseError))
            return (null, parseError);

        // Disposes the parsed document on every exit from the block, including the early refusal
        // inside the loop.
        using (document)
        {
            // Each field starts null and takes the first key that yields a readable value. With
            // bendRadiusMeters=0.002 ahead of bendRadiusMm=5, the radius stays 0.002 and the 5
            // never reaches it, whatever the unit.
            double? thicknessM = null;
            double? bendRadiusM = null;
            double? widthM = null;
            double? kFactor = null;
            string? sketchName = null;
            string? componentPath = null;

            // A value that TryReadDouble rejects leaves its field null, so a later alias can still
            // fill it; if none does, the field is reported as missing.
            foreach (var property in document.RootElement.EnumerateObject())
            {
                var name = property.Name;

                if (thicknessM is null && ThicknessMmAliases.Contains(name))
                {
                    if (JsonScalarReader.TryReadDouble(property.Value, out var thicknessMm))
                        thicknessM = UnitConvert.MmToMeters(thicknessMm);
                }
                else if (thicknessM is null && ThicknessMetersAliases.Contains(name))
                {
                    if (JsonScalarReader.TryReadDouble(property.Value, out var v))
                        thicknessM = v;
                }
                else if (bendRadiusM is null && BendRadiusMmAliases.Contains(name))
                {
                    if (JsonScalarReader.TryReadDouble(property.Value, out var radiusMm))
                        bendRadiusM = UnitConvert.MmToMeters(radiusMm);
                }
                else if (bendRadiusM is null && BendRadiusMetersAliases.Contains(name))
                {
                    if (JsonScalarReader.TryReadDouble(property.Value, out var v))
                        bendRadiusM = v;
                }
                else if (FlangeLengthKeysThatMeanTheWrongThing.Contains(name))
                {
                    // Returning from inside the loop means this refusal comes before any
                    // missing-field error, whatever keys follow it.
                    return (null, OperationResult.ValidationFailed(
                        $"'{name}' is not an argument of create_sheet_metal_base_flange, and it " +
                        "is refused rather than guessed at because the obvious guess is wrong. The bent " +
                        "cross-section comes from the SKETCH, so the flange lengths are the sketch's own " +
                        "legs. The only length this tool takes is 'widthMm' — how wide the part is ACROSS the " +
                        "bend. Sketch an open profile whose legs are the flange lengths, then pass widthMm for " +
                        "the width."));
                }
                else if (widthM is null && WidthMmAliases.Contains(name))
                {
                    if (JsonScalarReader.TryReadDouble(property.Value, out var widthMm))
                        widthM = UnitConvert.MmToMeters(widthMm);
                }
                else if (widthM is null && WidthMetersAliases.Contains(name))
                {
                    if (JsonScalarReader.TryReadDouble(property.Value, out var v))
                        widthM = v;
                }
                else if (kFactor is null && KFactorAliases.Contains(name))
                {
                    if (JsonScalarReader.TryReadDouble(property.Value, out var v))
                        kFactor = v;
                }
                else if (sketchName is null && SketchNameAliases.Contains(name))
                {
                    // A blank name counts as absent and leaves SketchName null, so the executor
                    // resolves the sketch itself.
                    if (JsonScalarReader.TryReadIdentifier(property.Value, out var v) &&
                        !string.IsNullOrWhiteSpace(v))
                        sketchName = v;
                }
                else if (componentPath is null && ComponentPathReader.IsKey(name))
                {
                    // The read result is kept as it is; if it is null, a later component-path key
                    // can still fill the field.
                    componentPath = ComponentPathReader.Read(property.Value);
                }
            }

            if (thicknessM is null)
                return (null, OperationResult.ValidationFailed(
                    "create_sheet_metal_base_flange requires thicknessMm — the material thickness in MILLIMETRES (e.g. thicknessMm=2 for 2 mm sheet). This field is missing from the tool call."));

            if (bendRadiusM is null)
                return (null, OperationResult.ValidationFailed(
                    "create_sheet_metal_base_flange requires bendRadiusMm — the inside bend radius in MILLIMETRES " +
                    "(e.g. bendRadiusMm=2). It is not derived from thickness because the press brake decides it, " +
                    "so it is asked for rather than guessed."));

            return (new SheetMetalBaseFlangeSpec
            {
                ThicknessMeters = thicknessM.Value,
                BendRadiusMeters = bendRadiusM.Value,
                WidthMeters = widthM,
                KFactor = kFactor,
                SketchName = sketchName,
                ComponentPath = componentPath,
            }, null);
        }
    }
}
