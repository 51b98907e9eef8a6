/*
 * Bundles the chat's drawing target and the active document, both read from SolidWorks at one
 * moment; Unread holds the empty defaults of each.
 */
using Vellafen.Drawings.Session;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.Drawings
{
    internal sealed record DocumentsInFront(ChatDrawing Chat, ActiveDocument Active)
    {
        public static readonly DocumentsInFront Unread = new(ChatDrawing.Unread, ActiveDocument.None);

        public static DocumentsInFront Of(ISldWorks swApp, SessionDraft? chatDraft)
            => new(DrawingTargetChoice.ForChat(swApp, chatDraft), ActiveDocument.Of(swApp));
    }
}
