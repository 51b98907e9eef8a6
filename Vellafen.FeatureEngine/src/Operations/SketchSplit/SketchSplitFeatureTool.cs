/*
 * Registers sketch_split_entities as a native tool and turns its JSON input into a
 * SketchSplitSpec. The tool is a singleton: its Parse delegates to the normalizer, and its Execute
 * builds a fresh SketchSplitExecutor for each call. The normalizer checks in a fixed order: JSON,
 * sketch target, mode, first point, then the second point only in closed mode. It returns either a
 * spec or an error, never both.
 */
using System.Text.Json;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.SketchSplit;

/// <summary>
/// Dedicated native tool for <c>sketch_split_entities</c>.
/// </summary>
public sealed class SketchSplitFeatureTool : NativeFeatureTool<SketchSplitSpec>
{
    /// <summary>
    /// One shared instance; the private constructor keeps it the only one.
    /// </summary>
    public static readonly SketchSplitFeatureTool Instance = new();

    private SketchSplitFeatureTool()
    {
    }

    public override string Name => "sketch_split_entities";

    public override NativeToolContract Contract => SketchSplitContracts.SketchSplit;

    protected override (SketchSplitSpec? Spec, IOperationResult? Error) Parse(string inputJson)
        => SketchSplitInputNormalizer.Parse(inputJson);

    /// <summary>
    /// A new executor per call means no state is carried between splits.
    /// </summary>
    protected override IOperationResult Execute(IModelDoc2 doc, SketchSplitSpec spec) =>
        new SketchSplitExecutor().Execute(doc, spec);
}

/// <summary>
/// Resolves the self-contained split contract into execution specs.
/// </summary>
public static class SketchSplitInputNormalizer
{
    public static (SketchSplitSpec? Spec, IOperationResult? Error) Parse(string inputJson)
    {
        // Malformed or non-object input stops here with the parse error.
        if (!ToolInputDocument.TryParseElement(inputJson, "sketch_split_entities", out var root, out var parseError))
            return (null, parseError);

        // Sketch target validation runs before any coordinate is read, so a missing target is
        // reported first.
        var (sketchName, sketchPid) = SketchModifyInputParser.ParseSketchTarget(root);
        var targetError = SketchModifyInputParser.ValidateSketchTarget(sketchName, sketchPid);
        if (targetError is not null)
            return (null, targetError);

        // An unrecognized mode stops parsing with a refusal, so a typo never silently becomes an
        // open split.
        var (mode, unmappedMode) = ParseMode(root);
        if (unmappedMode.WasSent)
            return (null, unmappedMode.Refusal<SketchSplitMode>("sketch_split_entities"));

        // Each coordinate is accepted under several key spellings, including snake_case and short
        // forms such as xMm.
        var split1X = SketchModifyInputParser.ReadCoordMm(root, "splitXMm", "split_x_mm", "xMm", "x1Mm", "split1XMm");
        var split1Y = SketchModifyInputParser.ReadCoordMm(root, "splitYMm", "split_y_mm", "yMm", "y1Mm", "split1YMm");
        // Z is optional and becomes 0.0 when absent.
        var split1Z = SketchModifyInputParser.ReadCoordMm(
            root, "splitZMm", "split_z_mm", "zMm", "z1Mm", "split1ZMm") ?? 0.0;

        // X and Y of the first point are required in both modes.
        if (split1X is null || split1Y is null)
            return (null, OperationResult.ValidationFailed(
                "splitXMm and splitYMm are required — a point ON the sketch entity to " +
                "split (mm)."));

        // The second point stays null in open mode, and the executor's open branch never reads it.
        double? split2X = null;
        double? split2Y = null;
        double? split2Z = null;
        if (mode == SketchSplitMode.Closed)
        {
            // The second point accepts fewer aliases than the first: split2XMm, split2_x_mm and
            // x2Mm.
            split2X = SketchModifyInputParser.ReadCoordMm(
                root, "split2XMm", "split2_x_mm", "x2Mm");
            split2Y = SketchModifyInputParser.ReadCoordMm(
                root, "split2YMm", "split2_y_mm", "y2Mm");
            split2Z = SketchModifyInputParser.ReadCoordMm(
                root, "split2ZMm", "split2_z_mm", "z2Mm") ?? 0.0;

            // Closed mode fails validation unless both the second X and the second Y were found.
            if (split2X is null || split2Y is null)
                return (null, OperationResult.ValidationFailed(
                    "mode 'closed' requires split2XMm and split2YMm — two distinct points " +
                    "on the closed entity (mm)."));
        }

        return (new SketchSplitSpec
        {
            SketchName = sketchName!,
            SketchPid = sketchPid,
            Mode = mode,
            Split1XMm = split1X.Value,
            Split1YMm = split1Y.Value,
            Split1ZMm = split1Z,
            Split2XMm = split2X,
            Split2YMm = split2Y,
            Split2ZMm = split2Z
        }, null);
    }

    /// <summary>
    /// Reads the choice off a top-level <c>mode</c> or <c>splitMode</c> key (any case).
    /// A value that matches neither the closed nor the open spellings is noted, so the
    /// caller can refuse it instead of falling back to open.
    /// </summary>
    private static (SketchSplitMode Choice, UnmappedChoice Trace) ParseMode(JsonElement root)
    {
        // Stays default unless an unrecognized value is noted below.
        var trace = default(UnmappedChoice);

        foreach (var probe in root.EnumerateObject())
        {
            // Key names match case-insensitively, so "MODE" and "SplitMode" are both read.
            if (!string.Equals(probe.Name, "mode", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(probe.Name, "splitMode", StringComparison.OrdinalIgnoreCase))
                continue;

            // The value is trimmed and lowercased, so " Circle " is matched as "circle" and
            // selects Closed.
            var raw = SketchModifyInputParser.ReadIdentifier(probe.Value)?.Trim().ToLowerInvariant();
            // The first recognized value returns immediately. Synonyms such as circle, loop and
            // fullcircle map to Closed.
            if (raw is "closed" or "circle" or "loop" or "fullcircle")
                return (SketchSplitMode.Closed, trace);
            if (raw is "open" or "line" or "arc" or "openloop")
                return (SketchSplitMode.Open, trace);

            // An unrecognized value, or a null from ReadIdentifier, is recorded with its key and
            // the scan moves on to the remaining properties.
            trace.Note(probe.Name, probe.Value);
        }

        // With no mode key at all, the result is Open and the trace is left untouched.
        return (SketchSplitMode.Open, trace);
    }
}
