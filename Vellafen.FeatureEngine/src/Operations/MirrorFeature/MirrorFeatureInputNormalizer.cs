/*
 * Parses a create_mirror_feature call into a spec holding the plane, one or more seed names, the
 * geometry-pattern and body flags and an optional component path. It refuses calls that lack a
 * plane or any seed name.
 */
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.MirrorFeature;

/// <summary>Turns a <c>create_mirror_feature</c> tool call into a <see cref="MirrorFeatureSpec"/>.</summary>
public static class MirrorFeatureInputNormalizer
{
    public static (MirrorFeatureSpec? Spec, IOperationResult? Error) Parse(string inputJson)
    {
        if (!ToolInputDocument.TryParseElement(inputJson, "create_mirror_feature", out var root, out var failure))
            return (null, failure);

        var plane = ToolInputFields.Text(root, "mirrorPlaneName", "mirrorPlane", "planeName", "plane");
        // A single name or an array of names; the feature keys are also accepted singular.
        var features = ToolInputFields.Texts(root, "featureNames", "featureName", "features", "bodyNames");
        // Missing inputs are reported as a failed precondition with a retry hint, so a blank plane
        // is refused here as well as a missing one.
        if (string.IsNullOrWhiteSpace(plane) || features.Count == 0)
        {
            return (null, OperationResult.PreconditionFailed(
                "create_mirror_feature needs 'mirrorPlaneName' and at least one name in 'featureNames'.",
                "Read the names from list_features (or list_bodies with mirrorBodies=true) and retry."));
        }

        return (new MirrorFeatureSpec
        {
            MirrorPlaneName = plane!,
            FeatureNames = features,
            GeometryPattern = ToolInputFields.Flag(root, "geometryPattern") ?? false,
            MirrorBodies = ToolInputFields.Flag(root, "mirrorBodies") ?? false,
            ComponentPath = ToolInputFields.Text(root, ComponentPathReader.Keys.ToArray()) ?? "",
        }, null);
    }
}
