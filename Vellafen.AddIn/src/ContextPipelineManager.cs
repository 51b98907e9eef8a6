using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Vellafen.FeatureEngine.Context;
using System.ComponentModel;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Utils;
using Vellafen.ContextPipeline.SolidWorksContextPipelineService.Services;
using Vellafen.ContextPipeline.SolidWorksContextPipelineService.Services.AI;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Logging.Console;
using Vellafen.Shared;
using SldWorks = SolidWorks.Interop.sldworks.SldWorks;

namespace Vellafen.AddIn.Core
{
    /// <summary>
    /// The add-in's CAD-context layer. Live feature-tree extraction and document tracking run locally;
    /// retrieval and embeddings are served by the hosted backend, with no local OpenSearch.
    /// </summary>
    public class ContextPipelineManager : IDisposable
    {
        private readonly ILoggerFactory _loggerFactory;
        private readonly ILogger<ContextPipelineManager> _logger;

        private readonly SldWorks _swApp;
        private DocumentTracker? _documentTracker;
        private FeatureTreeExtractor? _extractor;
        private System.Threading.CancellationTokenSource? _cts;

        private bool _isInitialized = false;
        private IndexingStatus _currentStatus = IndexingStatus.NotInitialized;

        private ISynchronizeInvoke? _uiInvokeTarget;

        /// <summary>The gate that holds SolidWorks work until SolidWorks has finished starting up
        /// (<see cref="SolidWorksSettledGate.Shared"/> in production).</summary>
        readonly SolidWorksSettledGate _settledGate;
        readonly System.TimeProvider _clock;

        private readonly IEmbeddingService _embeddingService = new RemoteEmbeddingService();
        private readonly SelectionSnapshotStore _selectionSnapshot = new SelectionSnapshotStore();

        public System.ComponentModel.ISynchronizeInvoke? GetUiInvokeTarget()
        {
            return _uiInvokeTarget;
        }

        public FeatureTreeExtractor? GetFeatureTreeExtractor()
        {
            return _extractor;
        }

        public DocumentTracker? DocumentTracker => _documentTracker;

        public SelectionSnapshotStore SelectionSnapshot => _selectionSnapshot;

        /// <summary>
        /// Sets the UI invoke target for thread-safe operations.
        /// </summary>
        /// <param name="target">The invoke target (typically a form or control)</param>
        public void SetUiInvokeTarget(System.ComponentModel.ISynchronizeInvoke target)
        {
            _uiInvokeTarget = target;
            // The dispatcher is rebuilt around the new target. Work posted later goes through it.
            _solidWorksThread = SolidWorksThreadDispatcher.For(target, _settledGate);

            if (_documentTracker != null)
            {
                // The tracker exists only after start-up, so a target set before then is copied
                // into it during initialization instead.
                _documentTracker.UiInvokeTarget = target;
            }

            Logger.Info($"UI invoke target set (null: {target == null})");
        }

        /// <summary>Where the manager's posted SolidWorks work runs; recreated whenever the UI target is set.</summary>
        ISolidWorksThreadDispatcher _solidWorksThread;

        public ContextPipelineManager(SldWorks swApp, ILoggerFactory loggerFactory)
            : this(swApp, loggerFactory, SolidWorksSettledGate.Shared, System.TimeProvider.System, new RagClient(), new RagIndexAdmission(() => Core.Auth.UserAuthService.CurrentSub, System.TimeProvider.System))
        {
        }

        internal ContextPipelineManager(SldWorks swApp, ILoggerFactory loggerFactory, SolidWorksSettledGate settledGate, System.TimeProvider clock, RagClient ragClient, RagIndexAdmission ragAdmission)
        {
            _swApp = swApp ?? throw new ArgumentNullException(nameof(swApp));
            _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
            _logger = loggerFactory.CreateLogger<ContextPipelineManager>();

            _settledGate = settledGate ?? throw new ArgumentNullException(nameof(settledGate));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));

            _ragClient = ragClient ?? throw new ArgumentNullException(nameof(ragClient));

            // The re-index decision for the RAG store, run after a document changes.
            _documentRefresh = new DocumentContextRefresh(
                new UnrequestedModelReads(loggerFactory.CreateLogger<FeatureTreeExtractor>()),
                BaselineCache,
                _ragClient,
                ragAdmission ?? throw new ArgumentNullException(nameof(ragAdmission)),
                _clock);

            // Until SetUiInvokeTarget runs, the dispatcher is built with no UI target.
            _solidWorksThread = SolidWorksThreadDispatcher.For(null, _settledGate);
        }

        /// <summary>
        /// Gets the current indexing status.
        /// </summary>
        public IndexingStatus CurrentStatus => _currentStatus;

        /// <summary>
        /// Translates the internal status to the <c>context.status</c> wire vocabulary rendered in the
        /// add-in's UI.
        /// </summary>
        public static string StatusName(IndexingStatus status) => status switch
        {
            IndexingStatus.Ready => "ready",
            IndexingStatus.Error => "error",
            _ => "connecting",
        };

        private string _statusMessage = "Not initialized";

        /// <summary>
        /// Gets the current status message.
        /// </summary>
        public string StatusMessage => _statusMessage;

        /// <summary>
        /// Event raised when the indexing status changes.
        /// </summary>
        public event EventHandler<IndexingStatus>? StatusChanged;

        /// <summary>
        /// Sets the indexing status and notifies subscribers.
        /// </summary>
        internal void SetStatus(IndexingStatus status, string? message = null)
        {
            // A null message becomes the enum name, for example "Ready".
            message = message ?? status.ToString();
            // Repeating the same status and message raises no event. Passing the same status with
            // a new message still notifies subscribers.
            if (status == _currentStatus && message == _statusMessage)
            {
                return;
            }

            _currentStatus = status;
            _statusMessage = message;
            Logger.Info($"ContextPipeline status changed: {status} - {_statusMessage}");
            StatusChanged?.Invoke(this, status);
        }

        /// <summary>
        /// Gets whether the context services (live feature extraction + probes) are initialized.
        /// </summary>
        public bool DocumentContextAvailable => _isInitialized;

        /// <summary>
        /// The cache is created on first use. The constructor touches it, so it always exists after
        /// construction.
        /// </summary>
        public DocumentBaselineCache BaselineCache => _baselineCache ??= new DocumentBaselineCache();
        public AgentSessionManager AgentSessionManager => _agentSessionManager ??= new AgentSessionManager();

        public Task<bool> InitializeAsync()
        {
            // This is only a fast path. Two calls made before start-up completes both post, and
            // the second post returns true from the check inside InitializeCoreOnSolidWorksThread.
            if (_isInitialized)
            {
                return Task.FromResult(true);
            }

            // Continuations run asynchronously, so a caller awaiting this task does not resume
            // inline inside the callback posted to the SolidWorks thread.
            var initialized = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _solidWorksThread.PostWhenSettled(
                ContextServicesStartLabel,
                () =>
                {
                    bool started = InitializeCoreOnSolidWorksThread();
                    // InitializeCoreOnSolidWorksThread catches every exception and returns false,
                    // so this result is always set and awaiting callers never hang.
                    initialized.SetResult(started);
                    return started ? "started" : "failed to start";
                });

            return initialized.Task;
        }

        private const string ContextServicesStartLabel = "context services start-up";
        private DocumentBaselineCache _baselineCache;
        private AgentSessionManager _agentSessionManager;

        private bool InitializeCoreOnSolidWorksThread()
        {
            // A second queued start-up lands here and does not build a second tracker.
            if (_isInitialized)
            {
                return true;
            }

            try
            {
                SetStatus(IndexingStatus.Initializing, "Initializing services...");

                Logger.Info("Initializing ContextPipeline services...");

                // 1. Cancellation token
                _cts = new System.Threading.CancellationTokenSource();

                // 2. Live CAD ground truth: the feature-tree extractor (local, no external deps).
                _extractor = new FeatureTreeExtractor(_loggerFactory.CreateLogger<FeatureTreeExtractor>());

                // 3. Document Tracker
                _documentTracker = new DocumentTracker(_swApp, _settledGate)
                {
                    UiInvokeTarget = _uiInvokeTarget,
                    SelectionSnapshot = _selectionSnapshot,
                };
                // Handlers are wired before AttachEventHandlers, so no tracker event is raised
                // with no subscriber.
                _documentTracker.DocActivated += OnDocActivated;
                _documentTracker.DocClosed += OnDocClosed;
                _documentTracker.DocModified += OnDocModified;
                _documentTracker.DocSaved += OnDocSaved;
                _documentTracker.AttachEventHandlers();

                // 4. Success!
                _isInitialized = true;
                Logger.Info("Context services initialized (local feature extraction + probe tools; RAG/embeddings served best-effort by the hosted backend — no local OpenSearch)");

                // 5. Report the currently active document if one is already open
                var activeDoc = _swApp.ActiveDoc as SolidWorks.Interop.sldworks.IModelDoc2;
                if (activeDoc != null)
                {
                    var activePath = activeDoc.GetPathName() ?? "";
                    Logger.Info($"Active document found: {activePath}");
                    SetStatus(IndexingStatus.Ready, "Live CAD tools ready");
                }
                else
                {
                    SetStatus(IndexingStatus.Ready, "Ready");
                }

                return true;
            }
            catch (Exception ex)
            {
                SetStatus(IndexingStatus.Error, "Error: " + ex.Message);
                Logger.Error("Failed to initialize ContextPipeline services", ex);
                return false;
            }
        }

        /// <summary>Indexes the session's tool observations in the background for semantic retrieval.</summary>
        public void IndexTurnObservationsInBackground(AgentSession session)
        {
            // The session's own observations are rebuilt through the hosted embedding service.
            session.ObservationIndex.RebuildInBackground(_embeddingService!, session.ToolObservations);
        }

        public Task<List<string>> SearchSessionMicroIndexAsync(AgentSession session, string query, int topK, CancellationToken cancellationToken)
        {
            return session.ObservationIndex.SearchAsync(_embeddingService!, query, topK, cancellationToken);
        }

        // Event Handlers
        private void OnDocActivated(object sender, DocumentTrackerEventArgs e)
        {
            try
            {
                Logger.Info($"[ContextPipeline] DocActivated: {e.Handle} (reason={e.Reason})");
                // Invalidate cached model-derived context for that document so the next macro turn re-extracts.
                var invalidateId = e.Handle.Id.ToString("N");
                BaselineCache.Invalidate(invalidateId);

                SetStatus(IndexingStatus.Ready, "Live CAD tools ready");
                ScheduleDocRefresh(e.Handle);
            }
            catch (Exception ex)
            {
                Logger.Warn("[ContextPipeline] OnDocActivated error: " + ex.Message);
            }
        }

        private void OnDocClosed(object sender, DocumentTrackerEventArgs e)
        {
            try
            {
                Logger.Info($"[ContextPipeline] DocClosed: {e.Handle}");
                BaselineCache.Invalidate(e.Handle.Id.ToString("N"));
                // The session manager is created lazily and may not exist yet. In that case there
                // are no sessions to notify.
                _agentSessionManager?.OnDocClosed(e.Handle);
            }
            catch (Exception ex)
            {
                Logger.Warn("[ContextPipeline] OnDocClosed error: " + ex.Message);
            }
        }

        private void OnDocModified(object sender, DocumentTrackerEventArgs e)
        {
            try
            {
                // This reads a flag at the moment the event arrives, so the attribution reflects
                // whatever stamp is current rather than the edit itself.
                var likelyAgent = AgentMutationStamp.IsLikelyAgentMutation;
                var attribution = likelyAgent ? "agent-mutation" : "user-edit";
                Logger.Info($"[ContextPipeline] DocModified: {e.Handle} (reason={e.Reason}, attribution={attribution})");
                // The attribution is passed as, for example, "user-edit:" followed by the
                // tracker's reason.
                _agentSessionManager?.OnDocModified(e.Handle, attribution + ":" + e.Reason, likelyAgent);
                BaselineCache.Invalidate(e.Handle.Id.ToString("N"));
                // Bump the epoch BEFORE scheduling the refresh so a retrieval that lands between
                // "mutation observed" and "refresh completed" sees the document as changed.
                BumpModEpoch(e.Handle.FilePath);
                ScheduleDocRefresh(e.Handle);
            }
            catch (Exception ex)
            {
                Logger.Warn("[ContextPipeline] OnDocModified error: " + ex.Message);
            }
        }

        private void OnDocSaved(object sender, DocumentTrackerEventArgs e)
        {
            try
            {
                Logger.Info($"[ContextPipeline] DocSaved: {e.Handle}");
                BaselineCache.Invalidate(e.Handle.Id.ToString("N"));
                BumpModEpoch(e.Handle.FilePath);
                // Save is also a mutation signal.
                ScheduleDocRefresh(e.Handle);
            }
            catch (Exception ex)
            {
                Logger.Warn("[ContextPipeline] OnDocSaved error: " + ex.Message);
            }
        }

        public DocHandle? GetActiveDocHandle()
        {
            return _documentTracker?.GetActiveDocHandle();
        }

        public string? GetActiveDocumentId()
        {
            var handle = GetActiveDocHandle();
            return handle?.Id.ToString("N");
        }

        /// <summary>Ask the hosted backend for the relevant indexed-document context for a user question,
        /// scoped to the active document. Falls back to empty on any failure (then the model answers without
        /// DOCUMENT CONTEXT).</summary>
        public async Task<string> GetDocumentContextForMacroAsync(string question, CancellationToken cancellationToken)
        {
            // A blank question or an unsaved document with no path skips the backend call
            // entirely.
            if (string.IsNullOrWhiteSpace(question))
            {
                return string.Empty;
            }
            var handle = GetActiveDocHandle();
            var documentPath = handle?.FilePath;
            if (string.IsNullOrWhiteSpace(documentPath))
            {
                return string.Empty;
            }

            // At most 6 results are requested, scoped to the active document's path.
            var outcome = await _ragClient.SearchAsync(question, documentPath!, 6, cancellationToken).ConfigureAwait(false);
            if (outcome.Failure is { } failure)
            {
                // Degrade gracefully: never fail the agent turn just because RAG is unavailable.
                Logger.Warn("[ContextPipeline] RAG retrieval failed; the turn runs without retrieved document context: " + failure);
                return string.Empty;
            }

            if (outcome.Value.Count == 0)
            {
                return string.Empty;
            }

            var builder = new System.Text.StringBuilder();
            builder.Append("Relevant details from this model (retrieved):").Append('\n');
            foreach (var line in outcome.Value)
            {
                builder.Append("- " + line).Append('\n');
            }

            // TrimEnd drops the final newline, so the block ends on its last bullet.
            return builder.ToString().TrimEnd();
        }

        // Document Refresh Pipeline
        internal static readonly TimeSpan RefreshDebounce = TimeSpan.FromMilliseconds(1500);
        private readonly Dictionary<string, System.Threading.CancellationTokenSource> _pendingRefresh = new(StringComparer.Ordinal);
        private readonly object _refreshLock = new();

        /// <summary>The re-index decision run for a changed document.</summary>
        private readonly DocumentContextRefresh _documentRefresh;
        /// <summary>Used by the macro path's retrieval.</summary>
        private readonly RagClient _ragClient;

        /// <summary>Bumps the per-document monotonic mod-epoch. Bumping happens before the debounce so
        /// retrievers racing the re-index see a strictly-greater epoch.
        /// Safe to call repeatedly with the same path.</summary>
        private void BumpModEpoch(string? docFilePath)
        {
            if (string.IsNullOrWhiteSpace(docFilePath))
            {
                return;
            }

            // The path is known to be non-blank here.
            DocumentModificationEpochs.Bump(docFilePath!);
        }

        /// <summary>True while a debounced refresh is pending for the document.</summary>
        internal bool IsDebouncing(DocHandle handle)
        {
            lock (_refreshLock)
            {
                return _pendingRefresh.ContainsKey(handle.Id.ToString("N"));
            }
        }

        internal void ScheduleDocRefresh(DocHandle? handle)
        {
            if (handle == null)
            {
                return;
            }

            string docId = handle.Id.ToString("N");
            CancellationTokenSource cts;

            lock (_refreshLock)
            {
                // A new change restarts the debounce window for the document. Edits at 0 s, 1.0 s
                // and 2.0 s cancel the first two delays and leave one refresh firing at about 3.5
                // s.
                if (_pendingRefresh.TryGetValue(docId, out var existingCts))
                {
                    try { existingCts.Cancel(); } catch { }
                }

                cts = new CancellationTokenSource();
                _pendingRefresh[docId] = cts;
            }

            // The token is captured once, so the closure does not depend on the dictionary entry,
            // which a later schedule may overwrite.
            var token = cts.Token;
            // The task is fire-and-forget. Its exceptions are logged, never observed by the
            // caller.
            _ = Task.Run(async () =>
            {
                try
                {
                    // The delay runs on the injected TimeProvider, so a test clock can advance it.
                    // When the delay is cancelled it throws OperationCanceledException, which the
                    // empty catch below absorbs.
                    await Task.Delay(RefreshDebounce, _clock, token).ConfigureAwait(false);
                    // The token can be cancelled after the delay has completed, so it is checked
                    // again before handing off.
                    if (!token.IsCancellationRequested)
                    {
                        RefreshWhenSolidWorksSettles(docId);
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    Logger.Warn("[ContextPipeline] ScheduleDocRefresh error: " + ex.Message);
                }
                finally
                {
                    lock (_refreshLock)
                    {
                        // Remove the entry only if it still maps to this task's source. A newer
                        // schedule for the same document may have replaced it, and removing that
                        // one would make IsDebouncing report false while the newer debounce is
                        // still running.
                        if (_pendingRefresh.TryGetValue(docId, out var current) && ReferenceEquals(current, cts))
                        {
                            _pendingRefresh.Remove(docId);
                        }
                    }
                    // Disposal happens after the entry is removed, so a later schedule never
                    // cancels a disposed source that is still listed.
                    try { cts.Dispose(); } catch { }
                }
            });
        }

        /// <summary>
        /// Posts the refresh to the SolidWorks thread once SolidWorks has settled; a refresh already waiting
        /// for the same document absorbs this change.
        /// </summary>
        void RefreshWhenSolidWorksSettles(string docId)
        {
            lock (_refreshLock)
            {
                // Add returns false when this document already has a refresh posted and not yet
                // started. The new change is covered by that one, because it reads the model only
                // when it runs.
                if (!_refreshesAwaitingSolidWorks.Add(docId))
                {
                    Logger.Info("[ContextPipeline] The refresh of " + docId + " is already waiting for SolidWorks to settle; this change joins it.");
                    return;
                }
            }

            _solidWorksThread.PostWhenSettled("refresh of " + docId, () => RefreshDocContext(docId));
        }

        string RefreshDocContext(string docId)
        {
            // Once this refresh has started, a later change to the document posts a new one.
            lock (_refreshLock)
            {
                // The document is removed before the model is read. A change after this point
                // therefore posts a fresh refresh rather than joining one that may already have
                // seen the older state.
                _refreshesAwaitingSolidWorks.Remove(docId);
            }

            // Dispose or a failed start-up can leave this false while a refresh is still queued on
            // the SolidWorks thread.
            if (!_isInitialized)
            {
                return "context services are not running";
            }

            // COM objects taken through ComReleaseScope.Own below belong to this scope, which ends
            // when the method returns.
            using var releaseBoundary = ComReleaseScope.Begin();
            return RefreshActiveDocument(docId);
        }

        string RefreshActiveDocument(string docId)
        {
            var activeDoc = ComReleaseScope.Own(_swApp.ActiveDoc) as SolidWorks.Interop.sldworks.IModelDoc2;
            if (activeDoc == null)
            {
                return "no active document";
            }

            var activeHandle = _documentTracker?.GetActiveDocHandle();
            // The refresh runs only against the currently active document. If a different document
            // became active during the debounce, the queued refresh does nothing for the one that
            // asked.
            if (activeHandle == null || !string.Equals(activeHandle.Id.ToString("N"), docId, StringComparison.Ordinal))
            {
                // The change that asked for this refresh belongs to a document that is no longer active.
                return "no longer the active document";
            }

            // The extracted model and the id passed here always refer to the same document, which
            // the check above guarantees.
            return _documentRefresh.Run(activeDoc, docId);
        }

        /// <summary>Every refresh posted to SolidWorks that has not started yet, by document. A document already here is not posted
        /// again.</summary>
        readonly HashSet<string> _refreshesAwaitingSolidWorks = new(StringComparer.Ordinal);

        #region IDisposable

        public void Dispose()
        {
            try
            {
                _cts?.Cancel();

                // Cancel any pending doc refreshes
                lock (_refreshLock)
                {
                    foreach (var cts in _pendingRefresh.Values)
                    {
                        try { cts.Cancel(); } catch { }
                    }
                    // After clearing, the cancelled tasks' finally blocks find no matching entry
                    // and only dispose their own sources.
                    _pendingRefresh.Clear();
                }

                // Unsubscribe from document tracker events
                if (_documentTracker != null)
                {
                    _documentTracker.DocActivated -= OnDocActivated;
                    _documentTracker.DocClosed -= OnDocClosed;
                    _documentTracker.DocModified -= OnDocModified;
                    _documentTracker.DocSaved -= OnDocSaved;
                    // The tracker is disposed after the handlers are removed, so no event reaches
                    // this manager during its teardown.
                    _documentTracker.Dispose();
                    _documentTracker = null;
                }

                _loggerFactory?.Dispose();
                _cts?.Dispose();

                Logger.Info("Lightweight context services disposed");
            }
            catch (Exception ex)
            {
                Logger.Error("Error disposing ContextPipeline services", ex);
            }
        }

        #endregion

        #region Inner Types

        /// <summary>
        /// Indexing status enumeration.
        /// </summary>
        public enum IndexingStatus
        {
            NotInitialized,
            Initializing,
            Ready,
            Error
        }

        #endregion
    }
}
