using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts;
using Vellafen.Shared;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// The drawing-standard bridge messages, named once, so the pane and the add-in agree on the
/// names and the payload shapes.
///
/// These are the messages the drawing-standard flow sends:
///   drawing-artifact-status             a file of the standard is learning, saved, or failed
///   settings-standard-reference-plan    what the import would take, for the dialog to show
/// </summary>
internal static class DrawingStandardWire
{
    /// <summary>
    /// "N" gives 32 hex digits with no hyphens, the form these attachment ids take.
    /// </summary>
    private const string AttachmentIdFormat = "N";
    private const string DrawingArtifactStatus = "drawing-artifact-status";
    private const string PlanResponseType = "settings-standard-reference-plan";

    /// <summary>
    /// One file's place in the transfer, as the payload of a status message.
    /// </summary>
    public static JObject StatusPayload(
        DrawingArtifactScope? scope,
        string attachmentId,
        string fileName,
        string status,
        string? reason = null,
        int? limit = null,
        string? namesakePath = null,
        string? stage = null) =>
        AgentProgressWire.ToJObject(new DrawingArtifactStatusPayload(
            attachmentId,
            fileName,
            status,
            scope?.StandardId,
            scope?.Account,
            reason,
            limit,
            namesakePath,
            DrawingReferenceKinds.PairsWithADrawing(fileName),
            stage));

    /// <summary>
    /// The stage is not passed through here, so messages sent this way carry none; staged messages
    /// go through the learning pushes.
    /// </summary>
    public static Task PushStatusAsync(
        IWebViewBridge bridge,
        DrawingArtifactScope? scope,
        string attachmentId,
        string fileName,
        string status,
        string? reason = null,
        int? limit = null,
        string? namesakePath = null) =>
        bridge.SendAsync(new BridgeEnvelope
        {
            Type = DrawingArtifactStatus,
            Payload = StatusPayload(scope, attachmentId, fileName, status, reason, limit, namesakePath)
        });

    /// <summary>
    /// What the import would take, worded for the pane's dialog: the files it refuses, the
    /// questions the accepted files leave open, and whether a new standard is offered.
    /// </summary>
    public static JObject PlanPayload(ReferencePickPlan plan) =>
        AgentProgressWire.ToJObject(new ReferencePlanPayload(
            plan.Scope.StandardId,
            plan.PlanId,
            false,
            null,
            plan.Refused
                .Select(file => new RefusedReferencePayload(
                    Path.GetFileName(file.Path),
                    file.Reason,
                    file.NamesakePath,
                    file.Detail))
                .ToList(),
            plan.Questions.Select(question => new ReferenceQuestionPayload(
                question.PartType,
                question.Held.Select(reference => reference.DisplayName).ToList(),
                question.Options.Select(option => new ReferenceOptionPayload(option.OptionId, option.FileName)).ToList())).ToList(),
            plan.FilesWithoutAQuestion,
            plan.NewStandard == NewStandardOffer.Offered,
            plan.NewStandard == NewStandardOffer.AtTheStandardsLimit));

    /// <summary>
    /// The request id lets the pane pair this answer with the request that asked for the plan.
    /// </summary>
    public static Task SendPlanAsync(IWebViewBridge bridge, string requestId, JObject payload) =>
        bridge.SendAsync(new BridgeEnvelope
        {
            Type = PlanResponseType,
            RequestId = requestId,
            Payload = payload
        });

    /// <summary>
    /// The plan could not be worked out. The pane shows the reason, or that it was cancelled.
    /// </summary>
    public static JObject NoPlanPayload(string? standardId, bool cancelled, string? error) =>
        AgentProgressWire.ToJObject(new ReferencePlanPayload(
            standardId,
            null,
            cancelled,
            error,
            Array.Empty<RefusedReferencePayload>(),
            Array.Empty<ReferenceQuestionPayload>(),
            FilesWithoutAQuestion: 0,
            OffersNewStandard: false,
            AtStandardsLimit: false));

    /// <summary>A callback that reports a file of the standard as being learned.</summary>
    public static Func<string, Task> SaysLearning(IWebViewBridge bridge, DrawingArtifactScope? scope) =>
        fileName => PushStatusAsync(bridge, scope, Guid.NewGuid().ToString(AttachmentIdFormat), fileName, "learning");

    /// <summary>Every file of the standard is being learned.</summary>
    public static Task PushLearningStatusAsync(
        IWebViewBridge bridge,
        DrawingArtifactScope scope,
        IReadOnlyList<StoredReference> stored)
    {
        // All learnable files are marked learning with no stage, before any step reports one.
        return PushEachLearnableAsync(
            bridge,
            stored,
            (id, fileName) => StatusPayload(scope, id, fileName, "learning"));
    }

    /// <summary>
    /// The stage of a learning step, for the files that step concerns.
    /// </summary>
    public static Task PushLearnStageAsync(
        IWebViewBridge bridge,
        DrawingArtifactScope scope,
        IReadOnlyList<StoredReference> stored,
        LearnStep step)
    {
        // The step decides by bare file name, without folder, which stored files it concerns. A
        // step that concerns none sends nothing.
        return PushEachLearnableAsync(
            bridge,
            stored.Where(reference => step.Concerns(Path.GetFileName(reference.Path))).ToList(),
            (id, fileName) => StatusPayload(scope, id, fileName, "learning", stage: step.Stage));
    }

    /// <summary>The learning stopped — every file of it failed, and the pane is to say why.</summary>
    public static Task PushLearnFailureAsync(
        IWebViewBridge bridge,
        DrawingArtifactScope scope,
        IReadOnlyList<StoredReference> stored,
        string reason)
    {
        // Every learnable file gets the same reason, since the learning stopped as a whole and not
        // per file.
        return PushEachLearnableAsync(
            bridge,
            stored,
            (id, fileName) => StatusPayload(scope, id, fileName, "failed", reason));
    }

    /// <summary>
    /// Every file of the standard has a verdict. Files that were learned are saved; files that
    /// could not be learned are failed with their code and, where there is one, a namesake.
    /// </summary>
    public static Task PushLearnOutcomeAsync(
        IWebViewBridge bridge,
        DrawingArtifactScope scope,
        IReadOnlyList<StoredReference> stored,
        CompanyDrawingStandard standard)
    {
        // Failures are keyed by reference name without extension and compared ignoring case, so
        // "Frame.DWG" matches a failure recorded as "frame". Blank references are dropped because
        // no file name could match them. Where one reference failed more than once, only the first
        // failure is reported.
        var failedByReference = standard.FailedReferences
            .Where(failed => !string.IsNullOrWhiteSpace(failed.Reference))
            .GroupBy(failed => failed.Reference, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => UnlearnedReference.Of(group.First()),
                StringComparer.OrdinalIgnoreCase);

        // A file absent from the failures is reported as saved. The lookup strips the extension,
        // so two stored files that differ only by extension get the same verdict.
        return PushEachLearnableAsync(bridge, stored, (id, fileName) =>
            failedByReference.TryGetValue(Path.GetFileNameWithoutExtension(fileName), out var failed)
                ? StatusPayload(scope, id, fileName, "failed", failed.Code, namesakePath: failed.NamesakePath)
                : StatusPayload(scope, id, fileName, "saved"));
    }

    private static async Task PushEachLearnableAsync(
        IWebViewBridge bridge,
        IReadOnlyList<StoredReference> stored,
        Func<string, string, JObject> payloadOf)
    {
        // Only the id and the path of each stored reference are used; the id goes out as the
        // attachment id, so the pane can match each message to the file it already shows.
        foreach (var (id, path, _) in stored)
        {
            var fileName = Path.GetFileName(path);
            // Files that are not learnable get no message at all, whatever the status. The pane is
            // never told they are learning, saved or failed.
            if (!DrawingReferenceKinds.IsLearnable(fileName))
                continue;

            // A failed send is logged and skipped, so one file's lost message does not stop the
            // rest. The caller's task therefore completes even when the pane was told nothing.
            try
            {
                await bridge.SendAsync(new BridgeEnvelope
                {
                    Type = DrawingArtifactStatus,
                    Payload = payloadOf(id, fileName)
                }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, under the settings tag, with the file name
                // to tell which file went unreported.
                Logger.Warn($"[Settings] the pane was not told how '{fileName}' is doing: {ex.Message}");
            }
        }
    }
}
