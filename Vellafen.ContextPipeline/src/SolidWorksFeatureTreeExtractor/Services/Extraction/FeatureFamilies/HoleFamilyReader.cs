using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Operations.HoleWizard;
using SolidWorks.Interop.sldworks;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction.FeatureFamilies;

/// <summary>
/// A hole is not one thing on the way in, so it is not one thing here.
///
/// <para>
/// A <c>WizardHoleFeatureData2</c> definition answers through its callout: fastener
/// standard, type, size, counterbore, countersink and tap. Any other definition, such
/// as a <c>SimpleHoleFeatureData2</c>, is asked only for plain depth, diameter and
/// end condition.
/// </para>
/// </summary>
internal sealed class HoleFamilyReader : IFeatureFamilyReader
{
    private const string FamilyMarker = "Hole";

    public void Read(IFeature feature, FeatureTreeNode node, FeatureReferences references)
        => ComReadGuard.Run(node, FamilyMarker, () => ReadDefinition(feature, node));

    private static void ReadDefinition(IFeature feature, FeatureTreeNode node)
    {
        var def = ComReleaseScope.Own(feature.GetDefinition());
        if (def is null)
            return;

        // A wizard hole takes its whole answer from the callout and skips the plain depth,
        // diameter and end-condition reads below.
        if (def is IWizardHoleFeatureData2 wizard)
        {
            ApplyCallout(node, WizardHoleCalloutReader.Read(wizard));
            return;
        }

        // The method spelling first, the property spelling after.
        var depth = ComInteropHelpers.SafeInvokeDouble(def, "GetDepth")
             ?? ComInteropHelpers.SafeGetPropertyDouble(def, "Depth");
        // A value read as nothing leaves the key absent rather than writing zero.
        if (depth.HasValue)
            node.Properties["holeDepth"] = depth.Value;

        var diameter = ComInteropHelpers.SafeGetPropertyDouble(def, "HoleDiameter")
             ?? ComInteropHelpers.SafeGetPropertyDouble(def, "Diameter");
        if (diameter.HasValue)
            node.Properties["holeDiameter"] = diameter.Value;

        // A simple hole answers its end condition as Type; any other definition is
        // asked by the method spelling, then by the plain name.
        var end = def is ISimpleHoleFeatureData2
            ? ComInteropHelpers.SafeInvokeInt(def, "Type")
            : ComInteropHelpers.SafeInvokeInt(def, "GetEndCondition")
              ?? ComInteropHelpers.SafeInvokeInt(def, "EndCondition");
        if (end.HasValue)
            ApplyEndCondition(node, end.Value);
    }

    /// <summary>
    /// A read that returned nothing leaves its key unset: a counterbore is a real
    /// thing that a plain hole does not have, and naming it <c>0</c> would say so.
    /// </summary>
    internal static void ApplyCallout(FeatureTreeNode node, WizardHoleCallout callout)
    {
        // kind and threaded are always recorded; the scalars are read against them.
        node.Properties["holeKind"] = callout.Kind;
        node.Properties["holeThreaded"] = callout.Threaded;

        // Set drops nulls and empty strings, so an absent callout field never overwrites or
        // creates a key.
        Set(node, "holeWizardType", callout.TypeCode);

        Set(node, "holeStandard", callout.Standard);
        Set(node, "holeStandardCode", callout.StandardCode);
        Set(node, "holeFastenerType", callout.FastenerType);
        Set(node, "holeFastenerTypeCode", callout.FastenerTypeCode);
        Set(node, "holeSize", callout.Size);

        Set(node, "holeDiameter", callout.DiameterMeters);
        Set(node, "holeDepth", callout.DepthMeters);

        Set(node, "holeCounterBoreDiameter", callout.CounterBoreDiameterMeters);
        Set(node, "holeCounterBoreDepth", callout.CounterBoreDepthMeters);
        Set(node, "holeCounterSinkDiameter", callout.CounterSinkDiameterMeters);
        Set(node, "holeCounterSinkAngle", callout.CounterSinkAngleRadians);

        Set(node, "holeTapType", callout.TapTypeCode);
        Set(node, "holeThreadDiameter", callout.ThreadDiameterMeters);
        Set(node, "holeThreadDepth", callout.ThreadDepthMeters);
        Set(node, "holeThreadClass", callout.ThreadClass);

        Set(node, "holeInstanceCount", callout.InstanceCount);

        // The end condition is written last, together with its name, so both keys are always
        // present or absent as a pair.
        if (callout.EndCondition.HasValue)
            ApplyEndCondition(node, callout.EndCondition.Value);
    }

    private static void ApplyEndCondition(FeatureTreeNode node, int endCondition)
    {
        node.Properties["endCondition"] = endCondition;
        node.Properties["endConditionName"] = SwEndCondition.Name(endCondition);
    }

    /// <summary>
    /// Only null and the zero-length string are skipped; zero numbers and false flags are still
    /// recorded.
    /// </summary>
    private static void Set(FeatureTreeNode node, string key, object? value)
    {
        if (value is null)
            return;
        if (value is string text && text.Length == 0)
            return;
        node.Properties[key] = value;
    }
}
