/*
 * Turns the tool's raw JSON into a SketchConvertSpec. The sketch target is read first. Then one
 * pass over the top-level properties matches each name against case-insensitive alias sets for the
 * open-on-face PID, the face PID and the edge PIDs. Validation runs last: a sketch target is
 * required unless a face to open on is given, and at least one projection source must be present.
 */
using System.Text.Json;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.SketchConvert;

public static class SketchConvertInputNormalizer
{
    private static readonly HashSet<string> OpenOnFacePidKeys =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "openOnFacePid", "open_on_face_pid", "openonfacepid",
            "sketchFacePid", "sketch_face_pid",
        };

    private static readonly HashSet<string> FacePidKeys =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "facePid", "face_pid", "facepid", "targetFacePid",
        };

    private static readonly IReadOnlySet<string> EdgePidKeys = InputAliases.EdgePids;

    public static (SketchConvertSpec? Spec, IOperationResult? Error) Parse(string inputJson)
    {
        if (!ToolInputDocument.TryParseElement(inputJson, "sketch_convert_entities", out var root, out var error))
            return (null, error);

        var (sketchName, sketchPid) = SketchModifyInputParser.ParseSketchTarget(root);

        string? openOnFacePid = null;
        string? facePid = null;
        var edgePids = new List<string>();

        foreach (var prop in root.EnumerateObject())
        {
            // The null check keeps the first alias that yields a value, so
            // {"facePid":"A","face_pid":"B"} gives A. A key whose value reads as null leaves the
            // slot open for a later alias.
            if (openOnFacePid is null && OpenOnFacePidKeys.Contains(prop.Name))
                openOnFacePid = SketchModifyInputParser.ReadIdentifier(prop.Value)?.Trim();

            if (facePid is null && FacePidKeys.Contains(prop.Name))
                facePid = SketchModifyInputParser.ReadIdentifier(prop.Value)?.Trim();

            // Edge PIDs accumulate rather than first-wins, so every matching key in the object
            // adds its PIDs.
            if (!EdgePidKeys.Contains(prop.Name))
                continue;

            // A lone string counts as one PID. Blank values are dropped, and value kinds other
            // than string and array are ignored.
            if (prop.Value.ValueKind == JsonValueKind.String)
            {
                var pid = SketchModifyInputParser.ReadIdentifier(prop.Value)?.Trim();
                if (!string.IsNullOrWhiteSpace(pid)) edgePids.Add(pid);
                continue;
            }

            if (prop.Value.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in prop.Value.EnumerateArray())
                {
                    var pid = SketchModifyInputParser.ReadIdentifier(el)?.Trim();
                    if (!string.IsNullOrWhiteSpace(pid)) edgePids.Add(pid);
                }
            }
        }

        var usingOpenOnFace = !string.IsNullOrWhiteSpace(openOnFacePid);
        // Opening on a face creates the sketch there, so no existing sketch name or PID has to be
        // valid.
        if (!usingOpenOnFace)
        {
            var targetError = SketchModifyInputParser.ValidateSketchTarget(sketchName, sketchPid);
            if (targetError is not null)
                return (null, targetError);
        }

        // openOnFacePid alone is enough, because with no edge PIDs the executor projects that
        // face's boundary.
        if (edgePids.Count == 0 && string.IsNullOrWhiteSpace(facePid) && !usingOpenOnFace)
            return (null, OperationResult.ValidationFailed(
                "Provide edgePids and/or facePid, or openOnFacePid to sketch on a face and convert its boundary."));

        var spec = new SketchConvertSpec
        {
            SketchName = sketchName,
            SketchPid = sketchPid,
            OpenOnFacePid = openOnFacePid,
            EdgePids = edgePids,
            FacePid = facePid,
            Chain = SketchModifyInputParser.ReadBool(root, "chain") ?? true,
            InnerLoops = SketchModifyInputParser.ReadBool(root, "innerLoops", "inner_loops") ?? true,
        };

        return (spec, null);
    }
}
