using Vellafen.AddIn.Core.Bridge;
using Vellafen.AddIn.Utils;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Dispatch;
using System.Diagnostics.CodeAnalysis;

namespace Vellafen.AddIn.Core.DynamicContext
{
    /// <summary>
    /// Has the host capture the model after batches that change its shape, so the
    /// session compares the picture against what was asked for instead of relying
    /// on measurements alone.
    /// </summary>
    internal sealed class VisualConformanceCheckpoint
    {
        internal const int MutationsBetweenLooks = 6;

        internal const string SpanName = "host_visual_checkpoint";

        /// <summary>
        /// Computed once per process from the view ranking, so every checkpoint asks for the same
        /// four views.
        /// </summary>
        internal static readonly string[] ViewSet = ScreenshotViewPriority.HighestRanked(4).ToArray();

        internal const string ComparisonNote =
            "LOOK AT IT — the host captures the model after a batch that changes its shape, and " +
            "this is that capture. Compare the shape against what was asked for: proportion, " +
            "stance, alignment, symmetry, and whether each part reads as the thing it represents " +
            "rather than a flat plate at the right size. If it does not look right, fix it now — " +
            "a dimension that measures correctly on a shape that is wrong is still wrong. " +
            "capture_model_screenshot is for a view this capture did not show.";

        private readonly IAgentToolExecutor _tools;

        internal VisualConformanceCheckpoint(IAgentToolExecutor tools) =>
            _tools = tools ?? throw new ArgumentNullException(nameof(tools));

        /// <summary>
        /// Counts a mutation that changed the model. A tool that decides the form of
        /// the model additionally marks a look as owed, which <see cref="IsDue"/>
        /// honours whether or not the count has reached <see cref="MutationsBetweenLooks"/>.
        /// </summary>
        internal static void NoteLanded(LoopExecutionContext ctx, string toolName)
        {
            ctx.Gate.MutationsSinceLastLook++;

            if (ShapingTools.DecidesForm(toolName))
                ctx.Gate.ShapingFeatureAwaitingALook = true;
        }

        internal static void ModelLooked(LoopExecutionContext ctx)
        {
            // Both counters reset together, so a pending form-deciding look is also satisfied by
            // this capture.
            ctx.Gate.MutationsSinceLastLook = 0;
            ctx.Gate.ShapingFeatureAwaitingALook = false;
        }

        internal static bool IsDue(LoopExecutionContext ctx, bool readOnlyMode)
        {
            // Read-only sessions and sessions without an open document never owe a capture,
            // whatever the counters say.
            if (readOnlyMode || ctx.DocType is null) return false;

            // Only worth a look when the native feature engine actually built something this loop.
            if (!ctx.Ledger.NativeFeatureEngineSucceededThisLoop) return false;

            // A form-deciding tool forces a look even after a single mutation; otherwise the sixth
            // counted mutation does.
            if (ctx.Gate.ShapingFeatureAwaitingALook) return true;

            return ctx.Gate.MutationsSinceLastLook >= MutationsBetweenLooks;
        }

        /// <returns>
        /// The rendered image, or null when the host could not produce one. A result
        /// without captures is never returned as an image, so the look stays owed and
        /// the next batch takes it.
        /// </returns>
        internal async Task<string?> CaptureAsync(
            AgentSession session, LoopExecutionContext ctx, int step,
            AgentPhase phase, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            Dictionary<string, object> input = new(StringComparer.OrdinalIgnoreCase)
            {
                ["views"] = ViewSet,
                ["reason"] = "host visual conformance checkpoint",
            };

            try
            {
                // Execute is synchronous, so it runs on the thread pool; the token only stops the
                // task from starting, not a capture already under way.
                string result = await Task.Run(
                    () => _tools.Execute("capture_model_screenshot", input, session.ProbeCache, session, ctx),
                    cancellationToken).ConfigureAwait(false);

                // A result without captures leaves both counters untouched, so IsDue stays true
                // and the next batch retries.
                if (!ToolResultRetentionPolicy.CarriesCaptures(result))
                {
                    Logger.Warn($"[Agent] Step {step} ({phase}): visual checkpoint rendered no view of the model " +
                                $"({result}) — the look is still owed, so the next batch takes it instead of the " +
                                "model being told to compare a shape it was never shown.");
                    return null;
                }

                // Counters reset only after a capture that actually carries images, never on
                // failure or cancellation.
                ModelLooked(ctx);
                Logger.Info($"[Agent] Step {step} ({phase}): visual checkpoint captured on the host.");
                return result;
            }

            catch (OperationCanceledException) { throw; }

            catch (Exception ex)
            {
                // Any other failure is logged and leaves the look owed, since ModelLooked was not
                // reached.
                Logger.Warn($"[Agent] Step {step} ({phase}): visual checkpoint could not capture the model " +
                            $"({ex.Message}) — the build continues without a look at it.");
                return null;
            }
        }
    }
}
