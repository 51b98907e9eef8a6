namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// The handler's fixed texts and limits: replies it writes when a turn has nothing better to say,
/// the host-composed asks of attachments-only turns, and the title and standards bounds.
/// </summary>
public sealed partial class BridgeMessageHandler
{
    /// <summary>The reply recorded when the user declines a gated plan.</summary>
    private const string GateDeniedTranscript = "Understood — I didn't make that change. Nothing in the model was modified.";

    /// <summary>The plan shown for approval when the planning pass wrote no plan text of its own.</summary>
    private const string DefaultApprovalPlanTranscript = "I have a plan for this change. Approve it to let me make it.";

    /// <summary>The honest reply of a build that ended without a summary and without a change.</summary>
    private const string BuildIncompleteTranscript =
        "I couldn't finish this build: the agent stopped without completing the change. Nothing more was applied.";

    /// <summary>The failure text used when a failed operation authored no text of its own.</summary>
    private const string OperationFailedTranscript = "The operation failed.";

    private const string PlanningFailedTranscript = "Planning failed. Please try again.";

    /// <summary>The refusal of an approval whose document changed since the plan was made.</summary>
    private const string ApprovalStaleTranscript =
        "The document changed after this plan was made, so it was not run. Ask again to get a plan for the model as it is now.";

    /// <summary>What the model is asked when the user sent only attachments in Ask mode.</summary>
    private const string AttachmentsOnlyAskRequest =
        "The user sent the attached files without a message. Describe what they show and how they relate to the open model.";

    /// <summary>What the model is asked when the user sent only attachments in Agent mode.</summary>
    private const string AttachmentsOnlyAgentRequest =
        "The user sent the attached files without a message. Build or change the open model as the attachments show.";

    private const string SolidWorksStayedOpenMessage =
        "SolidWorks did not close, so the update was not installed. Close SolidWorks yourself to finish the update.";

    /// <summary>The longest chat title the title prompt's answer is kept to (longer ones are clamped).</summary>
    private const int MaxGeneratedTitleChars = 80;

    /// <summary>How many untitled chats one open of the chat list renames.</summary>
    private const int MaxTitleBackfillPerOpen = 5;

    private const int ModelingStandardsMaxChars = Vellafen.Shared.ModelingStandardsLimits.MaxChars;

    /// <summary>The file name the source drawing's sheet image is attached under on a drawing turn.</summary>
    private const string SourceSheetAttachmentName = "source-sheet.png";

    /// <summary>The trace span of a drawing replicated from the model's stored drawings.</summary>
    private const string ReplicaSpanName = "drawing.replica";

    /// <summary>The refusal of a drawing request while SolidWorks is not attached.</summary>
    private const string DrawingsNeedSolidWorks = "Drawings need SolidWorks: open SolidWorks with the model, then try again.";

    /// <summary>The work a drawing turn names when the permission setting wants an approval it has no step for.</summary>
    private const string DrawingGenerationWork = "drawing generation";

    private const string BatchGenerationWork = "drawing the assembly's parts";

    /// <summary>The key of a drawing answer's payload that carries the sheet review.</summary>
    internal const string DrawingReviewKey = "review";

    // The settings operations the reference routes record, as the settings log names them.
    private const string CommitReferencesOperation = "standard_commit_references";
    private const string RetryReferenceOperation = "standard_retry_reference";
}
