/*
 * Runs host-side verification reads after a document-changing tool call, so the model is not
 * charged a round to request them. HostVerificationPass decides when verification runs: ahead of
 * the next mutating call, at the end of a batch, when the gate blocks a call, or for final
 * acceptance evidence. It then rewrites the carrier call's result with the evidence and notices.
 * HostVerificationProbePair does the probing in two legs, hierarchy then structural, and writes
 * each probe result into a sink supplied by the caller. Both classes share gate state on the loop
 * context, such as the current mutation receipt and AutoVerifyExhaustedForReceipt, which keeps an
 * attempt that already failed from being re-run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.Usage;
using Vellafen.AddIn.Utils;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.AddIn.Core.DynamicContext
{
	internal sealed class HostVerificationPass
	{
		/// <summary>
		/// Category tag put on every trace span this class records.
		/// </summary>
		private const string HostSpanCategory = "host";
		private readonly HostVerificationProbePair _probes;
		private readonly VisualConformanceCheckpoint _visual;

		internal HostVerificationPass(HostVerificationProbePair probes, VisualConformanceCheckpoint visual)
		{
			_probes = probes;
			_visual = visual;
		}

		/// <summary>
		/// Identifies one verification attempt as mutation id plus document revision, for example
		/// "m7@12", or "none@12" when there is no receipt. A new mutation or a new revision yields
		/// a different key, so the exhausted marker stops matching and the probes may run again.
		/// </summary>
		private static string AutoVerifyAttemptKey(AgentSession session, LoopExecutionContext ctx) =>
			(ctx.Gate.CurrentMutationReceipt?.MutationId ?? "none") + "@" + session.ProbeCache.DocRevision;

		/// <summary>
		/// Only a next call that needs mutation authorization triggers this, so the pending change
		/// is verified before the next one runs. The shape capture runs here only when that call
		/// navigates documents. Otherwise it is left to the end of the batch.
		/// </summary>
		internal async System.Threading.Tasks.Task VerifyBeforeTheModelMovesAsync(ToolDispatchScope scope, BatchVerification verification, ToolCallState next)
		{
			if (!AgentToolRegistry.RequiresMutationAuthorization(next.Name))
				return;

			await VerifyTheArmedChangeAsync(scope, verification).ConfigureAwait(false);
			if (BedrockToolAgentRunner.NavigatesDocuments(next.Name))
				await LookAtTheShapeIfDueAsync(scope, verification).ConfigureAwait(false);
		}

		/// <summary>
		/// Both steps carry their own guards, so calling them unconditionally is a no-op when
		/// nothing is pending or due.
		/// </summary>
		internal async System.Threading.Tasks.Task VerifyAtTheEndOfTheBatchAsync(ToolDispatchScope scope, BatchVerification verification)
		{
			await VerifyTheArmedChangeAsync(scope, verification).ConfigureAwait(false);
			await LookAtTheShapeIfDueAsync(scope, verification).ConfigureAwait(false);
		}

		internal async System.Threading.Tasks.Task VerifyTheArmedChangeAsync(ToolDispatchScope scope, BatchVerification verification)
		{
			// Does nothing unless auto-satisfy is enabled, the phase is Executing and the user has
			// not stopped the run.
			if (!BedrockToolAgentRunner.AutoSatisfyVerificationEnabled() || scope.Phase != AgentPhase.Executing || scope.Stopped)
				return;

			// The carrier is the call whose result will be rewritten with the verification
			// evidence.
			ToolCallState? carrier = verification.AwaitingVerification(scope.Ctx);
			if (carrier is null)
				return;

			var receipt = scope.Ctx.Gate.CurrentMutationReceipt;
			if (receipt is null)
				return;

			string attempt = AutoVerifyAttemptKey(scope.Session, scope.Ctx);
			// This receipt already failed at this document revision, so the probes are not
			// repeated.
			if (string.Equals(scope.Ctx.Gate.AutoVerifyExhaustedForReceipt, attempt, StringComparison.Ordinal))
				return;

			var readings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			long startMs = NowMs();
			// The feed shows Verifying only for the duration of the probes and returns to
			// Executing afterwards, including when verification fails.
			scope.Feed.EnterPhase(scope.Step, AgentRunPhase.Verifying);
			bool verified = await TryVerifyOnTheHostAsync(scope, carrier, readings).ConfigureAwait(false);
			scope.Feed.EnterPhase(scope.Step, AgentRunPhase.Executing);

			// The span output is a JSON array of the probe names that produced readings, not the
			// readings themselves.
			RecordHostSpan(scope, HostVerificationProbePair.SpanName, receipt, carrier.Name, JsonSerializer.Serialize(readings.Keys), verified, startMs);
			// Marking the attempt exhausted makes TryAutoSatisfyVerificationGateAsync return the
			// block reason without probing again until the receipt or revision changes.
			if (!verified)
				scope.Ctx.Gate.AutoVerifyExhaustedForReceipt = attempt;

			var ownDocument = ReadingsOfTheDocument(receipt, readings);
			// The rewrites run in order, so each notice is added to the result produced by the
			// previous one: the evidence first, then the armed notice, then the host-verified
			// notice.
			carrier.Rewrite(result => PostMutationVerificationNotice.AttachEvidence(result, ownDocument, scope.Ctx.Gate.CurrentVerificationEvidence));
			carrier.Rewrite(result => BuildControlLoop.AttachArmedVerificationNotice(scope.Ctx, carrier.Name, result));
			carrier.Rewrite(result => BuildControlLoop.AttachHostVerifiedNotice(scope.Ctx, carrier.Name, result));
			scope.Feed.AmendVerdicts(scope.Ctx.Gate.RunMutationReceipts);
			Logger.Info(scope.Say(
				$"host verified {carrier.Name} ('{receipt.ExpectedFeatureName}') in '{receipt.TargetDocument}' " +
				$"with [{string.Join(", ", readings.Keys)}] before anything else changed it: " +
				(verified ? "the gate cleared." : "the gate stays shut for it.") +
				(ownDocument.Count < readings.Count ? $" {readings.Count - ownDocument.Count} reading(s) came from another document and were not attached." : "")));
		}

		/// <summary>
		/// Keeps a reading when its text does not parse as a JSON object or when it shows no other
		/// document. For example, with three readings where one reports another document, two are
		/// kept and the log reports "1 reading(s)". The parsed document is disposed after each
		/// check.
		/// </summary>
		private static IReadOnlyDictionary<string, string> ReadingsOfTheDocument(MutationReceipt receipt, IReadOnlyDictionary<string, string> readings)
		{
			var own = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (var (probe, result) in readings)
				using (JsonDocument? root = ToolResultJson.TryParseRootObject(result))
					if (root is null || VerificationEvidenceFactory.ReadAnotherDocument(receipt, root.RootElement) is null)
						own[probe] = result;

			return own;
		}

		internal async System.Threading.Tasks.Task LookAtTheShapeIfDueAsync(ToolDispatchScope scope, BatchVerification verification)
		{
			if (scope.Stopped || !VisualConformanceCheckpoint.IsDue(scope.Ctx, scope.ReadOnlyMode))
				return;

			// Only the latest change to the current document gets the capture attached.
			ToolCallState? looked = verification.LastChangeInTheCurrentDocument;
			if (looked is null)
				return;

			long startMs = NowMs();
			string? capture = await _visual.CaptureAsync(scope.Session, scope.Ctx, scope.Step, scope.Phase, scope.CancellationToken).ConfigureAwait(false);
			// The span counts any non-null capture as a success, but an empty capture is still not
			// attached below.
			RecordHostSpan(scope, "host_visual_checkpoint", scope.Ctx.Gate.CurrentMutationReceipt, looked.Name, capture, capture is not null, startMs);
			if (capture is not { Length: > 0 })
				return;

			looked.AttachHostView(capture);
			looked.Rewrite(result => BedrockToolAgentRunner.AttachNotice(
				result, "hostLook",
				"LOOK AT IT — the host captures the model after a batch that changes its shape, and this is that capture. " +
				"Compare the shape against what was asked for: proportion, stance, alignment, symmetry, and whether each part " +
				"reads as the thing it represents rather than a flat plate at the right size. If it does not look right, fix it " +
				"now — a dimension that measures correctly on a shape that is wrong is still wrong. capture_model_screenshot is " +
				"for a view this capture did not show."));
		}

		/// <summary>
		/// Called for a call the gate blocked. It returns the block reason that still applies after
		/// probing, or null once the gate opens.
		/// </summary>
		internal async System.Threading.Tasks.Task<string?> TryAutoSatisfyVerificationGateAsync(ToolDispatchScope scope, ToolCallState blocked)
		{
			LoopExecutionContext ctx = scope.Ctx;
			string attempt = AutoVerifyAttemptKey(scope.Session, ctx);
			if (string.Equals(ctx.Gate.AutoVerifyExhaustedForReceipt, attempt, StringComparison.Ordinal))
				return BuildControlLoop.TryGetToolBlockReason(ctx, blocked.Name, blocked.Input, scope.ReadOnlyMode);

			long startMs = NowMs();
			// Probe results go into the gate's shared AutoVerificationProbeResults, so a probe
			// already recorded there is skipped on a later attempt. The receipt's tool name is
			// preferred, and the blocked call's name is used when there is no receipt.
			bool verified = await _probes.RunAsync(scope.Session, ctx, ctx.Gate.CurrentMutationReceipt?.ToolName ?? blocked.Name, scope.Step, scope.Phase, ctx.Gate.AutoVerificationProbeResults, scope.CancellationToken).ConfigureAwait(false);
			RecordHostSpan(scope, HostVerificationProbePair.SpanName, ctx.Gate.CurrentMutationReceipt, ctx.Gate.CurrentMutationReceipt?.ToolName ?? blocked.Name, JsonSerializer.Serialize(ctx.Gate.AutoVerificationProbeResults.Keys), verified, startMs);
			string? outcome = BuildControlLoop.TryGetToolBlockReason(ctx, blocked.Name, blocked.Input, scope.ReadOnlyMode);
			// The attempt is marked exhausted only when the probes failed and the call is still
			// blocked. A failed run that nonetheless leaves the gate open marks nothing.
			if (!verified && outcome is not null)
			{
				ctx.Gate.AutoVerifyExhaustedForReceipt = attempt;
				Logger.Warn(scope.Say(
					$"auto-verify pair did not land for {ctx.Gate.CurrentMutationReceipt?.ToolName} — " +
					$"gate stays shut for {blocked.Name}. Every other call behind the same unverified " +
					"change is refused without re-running the probes."));
			}

			return outcome;
		}

		internal async System.Threading.Tasks.Task TryAutoSatisfyFinalAcceptanceEvidenceAsync(BedrockToolAgentRunner.AgentLoopState state, bool onlyWhenItCompletesTheRun, System.Threading.CancellationToken cancellationToken)
		{
			LoopExecutionContext ctx = state.Ctx;
			// The flag is set only when a run succeeds, so a failed run can be retried by a later
			// call.
			if (state.ReadOnlyMode || ctx.Gate.FinalAcceptanceProbeAutoRun)
				return;
			if (!PlanAcceptanceChecklist.NeedsFinalAcceptanceProbeEvidence(ctx))
				return;
			// With onlyWhenItCompletesTheRun, probing happens only when probe evidence is the sole
			// item acceptance still lacks.
			if (onlyWhenItCompletesTheRun && !PlanAcceptanceChecklist.ProbeEvidenceIsAllThatIsMissing(RunFacts.Derive(ctx)))
				return;

			var readings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			// Uses a fresh readings dictionary, so no probe is skipped because of an earlier sink.
			// The tool name falls back to an empty string and is used only in log lines.
			bool ran = await _probes.RunAsync(state.Session, ctx, ctx.Ledger.LastNativeFeatureEngineToolName ?? string.Empty, state.Step, state.Phase, readings, cancellationToken).ConfigureAwait(false);
			ctx.Gate.FinalAcceptanceProbeAutoRun = ran;
			Logger.Info(
				$"[Agent] Step {state.Step} ({state.Phase}): final acceptance evidence run on the host " +
				$"(ok={ran}, probes={readings.Count}) — the model is not charged a round to fetch it." +
				(ran ? "" : " The probes did not land, so acceptance still lacks this evidence: the next step missing only this evidence runs them again, and so does the end of the turn; a turn stopped before either ends without the deliverable read back."));
		}

		/// <summary>
		/// A cancellation is swallowed and reported as not verified only when the user stopped the
		/// scope. Any other cancellation propagates. Other probe exceptions are already turned into
		/// false inside RunLegAsync.
		/// </summary>
		internal async System.Threading.Tasks.Task<bool> TryVerifyOnTheHostAsync(ToolDispatchScope scope, ToolCallState carrier, IDictionary<string, string> evidence)
		{
			try
			{
				return await _probes.RunAsync(scope.Session, scope.Ctx, carrier.Name, scope.Step, scope.Phase, evidence, scope.CancellationToken).ConfigureAwait(false);
			}
			catch (OperationCanceledException) when (scope.Stopped)
			{
				Logger.Info(scope.Say("stopped by the user while the host verified the last change; the mutation already ran, so the round keeps its real results and only the verification is dropped."));
				return false;
			}
		}

		private static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

		/// <summary>
		/// Does nothing without an active trace. The end time is clamped so it never precedes the
		/// start if the clock steps back.
		/// </summary>
		private static void RecordHostSpan(ToolDispatchScope scope, string spanName, MutationReceipt? verifies, string toolName, string? output, bool succeeded, long startMs)
		{
			AgentTraceContext? trace = AgentTraceContext.Current;
			if (trace is null)
				return;

			trace.AddSpan(
				name: spanName,
				input: JsonSerializer.Serialize(new { tool = toolName, verifiesFeature = verifies?.ExpectedFeatureName, verifiesDocument = verifies?.TargetDocument }),
				output: output,
				success: succeeded,
				errorMessage: null,
				startMs: startMs,
				endMs: Math.Max(startMs, NowMs()),
				stepIndex: scope.Step,
				category: HostSpanCategory);
		}
	}

	internal sealed class HostVerificationProbePair
	{
		internal const string SpanName = "host_verification";
		private readonly IAgentToolExecutor _tools;

		internal HostVerificationProbePair(IAgentToolExecutor tools) =>
			_tools = tools ?? throw new ArgumentNullException(nameof(tools));

		/// <summary>
		/// When TreeLegCanSpeak is false the hierarchy leg is skipped and counts as satisfied. The
		/// structural leg runs either way, and the result is true only if both legs are satisfied.
		/// </summary>
		internal async System.Threading.Tasks.Task<bool> RunAsync(AgentSession session, LoopExecutionContext ctx, string toolName, int step, AgentPhase phase, IDictionary<string, string> sink, System.Threading.CancellationToken cancellationToken)
		{
			string hierarchyProbe = BuildControlLoop.PostMutationVerificationContract
				.HierarchyProbeFor(ctx.Gate.CurrentMutationReceipt, ctx.DocType);
			bool hierarchySatisfied = !PostMutationGate.TreeLegCanSpeak(ctx.Gate.CurrentMutationReceipt)
				|| await RunLegAsync(new[] { hierarchyProbe }, () => ctx.Gate.PostMutationSawHierarchyProbe,
					session, ctx, toolName, step, phase, sink, cancellationToken).ConfigureAwait(false);
			bool structuralSatisfied = await RunLegAsync(
				BuildControlLoop.PostMutationVerificationContract.StructuralProbes,
				() => PostMutationGate.StructuralLegAnswered(ctx),
				session, ctx, toolName, step, phase, sink, cancellationToken).ConfigureAwait(false);
			return hierarchySatisfied && structuralSatisfied;
		}

		/// <summary>
		/// Tries the candidates in order and stops as soon as the leg predicate holds, so later
		/// probes run only while the leg is still open. Probes already in the sink are skipped. A
		/// timed-out probe (null result) or a throwing probe ends the leg with false.
		/// </summary>
		private async System.Threading.Tasks.Task<bool> RunLegAsync(
			IReadOnlyList<string> candidates,
			Func<bool> legSatisfied,
			AgentSession session, LoopExecutionContext ctx, string toolName,
			int step, AgentPhase phase, IDictionary<string, string> sink,
			System.Threading.CancellationToken cancellationToken)
		{
			foreach (string probe in candidates)
			{
				if (legSatisfied())
					return true;
				if (sink.ContainsKey(probe))
					continue;

				cancellationToken.ThrowIfCancellationRequested();
				try
				{
					string? result = await ReadAsync(probe, NarrowedInputFor(probe, ctx), session, ctx, step, phase, cancellationToken).ConfigureAwait(false);
					if (result is null)
						return false;

					// The leg predicate reads gate state, so the outcome is recorded before the
					// predicate is asked again in the log line and at the next candidate.
					BuildControlLoop.RecordProbeOutcome(ctx, probe, result);
					BedrockToolAgentRunner.TrackProbePreconditionSignals(ctx, probe, result);
					BedrockToolAgentRunner.NotePlanEvidence(session, ctx, probe, result);
					sink[probe] = result;
					Logger.Info(
						$"[Agent] Step {step} ({phase}): auto-verify ran {probe} for {toolName} — " +
						DescribeReading(ctx, probe) + (legSatisfied() ? " This leg of the post-mutation gate is answered." : " This leg of the gate stays open."));
				}
				catch (OperationCanceledException)
				{
					// Rethrown so that cancellation is not reported as an ordinary probe failure
					// by the catch below.
					throw;
				}
				catch (Exception ex)
				{
					Logger.Warn(
						$"[Agent] Step {step} ({phase}): auto-verify probe {probe} threw " +
						$"({ex.Message}) — leaving the gate in place for {toolName}.");
					return false;
				}
			}

			if (legSatisfied())
				return true;

			Logger.Info(
				$"[Agent] Step {step} ({phase}): no probe in [{string.Join(", ", candidates)}] could read this " +
				$"document yet, so the post-mutation gate stays closed for {toolName}.");
			return false;
		}


		/// <summary>
		/// Uses the latest evidence from this probe that is not an absence. Contradiction is tested
		/// first, so it wins over corroboration when both flags are set.
		/// </summary>
		private static string DescribeReading(LoopExecutionContext ctx, string probe)
		{
			VerificationEvidence? latest = ctx.Gate.CurrentVerificationEvidence.FindLast(evidence =>
				string.Equals(evidence.Source, probe, StringComparison.OrdinalIgnoreCase) &&
				evidence.Kind != VerificationEvidenceKind.Absence);
			string read = latest switch
			{
				{ ContradictsExpected: true } => "it CONTRADICTED the change.",
				{ CorroboratesIndependently: true } => "it agreed with the change.",
				not null => "it compared nothing it could hold the change to.",
				_ => "it produced no reading of this change."
			};
			return latest?.Summary is { Length: > 0 } summary ? read + " " + summary : read;
		}

		internal async System.Threading.Tasks.Task<string?> ReadAsync(
			string probe, IReadOnlyDictionary<string, object>? input,
			AgentSession session, LoopExecutionContext ctx, int step, AgentPhase phase,
			System.Threading.CancellationToken cancellationToken)
		{
			// The executor call runs on the thread pool so it can be raced against the watchdog
			// timeout.
			Task<string> probeTask = Task.Run(() => _tools.Execute(probe, input, session.ProbeCache, session, ctx));
			TimeSpan timeout = ToolExecutionWatchdog.ResolveTimeout(null);
			// A timeout of zero or less waits without limit. If cancellation ends the delay first,
			// the next line throws. If the timeout elapses, the call is revoked and null is
			// returned.
			if (timeout > TimeSpan.Zero && !ReferenceEquals(await Task.WhenAny(probeTask, Task.Delay(timeout, cancellationToken)).ConfigureAwait(false), probeTask))
			{
				cancellationToken.ThrowIfCancellationRequested();
				RevokeAfterTimeout(ctx, probe, step, phase, timeout);
				return null;
			}

			return await probeTask.ConfigureAwait(false);
		}

		/// <summary>
		/// Only hierarchy probes get arguments. The name filter is the receipt's trimmed feature
		/// name, and the component name is added only for the component-feature probes. When
		/// neither applies the result is null, so the probe runs without arguments.
		/// </summary>
		internal static IReadOnlyDictionary<string, object>? NarrowedInputFor(string probe, LoopExecutionContext ctx)
		{
			if (!BuildControlLoop.PostMutationVerificationContract.HierarchyProbes.Contains(probe, StringComparer.OrdinalIgnoreCase))
				return null;

			MutationReceipt? receipt = ctx.Gate.CurrentMutationReceipt;
			var input = new Dictionary<string, object>();
			if (receipt?.ExpectedFeatureName is { } feature && !string.IsNullOrWhiteSpace(feature))
				input["nameFilter"] = feature.Trim();
			if (BuildControlLoop.PostMutationVerificationContract.ComponentFeatureHierarchyProbes.Contains(probe, StringComparer.OrdinalIgnoreCase) &&
				receipt?.ComponentPath is { } component && !string.IsNullOrWhiteSpace(component))
				input["componentName"] = component;

			return input.Count > 0 ? input : null;
		}

		/// <summary>
		/// Revokes the in-flight call, records a lost-connection summary only if none is set yet
		/// (so the first cause is kept), and marks the COM connection suspect.
		/// </summary>
		private void RevokeAfterTimeout(LoopExecutionContext ctx, string probe, int step, AgentPhase phase, TimeSpan timeout)
		{
			_tools.RevokeInFlight();
			ctx.Gate.ComConnectionLostSummary ??=
				$"SolidWorks stopped responding while VELLAFEN verified the last change (no result from {probe} " +
				$"after {timeout.TotalSeconds:0} s). The run was stopped instead of stacking more work on it — " +
				"check SolidWorks for a modal dialog or a long rebuild, then try again.";
			SolidWorksComHealth.MarkSuspect($"auto-verify probe {probe} timed out after {timeout.TotalSeconds:0} s and was revoked");
			Logger.Error(
				$"[Agent] Step {step} ({phase}): auto-verify probe {probe} timed out after {timeout.TotalSeconds:0}s — call REVOKED so it cannot apply later; COM marked suspect.",
				null);
		}
	}
}
