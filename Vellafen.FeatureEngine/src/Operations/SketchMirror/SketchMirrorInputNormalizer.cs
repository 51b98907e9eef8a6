/*
 * Turns the raw tool JSON into a SketchMirrorSpec. It first resolves the sketch by name or PID,
 * then scans every top-level property for centerline and entity aliases, and finally validates the
 * result. Failures come back as validation or parse results rather than as exceptions.
 */
using System.Text.Json;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.SketchMirror;

public static class SketchMirrorInputNormalizer
{
    /// <summary>
    /// Property names are compared case-insensitively, so "CenterlinePid" matches as well.
    /// </summary>
    private static readonly HashSet<string> CenterlineKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "centerlineSegmentPid",
        "centerline_segment_pid",
        "centerlinePid",
        "centerline_pid",
        "mirrorLineSegmentPid",
        "mirror_line_segment_pid",
        "axisSegmentPid",
        "axis_segment_pid",
    };

    private static readonly HashSet<string> EntityKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "entitySegmentPids",
        "entity_segment_pids",
        "segmentPids",
        "segment_pids",
        "entitiesToMirror",
        "entities_to_mirror",
    };

    public static (SketchMirrorSpec? Spec, IOperationResult? Failure) Parse(string? inputJson)
    {
        if (!ToolInputDocument.TryParseElement(inputJson, "sketch_mirror_entities", out var root, out var err))
        {
            return (null, err);
        }

        var (skName, skPid) = SketchModifyInputParser.ParseSketchTarget(root);
        var skErr = SketchModifyInputParser.ValidateSketchTarget(skName, skPid);
        if (skErr != null)
        {
            return (null, skErr);
        }

        string? centerline = null;
        var entities = new List<string>();
        foreach (var prop in root.EnumerateObject())
        {
            // The first alias that yields a readable identifier wins. If that value reads as null,
            // centerline stays null and a later alias can still supply it.
            if (centerline == null && CenterlineKeys.Contains(prop.Name))
            {
                centerline = SketchModifyInputParser.ReadIdentifier(prop.Value)?.Trim();
            }

            // Entity aliases accumulate rather than override: two matching array properties are
            // concatenated. Non-array values are ignored, blank items are dropped, and duplicates
            // are kept.
            if (!EntityKeys.Contains(prop.Name))
            {
                continue;
            }

            if (prop.Value.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            foreach (var el in prop.Value.EnumerateArray())
            {
                var pid = SketchModifyInputParser.ReadIdentifier(el)?.Trim();
                if (!string.IsNullOrWhiteSpace(pid))
                {
                    entities.Add(pid);
                }
            }
        }

        // The generic segment-PID keys are used only when no entity alias produced a PID.
        if (entities.Count == 0)
        {
            entities.AddRange(SketchModifyInputParser.ParseSegmentPids(root, required: false));
        }

        // Entities are checked before the centerline, so input that lacks both reports the entity
        // error first.
        if (entities.Count == 0)
        {
            return (null, OperationResult.ValidationFailed("entitySegmentPids must contain at least one segment PID to mirror."));
        }

        if (string.IsNullOrWhiteSpace(centerline))
        {
            return (null, OperationResult.ValidationFailed(
                "centerlineSegmentPid is required (construction centerline segment PID from get_sketch_introspection)."));
        }

        return (new SketchMirrorSpec
        {
            SketchName = skName!,
            SketchPid = skPid,
            EntitySegmentPids = entities,
            CenterlineSegmentPid = centerline,
        }, null);
    }
}
