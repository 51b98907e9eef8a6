using System.Threading.Tasks;

namespace Vellafen.AddIn.Core.Drawings
{
    /// <summary>
    /// SaveAndClose is its own value, so a caller can ask for both steps in one call.
    /// </summary>
    public enum DrawingDocumentAction { Save, Close, SaveAndClose }

    /// <summary>
    /// The material a reconstruction works from: the sheet, a picture, or both.
    /// </summary>
    public enum DrawingReconstructionInput
    {
        SheetAndPicture,
        SheetOnly,
        PictureOnly,
        DigestWithSheet = SheetAndPicture,
        DigestOnly = SheetOnly,
    }
    /// <summary>The kinds of found files that count toward a batch's size, as closed words. Closed rather than
    /// free text so a pool cannot quietly count a kind of file the batch does not defend, and every reading site
    /// names one of these instead of respelling it.</summary>
    internal static class BatchFoundKinds
    {
        /// <summary>A drawing that names a real part.</summary>
        public const string Typed = "typed";

        /// <summary>A drawing whose number stands in for a part.</summary>
        public const string Named = "named";

        /// <summary>A written part description with no file on the user's machine.</summary>
        public const string Manufactured = "manufactured";

        /// <summary>A whole-folder round's account of what it was allowed to find: the artifacts and templates
        /// among the requests, counted as the three kinds the family skill commits to. Drawings and models have
        /// their own kinds; this is the pool's half, so it travels in the same block without either side having
        /// to guess what the other counted.</summary>
        public const string All = "all";
    }

    /// <summary>What the word the balloon speaks to each held window's turn at the round's end is. Opened and
    /// settled are one family deliberately: a window that opened fresh and then accepted its rebuild is not
    /// there as the user found it, and the word is the only place that understanding lands.</summary>
    internal enum DrawingSettle
    {
        NotOpen,
        Saved,
        Rebuilt,
        RebuildRefused,
        Flushed,
        FlushedNoChange,
    }

    public enum DrawingChatIntent
    {
        Greeting,
        Question,
        StandardDetails,
        Generate,
        GenerateBatch,

        /// <summary>A batch request that points at more files than were attached: a folder link, a folder that
        /// needs finding, about, or checking. Drives the folder flow; never asks for attachments the user cannot give.</summary>
        FolderBatch,
        PlanOnly,
        Modify,
        Review,
        Learn,
        Reconstruct,
        Document,
        ModelEdit,
        Clarify
    }

    /// <summary>
    /// Stage names in snake_case for drawing progress and log messages. The pane compares them as
    /// strings.
    /// </summary>
    internal static class DrawingStages
    {
        /// <summary>
        /// A run goes through these in order, from the start of the run to a saved drawing.
        /// RefineDone and BatchDone close the quality-check loop and the batch.
        /// </summary>
        public const string RunStart = "run_start";
        public const string Plan = "plan";
        public const string Brief = "brief";
        public const string Generate = "generate";
        public const string Edit = "edit";
        public const string Save = "save";
        public const string Qa = "qa";
        public const string RefineDone = "refine_done";
        public const string BatchDone = "batch_done";
    }

    /// <summary>
    /// What the drawing target turned out to be. OpenButUnsaved means a document is open but has no
    /// path on disk to draw from.
    /// </summary>
    internal enum DrawingTargetKind
    {
        Resolved,
        OpenButUnsaved,
        None,
        Drawing = Resolved,
        DrawingFile = Resolved,
        Found = Resolved,
    }

    internal static class NotRecreatedReasons
    {
        /// <summary>The round that stopped was given a different model: someone else's model was not recreated.</summary>
        public const string DrawsAnotherModel = "drawsAnotherModel";

        /// <summary>The round that stopped was drawing this model, and this model was not recreated.</summary>
        public const string RecreationStopped = "recreationStopped";
    }

    /// <summary>What the balloon speaks to each held window's turn at the round's end when the model's answer was
    /// unreadable.</summary>
    internal enum ReadingsOffer
    {
        Off,
        Unreadable,
        None,
        Held,
        Absent = Off,
    }
    internal enum DrawingTurn
    {
        /// <summary>Possible writes. Operations and op_drawing_add_view fire against the named
        /// drawing; op_modeling_create_part fires against a separate modeling-target part document.</summary>
        Edit,

        /// <summary>Agent fetches a review via review_drawing_* and answers in prose. Read-only contract:
        /// no write calls permitted.</summary>
        Review,

        Reconstruct
    }

    /// <summary>
    /// Where a drawing request was refused. The order follows the pipeline: survey, then learn,
    /// then chat.
    /// </summary>
    internal enum RefusalStage
    {
        /// <summary>The modeling standard could not be read for the request to go out against.</summary>
        Survey,

        /// <summary>The reference drawings could not be drawn into shape for the model.</summary>
        Learn,

        /// <summary>The model itself refused: it wrote two answers, or none, and an answer is the only thing it may write.</summary>
        Chat,
    }

    internal interface IReplicaPane
    {
        void Progress(Vellafen.AddIn.Core.Bridge.LocalizedText step);
        void Log(Vellafen.AddIn.Core.Bridge.LocalizedText line);

        /// <summary>The finished account, for the chat that asked. Generate and learn divert here when the pane is
        /// hosting the chat, because that is where the rest of a turn's output lands; the pane's own log is what the
        /// user reads instead.</summary>
        void Traced(string input, Vellafen.Drawings.Replica.ReplicaResult result, long startMs);

        /// <summary>
        /// Called once the drawn draft is ready, so that the pane can show it.
        /// </summary>
        Task ShowAsync(Vellafen.Drawings.Session.SessionDraft drawn);
    }

    /// <summary>
    /// Whether the user is offered a new standard. AtTheStandardsLimit is the case where an offer
    /// would have been made, but the count of standards is already full.
    /// </summary>
    internal enum NewStandardOffer
    {
        Offered,
        AtTheStandardsLimit,
        NotOffered,
        Withheld = NotOffered,
    }

    /// <summary>
    /// Why the quality-check refine loop stopped. Readable is the only success; each of the other
    /// values names what ended the rounds.
    /// </summary>
    public enum QaRefineStop
    {
        Readable,
        Incomplete,
        NoRepairTool,
        RoundCap,
        NothingFixed,

        /// <summary>A round's own evidence showed its repair made the sheet strictly worse — the same readable count is a near-identical 2× failure, not progress.</summary>
        Worsened,
        Budget,

        /// <summary>
        /// The camera stopped matching the sheet itself and no round since had fixed it: the drawing's own checker
        /// is what reads the whole-view <i>dimension rule</i> (a dimension that grips none of the view's entities,
        /// placed in empty paper or beside the sheet), so an unmoved finding here is that rule still standing, not a
        /// repair that failed to land. Names the sheet and the caption beside it, which is why a rebalance passes
        /// that read on a forced-fit single view names the rule in the user's card instead of reading as refused;
        /// the loosen nudge named a part inside the view and turned away from that exact case.
        /// </summary>
        ConventionBroken,
        QaUnavailable,
        NoCheckpoint,
    }

    /// <summary>
    /// The plain-language reason a refine stopped, for the user's card. It is kept apart from
    /// QaRefineStop's internal reasons.
    /// </summary>
    public enum RefineHaltKind
    {
        TimedOut,
        ModelUnreachable,
        AnswerCutOff,
        SheetStoppedChanging,
        IssuesStoppedChanging,
        LayoutGotWorse,
        NoEditWorked,
        EditsRepeated,
        NothingTried,
        RoundCap,
        RequestedLayoutStalled = SheetStoppedChanging,
        LayoutStalled = IssuesStoppedChanging,
        NoSuccessfulEdit = NoEditWorked,
        NoChangingEdit = EditsRepeated,
        Refused = NoEditWorked,
    }

    /// <summary>
    /// What becomes of a reference record's file. The last value holds the upload back until the
    /// file's model has been found.
    /// </summary>
    public enum ReferenceRecordUse
    {
        Uploaded,
        KeptLocally,
        UploadedOnceItsModelIsFound
    }

    /// <summary>
    /// Why a replica could not be made from a reference. None means there was no gap.
    /// </summary>
    public enum ReplicaGap
    {
        None,
        Pdf,
        NotRecorded,
        PartNotFound,
    }

    public enum SessionDraftStanding
    {
        InFront,
        OpenBehind,
        Closed,
    }

    public enum UnreferencedBecause
    {
        NoneStored,
        NoneAttached,
        NoneRecreatable,
        AllDrawOtherModels,
        NothingAttached = NoneAttached,
    }
}
