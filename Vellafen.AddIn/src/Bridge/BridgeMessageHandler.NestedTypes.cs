/*
 * Helpers and nested types for the bridge message handler: static routines that bring a target
 * SolidWorks document to the foreground, plus state carriers for drawing turns, chat requests and
 * macro-run agent turns. TryActivateOpenDocument retries an already-open candidate, and
 * TryOpenAndActivateDocument opens the file silently before activating it. Both accept a document
 * only through TryAcceptActiveDocument, which compares the candidate with what SolidWorks reports
 * as active, and both report back through TargetDocumentActivationResult. GenerateMacroTurn
 * carries one turn's state, and its request reading and preflight must be set before the planning
 * accessors are called.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.Concepts;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Core.Drawings;
using Vellafen.AddIn.Core.Drawings.Agent;
using Vellafen.AddIn.Core.Registry;
using Vellafen.AddIn.Core.SolidWorksAutomation;
using Vellafen.AddIn.Core.WebSearch;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Replica;
using Vellafen.Drawings.Session;
using Vellafen.FeatureEngine.Contracts;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.AddIn.Core.Bridge;

public sealed partial class BridgeMessageHandler : IAgentMacroExecutor, IDrawingsAgentBridge
{
    /// <summary>
    /// Succeeds only when the document is non-null and IsExpectedExecutionDocumentActive accepts it
    /// against the scope's target and the application's active document. The failure carries an
    /// empty message, so any user-facing text has to come from the caller.
    /// </summary>
    private static bool TryAcceptActiveDocument(IModelDoc2 document, out TargetDocumentActivationResult result, ref ActivationScope scope)
    {
        // The `as` cast gives null when nothing is open or the active object is not an IModelDoc2,
        // and that null is passed on to the comparison rather than rejected here.
        IModelDoc2 activeDocument = scope.swApp.ActiveDoc as IModelDoc2;
        if (document != null && IsExpectedExecutionDocumentActive(scope.target, document, activeDocument))
        {
            result = TargetDocumentActivationResult.Ok(document);
            return true;
        }
        result = TargetDocumentActivationResult.Fail(string.Empty);
        return false;
    }

    /// <summary>
    /// Runs three rounds. Each round first checks, without activating anything, whether the
    /// candidate already has the target path and is active. It then waits 120 ms, asks for
    /// activation and checks again. The worst case is about 360 ms of sleep plus three activation
    /// calls, and currentCandidate is left holding the last document tried.
    /// </summary>
    private static bool TryActivateOpenDocument(string targetDocumentPath, ref IModelDoc2 currentCandidate, out TargetDocumentActivationResult result, ref ActivationScope scope)
    {
        for (int attempt = 0; attempt < 3; attempt++)
        {
            string? candidatePath = SafeGetDocumentPath(currentCandidate);
            if (!string.IsNullOrWhiteSpace(candidatePath) && AreEquivalentDocumentPaths(candidatePath, targetDocumentPath) && TryAcceptActiveDocument(currentCandidate, out result, ref scope))
            {
                return true;
            }
            Thread.Sleep(120);
            // When the resolver returns null the previous candidate is kept, so later rounds retry
            // the same document instead of losing it.
            currentCandidate = LiveDocumentResolver.TryActivateDocument(scope.swApp, currentCandidate, null) ?? currentCandidate;
            if (TryAcceptActiveDocument(currentCandidate, out result, ref scope))
            {
                return true;
            }
        }
        result = TargetDocumentActivationResult.Fail(string.Empty);
        return false;
    }

    private static bool TryOpenAndActivateDocument(string targetDocumentPath, ref IModelDoc2 currentCandidate, out TargetDocumentActivationResult result, ref ActivationScope scope)
    {
        // A type guessed from the path wins. Only when the guess is null does the target's
        // declared type decide: "Part" in any letter case gives swDocPART, and anything else,
        // including "Unknown", gives swDocASSEMBLY. For example, target type "part" with a path
        // that gives no guess opens as a part.
        int documentType = LiveDocumentResolver.GuessSwDocumentType(targetDocumentPath) ?? (string.Equals(scope.target.TargetDocumentType, "Part", StringComparison.OrdinalIgnoreCase) ? (int)swDocumentTypes_e.swDocPART : (int)swDocumentTypes_e.swDocASSEMBLY);
        int errors = 0;
        int warnings = 0;
        // The silent option opens without dialogs. The error and warning codes are collected, but
        // success is judged only by a non-null document and the acceptance check.
        IModelDoc2 openedDocument = scope.swApp.OpenDoc6(targetDocumentPath, documentType, (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref errors, ref warnings);
        if (openedDocument != null)
        {
            // The candidate is replaced even if acceptance then fails, so the caller still holds
            // the newly opened document.
            currentCandidate = LiveDocumentResolver.TryActivateDocument(scope.swApp, openedDocument, null) ?? openedDocument;
            if (TryAcceptActiveDocument(currentCandidate, out result, ref scope))
            {
                return true;
            }
        }
        result = TargetDocumentActivationResult.Fail(string.Empty);
        return false;
    }

    /// <summary>
    /// With nothing to set up, this returns an already-completed true without touching the chat.
    /// Otherwise it passes the negation of continueAfterSetup, so the setup step is told to end the
    /// turn when the turn will not carry on.
    /// </summary>
    private Task<bool> SetUpAttachmentsIfAnyAsync(DrawingRequest routed, ref DrawingTurnScope scope)
    {
        if (!scope.attachments.AnyToSetUp)
        {
            return Task.FromResult(true);
        }
        return UsedTheAttachmentsForThisChatAsync(scope.envelope, scope.bridge, scope.turnChatId, scope.attachments, scope.swApp, scope.extractor, scope.uiTarget, scope.transcript, !scope.continueAfterSetup, routed, scope.ct);
    }

    internal sealed record ReplicaTurn(bool Answered, ReplicaMiss? Miss)
    {
        /// <summary>
        /// One shared instance for an answered turn with no miss.
        /// </summary>
        public static readonly ReplicaTurn Done = new(true, null);
    }

    /// <summary>
    /// Routes replica progress and log lines to the bridge under this turn's request id and records
    /// trace spans. On show, it remembers the draft for the turn, then asks the drawing subsystem
    /// to display it. A null bridge is forwarded as is.
    /// </summary>
    private sealed class ReplicaTurnPane : IReplicaPane
    {
        readonly IWebViewBridge? bridge;
        readonly string requestId;
        readonly IDrawingSubsystem subsystem;
        readonly DrawingChatSessions sessions;

        public ReplicaTurnPane(IWebViewBridge? bridge, string requestId, IDrawingSubsystem subsystem, DrawingChatSessions sessions)
        {
            this.bridge = bridge;
            this.requestId = requestId;
            this.subsystem = subsystem;
            this.sessions = sessions;
        }

        public void Progress(LocalizedText step) => SendDrawingProgress(bridge, requestId, step);
        public void Log(LocalizedText line) => SendDrawingLog(bridge, requestId, line);
        /// <summary>
        /// Successful results record no error, while failed ones record their message as the error
        /// text.
        /// </summary>
        public void Traced(string input, ReplicaResult result, long startMs) => DrawingTraceSpans.Add(ReplicaSpanName, input, result.Message, result.Success, result.Success ? null : result.Message, startMs, 1);

        public async Task ShowAsync(SessionDraft drawn)
        {
            // The draft is stored before the display is awaited, so it is already recorded if
            // showing throws. Display gets the default cancellation token and cannot be cancelled
            // from here.
            sessions.RememberDraftOfTurn(requestId, drawn);
            await subsystem.ShowDrawingAsync(drawn.DrawingPath, default).ConfigureAwait(false);
        }
    }

    private sealed record DrawingTurnFailure(string Code, string Title);

    /// <summary>
    /// UserMessagePersisted is the only member that can change after initialisation.
    /// </summary>
    internal sealed class InflightChatRequest
    {
        public string ChatId { get; init; }

        public bool HasUploads { get; init; }

        public bool UserMessagePersisted { get; set; }

        public string UserText { get; init; } = "";
    }

    /// <summary>
    /// Stateless no-op executor. Both Execute overloads return an empty JSON object, and the
    /// executor reports an Unknown document type and nothing unsaved. It refuses every write and
    /// answers that the UI thread could not be asked, so one shared Instance is enough.
    /// </summary>
    private sealed class PrewarmToolExecutor : IAgentToolExecutor
    {
        public static readonly PrewarmToolExecutor Instance = new();
        public string Execute(string toolName, IReadOnlyDictionary<string, object?> input) => "{}";

        public string Execute(
            string toolName,
            IReadOnlyDictionary<string, object?> input,
            ProbeResultCache cache,
            AgentSession? epochSession = null,
            LoopExecutionContext? ctx = null)

            => "{}";

        public string ActiveDocumentType() => "Unknown";

        public OpenDocumentSaveState SaveStateOfOpenDocuments() => OpenDocumentSaveState.NothingUnsaved;

        public void ResetRunCheckpoint() { }

        public void BindRunDocument() { }

        /// <summary>
        /// Keeps the order reset then bind, even though both are empty here.
        /// </summary>
        public void BeginRun()
        {
            ResetRunCheckpoint();
            BindRunDocument();
        }

        public DocumentWrite WriteChangedDocument(string path) =>
            new(path, DocumentWriteRefusal.Refused, null);

        public UiThreadVerdict UiThreadResponds(int timeoutMs) => UiThreadVerdict.CouldNotAsk;

        public void RevokeInFlight() { }
    }

    /// <summary>The macro-run shape of an agent turn, carried across generation and the reaction to a run.</summary>
    internal sealed class GenerateMacroTurn
    {
        public required TurnStart Start;

        public required string ChatId;

        /// <summary>
        /// Recomputed from TurnPolicy on each read, so replacing the policy changes it. The default
        /// policy is LeastPrivilege.
        /// </summary>
        public bool IsReadOnlyMode => TurnPolicy.IsEffectivelyReadOnly;

        public required Vellafen.AddIn.Core.DynamicContext.TurnRequest Request;
        public TurnExecutionPolicy TurnPolicy = TurnExecutionPolicy.LeastPrivilege;

        public string? ModelId;
        public string ProtectedPathPattern = string.Empty;
        public string ProtectedPathDocument = string.Empty;

        public List<FileAttachment>? Attachments;

        /// <summary>
        /// Null until a planning trace with a trace context is attached.
        /// </summary>
        public string? TraceId => PlanningTrace?.TraceContext?.TraceId;

        public string ActiveDocType = string.Empty;
        public string DocumentContext = string.Empty;
        public int MacroApiTargetYear = SolidWorksApiTargetYearResolver.DefaultYear;
        public bool HasUploads;
        public string? WireMode;
        public bool UseReactApproval;
        public bool IsApprovalPlanPass;

        public BridgeMessageHandler.AgentPlanningRunOutcome? PlanningTrace;

        public VerificationReceipt? TerminalTraceReceipt;

        public string? TraceStatusOverride;

        public AgentSession? AgentSession;

        public AgentActionTarget? AgentActionTarget;

        public BedrockToolAgentRunner? AgentRunner;

        /// <summary>
        /// Starts as a completed task holding Unstated, so awaiting it before a real object read is
        /// assigned returns at once.
        /// </summary>
        public Task<ObjectToBuild> ObjectRead = Task.FromResult(ObjectToBuild.Unstated);

        public IReadOnlyList<string> PlanningCorrections = Array.Empty<string>();

        public List<HostFinding> Findings = new();

        /// <summary>
        /// Defaults to an indeterminate receipt, so a turn that never verifies still has one to
        /// report.
        /// </summary>
        public VerificationReceipt VerificationReceipt = VerificationReceiptPolicy.Indeterminate("Verification was not run.");

        public string? AgentGeneratedVbaCode;

        public int ProgressSequence;

        public bool IsNativeExecution;

        public MutationReceipt? MutationReceipt;

        public bool PlanHasBlockedStep;

        public bool HasUnmetConceptCriteria;

        public bool SkipBridgeVerification;

        public VerificationReceipt? NativeVerifiedReceipt;

        public Task<RequestReading>? ReadingInFlight = null;
        public PlannerPreflight? Preflight = null;

        public BridgeMessageHandler.MacroExecutionTarget? ExecutionTarget = null;

        public Vellafen.AddIn.Core.MacroGeneration.MacroExecutionResult? ExecutionResult = null;

        public bool TheUserReadTheAnswer;

        public string? VerificationSummaryText;

        public IReadOnlyList<WebSearchResult>? VerificationWebSources;

        public bool VerificationCompleted;

        public bool VerificationVerifiedSuccess;

        /// <summary>
        /// Throws instead of blocking unless the reading task finished successfully. A pending,
        /// faulted or cancelled read fails here, so the read must be awaited first.
        /// </summary>
        public RequestReading RequireReading() => ReadingInFlight is { IsCompletedSuccessfully: true } task
            ? task.Result
            : throw new InvalidOperationException("The turn is planned only after its request is read.");

        public PlannerPreflight RequirePreflight() => Preflight
            ?? throw new InvalidOperationException("The turn is planned only after its preflight started.");

        /// <summary>
        /// Non-build intents get the reading back unchanged and never await ObjectRead. Build
        /// intents wait for the object read and get a copy of the reading with Object filled in.
        /// </summary>
        public async Task<RequestReading> ReadingWithItsObjectAsync()
        {
            if (!RequestIntent.AsksToBuild(RequireReading().Intent))
            {
                return RequireReading();
            }

            return RequireReading() with { Object = await ObjectRead.ConfigureAwait(false) };
        }
    }

    private sealed record ResumedSolidWorks(ISldWorks SwApp, FeatureTreeExtractor Extractor, ISynchronizeInvoke UiTarget);

    /// <summary>
    /// Planning results for a turn. MutationWasRequested simply mirrors the policy's CanMutate.
    /// </summary>
    internal sealed class AgentPlanningRunOutcome
    {
        public required TurnExecutionPolicy TurnPolicy { get; init; }

        public AgentOutcome Outcome
        {
            get;
            set;
        }

        public AgentSession Session
        {
            get;
            set;
        }

        public BedrockToolAgentRunner Runner
        {
            get;
            set;
        }

        public string DocumentContext
        {
            get;
            set;
        } = string.Empty;

        public int ProgressSequence { get; set; }

        public int ApiTargetYear { get; set; } = SolidWorksApiTargetYearResolver.DefaultYear;

        public Vellafen.AddIn.Core.Usage.AgentTraceContext? TraceContext
        {
            get;
            set;
        }

        public int TraceTotalSteps { get; set; }

        public bool TraceFlushed { get; set; }

        public bool PlanShown { get; set; }

        public bool MutationWasRequested => TurnPolicy.CanMutate;
    }

    /// <summary>
    /// Defaults to assembly scope, Unknown type and part_direct routing. Activation of a target
    /// document is required only when the scope is "component_part", in any letter case.
    /// </summary>
    internal sealed class MacroExecutionTarget
    {
        public string? ComponentName { get; set; }
        public string? ComponentPid { get; set; }
        public string? ReferencedDocumentPath { get; set; }
        public string? ParentAssemblyDocId { get; set; }
        public string? ExecutionSummary { get; set; }
        public string? FinalUserSummary { get; set; }
        public string? ParentDocumentTitle { get; set; }
        public string? ParentDocumentPath { get; set; }
        public string? ErrorMessage { get; set; }

        public string TargetScope { get; set; } = "assembly";
        public string TargetDocumentType { get; set; } = "Unknown";
        public string RoutingMode { get; set; } = "part_direct";
        public IModelDoc2? ParentDocument { get; set; }

        public bool RequiresTargetDocumentActivation => string.Equals(TargetScope, "component_part", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The constructor is private, so values come only from Ok, which holds the document and an
    /// empty message, or Fail, which holds no document.
    /// </summary>
    private sealed class TargetDocumentActivationResult
    {
        public bool Success { get; }
        public IModelDoc2? Document { get; }
        public string? ErrorMessage { get; }

        private TargetDocumentActivationResult(bool success, IModelDoc2? document, string? errorMessage)
        {
            Success = success;
            Document = document;
            ErrorMessage = errorMessage;
        }

        public static TargetDocumentActivationResult Ok(IModelDoc2 document)
            => new(true, document, string.Empty);

        public static TargetDocumentActivationResult Fail(string? errorMessage)
            => new(false, null, errorMessage);
    }
}
