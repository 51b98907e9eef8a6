/*
 * Decides which drawing a chat turn works on by weighing the drawing in front against the drawing
 * this chat generated. ForChat reads the front document and the open model path. It grades the
 * draft as closed, open behind or in front, and hands the draft to Choose only when it is in
 * front. Choose then prefers the front drawing's saved path over the draft's path. It marks the
 * target as the session draft only when that draft draws the chosen path.
 */
using System.IO;
using Vellafen.Drawings.Session;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.Drawings
{
    internal static class DrawingTargetChoice
    {
        internal static ChatDrawing ForChat(ISldWorks swApp, SessionDraft? chatDraft)
        {
            var front = DrawingInFront.Of(swApp);
            var chatModelPath = DrawingModelPathResolver.ResolveOpenModelPath(swApp);
            if (chatDraft == null)
                return new ChatDrawing(Choose(front, null), null, chatModelPath);

            var standing = StandingOf(swApp, chatDraft, front, chatModelPath);
            return new ChatDrawing(
                Choose(front, standing == SessionDraftStanding.InFront ? chatDraft : null),
                new SessionDraftState(Path.GetFileName(chatDraft.DrawingPath), standing),
                chatModelPath);
        }

        internal static DrawingTarget Choose(DrawingInFront front, SessionDraft? draftInFront)
        {
            // An unsaved front drawing wins over everything, even a draft that is in front.
            if (front.IsUnsaved) return new DrawingTarget { Kind = DrawingTargetKind.OpenButUnsaved };

            var path = front.SavedPath ?? draftInFront?.DrawingPath;
            if (path == null) return new DrawingTarget { Kind = DrawingTargetKind.None };

            var draft = draftInFront;
            var session = draft != null && draft.Draws(path) ? draft : null;
            return new DrawingTarget
            {
                Kind = DrawingTargetKind.Resolved,
                Path = path,
                IsSessionDraft = session != null,
                Plan = session?.Plan,
                CreatedViews = session?.CreatedViews,
            };
        }

        private static SessionDraftStanding StandingOf(ISldWorks swApp, SessionDraft chatDraft,
            DrawingInFront front, string modelPath)
        {
            if (OpenDocument.At(swApp, chatDraft.DrawingPath) == null)
                return SessionDraftStanding.Closed;
            // With a model in front rather than a drawing, the draft counts as in front when it
            // was made from that model.
            var inFront = front.ShowsADrawing
                ? chatDraft.Draws(front.SavedPath)
                : chatDraft.Drew(modelPath);
            return inFront ? SessionDraftStanding.InFront : SessionDraftStanding.OpenBehind;
        }
    }
}
