using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Utils;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Vellafen.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// How one message's attachments reach the agent. Kept off the bridge's wire shape so it is testable
/// on its own.
/// </summary>
internal static class SessionAttachmentIntake
{
    /// <summary>
    /// How long a drawing's preview may wait for SolidWorks to settle before the drawing is attached
    /// without one.
    /// </summary>
    private static readonly TimeSpan DrawingPreviewPatience = TimeSpan.FromSeconds(30);

    /// <summary>
    /// What the pane shows rather than what the file is called: the name of an attached drawing is
    /// its own, and <c>drawing.PNG</c> apologises to no one.
    /// </summary>
    private const string DrawingPreviewLabel = "preview of an attached drawing";

    // Drops every carried document the current admission rules no longer admit, and records the refusal.
    internal static void EvictCarriedDocumentsTheModelCannotRead(AgentSession session, DocumentAdmissionPolicy policy)
    {
        // ForgetSessionDocument runs inside this loop, so SessionDocuments must be a collection
        // that tolerates removal while it is walked.
        foreach (var carried in session.SessionDocuments)
        {
            var admission = policy.Evaluate(carried);
            if (admission.Admitted)
            {
                continue;
            }

            session.ForgetSessionDocument(carried.FileName);
            session.RecordRefusedDocument(admission);
            Logger.Warn($"[Attachments] Dropped carried document '{carried.FileName}' for this turn: {DocumentAdmissionPolicy.Describe(admission)}");
        }
    }

    internal static async Task ApplyAsync(
        AgentSession session,
        IEnumerable<FileAttachment> attachments,
        ISldWorks? swApp,
        ISolidWorksThreadDispatcher solidWorksThread,
        DocumentAdmissionPolicy admission)
    {
        // The conversation this turn belongs to is the one whose files these are, captured before
        // the first await.
        foreach (var attachment in attachments)
        {
            if (AttachmentFormats.IsCad(attachment.FileName))
            {
                // Writing the file and capturing its preview can wait on SolidWorks, so it runs off
                // the caller's thread.
                var capturedAttachment = attachment;
                // The loop awaits each CAD attachment in turn, so attachments reach the session in
                // the order they were sent.
                await Task.Run(() => ProcessCadAttachment(session, swApp, solidWorksThread, capturedAttachment)).ConfigureAwait(false);
            }
            else if (AttachmentFormats.DocumentFormatFor(attachment.ContentType, attachment.FileName) is not null)
            {
                // Admission is decided here, once, from the one evaluator - so a document that is too
                // big is refused where it arrives, before it can be stored or carried. A refusal leaves
                // the turn whole: OTHER attachments and the message still go through, and the refusal
                // is recorded so the agent says what it declined and why.
                var published = admission.Evaluate(attachment);
                if (!published.Admitted)
                {
                    // A refused transfer also drops an earlier document carried under the same name.
                    session.ForgetSessionDocument(attachment.FileName);
                    session.RecordRefusedDocument(published);
                    Logger.Warn($"[Attachments] Refused document '{attachment.FileName}': {DocumentAdmissionPolicy.Describe(published)}");
                    continue;
                }

                // Only admitted documents are added to this turn's attachments; a refused one
                // reaches the agent only as a recorded refusal.
                session.Attachments.Add(attachment);

                // ADMITTED transfers BECOME this conversation's documents, carried into later messages
                // within the session's carry budget at the cost the admission estimated.
                session.RememberSessionDocument(
                    attachment,
                    published.Estimate.Tokens,
                    DocumentTokenBudget.SessionCarryBudgetTokensFor(admission.ContextWindowTokens));
            }
            else
            {
                // Files neither CAD nor a known document format are passed through unchecked.
                session.Attachments.Add(attachment);
            }
        }
    }

    private static void ProcessCadAttachment(
        AgentSession session,
        ISldWorks? swApp,
        ISolidWorksThreadDispatcher solidWorksThread,
        FileAttachment attachment)
    {
        // A file that could not be written is still attached as plain data, so the message never
        // loses it.
        var localPath = MaterializeCadFile(attachment);
        if (localPath is null)
        {
            session.Attachments.Add(attachment);
            return;
        }

        // Only drawings get a preview; a preview that fails still leaves the local CAD attachment
        // in place.
        var hasPreview = AttachmentFormats.IsDrawing(attachment.FileName) &&
                         TryAddDrawingPreview(session, swApp, solidWorksThread, attachment.FileName, localPath);
        session.LocalCadAttachments.Add(new LocalCadAttachment(attachment.FileName, localPath, hasPreview));
    }

    /// <summary>
    /// The transfer's bytes, as a real file a tool can be pointed at. Null when the file could not
    /// be written - it is then sent like any file the model cannot open.
    /// </summary>
    internal static string? MaterializeCadFile(FileAttachment attachment)
    {
        try
        {
            // The data is decoded from the safe-Base64 form the transfer carries before it is
            // written.
            return AttachmentCopies.Write(attachment.FileName, Base64Utils.FromSafeBase64(attachment.Data));
        }
        catch (Exception ex)
        {
            Logger.Error($"[Bridge] Could not materialize CAD attachment {attachment.FileName}: {ex.Message}");
            return null;
        }
    }

    private static bool TryAddDrawingPreview(
        AgentSession session,
        ISldWorks? swApp,
        ISolidWorksThreadDispatcher solidWorksThread,
        string fileName,
        string localPath)
    {
        try
        {
            // The wait is BOUNDED, and a wait that runs out is logged.
            var outcome = solidWorksThread.TryInvokeWhenSettled(DrawingPreviewLabel, () =>
                new ScreenshotService().CaptureDrawingFile(swApp!, localPath),
                DrawingPreviewPatience);

            if (outcome.TimedOut)
            {
                // What is lost is the preview, never the attachment.
                Logger.Warn(
                    $"[Bridge] SolidWorks did not settle within {DrawingPreviewPatience.TotalSeconds:0} s, " +
                    $"so {fileName} is attached without a preview.");
                return false;
            }

            var previewPath = outcome.Value;
            if (previewPath is null || !File.Exists(previewPath))
            {
                return false;
            }

            var png = File.ReadAllBytes(previewPath);
            // The preview file is only a staging copy; a failed delete is ignored because the
            // bytes are already in memory.
            try { File.Delete(previewPath); } catch { }

            session.Attachments.Add(new FileAttachment
            {
                FileName = Path.ChangeExtension(fileName, ".png"),
                ContentType = "image/png",
                Data = Convert.ToBase64String(png)
            });

            return true;
        }
        catch (Exception ex)
        {
            Logger.Warn($"[Bridge] Drawing preview failed for {fileName}: {ex.Message}");
            return false;
        }
    }
}
