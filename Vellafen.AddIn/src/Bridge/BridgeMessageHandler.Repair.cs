using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Core.MacroGeneration;
using Vellafen.AddIn.Core.Observability;
using Vellafen.AddIn.Core.Registry;
using Vellafen.AddIn.Core.Telemetry;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings;
using Vellafen.Drawings.Model;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Vellafen.AddIn.Core.Drawings.Agent;
using Vellafen.AddIn.Core.Usage;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using swConst = SolidWorks.Interop.swconst;

namespace Vellafen.AddIn.Core.Bridge
{
    public sealed partial class BridgeMessageHandler
    {
        private sealed partial class MacroVerificationLoop
        {
            private Task<RepairStep> TryApplyRepairAsync(
                MacroOutcome repairMacro,
                int attempt,
                int apiYear,
                string? routingMode,
                CancellationToken ct)
            {
                // A repair what will mutate the model — VBA run, a part run or a
                // file created — cannot be tucked behind an already given answer;
                // the user has read it.
                //
                // A native tool is different: it has already been dispatched by
                // then, and its report is what the model told the user. Applying
                // one here is the whole point of verification — that is how an
                // unverified "done" becomes a tool call. Refusing it refused the
                // repair, not the answer, so a failed native action that could
                // be corrected shipped as "done" with nothing repaired and
                // nothing disclosed.
                if (AnswerStands && !repairMacro.OpensBand)
                {
                    // The displaced claim is the statement the repair would have contradicted.
                    // When it is present, the stop text quotes it to the user.
                    var withheld = repairMacro.DisplacedClaim?.Trim();
                    var why = repairMacro.Guidance?.Trim();

                    if (string.IsNullOrEmpty(why))
                    {
                        why = "it asked to mutate the model after a report had already been read.";
                    }

                    Logger.Warn($"Verification requested a repair inside an answer-stands band; not applied ({why}).");

                    // The answer names what is wrong. The check disagrees, so it
                    // becomes a finding instead of a correction that never ran.
                    return Task.FromResult(Stop(string.IsNullOrEmpty(withheld)
                        ? $"{repairMacro.Guidance} A repair was requested, but these facts are already shown, so it was not applied."
                        : $"{repairMacro.Guidance} This contradicts the result above: {withheld}"));
                }

                // Band-opening repairs, and every repair outside an answer band, go on to be
                // planned and executed.
                return TryApplyRepairCoreAsync(repairMacro, attempt, apiYear, routingMode, ct);
            }

            private async Task<RepairStep> TryApplyRepairCoreAsync(
                MacroOutcome repairMacro,
                int attempt,
                int apiYear,
                string? routingMode,
                CancellationToken ct)
            {
                // A repair runs the same mutation the answer reported, so it must go where
                // that mutation went. Substituting the chat question by intent routes it
                // to the backend again and lets a verifier seed inject steps the tool-seed
                // policy just removed.
                var repairRequest = repairMacro.OriginalRequestText;

                // The repair names one route, in full — scope, VBA driver and result kind.
                var repair = MutationRoutes.Bundle(repairMacro.MutationRoute).Seed(repairRequest);
                // The next verification pass is numbered attempt + 1, so this progress line
                // matches the pass that will check the repair.
                await SendProgressAsync(
                    MacroProgressPhase.Repairing,
                    $"Repairing model (attempt {attempt + 1}/{MaxAttempts})",
                    routingMode);

                // Only a request that must reach a repair macro is run again as one.
                // A binding that forecloses scripting reaches no_supported_route
                // here instead of being steered into a runtime the driver would then
                // refuse for it; the loop settles on the block as its final answer.
                var repairFacts = repairMacro.SelectedRouteProven
                    ? _session.Facts.With(repair.ToFact())
                    : _session.Facts.WithCleared(Vellafen.FeatureEngine.Contracts.FactScope.ScriptingPolicy);
                // This action is the last fallback target if neither the planner nor the prepared
                // macro yields one.
                var repairTarget = _host.TryExtractActionTargetFromAgentResult(repairMacro.Target);
                var action = new AgentActionTarget
                {
                    TargetScope = repairTarget?.ReferencedDocumentType is not null
                        ? AgentTargetScopes.ComponentPart
                        : AgentTargetScopes.AssemblyDocument,
                    ParentAssemblyDocId = repairTarget?.ParentAssemblyDocId,
                    ReferencedDocumentType = repairTarget?.ReferencedDocumentType,
                    RequestKind = repair.Kind,
                    ExecutionSummary = repairTarget?.ExecutionSummary ?? _host.TryExtractExecutionSummaryFromAgentResult(repairMacro.Target),
                    FinalUserSummary = _host.TryExtractFinalUserSummaryFromAgentResult(repairMacro.Target),
                    ComponentName = repairTarget?.ComponentName,
                    ComponentPid = repairTarget?.ComponentPid,
                    ReferencedDocumentPath = repairTarget?.ReferencedDocumentPath,
                    Formality = repair.Formality,
                    MutationTool = repair.Tool
                };

                var plannerResult = await _runner.RunPlannerAsync(
                    new PlannerRunInput
                    {
                        UserRequest = repairRequest,
                        SessionFacts = repairFacts
                    },
                    _session,
                    "unknown",
                    apiYear,
                    "untrusted",
                    ct).ConfigureAwait(false);

                // An answer or a failure from the planner means nothing executable exists. An
                // answer's text becomes the final summary.
                if (plannerResult is AnswerOutcome || plannerResult is FailureOutcome)
                {
                    return Stop(plannerResult is AnswerOutcome answer
                        ? answer.Text
                        : "Verification requested a repair, but the repair planner did not produce an executable action.");
                }

                AgentActionTarget? repairAction;
                Vellafen.FeatureEngine.Contracts.AgentRequestCapture? repairCapture = null;
                bool repairActOnly;
                if (plannerResult is MacroOutcome plannedRepair)
                {
                    repairAction = _host.TryExtractActionTargetFromAgentResult(plannedRepair.Target);
                    repairCapture = _host.TryExtractRequestCaptureFromAgentResult(plannedRepair.Target);
                    // The opt-in fact is looked up by key. FirstOrDefault yields the default when
                    // the session has no such fact.
                    NormalizeSelectedMeasurementEvidence(
                        repairAction,
                        repairCapture,
                        repairRequest,
                        repairFacts.Rows.FirstOrDefault(fact => fact.Key == Vellafen.FeatureEngine.Contracts.FactKeys.SelectionMeasurementFallbackOptIn));

                    if (plannedRepair.Executable)
                    {
                        await SendProgressAsync(
                            MacroProgressPhase.Generating,
                            "Preparing repair macro",
                            routingMode).ConfigureAwait(false);
                    }

                    // Only an executable plan is prepared act-only. Otherwise the macro is
                    // prepared normally.
                    repairActOnly = plannedRepair.Executable;
                }
                else
                {
                    repairAction = new AgentActionTarget
                    {
                        TargetScope = AgentTargetScopes.AssemblyDocument,
                        RequestKind = repair.Kind
                    };
                    // No act-only decision reached this branch, so the answer the
                    // user saw was a repair bundle. It stays one.
                    repairMacro = repairMacro.WithRepairRoute();
                    repairActOnly = false;
                }

                var repaired = await _host.TryPrepareAgentMacroForExecutionCoreAsync(
                    _bridge,
                    _envelope,
                    repairMacro,
                    ExecutionOrigin.VerificationLoop,
                    actOnly: repairActOnly,
                    priorToolResult: null,
                    repairAction,
                    repairCapture,
                    apiYear,
                    _session.Policy,
                    ct).ConfigureAwait(false);
                // A null result from preparation means no macro exists to run, so the loop stops
                // before touching the document.
                if (repaired is null)
                {
                    return Stop($"Verification requested a repair on attempt {attempt + 1}, but the repair macro could not be prepared.");
                }

                var repairedAction = _host.TryExtractActionTargetFromAgentResult(repaired.Target) ?? repairAction ?? action;
                // The target is resolved again from the live application, because the repair may
                // name a different component or document than the earlier run.
                var (repairedTarget, targetError) = _host.TryResolveExecutionTargetForAgentAction(SwApp, repairedAction);
                if (targetError is not null || repairedTarget?.ErrorMessage is not null)
                {
                    return Stop(targetError ?? repairedTarget?.ErrorMessage ?? "Repair could not be retargeted.");
                }

                var repairCtx = new ActorCheckerRepairContext
                {
                    PrimaryErrorSummary = "Verification failed for the generated macro.",
                    AttemptedCode = repaired.MacroVbaCode,
                    DiagnosticSummary = "Verification requested a follow-up action."
                };

                // In-executor repair is disabled here; any correction must come from the next
                // verification pass, which keeps the loop within MaxAttempts.
                var nextExec = await _host.ExecuteMacroAsync(
                        repaired.MacroVbaCode,
                        repairedTarget!,
                        shouldCloseAfter: false,
                        enableActorCheckerRepair: false,
                        seedOperationPlanJson: null,
                        actorCheckerRepairContext: repairCtx,
                        executionOrigin: ExecutionOrigin.VerificationLoop,
                        disclosure: null,
                        ct: ct)
                    .ConfigureAwait(false);

                // A null result means the supervisor had already been disposed, as the stop text
                // states.
                if (nextExec is null)
                {
                    return Stop("Verification requested a repair, but the macro execution supervisor had already been disposed.");
                }

                // A repair that does not run is not evidence of anything: the
                // loop stops below with a summary naming it. Reporting it as a
                // failure first printed the same sentence twice.
                if (DisplacedByWorkspace(nextExec) is { } holder)
                {
                    // The stored last result is cleared on each stop path, so a repair that did
                    // not count is not read back later as the latest execution.
                    await MacroExecutionSupervisor.Instance.ClearLastExecutionResultAsync(ct).ConfigureAwait(false);
                    return Stop(WorkspaceBusyReport(holder));
                }

                // A run that reports success but omitted its mutation is caught before the success
                // check, so it is never passed on as an applied repair.
                if (SilentMutationOmission(
                        repaired.MacroVbaCode,
                        nextExec,
                        repaired.ScriptInvocation is not null,
                        repaired.SelectedRouteProven ? repair : null,
                        repairMacro.OpensBand) is { } repairOmission)
                {
                    await MacroExecutionSupervisor.Instance.ClearLastExecutionResultAsync(ct).ConfigureAwait(false);
                    return Stop(OmissionReport(repairOmission));
                }

                if (!nextExec.Success)
                {
                    // A verification repair is not the executor's job: a closed
                    // document, a runtime a policy refuses, or an unreadable
                    // machine reply does not stop the loop, it tells it how to
                    // end — by account if a mutation is known to have run, as
                    // an unconfirmed check otherwise. Recovery is not given a
                    // chance: a failed prior repair has already spent the one
                    // bounded attempt, and it takes a document, not VBA.
                    Logger.Warn($"[Verify] repair attempt {attempt + 1} ended without a verdict: {nextExec.ErrorMessage}");
                    await MacroExecutionSupervisor.Instance.ClearLastExecutionResultAsync(ct).ConfigureAwait(false);
                    // The wording depends on the route's posture: an observe-only route could
                    // never have repaired anything.
                    return Stop(repair.Fact.ExecutionPosture == ExecutionPosture.ObserveOnly
                        ? "The verifier asked for a repair that does not mutate, and read-only work cannot repair a model. This is both observations."
                        : "The repair could not run, so the model could not be checked or repaired.");
                }

                // Only a successful, non-displaced, non-omitting run reaches this point, so a
                // returned repair always carries a result that actually ran.
                return new RepairStep(
                    new AppliedRepair(repairedAction, repairedTarget!, repaired.MacroVbaCode, nextExec),
                    Summary: null);
            }
        }
    }
}
