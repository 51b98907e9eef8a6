/*
 * Runs each normalized trim against the target sketch inside one sketch edit, then exits and saves
 * once and returns a receipt built from segment counts. Each trim is checked first for its mode
 * fields and then for its pick points before SketchTrimHelper.Execute runs it. The first failing
 * trim ends the edit through AbortSketchEdit and returns, so later trims never run. An entities
 * entry with some bad picks is narrowed to its good segments, and the dropped ones come back as
 * warnings.
 */
using SolidWorks.Interop.sldworks;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;

using static Vellafen.FeatureEngine.Operations.Shared.SketchEditHelper;
using static Vellafen.FeatureEngine.Operations.Shared.SketchModifyVerification;
using static Vellafen.FeatureEngine.Operations.Shared.SketchTrimGeometry;

namespace Vellafen.FeatureEngine.Operations.SketchTrimPower;

/// <summary>
/// Sketch trim with full Trim PropertyManager power-trim modes (closest, entity, two-entity,
/// inside/outside boundary). The "choose-corner" mode is handled by <c>sketch_trim_corner</c>.
/// Pick-based modes use SelectByID2 at the requested point, then SketchTrim(swSketchTrimChoice_e).
/// </summary>
public sealed class SketchTrimPowerExecutor : FeatureOperatorBase<SketchTrimPowerSpec>
{
    /// <summary>
    /// Rejects a missing document and any document that is neither a part nor an assembly, and each
    /// failure carries a hint for the next step.
    /// </summary>
    protected override PreconditionResult CheckPreconditions(IModelDoc2? doc, SketchTrimPowerSpec spec)
    {
        if (doc is null) return PreconditionResult.Fail("No active document.", "Start one yourself with create_new_document(type='Part'), or open_document for a file the user named.");
        if (!DocumentContext.IsPart(doc) && !DocumentContext.IsAssembly(doc))
            return PreconditionResult.Fail("sketch_trim_power requires Part or Assembly.", "Open .sldprt or .sldasm.");
        return PreconditionResult.Ok();
    }

    protected override IOperationResult ExecuteCore(IModelDoc2 doc, SketchTrimPowerSpec spec)
    {
        var sketchManager = doc.SketchManager;
        if (sketchManager is null)
            return OperationResult.Error("SketchManager is unavailable.");

        // An empty name is passed when only sketchPid was given, and any failure from entering the
        // edit is returned unchanged before anything is counted or trimmed.
        var edit = SketchEditHelper.TryEnterSketchEdit(doc, spec.SketchName ?? "", spec.SketchPid);
        if (edit.Failure is not null) return edit.Failure;

        // Read inside the edit and before any trim, so the receipt can compare it with the count
        // taken after the loop.
        int segmentsBefore = TryGetSketchSegmentCount(doc);

        try
        {
            var trims = SketchTrimGeometry.NormalizeTrims(spec.Trims);
            int applied = 0;
            var normalizationWarnings = new List<string>();

            foreach (var trim in trims)
            {
                // A copy of the loop variable, needed because a foreach variable can't be
                // reassigned and the entities branch replaces it with a narrowed record.
                var pick = trim;
                var modeIssue = SketchTrimHelper.ValidateTrim(pick);
                if (modeIssue is not null)
                {
                    SketchEditHelper.AbortSketchEdit(doc);
                    return OperationResult.ValidationFailed(modeIssue);
                }

                var pickIssue = SketchTrimHelper.ValidateTrimPicks(doc, pick);
                if (pickIssue is not null)
                {
                    // Only entities entries that have segments get a partial pass. For example,
                    // with three segments where one pick is bad, the other two are trimmed and the
                    // third one's message becomes a warning. Any other mode fails the whole call.
                    if (pick.Mode == SketchTrimPowerMode.Entities && pick.Segments.Count > 0)
                    {
                        var (valid, skipped) = SketchTrimHelper.PartitionEntitiesSegments(doc, pick);
                        if (valid.Count == 0)
                        {
                            SketchEditHelper.AbortSketchEdit(doc);
                            // No segment survived, so all the skip messages are joined with " | "
                            // into one validation error.
                            return OperationResult.ValidationFailed(string.Join(" | ", skipped));
                        }

                        pick = pick with { Segments = valid };
                        normalizationWarnings.AddRange(skipped);
                    }
                    else
                    {
                        SketchEditHelper.AbortSketchEdit(doc);
                        return OperationResult.ValidationFailed(pickIssue);
                    }
                }

                var result = SketchTrimHelper.Execute(sketchManager, doc, pick);
                if (!result.Success)
                {
                    SketchEditHelper.AbortSketchEdit(doc);
                    return OperationResult.SilentFailure(result.FailureReason ?? "Power trim failed.");
                }

                applied++;
            }

            // Selections left by the pick-based trims are cleared before the count is read again
            // and the sketch is saved.
            doc.ClearSelection2(true);
            int segmentsAfter = TryGetSketchSegmentCount(doc);
            SketchEditHelper.ExitSketchSave(doc);

            // The singular text is used only when exactly one trim was applied; any other count,
            // including 0, uses the plural.
            string message = applied == 1
                ? "Applied 1 power trim operation."
                : $"Applied {applied} power trim operations.";

            // FeatureName falls back to "sketch" when the sketch was given only by PID.
            var trimResult = new OperationResult
            {
                Success = true,
                FeatureName = spec.SketchName ?? "sketch",
                FeatureCountDelta = 0,
                MutationReceipt = SketchEditReadback.Receipt(
                    "sketch_trim_power",
                    spec.SketchName,
                    SketchChangeExpectation.SegmentsRemovedOrReshaped,
                    segmentsBefore,
                    segmentsAfter,
                    false,
                    "segment"),
                UserFacingMessage = message,
                Warnings = normalizationWarnings.Count > 0
                    ? normalizationWarnings
                    : Array.Empty<string>(),
            };
            return trimResult;
        }
        catch (Exception ex)
        {
            // Any exception also ends the edit through the abort path rather than the save path.
            SketchEditHelper.AbortSketchEdit(doc);
            return OperationResult.Error($"Unexpected COM exception: {ex.Message}");
        }
    }
}
