/*
 * Feeds drawing-pipeline steps into an agent trace. Seed records the document type and the planned
 * views on the current trace, and Add appends timed spans tagged "drawing". Flush sends the
 * finished report for the trace it is given. Each method does nothing without a trace context, and
 * it logs and then ignores any failure.
 */
using System;
using System.IO;
using System.Linq;
using Vellafen.AddIn.Core.Observability;
using Vellafen.AddIn.Core.Usage;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts;
using JetBrains.Annotations;

namespace Vellafen.AddIn.Core.Drawings
{
    internal static class DrawingTraceSpans
    {
        [UsedImplicitly]
        public static void Flush(AgentTraceContext? traceCtx, string outcome)
        {
            if (traceCtx == null) return;

            try
            {
                // The context's current step is reported as the total step count.
                ObservabilityClient.Flush(traceCtx.BuildReport(null, outcome, totalSteps: traceCtx.CurrentStep));
            }
            catch (Exception ex)
            {
                Logger.Debug("Drawing trace flush failed (ignored): " + ex.Message);
            }
        }

        /// <summary>
        /// Unix epoch milliseconds in UTC; Add stamps span ends with it.
        /// </summary>
        public static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        [UsedImplicitly]
        public static void Add(string name, string? input, string? output, bool success,
            string? error, long startMs, int stepIndex)
        {
            var ctx = AgentTraceContext.Current;
            if (ctx == null) return;
            try
            {
                ctx.SetStep(stepIndex);
                ctx.AddSpan(name, input, output, success, error, startMs, NowMs(), stepIndex, "drawing");
            }
            catch (Exception ex)
            {
                Logger.Debug("Drawing span add failed (ignored): " + ex.Message);
            }
        }

        public static void Seed(DrawingPlan plan, string? modelPath, string? modelId)
        {
            var ctx = AgentTraceContext.Current;
            if (ctx == null) return;
            try
            {
                // The extension check is case-insensitive: "A.SLDASM" gives assembly, ".sldprt"
                // gives part, and anything else or no path gives null.
                var ext = (Path.GetExtension(modelPath ?? "") ?? "").ToLowerInvariant();
                var docType = ext == ".sldasm" ? "assembly" : ext == ".sldprt" ? "part" : null;
                ctx.SetContext(new ContextManifestPayload
                {
                    DocType = docType,
                    ModelId = DrawingModelSelector.Resolve(modelId, null),
                });

                // Each view becomes "kind:id", for example "front:v1". With a blank id it is the
                // kind alone, or "view" when the kind is null too. A null kind with id v2 gives
                // ":v2", and null Sheets leave ops null.
                var ops = plan.Sheets
                             ?.SelectMany(s => s.Views
                                               ?? Enumerable.Empty<DrawingViewSpec>())
                             .Select(v =>
                                 !string.IsNullOrWhiteSpace(v.Id) ? $"{v.Kind ?? ""}:{v.Id}" : (v.Kind ?? "view"))
                             .ToList()
                         ?? null;
                // An empty or missing view list leaves the plan as it was.
                if (ops is {Count: > 0})
                    ctx.SetPlan(ops);
            }
            catch (Exception ex)
            {
                Logger.Debug("Drawing trace seed failed (ignored): " + ex.Message);
            }
        }
    }
}
