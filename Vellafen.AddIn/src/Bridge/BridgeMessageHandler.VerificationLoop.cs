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
    public sealed partial class BridgeMessageHandler : IAgentMacroExecutor, IDrawingsAgentBridge
    {
        /// <summary>
        /// Picks the document a macro runs against: the active part, or a file-backed component of
        /// the active assembly. Failures are returned through ErrorMessage on the target rather
        /// than thrown, so callers must check it before executing.
        /// </summary>
        private static class MacroExecutionTargetResolver
        {
            internal static MacroExecutionTarget Resolve(
                SldWorks? swApp,
                AgentActionTarget? actionTarget)
            {
                // A missing application, no open document or an active document that is not an
                // IModelDoc2 all end here with only an error set.
                var activeDoc = swApp?.ActiveDoc as IModelDoc2;
                if (activeDoc is null)
                {
                    return new MacroExecutionTarget
                    {
                        ErrorMessage = "No active SolidWorks document is available."
                    };
                }

                // A document whose type cannot be read is treated as swDocNONE, so it fails the
                // part and assembly checks below and ends with the "requires an active assembly
                // document" error when component scope was asked for.
                var activeSwDocType = ComInteropHelpers.SwDocumentType(activeDoc) ?? (int)swDocumentTypes_e.swDocNONE;
                var target = NewTarget(activeDoc, activeSwDocType, actionTarget);

                // An assembly turn that the plan did not scope to a component may still be turned
                // into component scope here, which is why the scope check below is repeated after
                // this call.
                if (!IsComponentScope(target.TargetScope) && IsAssemblyDoc(activeDoc))
                {
                    AdoptPreferredComponent(target, activeDoc, actionTarget);
                }

                // Anything still not component-scoped runs directly in the active document with
                // the target as built.
                if (!IsComponentScope(target.TargetScope))
                {
                    return target;
                }

                // Component scope with no assembly open cannot reach a referenced file. It is
                // either rewritten to run in the active part, or refused for any other document
                // type.
                if (activeSwDocType != (int)swDocumentTypes_e.swDocASSEMBLY)
                {
                    return DemoteComponentScope(target, activeSwDocType);
                }

                // Fills in the component from the live assembly: first by persistent id or name,
                // falling back to the first component, and only then from the current selection.
                AdoptResolvedComponent(target, activeDoc, actionTarget);

                // A component without a referenced file path cannot be opened for the macro, so it
                // is refused here rather than run against the assembly by mistake.
                if (string.IsNullOrWhiteSpace(target.ReferencedDocumentPath))
                {
                    target.ErrorMessage = "The selected component does not expose a file-backed referenced document. Virtual or unresolved components are not supported for this workflow.";
                    return target;
                }

                // When neither the plan nor the live component gave a usable type, the type is
                // guessed from the referenced file path.
                if (IsUnknownType(target.TargetDocumentType))
                {
                    target.TargetDocumentType = GuessDocumentTypeName(target.ReferencedDocumentPath);
                }

                // A summary from the plan is kept. A default is only written when none exists,
                // naming the component when its name is known.
                if (string.IsNullOrWhiteSpace(target.ExecutionSummary))
                {
                    target.ExecutionSummary = !string.IsNullOrWhiteSpace(target.ComponentName)
                        ? $"Apply the requested change to {target.ComponentName}."
                        : "Apply the requested change to the referenced component document.";
                }

                return target;
            }

            /// <summary>
            /// Builds the starting target from the active document and the plan's hints. Component
            /// fields are copied as given and are only overwritten later if a live component
            /// resolves.
            /// </summary>
            private static MacroExecutionTarget NewTarget(
                IModelDoc2? activeDoc, int activeSwDocType, AgentActionTarget? actionTarget)
            {
                var target = new MacroExecutionTarget
                {
                    TargetScope = AgentTargetScopes.Normalize(actionTarget?.TargetScope),
                    TargetDocumentType = ComInteropHelpers.GetDocumentTypeName(activeSwDocType),
                    RoutingMode = IsAssemblyDoc(activeDoc) ? "assembly_direct" : "part_direct",
                    ParentDocument = activeDoc,
                    ParentDocumentTitle = SafeGetDocumentTitle(activeDoc),
                    ParentDocumentPath = SafeGetDocumentPath(activeDoc),
                    ParentAssemblyDocId = actionTarget?.ParentAssemblyDocId,
                    ExecutionSummary = actionTarget?.ExecutionSummary,
                    FinalUserSummary = actionTarget?.FinalUserSummary,
                    ComponentName = actionTarget?.ComponentName,
                    ComponentPid = actionTarget?.ComponentPid,
                    ReferencedDocumentPath = actionTarget?.ReferencedDocumentPath
                };

                // A referenced document type named by the plan outranks the active document's own
                // type, because component work edits the referenced file and not the assembly.
                if (!string.IsNullOrWhiteSpace(actionTarget?.ReferencedDocumentType))
                {
                    target.TargetDocumentType = actionTarget.ReferencedDocumentType;
                }

                return target;
            }

            /// <summary>
            /// When an assembly turn is not yet scoped to a component, the file
            /// behind the preferred component is what the macro must target —
            /// adopt it here, once, before anything runs.
            /// </summary>
            private static void AdoptPreferredComponent(
                MacroExecutionTarget target, IModelDoc2? activeDoc, AgentActionTarget? actionTarget)
            {
                // The false argument is passed on as given. A null result leaves the target
                // unchanged, so the turn stays assembly-scoped.
                var component = TryResolvePreferredComponentTarget(activeDoc, actionTarget, false);
                if (component is null)
                {
                    return;
                }

                target.TargetScope = AgentTargetScopes.ComponentPart;
                target.RoutingMode = "assembly_component";
                target.ComponentName = component.Name;
                target.ComponentPid = component.PersistentId;
                target.ReferencedDocumentPath = component.ReferencedDocumentPath;

                // A blank or "Unknown" component type would discard a better type already on the
                // target, so it is skipped.
                if (!IsUnknownType(component.ReferencedDocumentType))
                {
                    target.TargetDocumentType = component.ReferencedDocumentType;
                }
            }

            /// <summary>
            /// Unlike AdoptPreferredComponent, this keeps values already set on the target when the
            /// live component lacks them, and it leaves TargetScope as it is.
            /// </summary>
            private static void AdoptResolvedComponent(
                MacroExecutionTarget target, IModelDoc2? activeDoc, AgentActionTarget? actionTarget)
            {
                var component = LiveDocumentResolver.ResolveComponent(
                                    activeDoc,
                                    actionTarget?.ComponentPid,
                                    actionTarget?.ComponentName,
                                    true)
                                ?? LiveDocumentResolver.ResolveSelectedComponent(activeDoc);

                if (component is null)
                {
                    return;
                }

                target.RoutingMode = "assembly_component";
                target.ComponentName = component.Name;
                target.ComponentPid = component.PersistentId;

                // An empty live path must not erase a path the plan supplied. The check that
                // follows refuses the target only if both are empty.
                if (!string.IsNullOrWhiteSpace(component.ReferencedDocumentPath))
                {
                    target.ReferencedDocumentPath = component.ReferencedDocumentPath;
                }

                if (!IsUnknownType(component.ReferencedDocumentType))
                {
                    target.TargetDocumentType = component.ReferencedDocumentType;
                }
            }

            /// <summary>
            /// A part only stands in for component scope when the part itself is active. Every
            /// component field is cleared so nothing downstream reaches for an assembly that is not
            /// open.
            /// </summary>
            private static MacroExecutionTarget DemoteComponentScope(
                MacroExecutionTarget target, int activeSwDocType)
            {
                // Drawings and swDocNONE end here with an error. Only a part can take the work
                // directly.
                if (activeSwDocType != (int)swDocumentTypes_e.swDocPART)
                {
                    target.ErrorMessage = "Referenced component targeting requires an active assembly document.";
                    return target;
                }

                // The scope becomes "assembly" while the routing becomes "part_direct", so
                // IsComponentScope is false from here on and the macro runs in the active part.
                target.TargetScope = "assembly";
                target.RoutingMode = "part_direct";
                target.ComponentName = null;
                target.ComponentPid = null;
                target.ReferencedDocumentPath = null;
                target.ParentAssemblyDocId = null;
                target.TargetDocumentType = "Part";
                Logger.Warn("[AgentTarget] Received component_part target while active document is a Part; executing directly in active part document.");
                return target;
            }

            private static bool IsComponentScope(string? scope)
            {
                return string.Equals(
                    scope,
                    AgentTargetScopes.ComponentPart,
                    StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Treats null, whitespace and "Unknown" in any letter case alike, so a resolver's
            /// placeholder never overwrites a real type.
            /// </summary>
            private static bool IsUnknownType(string? documentType)
            {
                return string.IsNullOrWhiteSpace(documentType) ||
                       string.Equals(documentType, "Unknown", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Completed means the loop reached a decision. VerifiedSuccess also requires the macro to
        /// have run successfully and the receipt to confirm it.
        /// </summary>
        private sealed class VerificationLoopOutcome
        {
            public MacroExecutionResult? FinalExecutionResult { get; set; }
            public MacroExecutionTarget? FinalExecutionTarget { get; set; }
            public string? FinalSummaryText { get; set; }

            /// <summary>
            /// Concerns the loop could not settle with a repair — what the
            /// user reads instead of silence. Empty on a clean turn.
            /// </summary>
            public IReadOnlyList<HostFinding> Findings { get; set; } = Array.Empty<HostFinding>();

            /// <summary>
            /// The host's verdict on whether the mutation actually produced
            /// what it intended. <see cref="VerifiedSuccess"/> is computed from
            /// it together with execution success — a clean macro run is
            /// evidence, not proof.
            /// </summary>
            public Vellafen.FeatureEngine.Contracts.VerificationReceipt Receipt { get; set; } =
                Vellafen.FeatureEngine.Contracts.VerificationReceiptPolicy.Indeterminate(
                    "Verification did not complete.");

            /// <summary>
            /// Defaults to false, so an outcome built without a verdict never reads as verified.
            /// </summary>
            public bool VerifiedSuccess { get; set; }
            public bool Completed { get; set; }

            /// <summary>Web sources cited by the verification pass (when it ran).</summary>
            public IReadOnlyList<Vellafen.AddIn.Core.WebSearch.WebSearchResult>? WebSearchSources { get; set; }
        }

        /// <summary>
        /// Owns the macro verification loop: run the verification pass, apply a
        /// repair macro when the model disagrees with the request, and re-run
        /// until it verifies or the attempt budget is spent.
        /// </summary>
        private sealed partial class MacroVerificationLoop
        {
            /// <summary>
            /// This budget covers the verification passes. A repair on attempt n is reported to the
            /// user as attempt n+1, so a repair made on the last attempt is never verified again.
            /// </summary>
            private const int MaxAttempts = 3;

            private readonly BridgeMessageHandler _host;
            private readonly IWebViewBridge _bridge;
            private readonly BridgeEnvelope _envelope;
            private readonly BedrockToolAgentRunner _runner;
            private readonly AgentSession _session;
            private readonly Func<int> _nextSequence;

            /// <summary>
            /// The posture the answer was given under, held flat for every turn
            /// of this verification. A repair that borrowed the live session
            /// posture could itself open a band — and a repair that opens a
            /// band before it mutates has left the state it arrived from.
            /// </summary>
            private readonly TurnExecutionPolicy? _answerStandsUnder;

            /// <summary>
            /// True whenever an answer posture was given. In that case mutating repairs are
            /// withheld and unresolved disagreement is reported as a finding.
            /// </summary>
            private bool AnswerStands => _answerStandsUnder is not null;

            /// <summary>
            /// One repair — the action, target, VBA and execution result it
            /// settles on. Only ever produced together: a repair whose macro
            /// never ran is not a state the caller should see.
            /// </summary>
            private readonly record struct AppliedRepair(
                AgentActionTarget Action,
                MacroExecutionTarget Target,
                string Vba,
                MacroExecutionResult Execution);

            /// <summary>
            /// What one repair attempt decided. <c>Applied</c> is present only
            /// when a repair ran and reached execution — the loop stops on any
            /// absence of it, carrying <c>Summary</c> forward as its final said.
            /// </summary>
            private readonly record struct RepairStep(AppliedRepair? Applied, string? Summary);

            /// <param name="answerStandsUnder">
            /// The posture the answer was given under. A verification pass runs
            /// over work that already happened, so every turn of it — the pass
            /// itself and any repair it requests — is granted a fixed copy of
            /// that posture. The live session posture opens a band only for a
            /// turn that receives it; handed down, a repair that needed new
            /// scope would open one across a write it has not made yet, which
            /// is the one attempt nothing can be unwound from. <see langword="null"/>
            /// only where no answer was given — the cancellation path.
            /// </param>
            internal MacroVerificationLoop(
                BridgeMessageHandler host,
                IWebViewBridge bridge,
                BridgeEnvelope envelope,
                BedrockToolAgentRunner runner,
                AgentSession session,
                Func<int> nextSequence,
                TurnExecutionPolicy? answerStandsUnder)
            {
                _host = host;
                _bridge = bridge;
                _envelope = envelope;
                _runner = runner;
                _session = session;
                _nextSequence = nextSequence;
                // Mutation is stripped from the posture once, at construction, so no verification
                // turn can write under the answer's posture.
                _answerStandsUnder = answerStandsUnder?.WithoutMutation();
            }

            internal async Task<VerificationLoopOutcome> RunAsync(
                AgentActionTarget initialActionTarget,
                string initialVbaCode,
                MacroExecutionResult? initialExecutionResult,
                MacroExecutionTarget? initialExecutionTarget,
                string? originalUserRequest,
                string? activeDocType,
                int apiTargetYearHint,
                CancellationToken ct)
            {
                // A target API year stored on the session takes precedence over the caller's hint.
                var apiYear = _session.ApiTargetYear ?? apiTargetYearHint;

                var currentAction = initialActionTarget;
                var currentVba = initialVbaCode;
                var currentExec = initialExecutionResult;
                var currentTarget = initialExecutionTarget;
                string? finalSummary = null;
                var verifiedSuccess = false;
                var completed = false;
                // Starts as indeterminate, so a loop that is cancelled or exhausts its attempts
                // reports no verdict rather than success.
                var finalReceipt = IndeterminateVerification(
                    "Verification did not produce a host verdict.");
                IReadOnlyList<Vellafen.AddIn.Core.WebSearch.WebSearchResult>? lastVerificationWebSources = null;

                IReadOnlyList<HostFinding> findings = Array.Empty<HostFinding>();

                for (var attempt = 1; attempt <= MaxAttempts; attempt++)
                {
                    // Cancellation is checked before each pass and surfaces as an exception, so no
                    // outcome is returned on that path.
                    ct.ThrowIfCancellationRequested();
                    await SendProgressAsync(
                        MacroProgressPhase.Verifying,
                        $"Verifying model state (attempt {attempt}/{MaxAttempts})",
                        currentTarget?.RoutingMode);

                    var input = BuildInput(currentAction, currentTarget, currentExec, currentVba, originalUserRequest, attempt);
                    var outcome = await RunOneAttemptAsync(input, activeDocType, ct).ConfigureAwait(false);
                    // Only the sources from the latest pass are kept. Earlier passes' citations
                    // are replaced.
                    lastVerificationWebSources = outcome.WebSearchSources;

                    // Verification ran, but the pass itself did not resolve — a
                    // budget, cost or cancellation reason. It is not a model
                    // decision either way, so it must not repair a model that
                    // may have built exactly what was asked: stop and account
                    // for the mutation the model already made.
                    if (outcome is FailureOutcome verificationFailure)
                    {
                        Logger.Warn($"[Verify] the verification pass ended without a verdict: {verificationFailure.Reason}");
                        findings = new List<HostFinding>
                        {
                            new(HostFindingKinds.VerificationDidNotFinish)
                        };
                        verifiedSuccess = false;
                        completed = true;
                        // The pass produced no verdict of its own, but the
                        // mutation it was judging still left a host-observed
                        // contradiction that outranks "the check did not run".
                        finalReceipt = AdoptTerminalMutationVerdict(currentExec, outcome);
                        break;
                    }

                    if (outcome is MacroOutcome macroOutcome)
                    {
                        // Inside an answer-stands band a repair is not allowed to
                        // run. A correction would execute under a second band the
                        // host did not issue, and its VBA would dispatch through
                        // COM while answering — which is the failure class this
                        // whole mechanism exists to prevent.
                        if (AnswerStands)
                        {
                            findings = new List<HostFinding>
                            {
                                Unconfirmed(macroOutcome.Target.FinalUserSummary)
                            };
                            completed = true;
                            break;
                        }

                        var repair = await StepAsync(
                            attempt, macroOutcome, currentTarget?.RoutingMode, apiYear, ct).ConfigureAwait(false);

                        var appliedRepair = repair.Applied;
                        // No applied repair means the loop stops, carrying the repair's summary
                        // forward as its final text and leaving the last execution as the reported
                        // result.
                        if (appliedRepair is not { } applied)
                        {
                            finalSummary = repair.Summary;
                            verifiedSuccess = false;
                            completed = true;
                            break;
                        }

                        // All four values advance together, so the next pass judges the repair's
                        // code, target and result and not the original run's.
                        currentAction = applied.Action;
                        currentTarget = applied.Target;
                        currentVba = applied.Vba;
                        currentExec = applied.Execution;

                        // Repair applied; the next iteration re-runs verification.
                        continue;
                    }

                    // A blank answer text, and any other outcome kind, leave the summary null.
                    var terminalSummary = outcome switch
                    {
                        AnswerOutcome answer when !string.IsNullOrWhiteSpace(answer.Text) => answer.Text,
                        NativeToolOutcome native => native.Summary,
                        PreconditionOutcome blocked => blocked.Guidance,
                        _ => null
                    };

                    findings = outcome.Findings;

                    // The verdict is taken regardless of band: the band governs
                    // whether a report can be repaired, not whether one exists.
                    // Inside a band the mutation still happened, so a terminal
                    // answer must not let that verdict evaporate.
                    finalReceipt = AdoptTerminalMutationVerdict(currentExec, outcome);
                    // Both conditions are required. With no execution result at all (currentExec
                    // null) the turn is never verified, whatever the receipt says.
                    verifiedSuccess = (currentExec?.Success ?? false) && finalReceipt.IsVerifiedSuccess;
                    completed = true;

                    if (AnswerStands)
                    {
                        // A clean run is evidence, not proof. Joining a successful
                        // run to a negative check would have the host condemn a
                        // result it was never shown was wrong.
                        if (verifiedSuccess)
                        {
                            break;
                        }

                        // The check's own words are attached to the finding so the user sees why
                        // the result was not confirmed.
                        findings = findings
                            .Append(Unconfirmed(terminalSummary))
                            .ToList();
                        break;
                    }

                    // Outside an answer band the check's terminal text replaces the summary.
                    // Findings still carry any host concerns alongside it.
                    finalSummary = terminalSummary;
                    break;
                }

                return new VerificationLoopOutcome
                {
                    FinalExecutionResult = currentExec,
                    FinalExecutionTarget = currentTarget,
                    FinalSummaryText = finalSummary,
                    Findings = findings,
                    VerifiedSuccess = verifiedSuccess,
                    Completed = completed,
                    Receipt = finalReceipt,
                    WebSearchSources = lastVerificationWebSources
                };
            }

            /// <summary>
            /// Trims the detail. A null input gives a finding with no detail.
            /// </summary>
            private static HostFinding Unconfirmed(string? whatTheCheckSaid)
            {
                return new HostFinding(HostFindingKinds.VerificationUnconfirmed)
                {
                    Detail = whatTheCheckSaid?.Trim()
                };
            }

            /// <summary>
            /// Builds the consistency-loop input from the actor's most recent
            /// macro execution.
            ///
            /// The verification pass checks the <i>executed</i> target — the
            /// document the macro actually ran against — not the one the
            /// original plan named. A repair may redirect execution elsewhere;
            /// verifying the plan would then ask about geometry the repair was
            /// never asked to touch, and would contradict its own summary.
            /// </summary>
            private static VerificationRunInput BuildInput(
                AgentActionTarget action,
                MacroExecutionTarget? target,
                MacroExecutionResult? exec,
                string vba,
                string? originalUserRequest,
                int attempt)
            {
                // The executed target's values come first and the plan only fills gaps. A null
                // executed field therefore falls back to what the plan named.
                return new VerificationRunInput
                {
                    OriginalUserRequest = originalUserRequest ?? "",
                    PlanSummary = action?.ExecutionSummary,
                    MateValidationSummary = action?.MateValidationSummary,
                    TargetScope = target?.TargetScope ?? action?.TargetScope,
                    ComponentName = target?.ComponentName ?? action?.ComponentName,
                    ComponentPid = target?.ComponentPid ?? action?.ComponentPid,
                    ReferencedDocumentPath = target?.ReferencedDocumentPath ?? action?.ReferencedDocumentPath,
                    MacroSucceeded = exec?.Success ?? false,
                    MacroErrorMessage = exec?.ErrorMessage,
                    LastMacroVbaCode = vba,
                    AttemptNumber = attempt,
                    MaxAttempts = MaxAttempts,
                    MutationReceipt = exec?.MutationReceipt
                };
            }

            private async Task<AgentOutcome> RunOneAttemptAsync(
                VerificationRunInput input,
                string? activeDocType,
                CancellationToken ct)
            {
                // Progress is always reported under the Agent policy, whatever posture the pass
                // runs under.
                var progress = new AgentProgressSink(
                    _bridge, _envelope.RequestId, TurnExecutionPolicy.Agent, _nextSequence, ct);

                // The run was already reported; a verification pass joins it as a continuation.
                using (AgentTraceContext.Resume(_session.TraceId, null, DrawingsAgentRun))
                {
                    // Captured inside the resumed scope, so the flush in finally reports this pass
                    // even when it throws or is cancelled.
                    var verifyTraceCtx = AgentTraceContext.Current;
                    try
                    {
                        return await _runner.RunVerificationAsync(
                            input,
                            _session,
                            progress,
                            activeDocType,
                            ct,
                            _answerStandsUnder).ConfigureAwait(false);
                    }
                    finally
                    {
                        // The sink is disposed before the trace is flushed, so progress posted
                        // during the pass is settled before the report is built.
                        await progress.DisposeAsync().ConfigureAwait(false);
                        FlushVerificationTrace(verifyTraceCtx);
                    }
                }
            }

            private void FlushVerificationTrace(AgentTraceContext traceCtx)
            {
                try
                {
                    // A pass that recorded nothing sends no report.
                    if (traceCtx is null || !traceCtx.HasPayload)
                    {
                        return;
                    }

                    ObservabilityClient.Flush(
                        traceCtx.BuildReport(
                            output: null,
                            outcome: "verification",
                            totalSteps: _session.StepCount));
                }
                catch (Exception ex)
                {
                    // Trace delivery failures are logged and swallowed so they never alter the
                    // verification result.
                    Logger.Debug($"Verification trace flush failed (ignored): {ex.Message}");
                }
            }

            /// <summary>
            /// A step with no applied repair. The loop treats its Summary as the final text.
            /// </summary>
            private static RepairStep Stop(string summary) => new(Applied: null, Summary: summary);

            private Task SendProgressAsync(MacroProgressPhase phase, string message, string? routingMode)
            {
                return SendMacroProgressAsync(_bridge, _envelope.RequestId, phase, message, null, routingMode, null);
            }
        }
    }
}
