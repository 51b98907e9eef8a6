/*
 * Closes an open drawing, has a DrawingWriter put a rewritten copy over its file, and reopens it,
 * reporting each refusal or failure as a sentence rather than throwing. PutBack drives the
 * sequence: it first asks HiddenUnsavedModels whether anything blocks closing, then Close, then
 * Replaced, which writes the copy and calls Open. The check methods return a reason string, or
 * null when nothing stands in the way. Close repeats the duplicate-title check itself, so it never
 * closes a drawing that SolidWorks would refuse to reopen. At the end, names of models that were
 * left shown are added to the notices of the reopened outcomes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Execution;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.AddIn.Core.Drawings
{
    /// <summary>
    /// Closing an open drawing, putting a rewritten copy back over its file, and reopening it.
    /// </summary>
    internal static class DrawingDocumentCycle
    {
        /// <summary>
        /// Why the open drawing's file could not be put back, or null when it can.
        /// </summary>
        public static string WouldNotPutBack(ISldWorks swApp, IModelDoc2 open, string drawingPath)
        {
            var file = Path.GetFileName(drawingPath);
            // This is checked first, so every later reason applies only to a drawing that is in
            // front.
            if (OpenDocument.InFront(swApp, drawingPath) == null)
                return DrawingTargetReplies.NotInFront(drawingPath);

            // The title clash is checked before any write-access check, because such a drawing
            // fails whether or not its file can be written.
            var notReopened = WouldNotReopen(swApp, open, drawingPath);
            if (notReopened != null)
                return notReopened;

            if (open.IsOpenedReadOnly() || open.IsOpenedViewOnly())
                return "'" + file + "' is open read-only in SolidWorks, so its file cannot be put back";

            // The SolidWorks open mode is checked above, and the file's own read-only attribute is
            // checked here; if that bit is clear, nothing blocks the put-back.
            if ((File.GetAttributes(drawingPath) & FileAttributes.ReadOnly) == 0)
                return null;

            return "'" + file + "' is a read-only file, so it cannot be put back";
        }

        /// <summary>
        /// Why SolidWorks would not open the drawing again once it is closed, or null when it would.
        /// </summary>
        public static string WouldNotReopen(ISldWorks swApp, IModelDoc2 open, string drawingPath)
        {
            var title = open.GetTitle();
            // A clash needs a different document with the same title, ignoring case, from another
            // path; for example, two drawings both titled "Bracket" opened from separate folders.
            if (!TitledLikeAnother(swApp, open, title))
                return null;

            return $"another open document is also titled '{title}', so SolidWorks would not open '{Path.GetFileName(drawingPath)}' "
                   + "again once it is closed";
        }

        /// <summary>
        /// Closes the open drawing; returns why it did not close, or null when it did.
        /// </summary>
        public static string Close(ISldWorks swApp, IModelDoc2 open, string drawingPath)
        {
            var notReopened = WouldNotReopen(swApp, open, drawingPath);
            if (notReopened != null)
                return notReopened;

            string thrown = null;
            try
            {
                // Exceptions are caught below except SolidWorksStopException, which propagates
                // out.
                OpenDocument.Close(swApp, open);
            }
            catch (Exception e) when (!(e is SolidWorksStopException))
            {
                thrown = $" ({e.GetType().Name}: {e.Message})";
            }

            // Whether the drawing closed is judged by looking it up at its path, not by whether
            // the close threw, so a throw that still closed it counts as closed; the exception
            // text is added only to the failure reply.
            if (OpenDocument.At(swApp, drawingPath) != null)
                return "'" + Path.GetFileName(drawingPath) + "' did not close" + thrown;

            return null;
        }

        /// <summary>
        /// Opens the drawing silently; returns how it failed, or null when it is open.
        /// </summary>
        public static DrawingReopenFailure Open(ISldWorks swApp, string drawingPath)
        {
            // OpenDoc6 fills these by reference; if the call throws first, they stay 0 in the
            // failure.
            int errors = 0;
            int warnings = 0;
            string thrown = null;
            try
            {
                swApp.OpenDoc6(drawingPath, (int)swDocumentTypes_e.swDocDRAWING,
                    (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref errors, ref warnings);
            }
            catch (Exception e) when (!(e is SolidWorksStopException))
            {
                thrown = e.GetType().Name + ": " + e.Message;
            }

            // As in Close, success means the drawing can be found open at its path afterwards,
            // whatever OpenDoc6 returned or threw.
            if (OpenDocument.At(swApp, drawingPath) == null)
                return new DrawingReopenFailure(errors, warnings, thrown);

            return null;
        }

        /// <summary>
        /// Closes the open drawing, puts the copy back over its file and reopens it, noting any unsaved
        /// models that were left shown.
        /// </summary>
        public static DrawingPutBack PutBack(
            ISldWorks swApp, DrawingWriter writer, IModelDoc2 open, DrawingWriteTarget.InPlace target, string copyPath)
        {
            var models = HiddenUnsavedModels.ShownBeside(swApp, open);
            var stuck = models.Stuck;
            DrawingPutBack putBack;
            // A non-null Stuck is a reason not to close, so the drawing is left open and
            // untouched.
            if (stuck == null)
            {
                var notClosed = Close(swApp, open, target.Path);
                putBack = notClosed != null
                    ? new DrawingPutBack.NotClosed(notClosed)
                    : Replaced(swApp, writer, target, copyPath);
            }
            else
            {
                putBack = new DrawingPutBack.NotClosed(stuck);
            }

            // Hidden() is called on both branches, after the close and any put-back; a null or
            // empty list returns the outcome unchanged.
            var leftShown = models.Hidden();
            if (leftShown == null || leftShown.Count <= 0)
                return putBack;

            return Noting(putBack, leftShown);
        }

        private static DrawingPutBack Replaced(
            ISldWorks swApp, DrawingWriter writer, DrawingWriteTarget.InPlace target, string copyPath)
        {
            var drawingPath = target.Path;
            var file = Path.GetFileName(drawingPath);
            var saved = writer.PutBack(target, copyPath);
            // A null result from the writer is treated as a failed replace, like an unsaved one.
            if (saved == null || !saved.Saved)
            {
                // After a failed replace, the original file is reopened so the user gets the
                // drawing back as last saved; the reply depends on whether that reopen also
                // failed.
                var failure = Open(swApp, drawingPath);
                return new DrawingPutBack.NotReplaced(failure != null
                    ? $"the copy could not replace '{file}' ({saved?.Reason}) and the drawing did not reopen ({failure.Describe()}); "
                      + $"it is unchanged on disk, so open it from {Path.GetDirectoryName(drawingPath)}"
                    : $"the copy could not replace '{file}' ({saved?.Reason}), so the drawing reopened as it was last saved");
            }

            try
            {
                var failure = Open(swApp, drawingPath);
                if (failure != null)
                    return new DrawingPutBack.NotReopened(failure.Describe(), saved.Notices);

                // Failing to bring the drawing forward is only logged; the outcome still counts as
                // Reopened.
                var notForward = FrontDocument.BringTheTurnsDocumentForward(swApp, drawingPath);
                if (notForward != null)
                    Logger.Warn("[Drawings] after the put-back " + notForward);

                return new DrawingPutBack.Reopened(saved.Notices);
            }
            catch (Exception e) when (!(e is SolidWorksStopException))
            {
                // An exception while reopening becomes NotReopened, keeping the writer's notices.
                return new DrawingPutBack.NotReopened(e.GetType().Name + ": " + e.Message, saved.Notices);
            }
        }

        private static DrawingPutBack Noting(DrawingPutBack putBack, IReadOnlyList<string> leftShown)
        {
            switch (putBack)
            {
                case DrawingPutBack.Reopened reopened:
                    // Left-shown names are appended after the writer's notices in a copy of the
                    // record; NotClosed and NotReplaced fall to the default branch and get no such
                    // notes.
                    return reopened with { Notices = reopened.Notices.Concat(leftShown).ToList() };
                case DrawingPutBack.NotReopened notReopened:
                    return notReopened with { Notices = notReopened.Notices.Concat(leftShown).ToList() };
                default:
                    return putBack;
            }
        }

        private static bool TitledLikeAnother(ISldWorks swApp, IModelDoc2 open, string title)
        {
            // A GetDocuments result that is not an object array is treated as no documents.
            return (swApp.GetDocuments() as object[] ?? Array.Empty<object>())
                .OfType<IModelDoc2>()
                .Any(other => other != open
                              && string.Equals(other.GetTitle(), title, StringComparison.OrdinalIgnoreCase)
                              && !DocumentPath.Same(other.GetPathName(), open.GetPathName()));
        }
    }
}
