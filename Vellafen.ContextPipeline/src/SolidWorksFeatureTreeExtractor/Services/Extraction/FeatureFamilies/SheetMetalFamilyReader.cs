using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction.FeatureFamilies;

/// <summary>
/// Sheet-metal feature family: the bend angle, and for the definition-read
/// types also the thickness, bend radius, K-factor and bend allowance.
/// </summary>
internal sealed class SheetMetalFamilyReader : IFeatureFamilyReader
{
    private const string FamilyMarker = "SheetMetal";

    /// <summary>
    /// Index passed to GetDimension2 when reading a displayed dimension.
    /// </summary>
    private const int OnlyDimension = 0;

    /// <summary>Parameter type that marks an angular dimension.</summary>
    private const int AngularParameter = 2;

    /// <summary>
    /// Records the family, then reads either the definition or the displayed
    /// bend angle, depending on the feature type.
    /// </summary>
    public void Read(IFeature feat, FeatureTreeNode node, FeatureReferences references)
        => ComReadGuard.Run(node, FamilyMarker, () =>
        {
            node.Properties["featureFamily"] = FamilyMarker;
            // A null type name is matched as an empty string, which is not in the set, so it takes
            // the displayed-angle path.
            if (DefinitionReadKeepsFlatPatternCurrent.Contains(node.TypeName ?? string.Empty))
            {
                // The definition path returns here and never falls through to the
                // displayed-dimension scan.
                ReadDefinition(feat, node);
                return;
            }
            ReadDisplayedBendAngle(feat, node);
        });

    /// <summary>
    /// Feature types whose values are read from the definition; every other
    /// type reports its displayed bend angle.
    /// </summary>
    private static readonly IReadOnlySet<string> DefinitionReadKeepsFlatPatternCurrent =
        new HashSet<string>(StringComparer.Ordinal) { "SheetMetal", "SolidToSheetMetal", "OneBend", "UiBend" }.ToReadOnlySet();

    /// <summary>
    /// Records the first angular displayed dimension on the feature.
    /// </summary>
    private static void ReadDisplayedBendAngle(IFeature feat, FeatureTreeNode node)
    {
        // Dimensions are walked in feature order and each one fetched is handed to the release
        // scope.
        var display = ComReleaseScope.Own(feat.GetFirstDisplayDimension()) as IDisplayDimension;
        while (display is not null)
        {
            // The first angular dimension wins; linear ones are skipped, and a feature with none
            // records no angle.
            if (AngularValue(display) is { } radians)
            {
                RecordAngle(node, radians);
                return;
            }
            // The next dimension is asked from the current one, so the current one must still be
            // alive at this call.
            display = ComReleaseScope.Own(feat.GetNextDisplayDimension(display)) as IDisplayDimension;
        }
    }

    /// <summary>
    /// The dimension's system value when it is angular, otherwise null.
    /// </summary>
    private static double? AngularValue(IDisplayDimension display)
    {
        var dimension = ComReleaseScope.Own(display.GetDimension2(OnlyDimension));
        // A missing dimension compares as null, which differs from AngularParameter, so it also
        // yields null.
        return dimension?.GetType() != AngularParameter ? null : dimension.SystemValue;
    }

    /// <summary>
    /// Records the angle in radians and in degrees.
    /// </summary>
    private static void RecordAngle(FeatureTreeNode node, double radians)
    {
        node.Properties["sheetMetalAngleRadians"] = radians;
        node.Properties["sheetMetalAngleDegrees"] = UnitConvert.RadiansToDegrees(radians);
    }

    /// <summary>
    /// Reads thickness, bend radius, angle, K-factor and bend allowance from
    /// the feature definition. Each read that answers null is skipped.
    /// </summary>
    private static void ReadDefinition(IFeature feat, FeatureTreeNode node)
    {
        // A null definition leaves only the family marker on the node.
        if (ComReleaseScope.Own(feat.GetDefinition()) is not { } def) return;

        if (ComInteropHelpers.SafeGetPropertyDouble(def, "Thickness") is { } thickness)
            node.Properties["sheetMetalThickness"] = thickness;
        if (ComInteropHelpers.SafeGetPropertyDouble(def, "BendRadius") is { } bendRadius)
            node.Properties["sheetMetalBendRadius"] = bendRadius;

        // BendAngle is tried first; Angle is read only when BendAngle answers null.
        if ((ComInteropHelpers.SafeGetPropertyDouble(def, "BendAngle") ??
            ComInteropHelpers.SafeGetPropertyDouble(def, "Angle")) is { } angle)
        {
            // Both keys come from one value, for example 1.5708 radians also stores about 90
            // degrees.
            RecordAngle(node, angle);
        }

        // Neutral-layer offset as a fraction of thickness, kept only strictly
        // inside (0, 1).
        if (ComInteropHelpers.SafeGetPropertyDouble(def, "KFactor") is { } kFactor &&
            kFactor is > 0.0 and < 1.0)
        {
            // The bounds are exclusive, so 0.0 and 1.0 are dropped along with out-of-range values.
            node.Properties["sheetMetalKFactor"] = kFactor;
        }

        // The bend allowance type travels together with its name.
        if (ComInteropHelpers.SafeInvokeInt(def, "BendAllowanceType") is { } allowanceType)
        {
            // The name is stored only beside a read type, so the two keys are always present
            // together or both absent.
            node.Properties["sheetMetalBendAllowanceType"] = allowanceType;
            node.Properties["sheetMetalBendAllowanceTypeName"] =
                FeatureParameterExtractor.GetBendAllowanceTypeName(allowanceType);
        }
        if (ComInteropHelpers.SafeGetPropertyDouble(def, "BendAllowance") is { } bendAllowance)
            node.Properties["sheetMetalBendAllowance"] = bendAllowance;

        // This is the last read, so the early return skips nothing else.
        if (ComInteropHelpers.SafeInvokeBool(def, "UseDefaultBendRadius") is not { } useDefault) return;
        node.Properties["sheetMetalUsesDefaultBendRadius"] = useDefault;
    }
}
