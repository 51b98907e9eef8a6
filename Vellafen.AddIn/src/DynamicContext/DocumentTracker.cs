using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Vellafen.AddIn.Utils;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext
{
    /// <summary>
    /// Tracks currently-open SolidWorks documents and emits handles for downstream tools.
    ///
    /// Wires up:
    ///   - SldWorks active-doc change and file-close notifications
    ///   - IPartDoc / IAssemblyDoc ModifyNotify, RegenPostNotify, AddItemNotify,
    ///     DeleteItemNotify, FileSavePostNotify and NewSelectionNotify
    ///     (subscribed for the active doc, swapped on active-doc change)
    ///   - IDrawingDoc RegenPostNotify and FileSavePostNotify
    /// </summary>
    public sealed partial class DocumentTracker : IDisposable
    {
        private const string SelectionCaptureLabel = "capture of the engineer's pick";

        private readonly SldWorks _swApp;
        private readonly SolidWorksSettledGate _settledGate;

        private bool _isAttached;
        private bool _isDisposed;

        /// <summary>
        /// Dispatch target that attaching and active-document reads are
        /// routed through. May be null.
        /// </summary>
        public ISynchronizeInvoke? UiInvokeTarget { get; set; }

        /// <summary>
        /// Every handle this session has minted, keyed by identity and disk
        /// path. <see cref="EnsureHandleFor"/> resolves through both keys and
        /// reuses the canonical handle instead of minting a second one for a
        /// known document.
        /// </summary>
        private readonly DocumentHandleRegistry _registry = new DocumentHandleRegistry();

        public event EventHandler<DocumentTrackerEventArgs>? DocActivated;
        public event EventHandler<DocumentTrackerEventArgs>? DocClosed;
        public event EventHandler<DocumentTrackerEventArgs>? DocModified;
        public event EventHandler<DocumentTrackerEventArgs>? DocSaved;

        /// <summary>
        /// Snapshot store the tracker refreshes when the engineer's pick
        /// changes, once SolidWorks has settled; <c>null</c> disables the
        /// capture.
        /// </summary>
        public SelectionSnapshotStore? SelectionSnapshot { get; init; }

        private IModelDoc2? _docWithEventsSubscribed;
        private DPartDocEvents_ModifyNotifyEventHandler? _partModifyHandler;
        private DAssemblyDocEvents_ModifyNotifyEventHandler? _asmModifyHandler;
        private DPartDocEvents_RegenPostNotifyEventHandler? _partRegenHandler;
        private DAssemblyDocEvents_RegenPostNotifyEventHandler? _asmRegenHandler;
        private DDrawingDocEvents_RegenPostNotifyEventHandler? _drawingRegenHandler;
        private DPartDocEvents_AddItemNotifyEventHandler? _partAddItemHandler;
        private DAssemblyDocEvents_AddItemNotifyEventHandler? _asmAddItemHandler;
        private DPartDocEvents_DeleteItemNotifyEventHandler? _partDeleteItemHandler;
        private DAssemblyDocEvents_DeleteItemNotifyEventHandler? _asmDeleteItemHandler;
        private DPartDocEvents_FileSavePostNotifyEventHandler? _partSaveHandler;
        private DAssemblyDocEvents_FileSavePostNotifyEventHandler? _asmSaveHandler;
        private DDrawingDocEvents_FileSavePostNotifyEventHandler? _drawingSaveHandler;
        private DPartDocEvents_NewSelectionNotifyEventHandler? _partSelectionHandler;
        private DAssemblyDocEvents_NewSelectionNotifyEventHandler? _asmSelectionHandler;
        private DSldWorksEvents_FileCloseNotifyEventHandler? _appCloseHandler;

        private volatile bool _pendingModify;
        // 0/1 one-shot latch: at most one callback is queued on the settled gate.
        private int _selectionCaptureQueued;

        public DocumentTracker(SldWorks swApp, SolidWorksSettledGate settledGate)
        {
            _swApp = swApp ?? throw new ArgumentNullException(nameof(swApp));
            _settledGate = settledGate ?? throw new ArgumentNullException(nameof(settledGate));
        }

        /// <summary>
        /// Call from SolidWorks thread. Attaches to app-level events and to
        /// the currently-active document (if any).
        /// </summary>
        public void AttachEventHandlers()
        {
            if (_isAttached || _isDisposed) return;

            // AttachEventHandlersCore runs on the dispatcher picked for UiInvokeTarget; a repeat
            // call or a call after Dispose returns before dispatching, so handlers are never wired
            // twice.
            SolidWorksThreadDispatcher.For(UiInvokeTarget).Invoke(AttachEventHandlersCore);
        }

        public DocHandle? GetActiveDocHandle()
        {
            try
            {
                return SolidWorksThreadDispatcher.For(UiInvokeTarget).Invoke(GetActiveDocHandleCore);
            }
            catch (Exception ex)
            {
                Logger.Warn($"[DocumentTracker] GetActiveDocHandle failed: {ex.Message}");
                return null;
            }
        }

        private DocHandle? GetActiveDocHandleCore()
        {
            var activeDoc = ComReleaseScope.Own(_swApp.ActiveDoc) as IModelDoc2;
            if (activeDoc == null) return null;

            return EnsureHandleFor(activeDoc, reason: "get-active");
        }

        public IReadOnlyList<DocHandle> SnapshotHandles() => _registry.Snapshot();

        private DocHandle EnsureHandleFor(IModelDoc2 doc, string reason)
        {
            nint ptr;
            if (IdentityKeyOf(doc) is { } identity) ptr = identity;
            else
            {
                // No IUnknown obtainable (very unusual — COM RCW without the
                // underlying pointer). We mint a synthetic handle for this
                // observation; the registry cannot dedupe it and cannot prune
                // it (no pointer to look up).
                var synthetic = new DocHandle(Guid.NewGuid(), SafeGetTitle(doc), SafeGetPath(doc));
                Logger.Warn($"[DocumentTracker] Minted synthetic handle (no IUnknown) {synthetic}");
                return synthetic;
            }

            var title = SafeGetTitle(doc);
            var path = SafeGetPath(doc);
            var resolution = _registry.Resolve(ptr, title, path);
            // Our probe's reference must not outlive the probe itself.
            ReleaseIdentityKey(ptr);

            // A pointer value can be handed out again to a new document after the old one is
            // released, so a matching pointer with a different path or title is treated as a new
            // document.
            if (resolution.PointerWasReused)
            {
                Logger.Warn(
                    $"[DocumentTracker] IUnknown {(long)ptr:x} now resolves to a different document " +
                    $"('{path ?? title}'); minted a fresh handle so the probe cache cannot serve the closed " +
                    $"document's results.");
            }

            // DocActivated fires only for a newly minted handle, so a document seen again through
            // another path raises it once; a throwing subscriber is logged and does not stop the
            // handle being returned.
            if (resolution.Minted)
            {
                Logger.Info($"[DocumentTracker] Minted handle {resolution.Handle} (reason={reason})");
                try
                {
                    DocActivated?.Invoke(this, new DocumentTrackerEventArgs(resolution.Handle, doc, reason));
                }
                catch (Exception ex)
                {
                    Logger.Warn($"[DocumentTracker] DocActivated handler threw: {ex.Message}");
                }
            }

            return resolution.Handle;
        }

        private static nint? IdentityKeyOf(IModelDoc2 doc)
        {
            try
            {
                var ptr = System.Runtime.InteropServices.Marshal.GetIUnknownForObject(doc);
                return ptr != IntPtr.Zero ? ptr : null;
            }
            catch (Exception ex)
            {
                Logger.Warn($"[DocumentTracker] Could not obtain IUnknown for doc: {ex.Message}");
                return null;
            }
        }

        private static void ReleaseIdentityKey(nint key)
        {
            try
            {
                System.Runtime.InteropServices.Marshal.Release(key);
            }
            catch (Exception ex)
            {
                Logger.Debug($"[DocumentTracker] IUnknown release failed: {ex.Message}");
            }
        }

        private int OnActiveDocChange()
        {
            try
            {
                // Handlers for the previous document must be removed before the new one is
                // subscribed, or both documents would feed the same pending-modify flag and
                // selection capture.
                UnsubscribeFromDocEvents();
                // Drop handles for any doc that has closed since the last
                // active-doc change — the app's FileClose notification
                // doesn't fire reliably across all SolidWorks versions, so
                // we periodically reconcile against GetDocuments.
                PruneDeadHandles();

                // The active document can be null, for example after the last window closes; then
                // the tracker stays with no subscribed document.
                var newDoc = _swApp.ActiveDoc as IModelDoc2;
                if (newDoc != null)
                {
                    var handle = EnsureHandleFor(newDoc, "active-doc-change");
                    SubscribeToDocEvents(newDoc);
                    Logger.Info($"[DocumentTracker] Active document changed → {handle}");
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"[DocumentTracker] OnActiveDocChange error: {ex.Message}");
            }
            return 0;
        }

        private int OnAppFileCloseNotify(string fileName, int reason)
        {
            try
            {
                // SW's FileCloseNotify gives us the FILE NAME only — at notify
                // time the doc may already be disposed, so we can't ask its
                // Extension.GetFileName.
                var closed = string.IsNullOrEmpty(fileName)
                    ? null
                    : _registry.RemoveClosed(fileName);

                if (closed != null)
                {
                    Logger.Info($"[DocumentTracker] FileClose → dropped {closed}");
                    try
                    {
                        DocClosed?.Invoke(this, new DocumentTrackerEventArgs(closed, null, "file-close"));
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn($"[DocumentTracker] DocClosed handler threw: {ex.Message}");
                    }
                }
                else
                {
                    Logger.Info($"[DocumentTracker] FileClose for '{fileName}' but no matching handle");
                }

                // Also prune any other handles whose doc has silently
                // disposed (some close paths skip FileCloseNotify).
                PruneDeadHandles();
            }
            catch (Exception ex)
            {
                Logger.Warn($"[DocumentTracker] OnAppFileCloseNotify error: {ex.Message}");
            }
            return 0;
        }

        /// <summary>
        /// Walks our handle registry and drops any handle whose underlying
        /// <c>IModelDoc2</c> no longer appears in SolidWorks' open-doc list.
        /// This is the safety net for <c>FileCloseNotify</c> not firing on
        /// every close path.
        /// </summary>
        private void PruneDeadHandles()
        {
            object[] live;
            try
            {
                // A non-array result, such as null when no documents are open, skips pruning
                // rather than treating every handle as dead.
                if (_swApp.GetDocuments() is not object[] arr) return;
                live = arr;
            }
            catch (Exception ex)
            {
                Logger.Warn($"[DocumentTracker] PruneDeadHandles: GetDocuments failed: {ex.Message}");
                return;
            }

            // Build a set of currently-live IModelDoc2 IUnknowns we can compare
            // against our cached handles by identity.
            var liveKeys = new HashSet<nint>();
            foreach (var item in live)
            {
                if (item is not IModelDoc2 d) continue;
                nint ptr = IntPtr.Zero;
                try { ptr = System.Runtime.InteropServices.Marshal.GetIUnknownForObject(d); }
                catch { ptr = IntPtr.Zero; }
                // The pointer is only used as a comparison key, so it is released right away; the
                // set holds addresses, not references.
                if (ptr != IntPtr.Zero)
                {
                    liveKeys.Add(ptr);
                    try { System.Runtime.InteropServices.Marshal.Release(ptr); } catch { }
                }
            }

            foreach (var pruned in _registry.PruneTo(liveKeys.ToReadOnlySet()))
            {
                Logger.Info($"[DocumentTracker] Pruned dead handle {pruned}");
            }
        }

        private void UnsubscribeFromDocEvents()
        {
            if (_docWithEventsSubscribed == null) return;
            try
            {
                if (_docWithEventsSubscribed is IPartDoc partDoc)
                {
                    var events = (DPartDocEvents_Event)partDoc;
                    if (_partModifyHandler != null) events.ModifyNotify -= _partModifyHandler;
                    if (_partRegenHandler != null) events.RegenPostNotify -= _partRegenHandler;
                    if (_partAddItemHandler != null) events.AddItemNotify -= _partAddItemHandler;
                    if (_partDeleteItemHandler != null) events.DeleteItemNotify -= _partDeleteItemHandler;
                    if (_partSaveHandler != null) events.FileSavePostNotify -= _partSaveHandler;
                    if (_partSelectionHandler != null) events.NewSelectionNotify -= _partSelectionHandler;
                }
                else if (_docWithEventsSubscribed is IAssemblyDoc asmDoc)
                {
                    var events = (DAssemblyDocEvents_Event)asmDoc;
                    if (_asmModifyHandler != null) events.ModifyNotify -= _asmModifyHandler;
                    if (_asmRegenHandler != null) events.RegenPostNotify -= _asmRegenHandler;
                    if (_asmAddItemHandler != null) events.AddItemNotify -= _asmAddItemHandler;
                    if (_asmDeleteItemHandler != null) events.DeleteItemNotify -= _asmDeleteItemHandler;
                    if (_asmSaveHandler != null) events.FileSavePostNotify -= _asmSaveHandler;
                    if (_asmSelectionHandler != null) events.NewSelectionNotify -= _asmSelectionHandler;
                }
                else if (_docWithEventsSubscribed is IDrawingDoc draw)
                {
                    var events = (DDrawingDocEvents_Event)draw;
                    if (_drawingRegenHandler != null) events.RegenPostNotify -= _drawingRegenHandler;
                    if (_drawingSaveHandler != null) events.FileSavePostNotify -= _drawingSaveHandler;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"[DocumentTracker] UnsubscribeFromDocEvents error: {ex.Message}");
            }
            finally
            {
                // Cleared in finally so that a failed removal still leaves no stale handler or
                // document; a later ModifyNotify from the old document then has nothing pending to
                // flush.
                _docWithEventsSubscribed = null;
                _partModifyHandler = null;
                _partRegenHandler = null;
                _partAddItemHandler = null;
                _partDeleteItemHandler = null;
                _partSaveHandler = null;
                _partSelectionHandler = null;
                _asmModifyHandler = null;
                _asmRegenHandler = null;
                _asmAddItemHandler = null;
                _asmDeleteItemHandler = null;
                _asmSaveHandler = null;
                _asmSelectionHandler = null;
                _drawingRegenHandler = null;
                _drawingSaveHandler = null;
                _pendingModify = false;
            }
        }

        /// <summary>
        /// ModifyNotify → mark pending. RegenPostNotify on the same doc
        /// raises DocModified once, so a burst of modifications collapses
        /// into one refresh.
        /// </summary>
        private int OnPartModify()
        {
            // Only marks the flag; the flag is raised as one DocModified at the next regen, so a
            // burst of edits yields one event.
            _pendingModify = true;
            return 0;
        }

        private int OnAsmModify()
        {
            _pendingModify = true;
            return 0;
        }

        private int OnDrawingRegen()
        {
            return FlushModifyIfPending();
        }

        private int OnPartRegen()
        {
            return FlushModifyIfPending();
        }

        private int OnAsmRegen() => FlushModifyIfPending();

        private int OnPartAddItem(int entityType, string itemName) => RaiseModified("part-add-item");
        private int OnAsmAddItem(int entityType, string itemName) => RaiseModified("asm-add-item");
        private int OnPartDeleteItem(int entityType, string itemName) => RaiseModified("part-delete-item");
        private int OnAsmDeleteItem(int entityType, string itemName) => RaiseModified("asm-delete-item");
        private int OnPartSave(int saveType, string fileName) => RaiseSaved();
        private int OnAsmSave(int saveType, string fileName) => RaiseSaved();
        private int OnDrawingSave(int saveType, string fileName) => RaiseSaved();

        private int FlushModifyIfPending()
        {
            // A regen with no modification since the last flush raises nothing.
            if (!_pendingModify) return 0;
            _pendingModify = false;
            return RaiseModified("regen-post");
        }

        private int RaiseModified(string reason)
        {
            // Add and delete items raise at once and clear the flag, so the regen that follows
            // does not raise the same change a second time.
            _pendingModify = false;
            try
            {
                var doc = _docWithEventsSubscribed;
                // The document may have been unsubscribed while this notification was in flight.
                if (doc == null) return 0;

                DocHandle handle = EnsureHandleFor(doc, "modified");

                DocModified?.Invoke(this, new DocumentTrackerEventArgs(handle, doc, reason));
            }
            catch (Exception ex)
            {
                Logger.Warn($"[DocumentTracker] RaiseModified error: {ex.Message}");
            }
            return 0;
        }

        private int RaiseSaved()
        {
            try
            {
                var doc = _docWithEventsSubscribed;
                if (doc == null) return 0;

                // A save may give the document a new path; the registry adopts
                // it under the existing identity before falling back to a lookup.
                var handle = AdoptSavedIdentity(doc) ?? EnsureHandleFor(doc, "saved");

                DocSaved?.Invoke(this, new DocumentTrackerEventArgs(handle, doc, "file-save"));
            }
            catch (Exception ex)
            {
                Logger.Warn($"[DocumentTracker] RaiseSaved error: {ex.Message}");
            }
            return 0;
        }

        private DocHandle? AdoptSavedIdentity(IModelDoc2 doc)
        {
            nint ptr;
            if (IdentityKeyOf(doc) is { } identity) ptr = identity;
            else return null;

            var handle = _registry.AdoptSavedIdentity(ptr, SafeGetTitle(doc), SafeGetPath(doc));
            ReleaseIdentityKey(ptr);
            return handle;
        }

        private int OnSelectionChanged()
        {
            try
            {
                // Selection changes raised while our own SolidWorks calls are
                // in flight are not the engineer's pick.
                if (Drawings.SolidWorksReentrancyGuard.IsActive)
                    return 0;

                var doc = _docWithEventsSubscribed;
                var store = SelectionSnapshot;
                if (doc == null || store == null) return 0;
                // Only a pick that supersedes the last captured one is queued.
                if (SelectionReader.SupersedesTheLastPick(doc, store))
                    CaptureThePickWhenSolidWorksSettles();
            }
            catch (Exception ex)
            {
                Logger.Warn($"[DocumentTracker] OnSelectionChanged error: {ex.Message}");
            }
            return 0;
        }

        private void CaptureThePickWhenSolidWorksSettles()
        {
            // Exchange returns the previous value, so only the caller that flips the latch from 0
            // to 1 posts to the settled gate; later picks ride on the capture already queued.
            if (Interlocked.Exchange(ref _selectionCaptureQueued, 1) == 1)
                return;

            _settledGate.PostWhenSettled(SelectionCaptureLabel, CapturePick);
        }

        /// <summary>Runs once SolidWorks has settled; a document that was
        /// unsubscribed while the capture queued gets no retry.</summary>
        private string CapturePick()
        {
            // The latch is cleared before the checks so that a pick arriving after this point can
            // queue a fresh capture even when this one returns early.
            Interlocked.Exchange(ref _selectionCaptureQueued, 0);

            // Disposal, a document switch or the store being removed while the callback waited all
            // end the capture with the same message and no retry.
            if (_isDisposed)
                return "no tracked document to read the pick from";
            if (_docWithEventsSubscribed is not { } doc)
                return "no tracked document to read the pick from";
            if (SelectionSnapshot is not { } store)
                return "no tracked document to read the pick from";
            return SelectionReader.Capture(doc, store);
        }

        private static string SafeGetTitle(IModelDoc2 doc)
        {
            // Title falls back to empty and path to null, so a document without a file is keyed by
            // identity and title only.
            try { return doc.GetTitle() ?? string.Empty; }
            catch { return string.Empty; }
        }

        private static string? SafeGetPath(IModelDoc2 doc)
        {
            try
            {
                var p = doc.GetPathName();
                // An unsaved document reports an empty path; it becomes null so it never matches a
                // path key.
                return string.IsNullOrEmpty(p) ? null : p;
            }
            catch { return null; }
        }

        public void Dispose()
        {
            if (_isDisposed) return;
            // Set before detaching so that a capture already posted to the settled gate sees
            // disposal and returns without reading the document.
            _isDisposed = true;
            DetachEventHandlers();
            _registry.Clear();
        }
    }
}
