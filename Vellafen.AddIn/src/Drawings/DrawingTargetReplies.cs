/*
 * Holds the user-facing replies for drawing turns that cannot go ahead. Each LocalizedText reply
 * carries a message key, an English fallback and the file name as payload, while the plain strings
 * are English only. Replies built from a full path show only its file name.
 */
using System.IO;
using Vellafen.AddIn.Core.Bridge;

namespace Vellafen.AddIn.Core.Drawings
{
    internal static class DrawingTargetReplies
    {
        internal const string NoModel = "Open the part or assembly you want a drawing for, or attach "
            + "its .SLDPRT or .SLDASM file, then ask again.";

        internal const string NoAssembly =
            "Open the assembly you want drawings for (or attach its .SLDASM file), then ask again.";

        internal const string NoPlan = "Could not produce a drawing plan.";

        internal static LocalizedText ShowsNoGeometry(string model) =>
            new("drawings.modelShowsNoGeometry",
                $"{model} has no body to draw. Open the part you want drawn and ask again.",
                LocalizedPayload.FileName(model));

        /// <summary>
        /// With no model name the reply asks for any part or assembly; otherwise it names the model
        /// in backticks, and both forms share one message key.
        /// </summary>
        internal static LocalizedText OpenTheModelNotTheDrawing(string? model) =>
            model == null
                ? new LocalizedText("drawings.openTheModelNotTheDrawing",
                    "This is a drawing. Open the part or assembly you want drawn, then ask again.")
                : new LocalizedText("drawings.openTheModelNotTheDrawing",
                    $"This is a drawing. Open `{model}`, then ask again.", LocalizedPayload.FileName(model));

        internal static LocalizedText SwitchedToTheModel(string model) =>
            new("drawings.switchedToTheModel", $"Switched to `{model}` to draw it.",
                LocalizedPayload.FileName(model));

        internal static LocalizedText NamedPartsAssemblyClosed(string assemblyPath)
        {
            var name = Path.GetFileName(assemblyPath);
            return new LocalizedText("drawings.namedPartsAssemblyClosed",
                $"`{name}` holds the parts you named and is not open. Open it, then ask again.",
                LocalizedPayload.FileName(name));
        }

        /// <summary>
        /// Says the drawing was neither read nor reopened, so the user must open it.
        /// </summary>
        internal static string NotOpen(string drawingPath) =>
            $"'{Path.GetFileName(drawingPath)}' is not open in SolidWorks, so it was not read and was not "
            + "reopened — open it and ask again.";

        /// <summary>
        /// Tells the user to bring the drawing forward, since the turn itself never switches
        /// documents.
        /// </summary>
        internal static string NotInFront(string drawingPath) =>
            $"'{Path.GetFileName(drawingPath)}' is not the document in front, and this turn never switches "
            + "documents; bring it to the front and ask again";

        internal static string NotBroughtForward(string drawingPath) =>
            $"I couldn't bring '{Path.GetFileName(drawingPath)}' to the front in SolidWorks, so I left it as "
            + "it is. Click its window, then ask again.";

        /// <summary>
        /// Explains why no drawing was targeted, checking in order: an unsaved front drawing, the
        /// chat's draft open behind, the chat's draft closed, and otherwise a general prompt. The
        /// first match wins, so an unsaved front drawing is reported even when the draft is also
        /// closed.
        /// </summary>
        internal static string Untargeted(DrawingTurn turn, ChatDrawing chatDrawing)
        {
            if (chatDrawing.Target.Kind == DrawingTargetKind.OpenButUnsaved)
                return $"The open drawing has never been saved — save it first (File → Save), then ask again "
                    + $"and I'll {Verb(turn)} it.";
            // The property pattern matches only a non-null draft with that standing, and binds it
            // so its file name can go into the reply.
            if (chatDrawing.Draft is { Standing: SessionDraftStanding.OpenBehind } behind)
                return $"'{behind.FileName}', the drawing generated in this chat, is open but not in front. "
                    + $"Bring it to the front, then ask again and I'll {Verb(turn)} it.";
            if (chatDrawing.Draft is { Standing: SessionDraftStanding.Closed } gone)
                return $"'{gone.FileName}', the drawing generated in this chat, is closed. Open it in SolidWorks, "
                    + $"then ask again and I'll {Verb(turn)} it.";
            return NothingToWorkOn(turn);
        }

        /// <summary>
        /// Any turn other than Edit or Review gets the build-from-drawing prompt, which also offers
        /// attaching a picture.
        /// </summary>
        private static string NothingToWorkOn(DrawingTurn turn) => turn switch
        {
            DrawingTurn.Edit => "Open the drawing you want to edit (make it the active document), or ask me to "
                + "generate one for the open part or assembly — then I can move, rescale, add or remove views, "
                + "edit notes and dimensions, and update title-block fields by chat.",
            DrawingTurn.Review => "Open the drawing you want reviewed (make it the active document), or ask me "
                + "to generate one for the open part or assembly — then I can grade its title block, views, "
                + "dimensions, and standard conformance.",
            _ => "Open the drawing you want built as a model (make it the active document), or attach a "
                + "picture of it, then ask again.",
        };

        private static string Verb(DrawingTurn turn) => turn switch
        {
            DrawingTurn.Edit => "edit",
            DrawingTurn.Review => "review",
            _ => "build the model from",
        };
    }
}
