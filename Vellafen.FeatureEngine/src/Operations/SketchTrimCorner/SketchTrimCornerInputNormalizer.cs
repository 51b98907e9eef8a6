/*
 * Turns raw sketch_trim_corner tool input into a SketchTrimCornerSpec or a failure result. The
 * JSON root is parsed first, then the sketch target is read and validated, then each segment PID
 * is taken from its aliased keys with a positional-list fallback. Both PIDs must be non-blank
 * before the spec is built. Each step returns its failure as soon as it fails, so later steps
 * never see an invalid root or sketch target.
 */
using System.Collections.Generic;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.SketchTrimCorner;

/// <summary>
/// Parses <c>sketch_trim_corner</c> input into a validated spec.
/// </summary>
public static class SketchTrimCornerInputNormalizer
{
    /// <summary>Keys accepted for the first line segment.</summary>
    private static readonly HashSet<string> Segment1Keys = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "segmentPid1", "segment_pid1", "line1SegmentPid", "line1_segment_pid",
    };

    /// <summary>Keys accepted for the second line segment.</summary>
    private static readonly HashSet<string> Segment2Keys = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "segmentPid2", "segment_pid2", "line2SegmentPid", "line2_segment_pid",
    };

    /// <summary>
    /// Validates raw JSON and returns a typed spec, or a failure ready to return to the model.
    /// </summary>
    /// <param name="inputJson">Raw <c>input_json</c> from the tool call.</param>
    /// <returns>The spec when valid; otherwise the validation result.</returns>
    public static (SketchTrimCornerSpec? Spec, IOperationResult? Failure) Parse(string? inputJson)
    {
        if (!ToolInputDocument.TryParseElement(
                inputJson,
                "sketch_trim_corner",
                out var root,
                out var failure))
        {
            return (null, failure);
        }

        var (sketchName, sketchPid) =
            SketchModifyInputParser.ParseSketchTarget(root);
        var currentFailure = SketchModifyInputParser.ValidateSketchTarget(
            sketchName,
            sketchPid);
        if (currentFailure is not null)
        {
            return (null, currentFailure);
        }

        string? segmentPid1 = null;
        string? segmentPid2 = null;
        // Keys match case-insensitively, and the first alias holding a readable value wins. A key
        // whose value reads as null leaves the slot open for a later alias.
        foreach (var property in root.EnumerateObject())
        {
            if (segmentPid1 is null && Segment1Keys.Contains(property.Name))
            {
                // A value that trims to empty is not null, so it blocks later aliases and the list
                // fallback, and the blank check below then rejects it.
                segmentPid1 = SketchModifyInputParser.ReadIdentifier(property.Value)?.Trim();
            }

            if (segmentPid2 is null && Segment2Keys.Contains(property.Name))
            {
                segmentPid2 = SketchModifyInputParser.ReadIdentifier(property.Value)?.Trim();
            }
        }

        if (segmentPid1 is null || segmentPid2 is null)
        {
            var fromList = SketchModifyInputParser.ParseSegmentPids(
                root,
                required: false);
            // The list fills only slots still null, and only when it has at least two entries. For
            // example, an alias giving only the first PID plus a list ["a","b"] yields segmentPid2
            // = "b" while segmentPid1 keeps its alias value.
            if (fromList.Count >= 2)
            {
                segmentPid1 ??= fromList[0];
                segmentPid2 ??= fromList[1];
            }
        }

        if (string.IsNullOrWhiteSpace(segmentPid1) ||
            string.IsNullOrWhiteSpace(segmentPid2))
        {
            return (
                null,
                OperationResult.ValidationFailed(
                    "segmentPid1 and segmentPid2 are required (two lines to extend/trim to a corner)."));
        }

        return (
            new SketchTrimCornerSpec
            {
                SketchName = sketchName,
                SketchPid = sketchPid,
                SegmentPid1 = segmentPid1,
                SegmentPid2 = segmentPid2,
            },
            null);
    }
}
