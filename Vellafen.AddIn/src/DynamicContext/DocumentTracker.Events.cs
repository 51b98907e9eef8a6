using System;
using Vellafen.AddIn.Utils;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.DynamicContext
{
    /// <summary>
    /// Hooking the tracker up: the application's active-document and file-close events, and the
    /// active document's own modify, regen, add/delete item, save and selection events, each
    /// handler kept in the field <see cref="UnsubscribeFromDocEvents"/> removes it from.
    /// </summary>
    public sealed partial class DocumentTracker
    {
        private DSldWorksEvents_ActiveDocChangeNotifyEventHandler? _appActiveDocHandler;

        /// <summary>Runs on the SolidWorks thread: hooks the application's events, then the active document's.</summary>
        private void AttachEventHandlersCore()
        {
            if (_isAttached || _isDisposed) return;
            try
            {
                _appActiveDocHandler = OnActiveDocChange;
                _appCloseHandler = OnAppFileCloseNotify;
                _swApp.ActiveDocChangeNotify += _appActiveDocHandler;
                _swApp.FileCloseNotify += _appCloseHandler;
                _isAttached = true;
                Logger.Info("[DocumentTracker] Attached to SolidWorks application events");
            }
            catch (Exception ex)
            {
                Logger.Warn($"[DocumentTracker] AttachEventHandlers error: {ex.Message}");
                return;
            }

            // The document already active when the tracker starts gets its handle and its events
            // the same way a later activation does.
            OnActiveDocChange();
        }

        /// <summary>Removes every handler the tracker added, the document's first.</summary>
        private void DetachEventHandlers()
        {
            UnsubscribeFromDocEvents();
            if (!_isAttached) return;
            try
            {
                if (_appActiveDocHandler != null) _swApp.ActiveDocChangeNotify -= _appActiveDocHandler;
                if (_appCloseHandler != null) _swApp.FileCloseNotify -= _appCloseHandler;
            }
            catch (Exception ex)
            {
                Logger.Warn($"[DocumentTracker] DetachEventHandlers error: {ex.Message}");
            }
            finally
            {
                _appActiveDocHandler = null;
                _appCloseHandler = null;
                _isAttached = false;
            }
        }

        /// <summary>Hooks the events of the newly active document by its kind.</summary>
        private void SubscribeToDocEvents(IModelDoc2 doc)
        {
            // Recorded first, so a subscription that fails half way is still undone by
            // UnsubscribeFromDocEvents, which removes each handler that was set.
            _docWithEventsSubscribed = doc;
            try
            {
                if (doc is IPartDoc partDoc)
                {
                    var events = (DPartDocEvents_Event)partDoc;
                    events.ModifyNotify += _partModifyHandler = OnPartModify;
                    events.RegenPostNotify += _partRegenHandler = OnPartRegen;
                    events.AddItemNotify += _partAddItemHandler = OnPartAddItem;
                    events.DeleteItemNotify += _partDeleteItemHandler = OnPartDeleteItem;
                    events.FileSavePostNotify += _partSaveHandler = OnPartSave;
                    events.NewSelectionNotify += _partSelectionHandler = OnSelectionChanged;
                }
                else if (doc is IAssemblyDoc asmDoc)
                {
                    var events = (DAssemblyDocEvents_Event)asmDoc;
                    events.ModifyNotify += _asmModifyHandler = OnAsmModify;
                    events.RegenPostNotify += _asmRegenHandler = OnAsmRegen;
                    events.AddItemNotify += _asmAddItemHandler = OnAsmAddItem;
                    events.DeleteItemNotify += _asmDeleteItemHandler = OnAsmDeleteItem;
                    events.FileSavePostNotify += _asmSaveHandler = OnAsmSave;
                    events.NewSelectionNotify += _asmSelectionHandler = OnSelectionChanged;
                }
                else if (doc is IDrawingDoc drawing)
                {
                    var events = (DDrawingDocEvents_Event)drawing;
                    events.RegenPostNotify += _drawingRegenHandler = OnDrawingRegen;
                    events.FileSavePostNotify += _drawingSaveHandler = OnDrawingSave;
                }
                else
                {
                    _docWithEventsSubscribed = null;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"[DocumentTracker] SubscribeToDocEvents error: {ex.Message}");
            }
        }
    }
}
