/*
 * Parses a mirror_component tool call into a spec. The spec holds the components to mirror, the
 * plane, the orientation of the copies and the suffix for opposite-hand versions; otherwise the
 * method returns a validation error. Component names may come under any component-path key or the
 * plural keys, singly or as a list. Orientation defaults to Mirrored and is refused when it is
 * given but unrecognized.
 */
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.MirrorComponent;

/// <summary>Turns a <c>mirror_component</c> tool call into a <see cref="MirrorComponentSpec"/>.</summary>
public static class MirrorComponentInputNormalizer
{
    /// <summary>
    /// The suffix applied when the call gives neither 'suffix' nor 'oppositeHandSuffix'.
    /// </summary>
    public const string DefaultSuffix = "_mirror";

    // Accepted spellings of each orientation, in canonical form.
    private static readonly IReadOnlyDictionary<string, MirrorComponentOrientation> Orientations =
        new Dictionary<string, MirrorComponentOrientation>
        {
            ["mirrored"] = MirrorComponentOrientation.Mirrored,
            ["rotatex"] = MirrorComponentOrientation.RotateX,
            ["rotatey"] = MirrorComponentOrientation.RotateY,
            ["rotatexy"] = MirrorComponentOrientation.RotateXY,
        };

    // Keys the source components may arrive under.
    private static readonly string[] ComponentKeys =
        ComponentPathReader.Keys.Concat(new[] { "componentPaths", "components" }).ToArray();

    public static (MirrorComponentSpec? Spec, IOperationResult? Error) Parse(string inputJson)
    {
        if (!ToolInputDocument.TryParseElement(inputJson, "mirror_component", out var root, out var failure))
            return (null, failure);

        var components = ToolInputFields.Texts(root, ComponentKeys);
        var plane = ToolInputFields.Text(root, "mirrorPlaneName", "mirrorPlane", "plane", "planeName");
        // An empty component list and a missing plane share one error message that names both
        // required fields.
        if (components.Count == 0 || plane is null)
        {
            return (null, OperationResult.ValidationFailed(
                "mirror_component needs 'componentPaths' (instance names from list_components) and 'mirrorPlaneName'."));
        }

        MirrorComponentOrientation orientation = MirrorComponentOrientation.Mirrored;
        if (ToolInputFields.Text(root, "orientation") is { } orientationText)
        {
            if (ToolInputFields.Choice(root, Orientations, "orientation") is not { } chosen)
            {
                return (null, OperationResult.ValidationFailed(
                    $"mirror_component orientation '{orientationText}' is not one of mirrored, rotateX, rotateY, rotateXY."));
            }
            orientation = chosen;
        }

        return (new MirrorComponentSpec
        {
            ComponentPaths = components,
            MirrorPlaneName = plane,
            Opposite = ToolInputFields.Flag(root, "opposite", "oppositeHand") ?? false,
            Orientation = orientation,
            OppositeHandSuffix = ToolInputFields.Text(root, "suffix", "oppositeHandSuffix") ?? DefaultSuffix,
        }, null);
    }
}
