/*
 * Reads a loft definition's profile and guide-curve counts, its boolean flags, its tangency
 * settings and its guide-curve influence into the node's property bag, probing each member by
 * name. Each probe yields a nullable value, and a key is written only when a value came back, so
 * an unanswered member leaves its key absent rather than set to a default.
 */
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using SolidWorks.Interop.sldworks;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction.FeatureFamilies;

/// <summary>
/// The properties of a loft read off the feature tree
///
/// <para>
/// A loft is read for its profile and guide-curve counts, the boolean policies that
/// shape the result, and its start and end tangency settings.
/// </para>
/// </summary>
internal sealed class LoftFamilyReader : FeatureDefinitionFamilyReader
{
    protected override string FamilyMarker => "Loft";

    protected override void ReadDefinition(
        object defObj, IFeature feat, FeatureTreeNode node, FeatureReferences references)
    {
        // Counts are read through Get-prefixed methods, while the flags and tangency settings are
        // read under their bare member names.
        var profileCount = ComInteropHelpers.SafeInvokeInt(defObj, "GetProfileCount");
        if (profileCount.HasValue)
            node.Properties["loftProfileCount"] = profileCount.Value;

        var guideCurveCount = ComInteropHelpers.SafeInvokeInt(defObj, "GetGuideCurvesCount");
        if (guideCurveCount.HasValue)
            node.Properties["loftGuideCurveCount"] = guideCurveCount.Value;

        // The key names differ from the member names: Close is stored as loftClosed and Merge as
        // loftMergeResult.
        var closed = ComInteropHelpers.SafeInvokeBool(defObj, "Close");
        if (closed.HasValue)
            node.Properties["loftClosed"] = closed.Value;

        var merge = ComInteropHelpers.SafeInvokeBool(defObj, "Merge");
        if (merge.HasValue)
            node.Properties["loftMergeResult"] = merge.Value;

        var thinFeature = ComInteropHelpers.SafeInvokeBool(defObj, "IsThinFeature");
        if (thinFeature.HasValue)
            node.Properties["loftThinFeature"] = thinFeature.Value;

        var isBoss = ComInteropHelpers.SafeInvokeBool(defObj, "IsBossFeature");
        if (isBoss.HasValue)
            node.Properties["loftIsBoss"] = isBoss.Value;

        // Tangency types are stored as raw integer codes with no name lookup, unlike the end
        // condition in the hole reader.
        var startTangencyType = ComInteropHelpers.SafeInvokeInt(defObj, "StartTangencyType");
        if (startTangencyType.HasValue)
            node.Properties["loftStartTangencyType"] = startTangencyType.Value;

        var endTangencyType = ComInteropHelpers.SafeInvokeInt(defObj, "EndTangencyType");
        if (endTangencyType.HasValue)
            node.Properties["loftEndTangencyType"] = endTangencyType.Value;

        // Tangent lengths are probed separately from the type codes, so a length can be recorded
        // without its type, or the reverse.
        var startTangentLength = ComInteropHelpers.SafeInvokeDouble(defObj, "StartTangentLength");
        if (startTangentLength.HasValue)
            node.Properties["loftStartTangentLength"] = startTangentLength.Value;

        var endTangentLength = ComInteropHelpers.SafeInvokeDouble(defObj, "EndTangentLength");
        if (endTangentLength.HasValue)
            node.Properties["loftEndTangentLength"] = endTangentLength.Value;

        var guideCurveInfluence = ComInteropHelpers.SafeInvokeInt(defObj, "GuideCurveInfluence");
        if (guideCurveInfluence.HasValue)
            node.Properties["loftGuideCurveInfluence"] = guideCurveInfluence.Value;
    }
}
