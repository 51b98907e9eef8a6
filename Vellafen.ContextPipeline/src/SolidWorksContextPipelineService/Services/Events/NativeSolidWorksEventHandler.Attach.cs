/*
 * Connects the handler to SolidWorks notifications. Attaching subscribes to the application's
 * active-document change and then runs that handler once for the document open now. Detaching
 * removes that subscription and the per-document ones. Per-document subscription chooses the part,
 * assembly or drawing event interface by the document's type. It keeps each delegate in a field
 * and records the document so the later removal can target them. The _isAttached flag guards both
 * directions, and failures while subscribing or detaching are logged as warnings rather than
 * thrown.
 */
using System;
using Microsoft.Extensions.Logging;
using SolidWorks.Interop.sldworks;

namespace Vellafen.ContextPipeline.SolidWorksContextPipelineService.Services.Events
{
    public sealed partial class NativeSolidWorksEventHandler
    {
        /// <summary>
        /// Listens for active-document changes and subscribes to the document active now; a second
        /// call while attached does nothing.
        /// </summary>
        public void AttachEventHandlers()
        {
            // A disposed handler is not attached again, and an attached one returns here so
            // ActiveDocChangeNotify is not subscribed twice.
            if (_isAttached || _isDisposed)
            {
                return;
            }
            _swApp.ActiveDocChangeNotify += OnActiveDocChange;
            _isAttached = true;
            _logger.LogDebug("Attached ActiveDocChangeNotify");

            // The document already open when monitoring starts is treated like one just activated.
            OnActiveDocChange();
        }

        /// <summary>
        /// Stops listening for active-document changes and drops the per-document subscriptions.
        /// </summary>
        public void DetachEventHandlers()
        {
            // Detaching when not attached does nothing, which also leaves any document
            // subscriptions untouched.
            if (!_isAttached)
            {
                return;
            }
            try
            {
                _swApp.ActiveDocChangeNotify -= OnActiveDocChange;
                _logger.LogDebug("Detached ActiveDocChangeNotify");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error detaching ActiveDocChangeNotify");
            }
            finally
            {
                // This is in finally so the handler counts as detached, and its document
                // subscriptions are dropped, even when removing the application-level handler
                // throws.
                _isAttached = false;
                UnsubscribeFromDocSave();
            }
        }

        /// <summary>
        /// Subscribes to the save, modify, rebuild and add/delete-item notifications of one
        /// document; the handlers are kept so <see cref="UnsubscribeFromDocSave"/> removes the same ones.
        /// </summary>
        private void SubscribeToDocSave(IModelDoc2 doc)
        {
            try
            {
                if (doc is IPartDoc partDoc)
                {
                    DPartDocEvents_Event ev = (DPartDocEvents_Event)partDoc;
                    // Each delegate is stored before it is added, so the later removal uses the
                    // very instance that was subscribed.
                    _partSaveHandler = OnPartDocFileSave;
                    _partModifyHandler = OnPartDocModify;
                    _partRegenHandler = OnPartDocRegenPost;
                    _partAddItemHandler = OnPartDocAddItem;
                    _partDeleteItemHandler = OnPartDocDeleteItem;
                    ev.FileSavePostNotify += _partSaveHandler;
                    ev.ModifyNotify += _partModifyHandler;
                    ev.RegenPostNotify += _partRegenHandler;
                    ev.AddItemNotify += _partAddItemHandler;
                    ev.DeleteItemNotify += _partDeleteItemHandler;
                    _logger.LogDebug("Subscribed to PartDoc events");
                }
                else if (doc is IAssemblyDoc asmDoc)
                {
                    DAssemblyDocEvents_Event ev = (DAssemblyDocEvents_Event)asmDoc;
                    _assemblySaveHandler = OnAssemblyDocFileSave;
                    _asmModifyHandler = OnAsmDocModify;
                    _asmRegenHandler = OnAsmDocRegenPost;
                    _asmAddItemHandler = OnAsmDocAddItem;
                    _asmDeleteItemHandler = OnAsmDocDeleteItem;
                    ev.FileSavePostNotify += _assemblySaveHandler;
                    ev.ModifyNotify += _asmModifyHandler;
                    ev.RegenPostNotify += _asmRegenHandler;
                    ev.AddItemNotify += _asmAddItemHandler;
                    ev.DeleteItemNotify += _asmDeleteItemHandler;
                    _logger.LogDebug("Subscribed to AssemblyDoc events");
                }
                else if (doc is IDrawingDoc drawDoc)
                {
                    // Drawings get only save and rebuild notifications; no modify or
                    // add/delete-item handlers are subscribed for them.
                    DDrawingDocEvents_Event ev = (DDrawingDocEvents_Event)drawDoc;
                    _drawingSaveHandler = OnDrawingDocFileSave;
                    _drawingRegenHandler = OnDrawingDocRegenPost;
                    ev.FileSavePostNotify += _drawingSaveHandler;
                    ev.RegenPostNotify += _drawingRegenHandler;
                    _logger.LogDebug("Subscribed to DrawingDoc events");
                }
                else
                {
                    // Any other document type subscribes to nothing and leaves
                    // _docWithSaveSubscribed as it was.
                    return;
                }
                // This is reached only when every subscription above succeeded; an exception jumps
                // to the catch and leaves the previous value in place.
                _docWithSaveSubscribed = doc;
            }
            catch (Exception ex)
            {
                // The error is logged and not rethrown, so the caller continues without this
                // document's notifications.
                _logger.LogWarning(ex, "Error subscribing to doc events");
            }
        }
    }
}
