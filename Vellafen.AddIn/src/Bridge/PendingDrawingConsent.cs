using System;
using System.Collections.Generic;
using Vellafen.AddIn.Core.Drawings;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.Drawings.Planning;

using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;

namespace Vellafen.AddIn.Core.Bridge
{
    /// <summary>
    /// A question asked of the user, held until the answer arrives.
    ///
    /// <para>Two variants ask the same shape of question about different things: an overwrite about a
    /// drawing, and an assembly save about that drawing's model. This record is what they have in
    /// common — where the answer came from, the notice it opens with, and the telemetry run — and each
    /// variant carries only what's specific to it.</para>
    /// </summary>
    internal abstract record PendingDrawingConsent
    {
        // What the model the question is about looked like when the user was asked. The answer is a
        // set of decisions made against that state; if a save of that file landed while the question
        // was waiting, the answer no longer describes what would be drawn.
        private readonly string _askedAtRevision;

        private PendingDrawingConsent(BridgeEnvelope envelope, string modelPath)
        {
            Envelope = envelope ?? throw new ArgumentNullException(nameof(envelope));
            ModelPath = modelPath;
            // Taken once, when the question is asked; ModelChangedSinceItWasAsked compares a fresh
            // token against this one, so the ask and every later check must read the same path.
            _askedAtRevision = DocumentModificationEpochs.RevisionToken(modelPath);
        }

        public BridgeEnvelope Envelope { get; }
        public string ModelPath { get; }

        /// <summary>What precedes this drawing's outcome when the drain writes its trace.</summary>
        public string? NoticePrefix { get; private init; }
        public string? RequestedModelId { get; private init; }
        /// <summary>The run telemetry closes under.</summary>
        public string? TelemetryRun { get; private init; }

        /// <summary>What the trace says of this question.</summary>
        public abstract string Trace { get; }

        /// <summary>Null while the model file is still there; otherwise the notice that it is gone.</summary>
        public LocalizedText? ModelGone()
        {
            // Checked at the moment of asking, not cached, so a file deleted while the question
            // waited is reported even if the revision token did not change.
            return File.Exists(ModelPath) ? null : DrawingSteps.ModelGone(ModelPath);
        }

        /// <summary>True when this is no longer the document's model — the model was edited or saved
        /// since the question was asked.</summary>
        public bool ModelChangedSinceItWasAsked =>
            _askedAtRevision != DocumentModificationEpochs.RevisionToken(ModelPath);

        /// <summary>A draw held behind the overwrite question for the drawing or drawings it would write.</summary>
        internal sealed record Overwrite : PendingDrawingConsent
        {
            private const string NothingAsked = "an overwrite question names at least one drawing";

            private Overwrite(BridgeEnvelope envelope, bool isBatch, string modelPath, IReadOnlyList<ProvenDrawing> asked)
                : base(envelope, modelPath)
            {
                IsBatch = isBatch;
                // Every variant needs a first drawing: DrawingPath reads Asked[0], so an empty
                // list is rejected here rather than failing later on read.
                Asked = asked.Count > 0 ? asked : throw new ArgumentException(NothingAsked, nameof(asked));
            }

            public static Overwrite ForPlan(
                BridgeEnvelope envelope, string modelPath, ProvenDrawing drawing, DrawingPlan plan,
                string? noticePrefix, string? requestedModelId, string? telemetryRun)
            {
                // A single-drawing plan; only this factory sets Plan and the trace fields, so an
                // answer to a request or batch question finds Plan null.
                return new Overwrite(envelope, false, modelPath, new[] { drawing })
                {
                    Plan = plan ?? throw new ArgumentNullException(nameof(plan)),
                    NoticePrefix = noticePrefix,
                    RequestedModelId = requestedModelId,
                    TelemetryRun = telemetryRun,
                };
            }

            public static Overwrite ForRequest(
                BridgeEnvelope envelope, string modelPath, ProvenDrawing drawing, DrawingRequest? request)
            {
                // Request may be null; the notice prefix, model id and telemetry run stay null for
                // this variant.
                return new Overwrite(envelope, false, modelPath, new[] { drawing }) { Request = request };
            }

            public static Overwrite ForBatch(
                BridgeEnvelope envelope, string modelPath, IReadOnlyList<ProvenDrawing> drawings,
                DrawingRequest? request, AssemblyBatchSelection? scope)
            {
                // Copied with ToList so a caller that later changes its list cannot change which
                // drawings the held question names.
                return new Overwrite(envelope, true, modelPath, drawings.ToList()) { Request = request, Scope = scope };
            }

            public bool IsBatch { get; }

            /// <summary>The plan the answer runs on. Set by <see cref="ForPlan"/>; null otherwise.</summary>
            public DrawingPlan? Plan { get; private init; }

            /// <summary>The drawings the question names, in the order they would be written. Non-empty.</summary>
            public IReadOnlyList<ProvenDrawing> Asked { get; }

            /// <summary>The first drawing the question names.</summary>
            public string DrawingPath => Asked[0].Path;

            /// <summary>What the drawings in <see cref="Asked"/> would be written from.</summary>
            public DrawingRequest? Request { get; private init; }

            /// <summary>Which models a batch runs over, fixed when the question opens.</summary>
            public AssemblyBatchSelection? Scope { get; private init; }

            public override string Trace => "Overwrite the drawing of " + Path.GetFileName(ModelPath);
        }

        /// <summary>A draw held behind the question whether to save the assembly an exploded view
        /// needs. On a "yes" it goes on to <see cref="Plan"/>, the plan built before asking.</summary>
        internal sealed record AssemblySave : PendingDrawingConsent
        {
            // What the user is told happens when they do not save.
            private const string ReturnsOtherwise =
                "If you don't save, the view returns to the assembled state when the assembly is reopened.";

            private AssemblySave(BridgeEnvelope envelope, string modelPath, AssemblySaveStep.Ask asked, DrawingPlan plan)
                : base(envelope, modelPath)
            {
                AssemblyPath = asked.AssemblyPath;
                WithoutParts = asked.WithoutParts;
                // A "yes" drains this plan directly, so the question cannot be held without one.
                Plan = plan ?? throw new ArgumentNullException(nameof(plan));
            }

            public static AssemblySave ForPlan(
                BridgeEnvelope envelope, string modelPath, AssemblySaveStep.Ask asked, DrawingPlan plan,
                string? noticePrefix, string? requestedModelId, string? telemetryRun)
            {
                return new AssemblySave(envelope, modelPath, asked, plan)
                {
                    NoticePrefix = noticePrefix,
                    RequestedModelId = requestedModelId,
                    TelemetryRun = telemetryRun,
                };
            }

            public string AssemblyPath { get; }
            public AssemblySaveNeed.ConsentWithoutParts? WithoutParts { get; }

            /// <summary>The plan built before asking — what drains on a "yes".</summary>
            public DrawingPlan Plan { get; }

            /// <summary>
            /// What to ask: either the assembly was opened without some of its parts, so saving also
            /// stores it without them, or it only needs saving to keep the exploded view.
            /// </summary>
            public string Question
            {
                get
                {
                    var without = WithoutParts;
                    if (without is null)
                    {
                        return $"This drawing uses an exploded view of \"{Path.GetFileName(AssemblyPath)}\". " +
                            "Save the assembly to keep the exploded view; otherwise the view returns to the assembled state when the assembly is reopened.";
                    }
                    // Parts gives "1 of its parts" for one missing file and "3 of its parts" for
                    // three; AlsoSaved adds an " and ..." listing only when the save also stores
                    // components.
                    return $"\"{Path.GetFileName(AssemblyPath)}\" opened without {Parts(without.Missing.Files.Count)} " +
                        $"({DrawingSteps.MissingFrom(without.Missing)}), so SolidWorks marks it as " +
                        $"changed. Saving keeps the exploded view, but stores the assembly{AlsoSaved(without)} without those " +
                        $"parts, along with any other unsaved changes. " + ReturnsOtherwise;
                }
            }

            // The components the save also stores, or nothing said when there are none.
            private static string AlsoSaved(AssemblySaveNeed.ConsentWithoutParts without)
            {
                // An empty string keeps the sentence reading "stores the assembly without those
                // parts" when no other component is saved.
                return without.Work.Components.Count == 0
                    ? "" : " and " + AssemblyNote.Listing(without.Work.Components);
            }

            // "1 of its parts" / "2 of its parts".
            private static string Parts(int count) => count == 1 ? "1 of its parts" : $"{count} of its parts";

            public override string Trace => "Draw " + Path.GetFileName(ModelPath) + " after the assembly-save answer";
        }
    }

    /// <summary>An answer to a <see cref="PendingDrawingConsent"/>, with everything captured at the ask needed to run it.</summary>
    internal sealed record AnsweredConsent<TConsent>(string RequestId, TConsent Pending, string? Decision)
        where TConsent : PendingDrawingConsent;

    /// <summary>
    /// The consent questions a session has asked and is holding until the user answers, each under its
    /// own request id, which is how an answer finds the right one.
    /// </summary>
    internal sealed class PendingDrawingConsents
    {
        /// <summary>
        /// Ordinal comparison: request ids match only byte for byte, with no case folding.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, PendingDrawingConsent>
            _held = new(StringComparer.Ordinal);

        /// <summary>
        /// A second question under the same id replaces the first, which is then never answered.
        /// </summary>
        public void Hold(string requestId, PendingDrawingConsent pending) =>
            _held[requestId] = pending;

        /// <summary>Supersede a run: every held consent gate is forgotten, unanswered.</summary>
        public int ForgetEveryConsent() => HeldGates.ForgetEvery(_held);

        /// <summary>
        /// Pull a held <see cref="PendingDrawingConsent"/> of the asked type out by the answer's
        /// request id, with the decision it carried.
        /// </summary>
        public AnsweredConsent<TConsent>? Answer<TConsent>(JObject? answer)
            where TConsent : PendingDrawingConsent
        {
            var requestId = answer?["requestId"]?.ToString();
            // The remove takes the key only while it still maps to the entry just read, so two
            // answers racing for one id hand the question to one caller; the loser gets null
            // rather than a second run.
            if (requestId is not { Length: > 0 } || !_held.TryGetValue(requestId, out var entry)
                || entry is not TConsent pending || !_held.TryRemove(
                    new KeyValuePair<string, PendingDrawingConsent>(requestId, entry)))
            {
                return null;
            }
            // The decision is passed through as sent, possibly null; interpreting it is left to
            // the caller.
            return new AnsweredConsent<TConsent>(requestId, pending, answer?["decision"]?.ToString());
        }
    }
}
