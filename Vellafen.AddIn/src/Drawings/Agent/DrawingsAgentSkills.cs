using Vellafen.Drawings.Contracts.Standard;
using Vellafen.Drawings.Execution;

namespace Vellafen.AddIn.Core.Drawings.Agent
{
    /// <summary>
    /// The agent's drawing actions as typed tools: making a drawing of the open model and reviewing
    /// one. A refusal inside a method is the tool's answer, not a crash.
    /// </summary>
    internal sealed class DrawingsAgentSkills : IDrawingsSkills, IDrawingsStandardSource
    {
        /// <summary>The run name the agent's pending consents are recorded under.</summary>
        public const string CreateRun = "agent_create";

        /// <summary>
        /// Separates the blocking issues when several are joined into one refusal reason.
        /// </summary>
        private const string BlockerSeparator = "; ";

        private readonly IDrawingsAgentBridge _bridge;
        private readonly DrawingsAgentCall _call;

        public DrawingsAgentSkills(IDrawingsAgentBridge bridge, DrawingsAgentCall call)
        {
            _bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
            _call = call ?? throw new ArgumentNullException(nameof(call));
        }

        /// <summary>
        /// Makes a drawing of the open or attached model: a stored drawing is reused or recreated where
        /// it can be, otherwise a plan is made and written, asking first before a drawing is
        /// overwritten or an assembly saved.
        /// </summary>
        public async Task<DrawingCreation> CreateAsync(
            Vellafen.Drawings.Contracts.DrawingRequest request,
            CancellationToken ct)
        {
            // The model is resolved first; without one there is nothing to plan, look up or
            // protect.
            var modelPath = _bridge.TargetModel(_call);
            if (string.IsNullOrWhiteSpace(modelPath))
            {
                return Refused(
                    "RC-NO-MODEL",
                    "no part or assembly is open or attached to make a drawing of");
            }

            // A drawing whose path is protected is refused before anything is drawn.
            if (DrawingProtectedPathHold.ForTheDrawingOf(modelPath) is { } stands)
            {
                return Refused(stands.Code, stands.Prose);
            }

            // A stored drawing is tried before planning, and only a Planned outcome goes on to
            // make a new plan.
            return await _bridge.StoredDrawingAsync(_call, modelPath, request, ct).ConfigureAwait(false) switch
            {
                StoredDrawingDrawn.Planned made => await PlannedAsync(modelPath, request, made.Miss, ct).ConfigureAwait(false),
                StoredDrawingDrawn.Stopped stopped => Refused("RC-DRAFT-UNSAVED", stopped.Said.Transcript),
                StoredDrawingDrawn.Unwritten taken => Unwritten(
                    modelPath,
                    taken.Slot,
                    // The resume replaces the drawing for this model and request.
                    asked => Bridge.PendingDrawingConsent.Overwrite.ForRequest(
                        _call.Envelope, modelPath, asked, request)),
                StoredDrawingDrawn.Recreated recreated => new DrawingCreation(
                    new DrawingsWriteAnswer.Reached(
                        DrawingsToolAnswer.Of(recreated.Answer.Transcript), Changed: true),
                    recreated.Made.Drawn),
                var other => throw new InvalidOperationException(
                    $"{other.GetType().Name} is not a stored-drawing outcome the agent knows"),
            };
        }

        /// <summary>
        /// Plans the drawing of <paramref name="modelPath"/> and writes it, or asks or refuses when it
        /// cannot.
        /// </summary>
        private async Task<DrawingCreation> PlannedAsync(
            string modelPath, Vellafen.Drawings.Contracts.DrawingRequest request, ReplicaMiss miss, CancellationToken ct)
        {
            var planning = await _bridge.PlanAsync(_call, modelPath, request, miss, ct).ConfigureAwait(false);
            var planned = planning.Planned;
            // A plan that needs input asks the user to pick a standard; an empty message still asks.
            if (planned is { Outcome: "needs_input", Ask: { } ask })
            {
                return new DrawingCreation(
                    new DrawingsWriteAnswer.Asks(
                        new DrawingsTurnChoice.PickStandard(
                            new Bridge.PendingDrawingStandardAsk(
                                _call.Envelope,
                                ask,
                                modelPath,
                                request,
                                PlanOnly: false,
                                Batch: null),
                            planned.Message ?? string.Empty)),
                    DrawingPath: null);
            }

            if (planned.Success && planned.Plan is { } plan)
            {
                // A plan can succeed and still be refused when its validation report is marked not
                // executable. A missing report does not block.
                if (planned.ValidationReport is { IsExecutable: false } report)
                {
                    return Refused(
                        "RC-NO-PLAN",
                        string.Join(BlockerSeparator, report.BlockingIssues.Select(issue => issue.Message)));
                }

                var noticePrefix = planned.LeadingNotice;

                // Only a Write slot goes on to writing; every other slot is sent to Unwritten with
                // a resume that replays this exact plan.
                return planning.Subsystem.SlotFor(
                    modelPath,
                    WhenVellafensDrawingExists.AskBeforeOverwrite,
                    Bridge.DrawingOverwriteGrant.For(_call.Envelope),
                    plan.Meta?.SourceReferenceFingerprints,
                    configuration: null) switch
                {
                    GeneratedSlot.Write slot => await WrittenAsync(
                        planning.Subsystem, modelPath, slot, plan, noticePrefix, ct).ConfigureAwait(false),
                    var other => Unwritten(
                        modelPath,
                        other,
                        asked => Bridge.PendingDrawingConsent.Overwrite.ForPlan(
                            _call.Envelope, modelPath, asked, plan, noticePrefix, _call.ModelId, CreateRun)),
                };
            }

            // Reached when planning failed or produced no plan; a missing message gets a default
            // reason.
            return Refused("RC-NO-PLAN", planned.Message ?? "no drawing plan was produced");
        }

        /// <summary>
        /// A slot with no file to write into: asked about when an overwrite needs the user's consent,
        /// refused when the drawing already exists or is held with unsaved work. The resume is what
        /// replaces the file once the user has said so.
        /// </summary>
        private static DrawingCreation Unwritten(
            string modelPath,
            GeneratedSlot slot,
            Func<ProvenDrawing, Bridge.PendingDrawingConsent.Overwrite> resume)
        {
            // Only Asks, Full and Held are valid here, because Write is handled by the caller.
            // Anything else throws.
            return slot switch
            {
                GeneratedSlot.Asks { Drawing: var asked } => new DrawingCreation(
                    new DrawingsWriteAnswer.Asks(
                        new DrawingsTurnChoice.ConfirmOverwrite(
                            resume(asked),
                            GeneratedSlotReplies.Asks(asked, modelPath))),
                    DrawingPath: null),
                GeneratedSlot.Full => Refused(
                    "RC-DRAWING-EXISTS", GeneratedSlotReplies.Full(modelPath).Transcript),
                GeneratedSlot.Held { Drawing: var held } => Refused(
                    "RC-DRAFT-UNSAVED", held.Refusal),
                var other => throw new InvalidOperationException(
                    $"a slot asked about was resolved to {other.GetType().Name}"),
            };
        }

        /// <summary>
        /// Settles whether the assembly must be saved first - from the turn's answers, or by asking the
        /// user - and writes the drawing.
        /// </summary>
        private async Task<DrawingCreation> WrittenAsync(
            IDrawingSubsystem subsystem,
            string modelPath,
            GeneratedSlot.Write slot,
            Vellafen.Drawings.Contracts.DrawingPlan plan,
            string noticePrefix,
            CancellationToken ct)
        {
            // The save need is first narrowed by the parts this turn already knows are missing,
            // then settled by the save answers the user already gave in this turn. Only what is
            // still open is asked.
            var outcome = (await subsystem
                .AssemblySaveNeedAsync(modelPath, plan, ct).ConfigureAwait(false))
                .Given(Bridge.TurnMissingParts.Of(_call.Envelope))
                .AnsweredBy(Bridge.AssemblySaveAnswers.For(_call.Envelope));
            switch (outcome)
            {
                case AssemblySaveStep.Draw made:
                    return await MadeAsync(
                        subsystem, slot, plan, made.Answer, noticePrefix, ct).ConfigureAwait(false);
                case AssemblySaveStep.Stop stop:
                    // Unsaved and unread assemblies get different refusal codes, so the agent can
                    // tell them apart.
                    return Refused(
                        stop.Why is AssemblySaveNeed.Unsaved ? "RC-ASSEMBLY-UNSAVED" : "RC-ASSEMBLY-UNREAD",
                        stop.Why.Refusal);
                case AssemblySaveStep.Ask ask:
                    return new DrawingCreation(
                        new DrawingsWriteAnswer.Asks(
                            new DrawingsTurnChoice.ConfirmAssemblySave(
                                Bridge.PendingDrawingConsent.AssemblySave.ForPlan(
                                    _call.Envelope,
                                    modelPath,
                                    ask,
                                    plan,
                                    noticePrefix,
                                    _call.ModelId,
                                    CreateRun))),
                        DrawingPath: null);
                case var other:
                    throw new InvalidOperationException(
                        $"an assembly-save step of {other.GetType().Name}");
            }
        }

        private async Task<DrawingCreation> MadeAsync(
            IDrawingSubsystem subsystem,
            GeneratedSlot.Write slot,
            Vellafen.Drawings.Contracts.DrawingPlan plan,
            AssemblySaveAnswer assemblySave,
            string noticePrefix,
            CancellationToken ct)
        {
            var made = await _bridge.ExecuteAsync(
                _call,
                subsystem,
                slot,
                plan,
                assemblySave,
                noticePrefix,
                ct).ConfigureAwait(false);
            // A failed execution reports its markdown as an error answer with Drew false and no
            // written path. It is not thrown.
            return made.Success
                ? new DrawingCreation(
                    new DrawingsWriteAnswer.Reached(
                        DrawingsToolAnswer.Of(made.Markdown), Changed: true),
                    made.DrawingPath)
                : new DrawingCreation(
                    new DrawingsWriteAnswer.Reached(
                        new DrawingsToolAnswer(made.Markdown, IsError: true),
                        Changed: false),
                    DrawingPath: null);
        }

        public Task<DrawingReview> ReviewAsync(string drawingPath, CancellationToken ct)
        {
            return _bridge.ReviewAsync(_call, drawingPath, ct);
        }

        /// <summary>The company standard's rules, as the bridge loads them.</summary>
        public Task<StandardRuleSet> RulesAsync(CancellationToken ct)
        {
            return _bridge.RulesAsync(ct);
        }

        /// <summary>
        /// A refusal never carries a written path.
        /// </summary>
        private static DrawingCreation Refused(string code, string reason)
        {
            return new DrawingCreation(
                new DrawingsWriteAnswer.Refused(DrawingsToolAnswer.Refused(code, reason)),
                DrawingPath: null);
        }
    }
}
