/*
 * Bridges SolidWorks COM events to .NET events for the document in focus. When the active document
 * changes, it drops the save, modify, regeneration and item handlers of the previous document,
 * subscribes the new one, and raises DocumentLoadNotify for documents that have a path. Saves
 * raise FileSaveNotify. Geometry changes raise DocumentModifiedNotify, either right after an item
 * is added or deleted, or once at the next regeneration after one or more ModifyNotify calls. The
 * document being tracked, the handler delegates and the pending-modify flag are shared fields that
 * UnsubscribeFromDocSave resets together.
 */
using System;
using Vellafen.ContextPipeline.SolidWorksContextPipelineService.Models;
using Microsoft.Extensions.Logging;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.ContextPipeline.SolidWorksContextPipelineService.Services.Events
{
    /// <summary>
    /// Handles native SolidWorks events for document monitoring.
    /// </summary>
    public sealed partial class NativeSolidWorksEventHandler : IDisposable
    {
        /// <summary>
        /// Kept as the concrete SldWorks type because the application's events are reached through
        /// it rather than through ISldWorks.
        /// </summary>
        private readonly SldWorks _swApp;
        private readonly ILogger<NativeSolidWorksEventHandler> _logger;
        private bool _isAttached;
        private bool _isDisposed;
        /// <summary>
        /// The one document whose handlers are currently attached. Every per-document callback
        /// reports against this document rather than a parameter it is given.
        /// </summary>
        private IModelDoc2? _docWithSaveSubscribed;
        // Typed event-handler delegates for clean attach/detach using native signature
        private DPartDocEvents_FileSavePostNotifyEventHandler? _partSaveHandler;
        private DAssemblyDocEvents_FileSavePostNotifyEventHandler? _assemblySaveHandler;
        private DDrawingDocEvents_FileSavePostNotifyEventHandler? _drawingSaveHandler;
        // Modify-tracking handlers for PartDoc / AssemblyDoc (DrawingDoc has no ModifyNotify in this interop)
        private DPartDocEvents_ModifyNotifyEventHandler? _partModifyHandler;
        private DAssemblyDocEvents_ModifyNotifyEventHandler? _asmModifyHandler;
        // RegenPostNotify — fires after every feature regenerates (part, assembly, drawing)
        private DPartDocEvents_RegenPostNotifyEventHandler? _partRegenHandler;
        private DAssemblyDocEvents_RegenPostNotifyEventHandler? _asmRegenHandler;
        private DDrawingDocEvents_RegenPostNotifyEventHandler? _drawingRegenHandler;
        // AddItemNotify / DeleteItemNotify — fires on instantaneous feature ops
        private DPartDocEvents_AddItemNotifyEventHandler? _partAddItemHandler;
        private DAssemblyDocEvents_AddItemNotifyEventHandler? _asmAddItemHandler;
        private DPartDocEvents_DeleteItemNotifyEventHandler? _partDeleteItemHandler;
        private DAssemblyDocEvents_DeleteItemNotifyEventHandler? _asmDeleteItemHandler;
        // True when at least one ModifyNotify has fired since the last RegenPostNotify was processed.
        private volatile bool _pendingModify;

        // Events
        public event EventHandler<DocumentChangedEventArgs>? DocumentLoadNotify;
        public event EventHandler<DocumentChangedEventArgs>? FileSaveNotify;
        public event EventHandler<DocumentChangedEventArgs>? RebuildNotify;
        /// <summary>
        /// Raised from regeneration and item callbacks; these are separate from FileSaveNotify,
        /// which only saves raise.
        /// </summary>
        public event EventHandler<DocumentChangedEventArgs>? DocumentModifiedNotify;

        public NativeSolidWorksEventHandler(ISldWorks swApp, ILogger<NativeSolidWorksEventHandler>? logger = null)
        {
            // Use the concrete SldWorks type for event access
            if (swApp is SldWorks sldWorks)
            {
                _swApp = sldWorks;
            }
            else
            {
                // Both branches yield an SldWorks. Any other ISldWorks implementation makes this
                // cast throw InvalidCastException, which the monitor catches, and the monitor then
                // falls back to polling.
                _swApp = (SldWorks)swApp;
            }
            // Null logger throws; the monitor passes a no-op logger when its own cannot be cast.
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>Native event handler for ActiveDocChangeNotify</summary>
        private int OnActiveDocChange()
        {
            try
            {
                // The old document is unhooked even when no document is active now, so no handler
                // stays attached to a document that lost focus.
                ModelDoc2? activeDoc = _swApp.ActiveDoc as ModelDoc2;
                UnsubscribeFromDocSave();
                if (activeDoc != null)
                {
                    // The new document is subscribed before the load event is raised, so a save or
                    // edit made from a DocumentLoadNotify subscriber is already seen.
                    SubscribeToDocSave(activeDoc);
                    TriggerDocumentLoad(activeDoc);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in OnActiveDocChange");
            }
            // Returns 0 on every path, including after an exception, which is logged here and
            // never passed back to SolidWorks.
            return 0;
        }

        /// <summary>Unsubscribe from FileSavePostNotify for the document we were subscribed to</summary>
        private void UnsubscribeFromDocSave()
        {
            if (_docWithSaveSubscribed == null)
            {
                return;
            }
            try
            {
                // The document's type picks which event interface to cast to. Drawings only have
                // save and regeneration handlers to remove.
                if (_docWithSaveSubscribed is IPartDoc partDoc)
                {
                    DPartDocEvents_Event ev = (DPartDocEvents_Event)partDoc;
                    if (_partSaveHandler != null)          ev.FileSavePostNotify -= _partSaveHandler;
                    if (_partModifyHandler != null)        ev.ModifyNotify        -= _partModifyHandler;
                    if (_partRegenHandler != null)         ev.RegenPostNotify     -= _partRegenHandler;
                    if (_partAddItemHandler != null)       ev.AddItemNotify       -= _partAddItemHandler;
                    if (_partDeleteItemHandler != null)    ev.DeleteItemNotify    -= _partDeleteItemHandler;
                    _logger.LogDebug("Unsubscribed from PartDoc events");
                }
                else if (_docWithSaveSubscribed is IAssemblyDoc asmDoc)
                {
                    DAssemblyDocEvents_Event ev = (DAssemblyDocEvents_Event)asmDoc;
                    if (_assemblySaveHandler != null)      ev.FileSavePostNotify -= _assemblySaveHandler;
                    if (_asmModifyHandler != null)         ev.ModifyNotify        -= _asmModifyHandler;
                    if (_asmRegenHandler != null)          ev.RegenPostNotify     -= _asmRegenHandler;
                    if (_asmAddItemHandler != null)        ev.AddItemNotify       -= _asmAddItemHandler;
                    if (_asmDeleteItemHandler != null)     ev.DeleteItemNotify    -= _asmDeleteItemHandler;
                    _logger.LogDebug("Unsubscribed from AssemblyDoc events");
                }
                else if (_docWithSaveSubscribed is IDrawingDoc drawDoc)
                {
                    DDrawingDocEvents_Event ev = (DDrawingDocEvents_Event)drawDoc;
                    if (_drawingSaveHandler != null)       ev.FileSavePostNotify -= _drawingSaveHandler;
                    if (_drawingRegenHandler != null)      ev.RegenPostNotify     -= _drawingRegenHandler;
                    _logger.LogDebug("Unsubscribed from DrawingDoc events");
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error unsubscribing from doc events");
            }
            finally
            {
                // The finally block clears every delegate and the pending flag even when removal
                // threw. A pending modify from the previous document therefore cannot fire for the
                // next one.
                _docWithSaveSubscribed      = null;
                _partSaveHandler            = null;
                _assemblySaveHandler        = null;
                _drawingSaveHandler         = null;
                _partModifyHandler          = null;
                _asmModifyHandler           = null;
                _partRegenHandler           = null;
                _asmRegenHandler            = null;
                _drawingRegenHandler        = null;
                _partAddItemHandler         = null;
                _asmAddItemHandler          = null;
                _partDeleteItemHandler      = null;
                _asmDeleteItemHandler       = null;
                _pendingModify              = false;
            }
        }

        /// <summary>Native FileSavePostNotify handler for PartDoc path</summary>
        private int OnPartDocFileSave(int saveType, string path)
        {
            // The save type is ignored. The event carries the path SolidWorks reports, and
            // TriggerFileSave falls back to the document's own path when that is empty.
            if (_docWithSaveSubscribed != null)
                TriggerFileSave(_docWithSaveSubscribed, path);
            return 0;
        }

        /// <summary>Native FileSavePostNotify handler for AssemblyDoc path</summary>
        private int OnAssemblyDocFileSave(int saveType, string path)
        {
            if (_docWithSaveSubscribed != null)
                TriggerFileSave(_docWithSaveSubscribed, path);
            return 0;
        }

        /// <summary>Native FileSavePostNotify handler for DrawingDoc path</summary>
        private int OnDrawingDocFileSave(int saveType, string path)
        {
            if (_docWithSaveSubscribed != null)
                TriggerFileSave(_docWithSaveSubscribed, path);
            return 0;
        }

        private void TriggerDocumentLoad(IModelDoc2 doc)
        {
            // An untitled document has no path, so it raises no load event.
            string path = doc.GetPathName() ?? "";
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            DateTime? modifiedTime = GetModifiedTime(path);
            DocumentLoadNotify?.Invoke(this, new DocumentChangedEventArgs
            {
                Document = doc,
                DocumentPath = path,
                ModifiedTime = modifiedTime
            });
        }

        // ── Modify-tracking: arm _pendingModify on every feature/geometry change ─────

        private int OnPartDocModify()
        {
            // Only sets the flag. The event waits for the next regeneration, so three ModifyNotify
            // calls followed by one RegenPostNotify give a single DocumentModifiedNotify.
            _pendingModify = true;
            return 0;
        }

        private int OnAsmDocModify()
        {
            _pendingModify = true;
            return 0;
        }

        // ── RegenPostNotify: fire DocumentModifiedNotify once after feature rebuild ──

        private int OnPartDocRegenPost()
        {
            // The flag is cleared before raising, so a regeneration without a preceding modify
            // raises nothing.
            if (_pendingModify && _docWithSaveSubscribed != null)
            {
                _pendingModify = false;
                TriggerDocumentModified(_docWithSaveSubscribed);
            }
            return 0;
        }

        private int OnAsmDocRegenPost()
        {
            if (_pendingModify && _docWithSaveSubscribed != null)
            {
                _pendingModify = false;
                TriggerDocumentModified(_docWithSaveSubscribed);
            }
            return 0;
        }

        private int OnDrawingDocRegenPost()
        {
            if (_pendingModify && _docWithSaveSubscribed != null)
            {
                _pendingModify = false;
                TriggerDocumentModified(_docWithSaveSubscribed);
            }
            return 0;
        }

        // ── AddItemNotify / DeleteItemNotify: instantaneous feature ops ──────────────
        // Clear _pendingModify (avoid double-fire) then emit.

        private int OnPartDocAddItem(int entityType, string itemName)
        {
            // Clearing the flag first means that for Modify, then AddItem, then Regen, only the
            // AddItem raises; the regeneration finds nothing pending.
            _pendingModify = false;
            if (_docWithSaveSubscribed != null)
                TriggerDocumentModified(_docWithSaveSubscribed);
            return 0;
        }

        private int OnAsmDocAddItem(int entityType, string itemName)
        {
            _pendingModify = false;
            if (_docWithSaveSubscribed != null)
                TriggerDocumentModified(_docWithSaveSubscribed);
            return 0;
        }

        private int OnPartDocDeleteItem(int entityType, string itemName)
        {
            _pendingModify = false;
            if (_docWithSaveSubscribed != null)
                TriggerDocumentModified(_docWithSaveSubscribed);
            return 0;
        }

        private int OnAsmDocDeleteItem(int entityType, string itemName)
        {
            _pendingModify = false;
            if (_docWithSaveSubscribed != null)
                TriggerDocumentModified(_docWithSaveSubscribed);
            return 0;
        }

        private void TriggerDocumentModified(IModelDoc2 doc)
        {
            try
            {
                // The path may be empty for an untitled document, and the event is still raised
                // with a null time. Exceptions from subscribers are logged rather than passed back
                // to the COM callback.
                string path = doc.GetPathName() ?? "";
                DateTime? modifiedTime = GetModifiedTime(path);
                DocumentModifiedNotify?.Invoke(this, new DocumentChangedEventArgs
                {
                    Document = doc,
                    DocumentPath = path,
                    ModifiedTime = modifiedTime
                });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error raising DocumentModifiedNotify");
            }
        }

        private void TriggerFileSave(IModelDoc2 doc, string path)
        {
            // The reported path wins when it is present, so a Save As is reported under the new
            // path.
            if (string.IsNullOrEmpty(path))
            {
                path = doc.GetPathName() ?? "";
            }
            DateTime? modifiedTime = GetModifiedTime(path);
            FileSaveNotify?.Invoke(this, new DocumentChangedEventArgs
            {
                Document = doc,
                DocumentPath = path,
                ModifiedTime = modifiedTime
            });
        }

        /// <summary>
        /// Null for an empty path or a missing file. Unlike the monitor's version, a failed read
        /// here throws to the caller.
        /// </summary>
        private DateTime? GetModifiedTime(string path)
        {
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
            {
                return null;
            }
            return System.IO.File.GetLastWriteTime(path);
        }

        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }
            // Marked before detaching, so a second Dispose returns at once without detaching
            // again.
            _isDisposed = true;
            DetachEventHandlers();
        }
    }
}
