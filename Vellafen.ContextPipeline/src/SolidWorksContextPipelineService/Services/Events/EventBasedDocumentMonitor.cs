/*
 * Watches the active SolidWorks document and raises DocumentChanged when a different file becomes
 * active, and DocumentModified when the same file's write time advances or the file first appears
 * on disk. The constructor tries to wrap a NativeSolidWorksEventHandler and forward its load and
 * save notifications. If that throws, or native events are not preferred, the monitor polls
 * ISldWorks.ActiveDoc on a timer instead. Both paths write the same last-path, last-write-time and
 * current-document fields, and the poller uses them as its baseline. Callers may SeedState before
 * Start; Start and Stop switch the chosen mode on and off, and Dispose stops it, unhooks and
 * releases both sources.
 */
using System;
using System.Threading;
using Vellafen.ContextPipeline.SolidWorksContextPipelineService.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SolidWorks.Interop.sldworks;

namespace Vellafen.ContextPipeline.SolidWorksContextPipelineService.Services.Events
{
    /// <summary>
    /// Event-based document monitor that uses native SolidWorks event handlers when available.
    /// Falls back to polling if native events are not available.
    /// </summary>
    public sealed class EventBasedDocumentMonitor : IDisposable
    {
        private readonly ISldWorks _swApp;
        private readonly ILogger<EventBasedDocumentMonitor> _logger;
        /// <summary>
        /// Created disarmed with Timeout.Infinite, so no poll runs until Start arms it in polling
        /// mode.
        /// </summary>
        private readonly Timer _checkTimer;
        private readonly int _checkIntervalMs;
        /// <summary>
        /// Stays null when native events were not preferred or their construction threw;
        /// _useNativeEvents is true only when this was built and hooked.
        /// </summary>
        private readonly NativeSolidWorksEventHandler? _nativeEventHandler;
        /// <summary>
        /// Serialises each poll against Dispose, so a poll never starts its check after Dispose has
        /// set the flag.
        /// </summary>
        private readonly object _disposeLock = new();
        private readonly bool _useNativeEvents;

        // State tracking
        private string? _lastDocumentPath;
        /// <summary>
        /// Local last-write time of the file at _lastDocumentPath. Null means no baseline yet,
        /// either because the file did not exist or because the document changed.
        /// </summary>
        private DateTime? _lastDocumentModifiedTime;
        /// <summary>
        /// Volatile so OnCheck on a timer thread can take the cheap early exit without the lock;
        /// the locked re-check is what makes it exact.
        /// </summary>
        private volatile bool _isDisposed;
        private bool _isStarted;
        private IModelDoc2? _currentDocument;

        // Events
        public event EventHandler<DocumentChangedEventArgs>? DocumentChanged;
        public event EventHandler<DocumentChangedEventArgs>? DocumentModified;

        /// <summary>
        /// The logger must be non-null despite its default: passing null throws
        /// ArgumentNullException, as does a null swApp.
        /// </summary>
        public EventBasedDocumentMonitor(
            ISldWorks swApp,
            ILogger<EventBasedDocumentMonitor>? logger = null,
            int checkIntervalMs = 500,
            bool preferNativeEvents = true)
        {
            _swApp = swApp ?? throw new ArgumentNullException(nameof(swApp));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _checkIntervalMs = checkIntervalMs;
            _checkTimer = new Timer(OnCheck, null, Timeout.Infinite, Timeout.Infinite);

            // Try to initialize native event handler if preferred
            if (preferNativeEvents)
            {
                // Construction and hooking are both inside the try, so a failure on any of the
                // three subscriptions also selects polling.
                try
                {
                    // The supplied logger is used when it also implements the handler's logger
                    // type; otherwise the handler gets a no-op logger. Any exception from the
                    // handler lands in the catch below and selects polling.
                    _nativeEventHandler = new NativeSolidWorksEventHandler(swApp, _logger as ILogger<NativeSolidWorksEventHandler> ?? NullLogger<NativeSolidWorksEventHandler>.Instance);
                    _nativeEventHandler.DocumentLoadNotify += OnNativeDocumentLoad;
                    _nativeEventHandler.FileSaveNotify += OnNativeFileSave;
                    _nativeEventHandler.RebuildNotify += OnNativeRebuild;
                    _useNativeEvents = true;
                    _logger.LogDebug("EventBasedDocumentMonitor initialized with native event handlers");
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to initialize native event handlers, falling back to polling");
                    _useNativeEvents = false;
                }
            }
            else
            {
                _useNativeEvents = false;
                _logger.LogDebug("EventBasedDocumentMonitor initialized with polling (check interval: {CheckIntervalMs}ms)", _checkIntervalMs);
            }
        }

        /// <summary>
        /// Seeds state so the first poll compares against a known path/mtime (avoids false "Detected changes" after Close).
        /// </summary>
        public void SeedState(string? documentPath, DateTime? modifiedTime)
        {
            // A blank path is ignored and leaves any existing baseline as it was.
            if (string.IsNullOrWhiteSpace(documentPath))
            {
                return;
            }

            _lastDocumentPath = documentPath;
            _lastDocumentModifiedTime = modifiedTime;
            _logger.LogDebug("SeedState: lastDocumentPath set to {DocumentPath}, modifiedTime={ModifiedTime}", 
                _lastDocumentPath, _lastDocumentModifiedTime);
        }

        public void Start()
        {
            // A disposed monitor cannot restart; a second Start on a running monitor only logs and
            // returns.
            if (_isDisposed)
            {
                throw new ObjectDisposedException(nameof(EventBasedDocumentMonitor));
            }

            if (_isStarted)
            {
                _logger.LogWarning("Document monitoring is already started. Ignoring duplicate Start() call.");
                return;
            }

            // Native mode only attaches the handler's SolidWorks subscriptions; the timer stays
            // disarmed.
            if (_useNativeEvents && _nativeEventHandler != null)
            {
                _logger.LogInformation("Starting native SolidWorks event monitoring...");
                _nativeEventHandler.AttachEventHandlers();
                _isStarted = true;
                _logger.LogInformation("Native event monitoring started");
            }
            else
            {
                // Polling runs one check synchronously, so a change is reported before Start
                // returns. Arming with a due time of 0 queues another check at once; _disposeLock
                // keeps the two from overlapping.
                _logger.LogInformation("Starting polling-based document monitoring...");
                // Do an immediate check
                OnCheck(null);
                // Start periodic polling
                _checkTimer.Change(0, _checkIntervalMs);
                _isStarted = true;
                _logger.LogInformation("Polling-based document monitoring started (checking every {CheckIntervalMs}ms)", _checkIntervalMs);
            }
        }

        public void Stop()
        {
            if (!_isStarted)
            {
                return;
            }

            _logger.LogInformation("Stopping document monitoring...");
            // Stop undoes whichever mode Start chose. Calling it when not started returns at once,
            // so repeat calls are harmless.
            if (_useNativeEvents && _nativeEventHandler != null)
            {
                _nativeEventHandler.DetachEventHandlers();
            }
            else
            {
                _checkTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
            _isStarted = false;
            _logger.LogInformation("Document monitoring stopped");
        }

        /// <summary>
        /// Native notifications update the same baseline that polling reads, and they do so before
        /// raising the event.
        /// </summary>
        private void OnNativeDocumentLoad(object? sender, DocumentChangedEventArgs e)
        {
            _logger.LogInformation("Native event: Document loaded: {DocumentPath}", e.DocumentPath);
            _lastDocumentPath = e.DocumentPath;
            _lastDocumentModifiedTime = e.ModifiedTime;
            _currentDocument = e.Document;
            OnDocumentChanged(e.Document, e.DocumentPath, e.ModifiedTime);
        }

        /// <summary>
        /// A native save raises DocumentModified rather than DocumentChanged, even if the saved
        /// path differs from the last one.
        /// </summary>
        private void OnNativeFileSave(object? sender, DocumentChangedEventArgs e)
        {
            _logger.LogInformation("Native event: Document saved: {DocumentPath}", e.DocumentPath);
            _lastDocumentPath = e.DocumentPath;
            _lastDocumentModifiedTime = e.ModifiedTime;
            _currentDocument = e.Document;
            OnDocumentModified(e.Document, e.DocumentPath, e.ModifiedTime);
        }

        /// <summary>
        /// Rebuild notifications are only logged and are not forwarded to this monitor's
        /// subscribers.
        /// </summary>
        private void OnNativeRebuild(object? sender, DocumentChangedEventArgs e)
        {
            _logger.LogDebug("Native event: Document rebuilt: {DocumentPath}", e.DocumentPath);
        }

        /// <summary>
        /// Timer callback, also called directly by Start. Exceptions are logged here so they never
        /// escape on a timer thread.
        /// </summary>
        private void OnCheck(object? state)
        {
            if (_isDisposed)
            {
                return;
            }

            lock (_disposeLock)
            {
                if (_isDisposed)
                {
                    return;
                }

                try
                {
                    CheckDocumentState();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error in OnCheck: {ErrorMessage}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Decides between closed, untitled, changed document and modified document, in that order,
        /// and updates the baseline to match.
        /// </summary>
        private void CheckDocumentState()
        {
            try
            {
                // Closing all documents clears the baseline, but only when one existed, so the
                // "closed" message is logged once per close.
                IModelDoc2? activeDoc = _swApp.ActiveDoc as IModelDoc2;
                if (activeDoc == null)
                {
                    // No document open
                    if (_lastDocumentPath != null)
                    {
                        _logger.LogInformation("Document closed: {LastDocumentPath}", _lastDocumentPath);
                        _lastDocumentPath = null;
                        _lastDocumentModifiedTime = null;
                        _currentDocument = null;
                    }
                    return;
                }

                // The write time is read before the empty-path check; for an empty path
                // GetDocumentModifiedTime returns null anyway.
                string currentPath = activeDoc.GetPathName() ?? "";
                DateTime? modifiedTime = GetDocumentModifiedTime(currentPath);

                // An untitled, never-saved document keeps the previous baseline. Switching back to
                // the earlier file then raises no change.
                if (string.IsNullOrEmpty(currentPath))
                {
                    _logger.LogDebug("Active document path is empty; skipping check (keeping last path: {LastPath})", 
                        _lastDocumentPath ?? "none");
                    return;
                }

                // Check if document changed
                if (_lastDocumentPath == null || !_lastDocumentPath.Equals(currentPath, StringComparison.OrdinalIgnoreCase))
                {
                    // Paths compare case-insensitively: a baseline of "C:\a.sldprt" and an active
                    // "C:\A.SLDPRT" count as the same document.
                    _logger.LogInformation("Document changed detected: {CurrentPath} (previous: {LastPath})", 
                        currentPath, _lastDocumentPath ?? "none");
                    // Here the event is raised before the baseline is updated. A handler that
                    // reads the monitor's state during the event still sees the previous document.
                    OnDocumentChanged(activeDoc, currentPath, modifiedTime);
                    _lastDocumentPath = currentPath;
                    _lastDocumentModifiedTime = modifiedTime;
                    _currentDocument = activeDoc;
                }
                else
                {
                    // Same document, check if modified
                    if (modifiedTime.HasValue && _lastDocumentModifiedTime.HasValue)
                    {
                        // Only a newer write time counts. With a baseline of 10:00:00 and a
                        // current time of 10:00:05, DocumentModified fires with a 5-second
                        // difference; an equal or older time raises nothing.
                        if (modifiedTime.Value > _lastDocumentModifiedTime.Value)
                        {
                            var timeDiff = modifiedTime.Value - _lastDocumentModifiedTime.Value;
                            _logger.LogInformation("Document modified detected: {DocumentPath} (time difference: {TimeDiff})", 
                                currentPath, timeDiff);
                            OnDocumentModified(activeDoc, currentPath, modifiedTime);
                            _lastDocumentModifiedTime = modifiedTime;
                        }
                    }
                    else if (modifiedTime.HasValue && !_lastDocumentModifiedTime.HasValue)
                    {
                        // Document was saved for the first time
                        _logger.LogInformation("Document saved for the first time: {DocumentPath}", currentPath);
                        // The path existed before but no file did, and now the file exists on
                        // disk, so this first write counts as a modification and sets the
                        // baseline.
                        OnDocumentModified(activeDoc, currentPath, modifiedTime);
                        _lastDocumentModifiedTime = modifiedTime;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in CheckDocumentState: {ErrorMessage}", ex.Message);
            }
        }

        /// <summary>
        /// Subscribers run on the thread that raised the change: the timer thread when polling, or
        /// the thread that delivered the native event.
        /// </summary>
        private void OnDocumentChanged(IModelDoc2 doc, string path, DateTime? modifiedTime)
        {
            DocumentChanged?.Invoke(this, new DocumentChangedEventArgs
            {
                Document = doc,
                DocumentPath = path,
                ModifiedTime = modifiedTime
            });
        }

        private void OnDocumentModified(IModelDoc2 doc, string path, DateTime? modifiedTime)
        {
            DocumentModified?.Invoke(this, new DocumentChangedEventArgs
            {
                Document = doc,
                DocumentPath = path,
                ModifiedTime = modifiedTime
            });
        }

        /// <summary>
        /// Returns the local last-write time, or null for an empty path, a missing file or a failed
        /// read. Null means "no baseline" to CheckDocumentState.
        /// </summary>
        private DateTime? GetDocumentModifiedTime(string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || !System.IO.File.Exists(filePath))
            {
                return null;
            }

            try
            {
                return System.IO.File.GetLastWriteTime(filePath);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to get file modification time for: {FilePath}", filePath);
                return null;
            }
        }

        /// <summary>
        /// The flag is set under the same lock OnCheck holds. Dispose therefore waits for a running
        /// poll to finish, and any later poll exits early.
        /// </summary>
        public void Dispose()
        {
            lock (_disposeLock)
            {
                if (_isDisposed)
                {
                    return;
                }
                _isDisposed = true;
            }

            _logger.LogDebug("Disposing EventBasedDocumentMonitor...");
            // Stop runs after the flag is set and does not check it, so a started monitor is still
            // stopped here.
            Stop();
            
            // The handlers are removed before the native handler is disposed, so nothing it raises
            // while detaching reaches this monitor.
            if (_nativeEventHandler != null)
            {
                _nativeEventHandler.DocumentLoadNotify -= OnNativeDocumentLoad;
                _nativeEventHandler.FileSaveNotify -= OnNativeFileSave;
                _nativeEventHandler.RebuildNotify -= OnNativeRebuild;
                _nativeEventHandler.Dispose();
            }
            _checkTimer.Dispose();
            _logger.LogDebug("EventBasedDocumentMonitor disposed");
        }
    }
}
