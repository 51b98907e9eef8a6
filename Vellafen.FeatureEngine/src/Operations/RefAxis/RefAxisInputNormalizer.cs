/*
 * Turns loosely keyed create_reference_axis JSON into a RefAxisSpec or a failure result. It walks
 * the top-level properties once and gives each value to the first alias set its key matches. It
 * then resolves the axis type through an alias map and checks that reference1 is present, and also
 * reference2 for twoPlanes or twoPoints. The executor checks the same references again before
 * selecting anything.
 */
using System.Text.Json;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.RefAxis;

/// <summary>
/// Normalizes fuzzy create_reference_axis input into a canonical RefAxisSpec.
/// Accepts multiple key aliases and defaults the axis type when it is absent.
/// </summary>
public static class RefAxisInputNormalizer
{
    public static (RefAxisSpec? Spec, OperationResult? Error) Parse(string inputJson)
    {
        // Blank input fails before any JSON parsing, and the message names the required and
        // optional keys.
        if (string.IsNullOrWhiteSpace(inputJson))
            return (null, OperationResult.ValidationFailed(
                "create_reference_axis received empty input. Required: reference1. " +
                "Optional: axisType (default 'cylinder'), reference2, componentPath."));

        if (!ToolInputDocument.TryParse(inputJson, "create_reference_axis", out var doc, out var parseError))
            return (null, parseError);

        // The parsed document is disposed once the spec is built; only strings read out of it
        // reach the result.
        using (doc)
        {
            var root = doc.RootElement;

            string? axisTypeRaw = null;
            string? reference1 = null;
            string? reference2 = null;
            string? componentPath = null;

            foreach (var prop in root.EnumerateObject())
            {
                var key = prop.Name;

                // For each field, the first matching key wins: once the field is set, a later
                // alias such as 'reference' after 'ref1' falls through the else-if chain and is
                // ignored.
                if (axisTypeRaw is null && AxisTypeKeys.Contains(key))
                    axisTypeRaw = JsonScalarReader.ReadString(prop.Value)?.Trim();
                else if (reference1 is null && Reference1Keys.Contains(key))
                {
                    // A blank reference value is skipped rather than stored, so a later alias key
                    // can still supply reference1.
                    var v = JsonScalarReader.ReadString(prop.Value);
                    if (!string.IsNullOrWhiteSpace(v)) reference1 = v.Trim();
                }
                else if (reference2 is null && Reference2Keys.Contains(key))
                {
                    var v = JsonScalarReader.ReadString(prop.Value);
                    if (!string.IsNullOrWhiteSpace(v)) reference2 = v.Trim();
                }
                else if (componentPath is null && ComponentPathReader.IsKey(key))
                    componentPath = ComponentPathReader.Read(prop.Value);
            }

            // Resolve axis type: absent → 'cylinder'; unmapped values are lower-cased.
            var resolvedAxisType = "cylinder";
            // Example: 'plane_intersection' maps to twoPlanes, while 'Radial' is not in the map
            // and becomes 'radial', which the executor then rejects as an unknown axisType.
            if (!string.IsNullOrWhiteSpace(axisTypeRaw))
            {
                resolvedAxisType = AxisTypeMap.TryGetValue(axisTypeRaw.Trim(), out var mapped)
                    ? mapped
                    : axisTypeRaw.Trim().ToLowerInvariant();
            }

            // reference1 is required.
            if (string.IsNullOrWhiteSpace(reference1))
                return (null, OperationResult.PreconditionFailed(
                    "create_reference_axis requires 'reference1' — the primary reference entity. " +
                    "For 'cylinder': cylindrical face PID from get_selection(). " +
                    "For 'twoPlanes': first plane name (e.g. 'Front Plane'). " +
                    "For 'edge': edge PID or named edge. " +
                    "For 'twoPoints': first vertex PID.",
                    "Provide reference1 as the primary entity."));

            // twoPlanes and twoPoints require reference2.
            if (resolvedAxisType is "twoPlanes" or "twoPoints")
            {
                // The check uses the resolved type, so an alias such as 'points' also demands
                // reference2.
                if (string.IsNullOrWhiteSpace(reference2))
                    return (null, OperationResult.PreconditionFailed(
                        $"create_reference_axis with axisType='{resolvedAxisType}' requires 'reference2'. " +
                        (resolvedAxisType == "twoPlanes"
                            ? "Provide the second plane name, e.g. reference2='Right Plane'."
                            : "Provide the second vertex PID from get_selection()."),
                        "Provide reference2."));
            }

            // Reference1 is non-blank here because of the check above; a missing reference2
            // becomes an empty string, the same as the spec's default for single-reference modes.
            return (new RefAxisSpec
            {
                AxisType = resolvedAxisType,
                Reference1 = reference1!,
                Reference2 = reference2 ?? "",
                ComponentPath = componentPath
            }, null);
        }
    }

    /// <summary>
    /// All key sets and the type map compare case-insensitively, so 'AxisType' and 'AXISTYPE' both
    /// match.
    /// </summary>
    private static readonly HashSet<string> AxisTypeKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "axisType", "axis_type", "axistype", "type", "mode", "method",
        "creationType", "creation_type"
    };

    /// <summary>
    /// Generic keys such as 'face', 'edge' and 'axis' all fill reference1 whatever the axis type,
    /// and the executor decides how to select the value.
    /// </summary>
    private static readonly HashSet<string> Reference1Keys = new(StringComparer.OrdinalIgnoreCase)
    {
        "reference1", "reference_1", "ref1", "reference", "ref",
        "source", "entity", "facePid", "face_pid", "edgePid", "edge_pid",
        "face", "edge", "axis"
    };

    /// <summary>
    /// A key that is in none of these sets, such as 'secondPoint', matches no branch and is
    /// dropped.
    /// </summary>
    private static readonly HashSet<string> Reference2Keys = new(StringComparer.OrdinalIgnoreCase)
    {
        "reference2", "reference_2", "ref2",
        "secondPlane", "second_plane", "otherPlane", "other_plane",
        "secondRef", "second_ref"
    };

    /// <summary>
    /// Every alias maps to one of the four canonical types the executor switches on, and the lookup
    /// uses the trimmed raw value.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> AxisTypeMap =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            // cylinder
            ["cylinder"] = "cylinder",
            ["cylindrical"] = "cylinder",
            ["cylindricalFace"] = "cylinder",
            ["cylindrical_face"] = "cylinder",
            // twoPlanes
            ["twoPlanes"] = "twoPlanes",
            ["two_planes"] = "twoPlanes",
            ["planes"] = "twoPlanes",
            ["planeIntersection"] = "twoPlanes",
            ["plane_intersection"] = "twoPlanes",
            ["intersection"] = "twoPlanes",
            // edge
            ["edge"] = "edge",
            ["oneLine"] = "edge",
            ["one_line"] = "edge",
            ["line"] = "edge",
            ["edgeAxis"] = "edge",
            ["edge_axis"] = "edge",
            // twoPoints
            ["twoPoints"] = "twoPoints",
            ["two_points"] = "twoPoints",
            ["points"] = "twoPoints",
        };
}
