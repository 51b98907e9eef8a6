/*
 * Runs the add-in's learning of a drawing standard from attached references, and draws a model's
 * stored drawing. AutoLearnAsync checks that SolidWorks, the feature-tree extractor and the
 * Bedrock client are present. It then packages the stored references, removes those the fetched
 * standard already knows, and starts or joins a shared learn run keyed by that package. Only the
 * caller that started the run reports stages, invalidates the active standard, may send the
 * summary and pushes readiness in its finally block. DrawStoredDrawingAsync first waits for any
 * in-flight learn on the request, then chooses and draws the stored drawing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Core.Drawings;
using Vellafen.AddIn.Core.Drawings.Agent;
using Vellafen.AddIn.Core.Usage;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Reference;
using Vellafen.Drawings.Replica;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Bridge
{
    public sealed partial class BridgeMessageHandler : IAgentMacroExecutor, IDrawingsAgentBridge
    {
        /// <summary>
        /// Learns the drawing standard from the attached references that are not yet part of it,
        /// joining an equivalent run already in flight; always refreshes drawing readiness afterwards.
        /// </summary>
        private async Task<AutoLearned> AutoLearnAsync(
            IWebViewBridge bridge,
            IReadOnlyList<StoredReference> stored,
            DrawingArtifactScope scope,
            LearnTerms terms)
        {
            var swApp = GetSldWorksFromExecutor();
            var extractor = _contextPipelineManager?.GetFeatureTreeExtractor();
            var uiTarget = _contextPipelineManager?.GetUiInvokeTarget();
            // The UI invoke target is not checked here, so a null target still reaches the
            // learning subsystem.
            if (swApp == null || extractor == null || _bedrockChatClient == null)
            {
                Logger.Info("[Bridge] auto-learn skipped: SolidWorks/Bedrock not available.");
                return AutoLearned.NotRun;
            }

            var package = StoredReference.PackageOf(stored, scope.StandardId, terms);
            // An empty package returns NotRun before any standard is fetched or run started.
            if (package.Files.Count == 0)
                return AutoLearned.NotRun;

            var standards = new DrawingStandardClient(scope.Lease);
            CompanyDrawingStandard? known = null;
            // Any failure while fetching or parsing the standard is swallowed. Learning then
            // proceeds over the whole package and `known` stays null.
            try
            {
                var json = await standards.GetJsonAsync(scope.StandardId, scope.Lease.Ended).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(json))
                {
                    known = ActiveDrawingStandardCache.Parse(json);
                    if (known != null)
                        KnownReferences.DropFrom(package, known, new ReplicaStore(null));
                }
            }
            catch
            {
            }

            // After known references are dropped, a package with no learnable file returns the
            // known standard, which may be null, without starting a run.
            if (!package.Files.Any(f => DrawingReferenceKinds.IsLearnable(f.LocalPath)))
            {
                Logger.Info("[Bridge] auto-learn skipped: every attached reference is already in the learned standard.");
                return new AutoLearned(known, null);
            }

            var learnModelId = ModelForASideHop();
            var stages = new LearnRowStages(bridge, scope, stored);
            // The key is derived from the package, so callers with the same package share one run;
            // `joined` tells this caller it did not start it.
            var (run, joined) = _learnRuns.StartOrJoin(
                LearnRunKey.Of(package),
                scope.Lease,
                stages.Tell,
                (relay, ct) => new ReferenceLearningSubsystem(swApp, uiTarget, extractor, _bedrockChatClient, learnModelId, standards)
                    .LearnStandardAsync(package, ct, relay));
            if (joined)
            {
                Logger.Info("[Bridge] auto-learn: an equivalent learn run is already in flight; joining it.");
                // A joining caller awaits the same learning task but reports no stages, sends no
                // summary and skips the readiness push below.
                return new AutoLearned(await run.Learning.ConfigureAwait(false), null);
            }

            await stages.BeginAsync().ConfigureAwait(false);
            try
            {
                try
                {
                    var learned = await run.Learning.ConfigureAwait(false);
                    // If the lease ended while learning, this throws. The filtered catch below
                    // logs the stop and rethrows instead of treating it as a failure.
                    scope.Lease.Ended.ThrowIfCancellationRequested();
                    Logger.Info($"[Bridge] auto-learn finished: success={learned.SourcePatterns.Count} failed={learned.FailedReferences.Count}");
                    await stages.SayLearnedAsync(learned).ConfigureAwait(false);
                    // The cached active standard is invalidated so later reads pick up the newly
                    // learned one.
                    ActiveStandard.Invalidate();
                    // When the run is marked claimed, the standard summary is not sent from here.
                    if (run.Claimed)
                        return new AutoLearned(learned, null);

                    await SendDrawingStandardAsync(bridge, null, false, StandardSummaryRenderer.RenderShort(learned), learned).ConfigureAwait(false);
                    return new AutoLearned(learned, null);
                }
                catch (OperationCanceledException) when (scope.Lease.Ended.IsCancellationRequested)
                {
                    SignedInWork.LogStopped($"learning {stored.Count} reference(s) into '{scope.StandardId}'");
                    throw;
                }
                catch (UsageLimitException ex)
                {
                    Logger.Error("[Bridge] auto-learn stopped: " + ex.Message, null);
                    await stages.SayStoppedAsync("quota_exhausted").ConfigureAwait(false);
                    await SendLimitReachedAsync(bridge, null, null, ex.Info).ConfigureAwait(false);
                    return AutoLearned.Stopped("quota_exhausted");
                }
                catch (Exception ex)
                {
                    Logger.Error("[Bridge] auto-learn run failed: " + ex.Message, null);
                    await stages.SayStoppedAsync("learn_failed").ConfigureAwait(false);
                    return AutoLearned.Stopped("learn_failed");
                }
            }
            finally
            {
                // Readiness is pushed on every exit after BeginAsync. Its own failure is swallowed
                // so it cannot replace the returned result or the rethrown cancellation.
                try
                {
                    await PushDrawingReadinessAsync(bridge, null).ConfigureAwait(false);
                }
                catch
                {
                }
            }
        }

        Task<StoredDrawingDrawn> IDrawingsAgentBridge.StoredDrawingAsync(
            DrawingsAgentCall call, string modelPath, DrawingRequest request, CancellationToken ct) =>
            DrawStoredDrawingAsync(call, modelPath, request, ct);

        /// <summary>
        /// Draws the model's stored drawing once any in-flight learn has settled; a recreated drawing
        /// notes that the turn's drawing instructions were not applied.
        /// </summary>
        private async Task<StoredDrawingDrawn> DrawStoredDrawingAsync(
            DrawingsAgentCall call,
            string modelPath,
            DrawingRequest request,
            CancellationToken ct)
        {
            var envelope = call.Envelope;
            // Waits for any learn run in flight for this request before the replication for the
            // model is read.
            await AwaitInFlightLearnAsync(call.Bridge, envelope.RequestId).ConfigureAwait(false);

            var replication = await SourcesOf(call.SwApp, envelope).ReplicationForAsync(modelPath, ct).ConfigureAwait(false);
            var pane = new ReplicaTurnPane(call.Bridge, envelope.RequestId, AgentPlanSubsystem(call), _drawingSessions);
            // Ask is the policy passed for when a Vellafen drawing already exists.
            var turn = StoredDrawingTurnOf(envelope, request, WhenVellafensDrawingExists.Ask);

            var choice = await StoredDrawingOfTheModel.ChooseAsync(replication, modelPath, turn, pane, ct).ConfigureAwait(false);
            var drawn = await StoredDrawingOfTheModel.DrawnAsync(replication, choice, turn, pane, DrawingTraceSpans.NowMs, ct).ConfigureAwait(false);

            // Only a recreated drawing whose turn's instructions would apply gets the
            // ignored-instructions note. A `with` copy appends it to the answer, and every other
            // result is returned unchanged.
            if (drawn is StoredDrawingDrawn.Recreated recreated
                && (await DrawingInstructionsForAsync(ChatOf(envelope), ct).ConfigureAwait(false)).Apply)
            {
                return recreated with
                {
                    Answer = recreated.Answer.FollowedBy(new[] { ReplicaChat.IgnoresInstructions() }),
                };
            }

            return drawn;
        }
    }
}
