using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Vellafen.AddIn.Core.DynamicContext;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Bridge
{
    // The `agent` progress stream's typed payloads: one payload per frame,
    // camelCase, with absent fields omitted. Progress frames are render
    // instructions only; they carry no tool arguments or modeling state.

    internal static class AgentProgressWire
    {
        /// <summary>
        /// One shared options instance so every frame gets camelCase names and drops null members;
        /// a null optional field is left out of the frame rather than sent as null.
        /// </summary>
        private static readonly JsonSerializerOptions WireJsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        internal static JObject ToJObject<T>(T payload)
        {
            // Serializes with System.Text.Json, then parses into a Newtonsoft JObject, so the
            // naming and null-omission rules above apply before the frame joins the
            // Newtonsoft-based envelope.
            return JObject.Parse(JsonSerializer.Serialize(payload, WireJsonOptions));
        }

        /// <summary>One tool call as the host renders it, lifecycle folded in: the
        /// user sees a running tool, then its outcome, not two kinds of note.
        /// </summary>
        // {callId, round, index, tool, label, kind, status, bookkeeping?, subject?,
        //  document?, planStepId?, startedAt?, endedAt?, failure?, outcome?}
        internal static JObject ForToolCall(ToolCallActivity activity)
        {
            var call = activity.Call;
            // Bookkeeping is sent only when true; false becomes null and is omitted, so the host
            // reads a missing flag as not bookkeeping.
            return ToJObject(new AgentToolPayload(
                call.CallId, activity.Round, call.Index, call.Tool,
                call.Activity.Code, AgentToolKinds.Of(call.Activity.Kind), AgentToolStates.Of(call.Stage),
                call.Activity.Bookkeeping ? true : (bool?)null,
                call.Subject is { } subject ? SubjectPayload(subject) : null,
                call.Document is { } document ? new AgentToolDocumentPayload(document.Title, document.Path) : null,
                call.PlanStepId,
                call.StartedAt is { } started ? started.ToUnixTimeMilliseconds() : (long?)null,
                call.EndedAt is { } ended ? ended.ToUnixTimeMilliseconds() : (long?)null,
                call.Failure is { } failure ? new AgentToolFailurePayload(failure.Code, failure.Params) : null,
                call.Outcome is { } outcome ? OutcomePayload(outcome) : null));
        }

        private static AgentToolOutcomePayload OutcomePayload(ToolOutcome outcome)
        {
            // Notes always go through Listed, while verification and sources become null, and so
            // are omitted, when the outcome has none.
            return new AgentToolOutcomePayload(
                outcome.Requested, outcome.Realized, outcome.Feature,
                outcome.Verification is { } verification ? AgentToolVerifications.Of(verification) : null,
                AgentToolNotes.Listed(outcome.Notes),
                outcome.Sources is { } sources ? new AgentToolSourcesPayload(sources.Count, sources.Titles) : null,
                outcome.Screenshot);
        }

        private static AgentToolSubjectPayload SubjectPayload(ToolSubject subject)
        {
            return new AgentToolSubjectPayload(
                subject.Name, subject.Sketch, subject.Face,
                subject.FaceSide is { } side ? AgentFaceSides.Of(side) : null,
                subject.DepthMm, subject.RadiusMm, subject.DiameterMm, subject.ThicknessMm,
                subject.Count, subject.Material, subject.Query, subject.Path);
        }

        /// <summary>A phase of the run for the live run line: {round, phase, since,
        /// reason?, attempt?, retryAt?}.</summary>
        internal static JObject ForPhase(PhaseActivity phase)
        {
            // Since is always sent; reason and retryAt appear only when set.
            return ToJObject(new AgentPhasePayload(
                phase.Round, AgentRunPhases.Of(phase.Phase), phase.Since.ToUnixTimeMilliseconds(),
                phase.Reason is { } reason ? AgentPhaseReasons.Of(reason) : null,
                phase.Attempt,
                phase.RetryAt is { } retry ? (long?)retry.ToUnixTimeMilliseconds() : null));
        }

        // {round, sequence, delta}
        internal static JObject NarrationPayload(int round, int sequence, string text)
        {
            // Narration is redacted here, then handed to the undecorated token builder, which does
            // no redaction of its own.
            return BuildAgentTokenPayload(round, sequence, Redacted(text));
        }

        // {round, sequence, delta}, with the delta redacted for the UI.
        internal static JObject BuildThinkingPayload(int round, int sequence, string? delta)
        {
            // A null delta becomes an empty string, so the frame always carries a delta.
            return ToJObject(new AgentThinkingPayload(round, sequence, Redacted(delta ?? "")));
        }

        // The undecorated progress token: `{round: step, sequence, delta}`.
        internal static JObject BuildAgentTokenPayload(int step, int sequence, string delta)
        {
            // The caller's step is sent as the round field.
            return ToJObject(new AgentTokenPayload(step, sequence, delta ?? ""));
        }

        // {documents: [{title, saved, path?}], committed, marker}
        internal static JObject ForOutcome(RunOutcomeView outcome)
        {
            // ResumeFromStepId is sent under the name marker; a null value drops it from the
            // frame.
            return ToJObject(new AgentOutcomePayload(
                outcome.Documents.Select(document => new AgentOutcomeDocumentPayload(document.Title, document.Saved, document.Path)).ToList(),
                outcome.Committed, outcome.ResumeFromStepId));
        }

        // {round, part, title}
        internal static JObject? ForReasoning(ReasoningActivity reasoning)
        {
            // Trimming comes after redaction, so a title that is all whitespace or fully held back
            // by the redactor becomes empty.
            var title = Redacted(reasoning.Title).Trim();
            if (title.Length == 0)
            {
                // An empty title sends no frame at all; callers must handle null.
                return null;
            }
            return ToJObject(new AgentReasoningPayload(reasoning.Round, reasoning.Part, title));
        }

        private static string Redacted(string text)
        {
            // A fresh redactor per text, flushing its held remainder at the end.
            var uiRedactor = new CopilotUiStreamRedactor();
            // Redactor state is never shared between texts, so a tail held back from one text
            // cannot leak into the next.
            return uiRedactor.FilterForUi(text) + uiRedactor.TakeHeldTail();
        }

        // The host's wire phase vocabulary; an unlisted phase reads as "start".
        internal static string ToWirePhase(MacroProgressPhase phase) => phase switch
        {
            MacroProgressPhase.Start => "start",
            MacroProgressPhase.FilletsStart => "fillets-start",
            MacroProgressPhase.FilletsFailed => "fillets-failed",
            MacroProgressPhase.FilletsDone => "fillets-done",
            MacroProgressPhase.HolesStart => "holes-start",
            MacroProgressPhase.HolesDone => "holes-done",
            MacroProgressPhase.Verify => "verify",
            MacroProgressPhase.Completed => "completed",
            MacroProgressPhase.Generating => "generating",
            MacroProgressPhase.ConceptsGenerating => "concepts-generating",
            MacroProgressPhase.Generated => "generated",
            MacroProgressPhase.Validated => "validated",
            MacroProgressPhase.GenerationFailed => "generation-failed",
            MacroProgressPhase.ValidationFailed => "validation-failed",
            MacroProgressPhase.ExecutionFailed => "execution-failed",
            MacroProgressPhase.Verifying => "verifying",
            MacroProgressPhase.Repairing => "repairing",
            MacroProgressPhase.VerificationFailed => "verification-failed",
            MacroProgressPhase.Cancelled => "cancelled",
            MacroProgressPhase.TargetingDocument => "targeting-document",
            MacroProgressPhase.ValidatingMacro => "validating-macro",
            MacroProgressPhase.ExecutingMacro => "executing-macro",
            _ => "start",
        };
    }
}
