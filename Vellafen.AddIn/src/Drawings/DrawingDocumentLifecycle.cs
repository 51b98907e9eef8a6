using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.Drawings
{
    /// <summary>
    /// The lifecycle actions on a drawing document: save, close, and save-then-close. Each answer names
    /// the drawing it acted on and is phrased from what the action read back, never from what was asked.
    /// </summary>
    internal static class DrawingDocumentLifecycle
    {
        private static readonly IReadOnlyDictionary<string, DrawingDocumentAction> ByToken =
            new Dictionary<string, DrawingDocumentAction>
            {
                ["save"] = DrawingDocumentAction.Save,
                ["close"] = DrawingDocumentAction.Close,
                ["save_and_close"] = DrawingDocumentAction.SaveAndClose,
            };

        /// <summary>
        /// The tokens a host may ask with.
        /// </summary>
        internal static IReadOnlyList<string> Tokens { get; } =
            ByToken.Keys.ToList();

        /// <summary>
        /// A null, blank or differently cased token still parses: it is trimmed and lower-cased
        /// first, so " Save " gives Save and null gives no action.
        /// </summary>
        internal static DrawingDocumentAction? Parse(string token) =>
            ByToken.TryGetValue((token ?? "").Trim().ToLowerInvariant(), out var action)
                ? action
                : (DrawingDocumentAction?)null;

        /// <summary>
        /// A reply for the phase that has no drawing to act on, phrased from how the session's chosen drawing
        /// stands: open behind another document, closed, or not known at all.
        /// </summary>
        internal static LocalizedText Unreached(SessionDraftState draft)
        {
            // A null draft falls to the default reply, so no file name is read from it.
            switch (draft?.Standing)
            {
                case SessionDraftStanding.OpenBehind:
                    return DrawingDocumentAnswers.NotInFront(draft.FileName);
                case SessionDraftStanding.Closed:
                    return DrawingDocumentAnswers.NotOpen(draft.FileName);
                default:
                    return DrawingDocumentAnswers.NoneInFront;
            }
        }

        /// <summary>
        /// The reply for a save, a close, or a save-then-close of the chosen drawing.
        /// </summary>
        internal static LocalizedText Answer(
            ISldWorks swApp, DrawingTarget target, DrawingDocumentAction action, InPlaceSave inPlace)
        {
            // A drawing with a path is looked up by that path, not taken from the front; an unnamed drawing
            // is only ever the never-saved drawing in front.
            if (target.Path == null)
            {
                // A path-less target is only ever resolved from the front; if the front is not a
                // never-saved drawing, nothing is acted on.
                var frontDraft = NeverSavedInFront(swApp);
                return frontDraft == null ? DrawingDocumentAnswers.NoneInFront : Apply(swApp, frontDraft, action, inPlace);
            }

            // A drawing that is not open is never opened here; the reply names the file from the
            // asked path instead.
            var draft = OpenDocument.At(swApp, target.Path);
            return draft == null
                ? DrawingDocumentAnswers.NotOpen(Path.GetFileName(target.Path))
                : Apply(swApp, draft, action, inPlace);
        }

        /// <summary>
        /// The drawing in front when it has no file behind it; any other document in front gives none.
        /// </summary>
        private static IModelDoc2 NeverSavedInFront(ISldWorks swApp)
        {
            var inFront = swApp.ActiveDoc as IModelDoc2;
            // A drawing that has been saved has a path, so it is not taken from the front even
            // when it is the active document.
            return inFront is IDrawingDoc && string.IsNullOrWhiteSpace(inFront.GetPathName()) ? inFront : null;
        }

        /// <summary>
        /// Applies an action to a drawing already resolved: save it in place, close it, or save and then
        /// close it.
        /// </summary>
        internal static LocalizedText Apply(
            ISldWorks swApp, IModelDoc2 drawing, DrawingDocumentAction action, InPlaceSave inPlace)
        {
            // The name comes from the resolved document, not from the request, so the reply names
            // the drawing actually acted on.
            var file = Path.GetFileName(OpenDocument.NameOf(drawing));
            switch (action)
            {
                case DrawingDocumentAction.Save:
                    return Saved(drawing, file, inPlace.Save(swApp, drawing));

                // A drawing with work that is not on disk is left open rather than closed unsaved.
                case DrawingDocumentAction.Close:
                    // Close is only attempted when nothing unsaved is at stake; otherwise the
                    // drawing stays open and the reply says why.
                    return WorkNotOnDisk.In(drawing)
                        ? DrawingDocumentAnswers.NotClosedUnsaved(file)
                        : Closed(DocumentClose.Close(swApp, drawing), file);

                case DrawingDocumentAction.SaveAndClose:
                    return SavedAndClosed(drawing, file, DocumentClose.SaveThenClose(swApp, drawing, inPlace));

                default:
                    // Every action value must have a case here; a new one without an answer fails
                    // loudly rather than doing nothing.
                    throw new ArgumentOutOfRangeException(nameof(action), action, "a document action with no answer");
            }
        }

        /// <summary>
        /// A save of the chosen drawing by its own outcome; a refused save of a drawing not made by Vellafen
        /// says so instead of giving the refusal's reason.
        /// </summary>
        private static LocalizedText Saved(IModelDoc2 drawing, string file, InPlaceSaved saved)
        {
            switch (saved)
            {
                case InPlaceSaved.Done done:
                    return DrawingDocumentAnswers.Saved(file, done.Unrecorded);
                // This case must stay before the general not-saved case: for a refused save of a
                // drawing Vellafen did not make, the authorship reply replaces the refusal's reason.
                case InPlaceSaved.Refused _ when !DrawingAuthorship.MadeByVellafen(drawing):
                    return DrawingDocumentAnswers.NotVellafens(file);
                case InPlaceSaved.NotSaved notSaved:
                    return DrawingDocumentAnswers.NotSaved(file, notSaved.Why);
                default:
                    throw new InvalidOperationException("a save outcome of " + saved.GetType().Name);
            }
        }

        /// <summary>
        /// A close by the end state the read-back named.
        /// </summary>
        private static LocalizedText Closed(DocumentCloseReadback readback, string file)
        {
            switch (readback.Outcome)
            {
                case DocumentCloseOutcome.Closed:
                // Loaded as a reference counts as closed for the reply, since the drawing is no
                // longer open as a document of its own.
                case DocumentCloseOutcome.LoadedAsReference:
                    return DrawingDocumentAnswers.Closed(file);
                case DocumentCloseOutcome.StillOpen:
                    return DrawingDocumentAnswers.StillOpen(file);
                case DocumentCloseOutcome.Unverified:
                    return DrawingDocumentAnswers.CloseUnverified(file, readback.UnverifiedReason);
                default:
                    throw new InvalidOperationException($"a close read back as {readback.Outcome}");
            }
        }

        /// <summary>
        /// A save-then-close of the chosen drawing by the outcomes of both steps: the save's own, and the
        /// close's end state read back from the document. A refused save of a drawing not made by Vellafen
        /// says so instead of giving the refusal's reason.
        /// </summary>
        private static LocalizedText SavedAndClosed(IModelDoc2 drawing, string file, SavedThenClosed outcome)
        {
            switch (outcome)
            {
                // The save succeeded in every Closed case; only the close's read-back picks which
                // reply is given.
                case SavedThenClosed.Closed closed when closed.Readback.Outcome == DocumentCloseOutcome.Closed
                                                     || closed.Readback.Outcome == DocumentCloseOutcome.LoadedAsReference:
                    return DrawingDocumentAnswers.SavedAndClosed(file, closed.Save.Unrecorded);
                case SavedThenClosed.Closed closed when closed.Readback.Outcome == DocumentCloseOutcome.StillOpen:
                    return DrawingDocumentAnswers.SavedStillOpen(file, closed.Save.Unrecorded);
                case SavedThenClosed.Closed closed when closed.Readback.Outcome == DocumentCloseOutcome.Unverified:
                    return DrawingDocumentAnswers.SavedCloseUnverified(file, closed.Readback.UnverifiedReason, closed.Save.Unrecorded);
                // Order matters as at the single save: the authorship check must come before the
                // general not-saved case.
                case SavedThenClosed.NotSaved close when close.Save is InPlaceSaved.Refused
                                                      && !DrawingAuthorship.MadeByVellafen(drawing):
                    return DrawingDocumentAnswers.NotVellafensNorClosed(file);
                case SavedThenClosed.NotSaved notSaved:
                    return DrawingDocumentAnswers.NotSavedNorClosed(file, notSaved.Save.Why);
                default:
                    throw new InvalidOperationException("a save-then-close outcome of " + outcome.GetType().Name);
            }
        }
    }
}
