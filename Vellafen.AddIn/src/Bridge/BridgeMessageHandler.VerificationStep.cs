/*
 * Runs one corrective-macro attempt for the verification loop. It checks the attempt budget,
 * reports progress, fills in the repair target's defaults, resolves it on the SolidWorks thread,
 * validates the VBA against the resolved document type and API year, and then executes it. Each
 * failure along the way ends the loop through Stop with a message. A run that does not time out
 * invalidates the live CAD state and is logged, then it is returned as an AppliedRepair.
 */
using System;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Vellafen.AddIn.Core.Auth;
using Vellafen.AddIn.Core.Drawings;
using Vellafen.AddIn.Core.Drawings.Agent;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Core.Registry;
using Vellafen.AddIn.Core.MacroGeneration;
using Vellafen.AddIn.Utils;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Reference;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Bridge
{
    /// <summary>
    /// Routes incoming bridge messages (UI → host) to the appropriate
    /// handler. Handlers can respond directly to the UI via
    /// <see cref="IWebViewBridge"/>.
    /// </summary>
    public sealed partial class BridgeMessageHandler : IAgentMacroExecutor, IDrawingsAgentBridge
    {
        private sealed partial class MacroVerificationLoop
        {
            /// <summary>
            /// Attempts one corrective macro: stops once the attempt budget is spent, resolves and
            /// validates the repair target, runs the macro against it, then invalidates the live
            /// CAD state and writes the execution log.
            /// </summary>
            private async Task<RepairStep> StepAsync(
                int attempt,
                MacroOutcome repairMacro,
                string? routingMode,
                int apiYear,
                CancellationToken ct)
            {
                // Attempt is zero-based: 0, 1 and 2 show as 1/3 to 3/3, and 3 stops. The stop
                // message uses the model's own final summary when it has one.
                if (attempt >= 3)
                    return Stop(!string.IsNullOrWhiteSpace(repairMacro.Target.FinalUserSummary)
                        ? repairMacro.Target.FinalUserSummary
                        : "Verification detected issues that still need manual attention (repair attempt budget exhausted).");

                await SendProgressAsync(MacroProgressPhase.Repairing,
                    $"Applying corrective macro (attempt {attempt + 1}/3)", routingMode);

                var repairTarget = repairMacro.Target;
                repairTarget.TargetScope = AgentTargetScopes.Normalize(repairTarget.TargetScope);
                // Order matters here: when both summaries are empty, the final summary copies the
                // default set just before it. For attempt 1, both become "Corrective macro
                // (verification attempt 2).".
                if (string.IsNullOrWhiteSpace(repairTarget.ExecutionSummary))
                    repairTarget.ExecutionSummary = $"Corrective macro (verification attempt {attempt + 1}).";
                if (string.IsNullOrWhiteSpace(repairTarget.FinalUserSummary))
                    repairTarget.FinalUserSummary = repairTarget.ExecutionSummary;

                var repairExecTarget = _host.ResolveMacroExecutionTargetOnSolidWorksThread(repairTarget);
                // Resolution failure is signalled by a non-empty ErrorMessage rather than by an
                // exception.
                if (!string.IsNullOrWhiteSpace(repairExecTarget.ErrorMessage))
                    return Stop($"Corrective action could not be resolved: {repairExecTarget.ErrorMessage}.");

                // Validation depends on the resolved document type, so it must come after
                // resolution.
                var validation = _host._macroRunnerService.ValidateMacro(
                    repairMacro.Vba, repairExecTarget.TargetDocumentType, apiYear);
                if (!validation.IsValid)
                    return Stop(
                        $"Corrective macro failed validation: {string.Join("; ", validation.Errors.Select(e => e.Message))}");

                // This is the last cancellation point, because the token is not passed into
                // execution.
                ct.ThrowIfCancellationRequested();
                var turn = await _host.ExecuteMacroForTargetAsync(repairMacro.Vba, repairExecTarget, apiYear).ConfigureAwait(false);

                // A timed-out turn skips cache invalidation and logging.
                if (turn.TimedOut)
                    return Stop(turn.ErrorMessage);

                // The macro may have changed the model, so later verification must not read cached
                // state. A failure here is only logged.
                try { _session.InvalidateLiveCadState("verification-corrective-macro"); } catch (Exception iex) { Logger.Debug($"Live CAD cache invalidation failed: {iex.Message}"); }

                try { _host._executionLogger?.LogExecution(turn); } catch (Exception elEx) { Logger.Debug($"Execution log write failed (ignored): {elEx.Message}"); }

                // Every turn that did not time out is returned as applied, whatever its error
                // message.
                return new RepairStep(new AppliedRepair(repairTarget, repairExecTarget, repairMacro.Vba, turn), null);
            }
        }
    }
}
