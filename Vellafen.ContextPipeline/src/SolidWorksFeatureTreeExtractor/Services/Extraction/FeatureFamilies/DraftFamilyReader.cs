/*
 * Records a draft's angle, type code and reverse flag as loose node properties, under the
 * base-class guards that fetch the definition. Each key is written only when its late-bound read
 * returns a value, so a failed read leaves that key absent rather than null.
 */
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction.FeatureFamilies;

/// <summary>Reads a draft's single angle, type and reverse flag.</summary>
internal sealed class DraftFamilyReader : FeatureDefinitionFamilyReader
{
    protected override string FamilyMarker => "Draft";

    protected override void ReadDefinition(object defObj, SolidWorks.Interop.sldworks.IFeature feat, FeatureTreeNode node, FeatureReferences references)
    {
        var angle = ComInteropHelpers.SafeGetPropertyDouble(defObj, "Angle");
        if (angle.HasValue)
        {
            // The angle is stored twice, as radians and as degrees, so consumers need no
            // conversion.
            node.Properties["draftAngleRadians"] = angle.Value;
            node.Properties["draftAngleDegrees"] = UnitConvert.RadiansToDegrees(angle.Value);
        }

        var draftType = ComInteropHelpers.SafeInvokeInt(defObj, "Type");
        if (draftType.HasValue)
        {
            node.Properties["draftType"] = draftType.Value;
            node.Properties["draftTypeName"] = GetDraftTypeName(draftType.Value);
        }

        var reverse = ComInteropHelpers.SafeInvokeBool(defObj, "ReverseDirection");
        if (reverse.HasValue)
        {
            node.Properties["draftReverseDirection"] = reverse.Value;
        }
    }

    /// <summary>
    /// Only codes 0, 1 and 3 have names. Any other code, 2 included, becomes "Unknown(n)".
    /// </summary>
    private static string GetDraftTypeName(int type) => type switch
    {
        0 => "NeutralPlane",
        1 => "PartingLine",
        3 => "StepDraft",
        _ => $"Unknown({type})"
    };
}
