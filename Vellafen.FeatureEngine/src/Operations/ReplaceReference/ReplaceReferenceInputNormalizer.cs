/*
 * Builds a ReplaceReferenceSpec from a loosely shaped JSON object. Each top-level key is matched,
 * ignoring case, against alias sets for the target feature, reference kind, replacement plane,
 * face, edges, direction and component path, and its value is read through the shared scalar
 * readers. Once a single-value field holds a value, later keys for it are skipped. Edge PIDs
 * accumulate across keys, and forward takes the last readable boolean. After the scan the feature
 * name is required and a reference token must parse as a FeatureReferenceKind.
 */
using System.Text.Json;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.ReplaceReference;

public static class ReplaceReferenceInputNormalizer
{
    private const string ToolName = "replace_feature_reference";

    /// <summary>
    /// These are keys naming the feature to repair. The sets compare ordinally ignoring case, so
    /// featureName and FEATURENAME both match, but camel and snake spellings differ by the
    /// underscore, so each one is listed.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> FeatureNameAliases =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            "featurename", "feature_name", "feature", "name", "target", "targetfeature", "target_feature",
            "targetfeaturename", "target_feature_name", "brokenfeature", "broken_feature", "failingfeature",
            "failing_feature", "sketchname", "sketch_name"
        };

    /// <summary>
    /// The token under these keys is checked against FeatureReferenceKinds only after the whole
    /// scan.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> ReferenceAliases =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            "reference", "referencekind", "reference_kind", "referencetype", "reference_type", "kind", "what",
            "referencename", "reference_name"
        };

    private static readonly System.Collections.Generic.HashSet<string> PlaneNameAliases =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            "planename", "plane_name", "plane", "newplane", "new_plane", "refplanename", "ref_plane_name",
            "sketchplane", "sketch_plane", "targetplane", "target_plane"
        };

    private static readonly System.Collections.Generic.HashSet<string> FacePidAliases =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            "facepid", "face_pid", "newfacepid", "new_face_pid", "endfacepid", "end_face_pid"
        };

    private static readonly System.Collections.Generic.HashSet<string> FaceSelectorAliases =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            "faceselector", "face_selector", "face", "newface", "new_face", "endface", "end_face"
        };

    /// <summary>The whole edge-set family — shared with the neighbour builders so the two cannot diverge.</summary>
    private static readonly System.Collections.Generic.IReadOnlySet<string> EdgePidsAliases =
        InputAliases.Plus(InputAliases.EdgePids, ["newEdgePids", "new_edge_pids"]);

    /// <summary>
    /// A scalar under these keys becomes the selector, while an array under them is read as edge
    /// PIDs, so edges: ["e1", "e2"] fills EdgePids and leaves EdgeSelector null.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> EdgeSelectorAliases =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            "edgeselector", "edge_selector", "edges", "newedges", "new_edges"
        };

    /// <summary>
    /// Unlike the string fields, this one has no first-wins guard. Each matching key with a
    /// readable boolean overwrites it, so forward=false followed by direction1=true yields true.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> ForwardAliases =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            "forward", "direction1", "direction_1", "firstdirection", "first_direction"
        };

    /// <summary>Every alias a caller can use to name the replacement geometry: plane names, face PIDs and
    /// selectors, edge PIDs and edge selectors.</summary>
    public static System.Collections.Generic.IReadOnlyCollection<string> EntityInputAliases { get; } =
        System.Linq.Enumerable.Concat(
            System.Linq.Enumerable.Concat(
                System.Linq.Enumerable.Concat(
                    System.Linq.Enumerable.Concat(PlaneNameAliases, FacePidAliases), FaceSelectorAliases),
                EdgePidsAliases),
            EdgeSelectorAliases).ToHashSet(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>The aliases that name the replacement plane, face or edges, or the feature being repaired.</summary>
    public static System.Collections.Generic.IReadOnlyCollection<string> EntityIdentityAliases { get; } =
        System.Linq.Enumerable.Concat(
            System.Linq.Enumerable.Concat(
                System.Linq.Enumerable.Concat(PlaneNameAliases, FacePidAliases), EdgePidsAliases),
            FeatureNameAliases).ToHashSet(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// On success this returns a spec with a null failure. Otherwise it returns a null spec with
    /// the failure: a JSON parse failure, a missing feature name, or an unrecognised reference
    /// token.
    /// </summary>
    public static (ReplaceReferenceSpec? Spec, Contracts.OperationResult? Failure) Parse(string inputJson)
    {
        if (!ToolInputDocument.TryParse(inputJson, ToolName, out var document, out var failure))
        {
            return (null, failure);
        }

        // The document is disposed when parsing ends. The spec holds only strings, a string list,
        // a bool and an enum, so nothing in it refers back to the JSON elements.
        using (document)
        {
            string? featureName = null;
            string? reference = null;
            string? planeName = null;
            string? facePid = null;
            string? faceSelector = null;
            var edgePids = new System.Collections.Generic.List<string>();
            string? edgeSelector = null;
            // This defaults to true, matching the spec's default, when no direction key is present
            // or none reads as a boolean.
            bool forward = true;
            string? componentPath = null;

            // Only top-level properties are scanned and nested objects are not searched. Keys are
            // visited in document order, which decides which alias wins for a first-wins field.
            foreach (var property in document.RootElement.EnumerateObject())
            {
                var name = property.Name;

                // The null check makes the first successful read stick, though if a read leaves
                // the field null, a later alias key can still fill it. The string fields below
                // follow the same pattern.
                if (featureName is null && FeatureNameAliases.Contains(name))
                {
                    JsonScalarReader.TryReadIdentifier(property.Value, out featureName);
                }
                else if (reference is null && ReferenceAliases.Contains(name))
                {
                    JsonScalarReader.TryReadIdentifier(property.Value, out reference);
                }
                else if (planeName is null && PlaneNameAliases.Contains(name))
                {
                    JsonScalarReader.TryReadIdentifier(property.Value, out planeName);
                }
                else if (facePid is null && FacePidAliases.Contains(name))
                {
                    JsonScalarReader.TryReadIdentifier(property.Value, out facePid);
                }
                else if (faceSelector is null && FaceSelectorAliases.Contains(name))
                {
                    JsonScalarReader.TryReadIdentifier(property.Value, out faceSelector);
                }
                else if (EdgePidsAliases.Contains(name))
                {
                    ReadPids(property.Value, edgePids);
                }
                else if (EdgeSelectorAliases.Contains(name))
                {
                    if (property.Value.ValueKind == JsonValueKind.Array)
                    {
                        ReadPids(property.Value, edgePids);
                    }
                    else if (edgeSelector is null && JsonScalarReader.TryReadIdentifier(property.Value, out var selector))
                    {
                        edgeSelector = selector;
                    }
                }
                else if (ForwardAliases.Contains(name))
                {
                    if (JsonScalarReader.TryReadBool(property.Value, out var value))
                    {
                        forward = value;
                    }
                }
                else if (componentPath is null && ComponentPathReader.IsKey(name))
                {
                    // This test sits last in the chain, so a key that matches any alias set above
                    // never reaches the component path reader.
                    componentPath = ComponentPathReader.Read(property.Value);
                }
            }

            // Whitespace-only names count as missing. The result is a precondition failure that
            // carries a hint on where to look the name up.
            if (string.IsNullOrWhiteSpace(featureName))
            {
                return (null, Contracts.OperationResult.PreconditionFailed(
                    "replace_feature_reference requires featureName — the feature whose reference is being replaced "
                    + "(the one get_whats_wrong named). Field 'featureName' was not found in the input.",
                    "Call get_whats_wrong() or list_features() for the exact name, then retry."));
            }

            // This stays null when the reference key is absent or blank, which leaves the choice
            // to the feature, as the message below tells the caller.
            FeatureReferenceKind? referenceKind = null;
            if (!string.IsNullOrWhiteSpace(reference))
            {
                if (!FeatureReferenceKinds.TryParse(reference, out var parsed))
                {
                    return (null, Contracts.OperationResult.ValidationFailed(
                        $"{ToolName}: reference='{reference}' is not one of {string.Join(", ", FeatureReferenceKinds.Tokens)}. "
                        + "Omit it to let the feature decide."));
                }

                referenceKind = parsed;
            }

            // The feature name and the single-value strings are trimmed, with blanks turned to
            // null. Edge PIDs are stored as they were read, untrimmed.
            return (new ReplaceReferenceSpec
            {
                FeatureName = featureName.Trim(),
                Reference = referenceKind,
                PlaneName = Trimmed(planeName),
                FacePid = Trimmed(facePid),
                FaceSelector = Trimmed(faceSelector),
                EdgePids = edgePids,
                EdgeSelector = Trimmed(edgeSelector),
                Forward = forward,
                ComponentPath = componentPath,
            }, null);
        }
    }

    /// <summary>
    /// Reads edge PIDs given either as an array of strings or as one bare string; blank entries are skipped.
    /// </summary>
    private static void ReadPids(JsonElement value, System.Collections.Generic.List<string> sink)
    {
        // Inside an array only non-blank string elements are kept, so ["e1", 5, " ", "e2"] yields
        // e1 and e2. Numbers and nested values are dropped without error.
        if (value.ValueKind == JsonValueKind.Array)
        {
            foreach (var element in value.EnumerateArray())
            {
                if (element.ValueKind == JsonValueKind.String && element.GetString() is { } pid
                    && !string.IsNullOrWhiteSpace(pid))
                {
                    sink.Add(pid);
                }
            }

            return;
        }

        // A lone scalar is read as one identifier and added only if it is not blank, so edgePids:
        // "e7" gives a one-item list.
        if (JsonScalarReader.TryReadIdentifier(value, out var single) && !string.IsNullOrWhiteSpace(single))
        {
            sink.Add(single);
        }
    }

    /// <summary>
    /// This returns null for null or whitespace-only input and the trimmed value otherwise, so "
    /// Plane1 " becomes "Plane1".
    /// </summary>
    private static string? Trimmed(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
