/*
 * Dispatches a pattern definition by the interface it implements to one variant reader. That
 * reader writes patternType and the variant's datum keys into the node's properties, and then seed
 * and referenced features are emitted whatever the variant. A definition that matches none of the
 * six interfaces gets no patternType and only the seed emission. Variants share keys where the
 * meaning lines up: the curve-driven reader writes patternD1TotalInstances and patternEqualSpacing
 * like the linear and circular readers, and the table and fill readers both write patternCount.
 * Each probed value is written only when its probe returns one.
 */
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using SolidWorks.Interop.sldworks;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction.FeatureFamilies;

/// <summary>
/// The datum properties of a pattern read off the feature tree, keyed by variant
///
/// <para>
/// A pattern's definition interface is chosen by the kind of pattern it is, and each
/// exposes a different table of datum parameters; this reader discriminates among the
/// six definition kinds (Circular, Linear, CurveDriven, SketchDriven, TableDriven, Fill)
/// and emits the matching <c>pattern*</c> / <c>patternD1*</c> / <c>patternD2*</c> keys,
/// followed by the seed and referenced features.
/// </para>
/// </summary>
internal sealed class PatternFamilyReader : FeatureDefinitionFamilyReader
{
    protected override string FamilyMarker => "Pattern";

    protected override void ReadDefinition(
        object defObj, IFeature feat, FeatureTreeNode node, FeatureReferences references)
    {
        // The first matching case wins, so case order matters only for an object that implements
        // more than one of these interfaces.
        switch (defObj)
        {
            case ICircularPatternFeatureData circularDef:
                ReadCircular(circularDef, node);
                break;

            case ILinearPatternFeatureData linearDef:
                ReadLinear(linearDef, node);
                break;

            case ICurveDrivenPatternFeatureData curveDef:
                ReadCurveDriven(curveDef, node);
                break;

            case ISketchPatternFeatureData sketchDef:
                ReadSketchDriven(sketchDef, node);
                break;

            case ITablePatternFeatureData tableDef:
                ReadTableDriven(tableDef, node);
                break;

            case IFillPatternFeatureData fillDef:
                ReadFill(fillDef, node);
                break;
        }

        // Runs after the switch for every definition, including one that matched no case.
        EmitSeedFeatures(
            defObj, feat, node, references,
            "patternSeedFeatures", "patternReferencedFeatures");
    }

    private static void ReadCircular(ICircularPatternFeatureData defObj, FeatureTreeNode node)
    {
        node.Properties["patternType"] = "Circular";

        var totalInstances = ComInteropHelpers.SafeInvokeInt(defObj, "TotalInstances");
        if (totalInstances.HasValue)
            node.Properties["patternTotalInstances"] = totalInstances.Value;

        var spacing = ComInteropHelpers.SafeGetPropertyDouble(defObj, "Spacing");
        // Circular Spacing is stored under a key that names radians, whereas linear D1Spacing is
        // stored under a key with no unit.
        if (spacing.HasValue)
            node.Properties["patternAngleSpacingRadians"] = spacing.Value;

        var equalSpacing = ComInteropHelpers.SafeInvokeBool(defObj, "EqualSpacing");
        if (equalSpacing.HasValue)
            node.Properties["patternEqualSpacing"] = equalSpacing.Value;

        var reverseDirection = ComInteropHelpers.SafeInvokeBool(defObj, "ReverseDirection");
        if (reverseDirection.HasValue)
            node.Properties["patternReverseDirection"] = reverseDirection.Value;

        ReadSeedFeatureCount(defObj, node);
    }

    private static void ReadLinear(ILinearPatternFeatureData defObj, FeatureTreeNode node)
    {
        node.Properties["patternType"] = "Linear";

        var d1TotalInstances = ComInteropHelpers.SafeInvokeInt(defObj, "D1TotalInstances");
        if (d1TotalInstances.HasValue)
            node.Properties["patternD1TotalInstances"] = d1TotalInstances.Value;

        var d1Spacing = ComInteropHelpers.SafeGetPropertyDouble(defObj, "D1Spacing");
        if (d1Spacing.HasValue)
            node.Properties["patternD1Spacing"] = d1Spacing.Value;

        var d1ReverseDirection = ComInteropHelpers.SafeInvokeBool(defObj, "D1ReverseDirection");
        if (d1ReverseDirection.HasValue)
            node.Properties["patternD1ReverseDirection"] = d1ReverseDirection.Value;

        var d2TotalInstances = ComInteropHelpers.SafeInvokeInt(defObj, "D2TotalInstances");
        // The second direction is recorded only for a count above 1. With D2TotalInstances = 1, no
        // patternD2 key appears and D2Spacing and D2ReverseDirection are not even probed; with 3,
        // all three keys may appear.
        if (d2TotalInstances.HasValue && d2TotalInstances.Value > 1)
        {
            node.Properties["patternD2TotalInstances"] = d2TotalInstances.Value;

            var d2Spacing = ComInteropHelpers.SafeGetPropertyDouble(defObj, "D2Spacing");
            if (d2Spacing.HasValue)
                node.Properties["patternD2Spacing"] = d2Spacing.Value;

            var d2ReverseDirection = ComInteropHelpers.SafeInvokeBool(defObj, "D2ReverseDirection");
            if (d2ReverseDirection.HasValue)
                node.Properties["patternD2ReverseDirection"] = d2ReverseDirection.Value;
        }

        ReadSeedFeatureCount(defObj, node);
    }

    private static void ReadCurveDriven(ICurveDrivenPatternFeatureData defObj, FeatureTreeNode node)
    {
        node.Properties["patternType"] = "CurveDriven";

        var d1Instances = ComInteropHelpers.SafeInvokeInt(defObj, "D1InstanceCount");
        if (d1Instances.HasValue)
            node.Properties["patternD1TotalInstances"] = d1Instances.Value;

        var d1Spacing = ComInteropHelpers.SafeGetPropertyDouble(defObj, "D1Spacing");
        if (d1Spacing.HasValue)
            node.Properties["patternD1Spacing"] = d1Spacing.Value;

        var d1EqualSpaced = ComInteropHelpers.SafeInvokeBool(defObj, "D1IsEqualSpaced");
        // Stored under the shared patternEqualSpacing key rather than a D1 key, so it lines up
        // with the circular reader's flag.
        if (d1EqualSpaced.HasValue)
            node.Properties["patternEqualSpacing"] = d1EqualSpaced.Value;

        var d2Instances = ComInteropHelpers.SafeInvokeInt(defObj, "D2InstanceCount");
        // Same gate as the linear reader, a D2 count above 1, but only D2 spacing is read here; no
        // D2 reverse flag is probed.
        if (d2Instances.HasValue && d2Instances.Value > 1)
        {
            node.Properties["patternD2TotalInstances"] = d2Instances.Value;

            var d2Spacing = ComInteropHelpers.SafeGetPropertyDouble(defObj, "D2Spacing");
            if (d2Spacing.HasValue)
                node.Properties["patternD2Spacing"] = d2Spacing.Value;
        }

        ReadSeedFeatureCount(defObj, node);
    }

    private static void ReadSketchDriven(ISketchPatternFeatureData defObj, FeatureTreeNode node)
    {
        // Only the type and the seed count are recorded; no datum parameters are read for a
        // sketch-driven pattern.
        node.Properties["patternType"] = "SketchDriven";
        ReadSeedFeatureCount(defObj, node);
    }

    private static void ReadTableDriven(ITablePatternFeatureData defObj, FeatureTreeNode node)
    {
        node.Properties["patternType"] = "TableDriven";

        var pointCount = ComInteropHelpers.SafeInvokeInt(defObj, "GetPointCount");
        // The point count goes to patternCount, the same key the fill reader uses for its instance
        // count.
        if (pointCount.HasValue)
            node.Properties["patternCount"] = pointCount.Value;

        ReadSeedFeatureCount(defObj, node);
    }

    /// <summary>
    /// Unlike the other five variant readers, this one does not call ReadSeedFeatureCount, so a
    /// fill pattern gets no patternSeedFeatureCount key.
    /// </summary>
    private static void ReadFill(IFillPatternFeatureData defObj, FeatureTreeNode node)
    {
        node.Properties["patternType"] = "Fill";

        var noOfInstances = ComInteropHelpers.SafeInvokeInt(defObj, "NoOfInstances");
        if (noOfInstances.HasValue)
            node.Properties["patternCount"] = noOfInstances.Value;

        var loopSpacing = ComInteropHelpers.SafeGetPropertyDouble(defObj, "LoopSpacing");
        if (loopSpacing.HasValue)
            node.Properties["patternSpacing"] = loopSpacing.Value;
    }

    /// <summary>
    /// Shared by five variants. It writes patternSeedFeatureCount only when GetPatternFeatureCount
    /// returns a value; the mirror reader stores that same member as mirrorSeedFeatureCount.
    /// </summary>
    private static void ReadSeedFeatureCount(object defObj, FeatureTreeNode node)
    {
        var patternFeatureCount = ComInteropHelpers.SafeInvokeInt(defObj, "GetPatternFeatureCount");
        if (patternFeatureCount.HasValue)
            node.Properties["patternSeedFeatureCount"] = patternFeatureCount.Value;
    }
}
