using Vellafen.Drawings.Model;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Where the run stands in the editing context of the drawing — the one decision that keeps the part's
/// workspace safe and its saved files exactly as they were.
///
/// The rule is simple: nothing is ever drawn inside the part's own window. Its configurations, units,
/// bodies and any notes still being edited there stay untouched. A saved original that could carry such
/// session state into the views is copied first; an original with no session to leak is left alone.
/// <para/>
/// This flag only records the decision — the copy itself (ReferencedDocument rebinding followed by an
/// explicit displayed-only save to a new path) is performed by the run at the same point. A failed copy of
/// a saved original halts the run before anything is drawn: the flag never exists in that state.
/// </summary>
public abstract record DrawingEditStart
{
    /// <summary>
    /// The private constructor keeps every derived record inside this type, so the five nested
    /// records are the only possible outcomes and a switch over them can cover every case.
    /// </summary>
    private DrawingEditStart()
    {
    }

    /// <summary>
    /// The original has no editable workspace, so the run draws it directly. Unsaved changes, if any, are
    /// already baked into its geometry.
    /// </summary>
    public sealed record InPlace(string Path) : DrawingEditStart;

    /// <summary>
    /// The saved original was copied to <paramref name="Copy"/>; the run draws from the copy and never from
    /// <paramref name="Original"/> itself.
    /// </summary>
    /// <param name="CarriesUnsavedChanges">
    /// True when the original had unsaved edits. Those edits were written into the copy rebound to the part,
    /// so the drawing shows them — but the original on disk does not yet, and saving the drawing later does
    /// not change that.
    /// </param>
    public sealed record Copied(string Original, string Copy, bool CarriesUnsavedChanges) : DrawingEditStart
    {
        /// <summary>The rebind sequence's honest accounts of what did not happen as planned.</summary>
        public IReadOnlyList<string> Notices { get; init; } = Array.Empty<string>();
    }

    /// <summary>
    /// Nothing was opened or copied and nothing was drawn: the run saved the checked plan and returned. This
    /// is the safe result of the editing-context stop (decisions 18/28) — for a saved original the editing
    /// gate protects a model the run would only have copied, never edited, so saving is the entire point;
    /// for a document SolidWorks already refused there is deliberately nothing to save, and the plan's
    /// summary says so.
    /// </summary>
    public sealed record NotCopied(string Original, string Reason) : DrawingEditStart;

    /// <summary>
    /// The original was saved but the copy could not replace it, so the editing state is intact and a copy
    /// never existed (decisions 19/28). Follow-up runs of the same drawing repeat the attempt; duplicates are
    /// made only under an explicit name.
    /// </summary>
    public sealed record CopyNotReady(string Original, string Copy, string Reason) : DrawingEditStart;

    /// <summary>
    /// The run stopped before the editing context could be established — a saved original that would not
    /// open, a document SolidWorks refused, or no SolidWorks handle at all. The part on disk is untouched and
    /// nothing was drawn; <paramref name="Reason"/> carries every account gathered before the stop, so the
    /// outcome shows what happened rather than leaving the flag undecided (decision 29).
    /// </summary>
    public sealed record NotStarted(string Reason) : DrawingEditStart;
}

/// <summary>
/// Wording shared by the execution paths so a run-time result reads the same whether it starts from an open
/// document, a referenced file or a normalized plan. Kept here, beside the messages that mention the copy.
/// </summary>
/// <remarks>
/// Drawing-only: <c>Vellafen.FeatureEngine</c> never shares this namespace and never adopts the drawing
/// engine's session state (x.25, decisions 6/9).
/// </remarks>
internal static class DrawingExecutionMessages
{
    /// <summary>
    /// These stage names are passed to FailedDuring and follow "while", so each must read as a
    /// present-participle phrase such as "while saving the drawing".
    /// </summary>
    public const string StageOpeningTheModel = "opening the model";
    public const string StageCreatingTheSheet = "creating the sheet";
    public const string StagePlacingTheViews = "placing the views";
    public const string StageAddingSheets = "adding the extra sheets";
    public const string StageWritingAnnotations = "writing the notes, title block and tables";
    public const string StageSaving = "saving the drawing";

    /// <summary>
    /// Returns the success wording when skippedRequiredCount is zero or negative, and the
    /// incomplete wording otherwise. Only the file name of savePath is shown, so
    /// "C:\out\bracket.SLDDRW" reads as 'bracket.SLDDRW'.
    /// </summary>
    public static string Saved(string savePath, int skippedRequiredCount) => skippedRequiredCount <= 0
        ? $"Drawing saved as '{System.IO.Path.GetFileName(savePath)}' — review before using for manufacturing."
        : $"Drawing incomplete — {skippedRequiredCount} required item(s) skipped. " +
          $"Saved '{System.IO.Path.GetFileName(savePath)}' — review warnings before using for manufacturing.";

    /// <summary>
    /// A null Reason is replaced by a fixed phrase so the message never shows an empty gap. The
    /// SaveAs error and warning values are printed unchanged next to it.
    /// </summary>
    public static string NotSaved(DrawingSaveResult saved)
        => $"Drawing was created but could not be saved ({saved.Reason ?? "SolidWorks gave no reason"}; " +
           $"SaveAs errors={saved.Errors}, warnings={saved.Warnings}).";

    /// <summary>
    /// Nothing is saved here, so only the cause carried by the argument follows the fixed lead-in.
    /// </summary>
    public static string NothingDrawn(NothingDrawn nothing)
        => "No view could be drawn, so the drawing was not saved: " + nothing.Why;

    public static string Failed(string reason) => "Drawing execution failed: " + reason;

    /// <summary>
    /// Wraps the stage text in Failed, so the result starts with the same "Drawing execution
    /// failed: " prefix. The unreached-view sentence appears only when the count is above zero.
    /// With stage "placing the views" and 2 unreached views, the text names the stage, says the
    /// drawing was not saved and reports the 2 views as skipped.
    /// </summary>
    public static string FailedDuring(string stage, string reason, int unreachedViews) => Failed(reason +
        " — while " + stage + ". The drawing was not saved. " +
        (unreachedViews > 0 ? $"{unreachedViews} planned view(s) were never attempted and are listed under the skipped items; " : "") +
        "everything placed before it stopped is listed in this result.");
}
