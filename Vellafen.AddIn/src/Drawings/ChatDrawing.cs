/*
 * Pairs the drawing a chat turn targets with the chat's draft state and open model path; Unread
 * stands for nothing read yet.
 */
using Vellafen.Drawings.Session;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.Drawings
{
    internal sealed record ChatDrawing(DrawingTarget Target, SessionDraftState? Draft,
        string? ModelPath)
    {
        public static readonly ChatDrawing Unread = new(new DrawingTarget { Kind = DrawingTargetKind.None },
            null, null);
    }
}
