using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Vellafen.AddIn.Core.Bedrock;
using Vellafen.AddIn.Core.Drawings.Critics;
using Vellafen.AddIn.Core.Usage;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Critique;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Qa;
using Vellafen.Drawings.Qa.Gates;
using Vellafen.Drawings.Reference.Ddm;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Drawings {
    // The three hand-offs a drawing turn ends on, as one group: critique the
    // rendered sheet, settle-and-read it back into the release gates, and
    // re-read it after the move tidy-up. Each is a logged point in the turn's
    // timeline.
    internal sealed class DrawingReleaseGates {

        private readonly IModelTurnClient _chat;
        private readonly DrawingSpanSink _span;
        private readonly Func<long> _nowMs;

        // The one shared reading of the gates toggle, owned here with the gates
        // it concerns rather than per delivery site: the generation turn, the
        // movetabs-driven tidy-up and the `drawings.review` command all decide
        // the same question the same way. Default OFF.
        public static bool RunOnGeneration() =>
            EnvFlags.ParseBool(EnvLoader.GetEnv("VELLAFEN_DRAWINGS_GATES_ON_GENERATE", ""), false);

        public DrawingReleaseGates(IModelTurnClient? chat, DrawingSpanSink span,
            Func<long> nowMs) {
            _chat = chat;
            // The chat client may be null and is only checked in CritiqueAsync. The span sink and
            // clock are needed by every path, so they throw here.
            _span = span ?? throw new ArgumentNullException(nameof(span));
            _nowMs = nowMs ?? throw new ArgumentNullException(nameof(nowMs));
        }

        private long nowMs() => _nowMs();

        private void span(string name, string? input = null, string? output = null,
            bool success = true, string? error = null, long startMs = 0, int stepIndex = 0)
            => _span(name, input, output, success, error, startMs, stepIndex);

        // The critic panel over the sheet the model can see.
        // Host renders, host composes and imports, host writes the stamp.
        // Returns null when the critics are off, there is no document model to
        // critique, or there is no chat client. The contract shares the gates'
        // shape — report plus a chat-safe block.
        public async Task<(CriticReport Report, string Block)?> CritiqueAsync(
            IDrawingSubsystem subsystem, string drawingPath, DrawingDocumentModel? ddm,
            string modelId, CancellationToken ct) {
            int samples = DrawingCriticPolicy.Samples();
            // Each of these returns null before any render, so a turn with the critics off spends
            // nothing. Samples at zero or below counts as off.
            if (samples <= 0 || ddm == null || _chat == null) return null;

            long startMs = nowMs();
            try {
                // Same labelled scope as the turn — the render + critique is a
                // large spend of its own.
                using var scope = UsageRequestContext.EnterDrawingHop("critic");
                // The render at 300 runs inside the critic scope. Its cost is then billed to the
                // critic hop, not to the turn's main spend.
                byte[] png = await subsystem.RenderSheetPngAsync(drawingPath,
                    300, ct).ConfigureAwait(false);
                var panel = new DrawingCriticPanel(_chat, modelId);
                var report = await panel.CritiqueAsync(ddm, png, samples, ct)
                    .ConfigureAwait(false);

                int flagged = report.Flagged.Count();
                int split = report.Split.Count();
                string block = report.SkipReason != null
                    ? $"**Critics:** did not run ({report.SkipReason})."
                    : $"**Critics:** {report.CompletedSamples} of {report.Samples} " +
                      $"passes over {report.Verdicts.Count} questions; " +
                      $"{flagged} flagged, {split} split.";

                DrawingTelemetry.Emit("critics", new {
                    samples = report.Samples,
                    completed = report.CompletedSamples,
                    imageSent = report.ImageSent,
                    skipReason = report.SkipReason,
                    verdictCount = report.Verdicts.Count,
                    flagged,
                    split,
                    modelId = report.ModelId,
                });
                // Success follows SkipReason only. A run that completed but flagged every question
                // still counts as a successful critic step.
                span("drawing.critics",
                    input: $"samples={samples} questions={report.Verdicts.Count}",
                    output: block, success: report.SkipReason == null,
                    error: report.SkipReason, startMs: startMs, stepIndex: 5);
                return (report, block);
            } catch (Exception ex) when (!DrawingTurnStop.Describes(ex)) {
                // A user's pause stops the whole hand-off: the critics, the
                // settle-and-read, the tidy-up. Only a genuine failure is
                // recorded as one below.
                // Critics are advisory end to end: a transport error or malformed
                // response never fails the turn — the report says it did not run
                // and carries the reason.
                Logger.Error($"[Bridge] drawing-critics failed: " +
                    $"{ex.GetType().Name}: {ex.Message}");
                DrawingTelemetry.Emit("critics_error", new {
                    exceptionType = ex.GetType().Name,
                    exceptionMessage = ex.Message,
                });
                // Samples keeps the requested count, so the report still says how many passes were
                // asked for. With no completed passes, CompletedSamples stays at its default.
                return (new CriticReport { Samples = samples,
                        SkipReason = $"{ex.GetType().Name}: {ex.Message}" },
                    "**Critics:** did not run.");
            }
        }

        // The gates, measured as separate facts over the model the turn can
        // see. Host settles, host reads, host diffs into the
        // score; DrawingOutcomeBuilder.WithGates is the outcome side; the chat
        // block (DrawingChatSummary.FormatGates) is the human-read face.
        //
        // Off the measured path (`settle: false`, the read-only review) the
        // sheet was never edited and the model is read as it stands.
        public async Task<(DrawingOutcome Outcome, string Block,
            DrawingDocumentModel? Model)> ApplyReleaseGatesAsync(
            IDrawingSubsystem subsystem, string drawingPath, DrawingOutcome verdict,
            CancellationToken ct, DrawingProgram? program = null, bool settle = true,
        // The host-read model summary: G9 needs it to know whether the model
        // is an assembly.
            ModelContextSummary? model = null) {
            long gateStartMs = nowMs();
            try {
                long readStartMs = nowMs();
                // With settle off, the read uses AsItStands. The read-only review then scores the
                // sheet as the user left it and does not change it.
                var ddm = await subsystem.ReadDocumentModelAsync(drawingPath,
                    settle ? DdmReadOptions.Default : DdmReadOptions.AsItStands,
                    ct).ConfigureAwait(false);
                DrawingTelemetry.Emit("ddm_read", new {
                    viewCount = ddm.Views.Count,
                    ledger = ddm.ReadSummary,
                }, null, nowMs() - readStartMs);

                var checks = Checked(ddm, model, program);
                string block = DrawingChatSummary.FormatGates(checks);
                // An entry the read could not measure ("unread") goes into the outcome as a
                // diagnostic with its subject. A low score then shows what was never read, not
                // just what failed.
                var diagnostics = ddm.Ledger
                    .Where(e => e.Status == "unread")
                    .Select(e => $"{e.Subject}: {e.Diagnostic}")
                    .Concat(ddm.Diagnostics);

                Logger.Info($"[Bridge] drawing-gates: {checks.Score} " +
                    $"releaseReady={checks.ReleaseReady} " +
                    $"read measured={ddm.ReadSummary.Measured} " +
                    $"unread={ddm.ReadSummary.Unread}");
                DrawingTelemetry.Emit("gates", new {
                    score = checks.Score.ToString(),
                    releaseReady = checks.ReleaseReady,
                    gates = checks.Gates.Select(g => new {
                        gate = g.Gate,
                        name = g.Name,
                        status = g.Status.ToString(),
                        findingCount = g.Findings.Count,
                    }),
                    findings = checks.Findings.Select(f => new {
                        gate = f.Gate,
                        code = f.Code,
                        status = f.Status.ToString(),
                        message = f.Message,
                        view = f.View,
                    }),
                    ledger = ddm.ReadSummary,
                });
                // stepIndex 4 puts the gates before the critics (5) in the turn timeline. The span
                // fails whenever release is not ready, not only when the read throws.
                span("drawing.gates", input: Path.GetFileName(drawingPath),
                    output: checks.Score.ToString(), success: checks.ReleaseReady,
                    error: checks.ReleaseReady ? null : "release gates not passed",
                    startMs: gateStartMs, stepIndex: 4);
                return (DrawingOutcomeBuilder.WithGates(verdict, checks, diagnostics),
                    block, ddm);
            } catch (Exception ex) when (!DrawingTurnStop.Describes(ex)) {
                // A user's pause reads exactly like a failed re-read, so
                // without this filter their Escape would be recorded and
                // reported as an unread sheet.
                Logger.Error($"[Bridge] drawing-gates: read-back failed: " +
                    $"{ex.GetType().Name}: {ex.Message}");
                DrawingTelemetry.Emit("gates_error", new {
                    exceptionType = ex.GetType().Name,
                    exceptionMessage = ex.Message,
                });
                span("drawing.gates", input: Path.GetFileName(drawingPath),
                    success: false, error: ex.Message, startMs: gateStartMs, stepIndex: 4);
                // The model comes back null on this path. Callers tell a measured sheet from an
                // unreadable one by that null, not by the score.
                return (DrawingOutcomeBuilder.WithGateReadFailure(verdict,
                        $"{ex.GetType().Name}: {ex.Message}"),
                    "**Release gates:** the sheet could not be read back, so no gate " +
                    "was measured.", null);
            }
        }

        /// <summary>A reviewer's late read-back: the gates over a sheet that drifted.</summary>
        /// <remarks>The person edits the sheet between commands, so the sheet is
        /// re-read from the drawing with the tidy-up's read options. A failed read
        /// is carried in the result rather than thrown; a user's pause is not a
        /// failed read and propagates.</remarks>
        public static async Task<ReadBack> ReadBackAsync(IDrawingSubsystem subsystem,
            string drawingPath, CancellationToken ct) {
            try {
                // The read uses the tidy-up's options, not Default or AsItStands, so a late review
                // reads the sheet the same way the tidy-up left it.
                var ddm = await subsystem.ReadDocumentModelAsync(drawingPath,
                    DdmReadOptions.ForTheTidyUp, ct).ConfigureAwait(false);
                return ReadBack.Of(ddm);
            } catch (Exception ex) when (!DrawingTurnStop.Describes(ex)) {
                // Failed writes the error log itself, so this path needs no logging of its own.
                return ReadBack.Failed(ex);
            }
        }

        // The gate checks over a read model, widened with G9 — the assembly
        // view content measured from the model summary.
        private static CheckReport Checked(DrawingDocumentModel ddm,
            ModelContextSummary? model, DrawingProgram? program = null) =>
            DdmChecker.Check(ddm, program: program)
                .With("G9", AssemblyViewContent.Of(ddm, model));

        /// <summary>A late read of the sheet: the model as read back, or whatever
        /// kept it from being read back.</summary>
        public sealed class ReadBack {
            private readonly string _unread;
            private ReadBack(DrawingDocumentModel? document, string unread)
                => (Document, _unread) = (document, unread);

            /// <summary>The model as read back, or <c>null</c> if a throw kept it.</summary>
            public DrawingDocumentModel? Document { get; }

            /// <summary>
            /// The empty reason is never read, because Gated only uses _unread when Document is
            /// null.
            /// </summary>
            public static ReadBack Of(DrawingDocumentModel document) => new(document, "");
            public static ReadBack Failed(Exception ex) {
                Logger.Error($"[Bridge] drawing-review gates failed: " +
                    $"{ex.GetType().Name}: {ex.Message}");
                return new(null, $"{ex.GetType().Name}: {ex.Message}");
            }

            /// <summary>The gates, what held them to zero, or what read back in their place.</summary>
            public DrawingOutcome Gated(DrawingOutcome measured, ModelContextSummary? model) {
                // Two paths end here, and neither throws: a null Document carries the reason from
                // Failed, and a throw while measuring goes back through Failed. That second pass
                // has a null Document, so it returns through the first branch and cannot loop.
                if (Document is not { } ddm) return DrawingOutcomeBuilder.WithGateReadFailure(measured, _unread);
                try {
                    return DrawingOutcomeBuilder.WithGates(measured, Checked(ddm, model), ddm.Diagnostics);
                } catch (Exception ex) when (!DrawingTurnStop.Describes(ex)) {
                    // A failed measurement is reported as a read failure rather
                    // than thrown to the caller.
                    return Failed(ex).Gated(measured, model);
                }
            }
        }
    }
}
