/*
 * Holds the message codes as compile-time string constants, one field per code, with no methods,
 * instances or mutable state. A value is an area word, a dot, and a camel-cased key taken from the
 * rest of the field name, so DrawingsModelGone carries "drawings.modelGone". The fields are
 * grouped by area in blocks separated by blank lines: auth, quota, chat, model, host, agent,
 * concepts, update, uninstall, and a long drawings block that fills most of the class. Because the
 * fields are const, C# copies the string into every place that names it when that code compiles,
 * and it can serve as a switch case label or an attribute argument.
 */
namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// The codes the host and the side panel share for a message whose words are supplied where it is shown rather than in the
/// program. A code appears in exactly one home: either the bridge transport, which guards what an online or account route may do,
/// or this one, where the message's wording is supplied but the offline refusal it answers goes no further than that. Any code
/// both sides show and neither writes is named here, so the text a user sees is the text there is a test for, and a second copy
/// of a wording is never compared against the first.
/// </summary>
internal static class BridgeMessageCodes
{
    /// <summary>
    /// What counts on the other side is the string, not the field name. Renaming AuthSignInFailed
    /// leaves "auth.signInFailed" unchanged, but editing the text changes the code itself. C#
    /// string equality is ordinal and case-sensitive, so "Auth.signInFailed" would be a different
    /// code.
    /// </summary>
    public const string AuthSignInFailed = "auth.signInFailed";
    public const string AuthServerUnreachable = "auth.serverUnreachable";
    public const string AuthProfileUnavailable = "auth.profileUnavailable";

    /// <summary>
    /// QuotaModeUpgradeRequired and ConceptsBuildUpgradeRequired both end in "UpgradeRequired" but
    /// carry different area words, "quota." and "concepts.". Code that sorts codes by area should
    /// therefore split on the first dot rather than look at the ending.
    /// </summary>
    public const string QuotaLimitReached = "quota.limitReached";
    public const string QuotaModeUpgradeRequired = "quota.modeUpgradeRequired";
    public const string QuotaPlanUnconfirmed = "quota.planUnconfirmed";

    /// <summary>
    /// The area word follows the block a field is declared in, not the topic of its wording.
    /// ChatNotSignedIn yields "chat.notSignedIn" while AuthSignInFailed yields "auth.signInFailed",
    /// so grouping by prefix files these two under different areas.
    /// </summary>
    public const string ChatPromptEmpty = "chat.promptEmpty";
    public const string ChatSessionExpired = "chat.sessionExpired";
    public const string ChatNotSignedIn = "chat.notSignedIn";
    public const string ChatSessionRenewalUnavailable = "chat.sessionRenewalUnavailable";
    public const string ChatUpstreamRejected = "chat.upstreamRejected";
    public const string ChatEditPayloadInvalid = "chat.editPayloadInvalid";
    public const string ChatRequestBelongsToMode = "chat.requestBelongsToMode";

    /// <summary>
    /// The model lineup the session holds has changed under a turn, since it was rebuilt from the lineup on screen. A recovery
    /// action names the talked-to surfaces, on the same seam that rebuilds the lineup rather than in a bare refusal:
    /// a standard turn against the talked-to surface's catalog, and a background turn against the background runtime's own
    /// lineup. <see cref="ModelNotAllowed" /> is the same refusal against a lineup that still holds the id.
    /// </summary>
    public const string ModelLineupChangedMidTurn = "model.lineupChangedMidTurn";

    /// <summary>
    /// ModelRateLimited through ModelPlanForbidden share the "model." prefix with the two
    /// documented codes around them. ModelPlanForbidden, ModelNotAllowed and
    /// QuotaModeUpgradeRequired are three distinct strings, so a handler written for one of them
    /// does not react to the others unless it names each one.
    /// </summary>
    public const string ModelRateLimited = "model.rateLimited";
    public const string ModelUnavailable = "model.unavailable";
    public const string ModelTimedOut = "model.timedOut";
    public const string ModelContextTooLarge = "model.contextTooLarge";
    public const string ModelContentFiltered = "model.contentFiltered";
    public const string ModelImageRejected = "model.imageRejected";
    public const string ModelPlanForbidden = "model.planForbidden";

    /// <summary>
    /// The entitlement shows the requested model but does not allow it in the active file. A recovery action names the surfaces
    /// with the affected account route: a standard turn against the talked-to surface's catalog, and a background turn against the background runtime.
    /// </summary>
    public const string ModelNotAllowed = "model.notAllowed";

    /// <summary>
    /// HostUnexpectedError and HostUnknownMessageType are plain strings like the rest. Nothing in
    /// this class marks one code as the fallback for another, so any defaulting is decided where a
    /// constant is picked.
    /// </summary>
    public const string HostAiUnavailable = "host.aiUnavailable";
    public const string HostSolidWorksUnavailable = "host.solidWorksUnavailable";
    public const string HostUnknownMessageType = "host.unknownMessageType";
    public const string HostUnexpectedError = "host.unexpectedError";
    public const string HostTurnInProgress = "host.turnInProgress";

    /// <summary>
    /// Three keys share the stem "agent.protectedPath" and differ only after it: Approval, Refused
    /// and Blocked. A prefix test on that stem takes all three, while a full comparison takes one.
    /// Likewise "agent.approval" starts AgentApprovalPending, AgentApprovalSummary and
    /// AgentApprovalStale.
    /// </summary>
    public const string AgentToolsUnavailable = "agent.toolsUnavailable";
    public const string AgentPlanningFailed = "agent.planningFailed";
    public const string AgentPlanningIncomplete = "agent.planningIncomplete";
    public const string AgentBuildFailed = "agent.buildFailed";
    public const string AgentBuildIncomplete = "agent.buildIncomplete";
    public const string AgentNoStepsFromAttachment = "agent.noStepsFromAttachment";
    public const string AgentNoStepsPlanned = "agent.noStepsPlanned";
    public const string AgentOperationFailed = "agent.operationFailed";
    public const string AgentTargetUnresolved = "agent.targetUnresolved";
    public const string AgentMacroValidationFailed = "agent.macroValidationFailed";
    public const string AgentApprovalPending = "agent.approvalPending";
    public const string AgentApprovalSummary = "agent.approvalSummary";
    public const string AgentGateDenied = "agent.gateDenied";
    public const string AgentApprovalStale = "agent.approvalStale";
    public const string AgentProtectedPathApproval = "agent.protectedPathApproval";
    public const string AgentProtectedPathRefused = "agent.protectedPathRefused";
    public const string AgentProtectedPathBlocked = "agent.protectedPathBlocked";

    /// <summary>
    /// These keys come in pairs with and without a NoBuild ending. "concepts.generationFailed" is a
    /// prefix of "concepts.generationFailedNoBuild", and "concepts.dismissed" is a prefix of
    /// "concepts.dismissedNoBuild". StartsWith on the shorter key therefore matches both, and only
    /// an exact comparison tells the pair apart.
    /// </summary>
    public const string ConceptsGenerationFailed = "concepts.generationFailed";
    public const string ConceptsGenerationFailedNoBuild = "concepts.generationFailedNoBuild";
    public const string ConceptsDismissed = "concepts.dismissed";
    public const string ConceptsDismissedNoBuild = "concepts.dismissedNoBuild";
    public const string ConceptsStale = "concepts.stale";

    /// <summary>
    /// The blank line above sets ConceptsBuildUpgradeRequired off in the source only. Its value
    /// still starts with "concepts.", so by its string it belongs to the same area as the five
    /// codes before it.
    /// </summary>
    public const string ConceptsBuildUpgradeRequired = "concepts.buildUpgradeRequired";

    /// <summary>
    /// None of the six update keys is a prefix of another: notReady, downloadInProgress,
    /// solidWorksStayedOpen, unsavedWorkRemains, mandatoryPending and failed. A prefix test on any
    /// full update value therefore picks out just that code.
    /// </summary>
    public const string UpdateNotReady = "update.notReady";
    public const string UpdateDownloadInProgress = "update.downloadInProgress";
    public const string UpdateSolidWorksStayedOpen = "update.solidWorksStayedOpen";
    public const string UpdateUnsavedWorkRemains = "update.unsavedWorkRemains";
    public const string UpdateMandatoryPending = "update.mandatoryPending";
    public const string UpdateFailed = "update.failed";

    /// <summary>
    /// Uninstall has two codes, the fewest of any area here. Their values start with "uninstall.",
    /// so they do not collide with the update keys above them.
    /// </summary>
    public const string UninstallDataNotFullyRemoved = "uninstall.dataNotFullyRemoved";
    public const string UninstallAppsListDidNotOpen = "uninstall.appsListDidNotOpen";

    /// <summary>
    /// The drawings area runs from here to the end of the class, and blank lines set off three
    /// later blocks. All the detail sits in the key after "drawings.", so two codes can differ only
    /// in a middle word, as "drawings.generationFailed" and "drawings.editFailed" do. Code that
    /// reads these keys should compare the whole string.
    /// </summary>
    public const string DrawingsSolidWorksRequired = "drawings.solidWorksRequired";
    public const string DrawingsGenerationFailed = "drawings.generationFailed";
    public const string DrawingsOverwriteStale = "drawings.overwriteStale";
    public const string DrawingsEditFailed = "drawings.editFailed";
    public const string DrawingsReviewFailed = "drawings.reviewFailed";
    public const string DrawingsRequestFailed = "drawings.requestFailed";
    public const string DrawingsStandardLearnFailed = "drawings.standardLearnFailed";
    /// <summary>
    /// From here the keys turn mostly to words ending in -ing, such as "readingDrawing",
    /// "runningOperations" and "checkingResult". As strings they are no different from the failure
    /// keys around them, and the class offers no field that groups them. A consumer that needs to
    /// tell one kind from the other has to list the codes itself.
    /// </summary>
    public const string DrawingsReadingDrawing = "drawings.readingDrawing";
    public const string DrawingsRunningOperations = "drawings.runningOperations";
    public const string DrawingsCheckingResult = "drawings.checkingResult";
    public const string DrawingsChangesReachedDrawing = "drawings.changesReachedDrawing";
    public const string DrawingsLearningStandard = "drawings.learningStandard";
    public const string DrawingsFinishingLearningStandard = "drawings.finishingLearningStandard";
    public const string DrawingsReadingFile = "drawings.readingFile";
    public const string DrawingsLearningFromReference = "drawings.learningFromReference";
    public const string DrawingsSavingStandard = "drawings.savingStandard";
    public const string DrawingsCheckingStoredReference = "drawings.checkingStoredReference";
    public const string DrawingsDrawingFromReference = "drawings.drawingFromReference";
    public const string DrawingsDrawingSheet = "drawings.drawingSheet";
    public const string DrawingsDrawingViews = "drawings.drawingViews";
    public const string DrawingsDrawingTables = "drawings.drawingTables";
    public const string DrawingsDrawingNotes = "drawings.drawingNotes";
    public const string DrawingsDrawingDimensions = "drawings.drawingDimensions";
    public const string DrawingsAddingNextSheet = "drawings.addingNextSheet";
    public const string DrawingsSettlingDrawing = "drawings.settlingDrawing";
    /// <summary>
    /// Many keys share the stem "drawings.batch", and some extend it to "drawings.batchItem". A
    /// prefix test on "drawings.batch" takes "drawings.batchItemFailed" and "drawings.batchDrawn"
    /// alike. It misses "drawings.replicaBatchNothing", whose key puts "replica" first.
    /// </summary>
    public const string DrawingsBatchSummary = "drawings.batchSummary";
    /// <summary>
    /// "drawings.replicaBatch" is also a prefix of the NotStored, NotAttached, NotDrawnByAttached
    /// and Unused keys declared much further down. Declaration order does not keep a stem together,
    /// so search the whole class before adding a key that might share one.
    /// </summary>
    public const string DrawingsReplicaBatchNoStandard = "drawings.replicaBatchNoStandard";
    public const string DrawingsReplicaBatchNothing = "drawings.replicaBatchNothing";
    public const string DrawingsBatchDrawn = "drawings.batchDrawn";
    public const string DrawingsBatchItemKept = "drawings.batchItemKept";
    public const string DrawingsBatchItemCancelled = "drawings.batchItemCancelled";
    public const string DrawingsBatchItemStoppedAnswering = "drawings.batchItemStoppedAnswering";
    public const string DrawingsBatchItemFailed = "drawings.batchItemFailed";
    public const string DrawingsBatchItemDrawn = "drawings.batchItemDrawn";
    public const string DrawingsBatchItemNotPlanned = "drawings.batchItemNotPlanned";
    public const string DrawingsBatchItemShowsNoGeometry = "drawings.batchItemShowsNoGeometry";
    /// <summary>
    /// DrawingsModelShowsNoGeometry and DrawingsBatchItemShowsNoGeometry end in the same words but
    /// have different keys, "modelShowsNoGeometry" and "batchItemShowsNoGeometry". They are
    /// separate codes, and neither stands in for the other.
    /// </summary>
    public const string DrawingsModelShowsNoGeometry = "drawings.modelShowsNoGeometry";
    public const string DrawingsOpenTheModelNotTheDrawing = "drawings.openTheModelNotTheDrawing";
    public const string DrawingsSwitchedToTheModel = "drawings.switchedToTheModel";
    public const string DrawingsNamedPartsAssemblyClosed = "drawings.namedPartsAssemblyClosed";
    public const string DrawingsBatchItemNotExecutable = "drawings.batchItemNotExecutable";
    public const string DrawingsBatchItemNotDrawn = "drawings.batchItemNotDrawn";
    public const string DrawingsBatchItemIncomplete = "drawings.batchItemIncomplete";
    public const string DrawingsBatchItemViewsNotDrawn = "drawings.batchItemViewsNotDrawn";
    public const string DrawingsBatchItemViewsLeftOut = "drawings.batchItemViewsLeftOut";
    public const string DrawingsBatchItemDimensionsTakenOff = "drawings.batchItemDimensionsTakenOff";
    public const string DrawingsBatchItemConfiguration = "drawings.batchItemConfiguration";
    public const string DrawingsBatchItemChecked = "drawings.batchItemChecked";
    public const string DrawingsBatchItemNotChecked = "drawings.batchItemNotChecked";
    public const string DrawingsBatchUnattempted = "drawings.batchUnattempted";
    public const string DrawingsBatchSolidWorksStoppedAnswering = "drawings.batchSolidWorksStoppedAnswering";
    public const string DrawingsBatchItemSolidWorksBusy = "drawings.batchItemSolidWorksBusy";
    public const string DrawingsBatchItemOutOfGraphicsObjects = "drawings.batchItemOutOfGraphicsObjects";
    /// <summary>
    /// Keys starting "drawings.solidWorks" are not contiguous. DrawingsSolidWorksRequired at the
    /// head of the area starts the same way, so a prefix test finds four.
    /// "drawings.batchSolidWorksStoppedAnswering" and "drawings.batchItemSolidWorksBusy" carry the
    /// words inside a batch key, and that test does not find them.
    /// </summary>
    public const string DrawingsSolidWorksStillWorking = "drawings.solidWorksStillWorking";
    public const string DrawingsSolidWorksStillResponding = "drawings.solidWorksStillResponding";
    public const string DrawingsSolidWorksOutOfGraphicsObjects = "drawings.solidWorksOutOfGraphicsObjects";
    public const string DrawingsReplicaStoppedOnSheet = "drawings.replicaStoppedOnSheet";
    public const string DrawingsReplicaStoppedFinishing = "drawings.replicaStoppedFinishing";
    public const string DrawingsReplicaBatchNotStored = "drawings.replicaBatchNotStored";
    public const string DrawingsReplicaBatchNotAttached = "drawings.replicaBatchNotAttached";
    public const string DrawingsReplicaBatchNotDrawnByAttached = "drawings.replicaBatchNotDrawnByAttached";
    public const string DrawingsReplicaBatchUnused = "drawings.replicaBatchUnused";
    /// <summary>
    /// Five keys share "drawings.unusedReference". The longer prefix "drawings.unusedReferenceNot"
    /// takes three of them: NotAdded, NotLearned and NotADrawing. It misses NoCopy, where "No" is
    /// followed by "Copy".
    /// </summary>
    public const string DrawingsUnusedReferenceNotAdded = "drawings.unusedReferenceNotAdded";
    public const string DrawingsUnusedReferenceNotLearned = "drawings.unusedReferenceNotLearned";
    public const string DrawingsUnusedReferenceDrawsAnotherModel = "drawings.unusedReferenceDrawsAnotherModel";
    public const string DrawingsUnusedReferenceNotADrawing = "drawings.unusedReferenceNotADrawing";
    public const string DrawingsUnusedReferenceNoCopy = "drawings.unusedReferenceNoCopy";
    public const string DrawingsBatchKeptNote = "drawings.batchKeptNote";
    public const string DrawingsBatchDefaults = "drawings.batchDefaults";
    public const string DrawingsBatchChosenDefaults = "drawings.batchChosenDefaults";
    public const string DrawingsBatchFromReference = "drawings.batchFromReference";
    public const string DrawingsBatchDeclined = "drawings.batchDeclined";
    public const string DrawingsBatchSharedNotice = "drawings.batchSharedNotice";
    public const string DrawingsBatchNoMatch = "drawings.batchNoMatch";
    public const string DrawingsBatchNotIncluded = "drawings.batchNotIncluded";
    public const string DrawingsBatchLeftOut = "drawings.batchLeftOut";
    public const string DrawingsAssemblyScopeQuestion = "drawings.assemblyScopeQuestion";
    public const string DrawingsBatchSkippedHardware = "drawings.batchSkippedHardware";
    public const string DrawingsBatchSkippedToolbox = "drawings.batchSkippedToolbox";
    public const string DrawingsBatchSkippedByName = "drawings.batchSkippedByName";
    public const string DrawingsBatchScopeWithAssembly = "drawings.batchScopeWithAssembly";
    public const string DrawingsBatchScopePartsOnly = "drawings.batchScopePartsOnly";
    public const string DrawingsBatchManufacturedOnly = "drawings.batchManufacturedOnly";
    public const string DrawingsBatchFound = "drawings.batchFound";
    public const string DrawingsBatchFoundWithAssembly = "drawings.batchFoundWithAssembly";
    public const string DrawingsBatchNoneOfTheType = "drawings.batchNoneOfTheType";
    public const string DrawingsBatchTypesUnread = "drawings.batchTypesUnread";
    public const string DrawingsBatchComponentsUnread = "drawings.batchComponentsUnread";
    public const string DrawingsBatchComponentsNotRead = "drawings.batchComponentsNotRead";
    public const string DrawingsBatchFilesNotFound = "drawings.batchFilesNotFound";
    public const string DrawingsBatchFilesNotModels = "drawings.batchFilesNotModels";
    public const string DrawingsBatchFolderUnread = "drawings.batchFolderUnread";
    public const string DrawingsBatchNamedNoMatch = "drawings.batchNamedNoMatch";
    public const string DrawingsBatchNothingToDraw = "drawings.batchNothingToDraw";
    public const string DrawingsPlanNotice = "drawings.planNotice";
    public const string DrawingsSavingDrawing = "drawings.savingDrawing";
    /// <summary>
    /// "drawings.editingACopy" is a prefix of "drawings.editingACopyWithUnsavedChanges". A
    /// StartsWith check for the plain copy case would therefore also fire on the unsaved-changes
    /// case.
    /// </summary>
    public const string DrawingsEditingACopy = "drawings.editingACopy";
    public const string DrawingsEditingACopyWithUnsavedChanges = "drawings.editingACopyWithUnsavedChanges";
    /// <summary>
    /// "drawings.copyNotStarted" and "drawings.copyNotReady" differ only after "drawings.copyNot",
    /// so a prefix on that stem covers both.
    /// </summary>
    public const string DrawingsCopyNotStarted = "drawings.copyNotStarted";
    public const string DrawingsCopyNotReady = "drawings.copyNotReady";
    public const string DrawingsReadingComponents = "drawings.readingComponents";
    public const string DrawingsFoundParts = "drawings.foundParts";
    public const string DrawingsListingParts = "drawings.listingParts";
    public const string DrawingsCollectingBatch = "drawings.collectingBatch";
    public const string DrawingsBatchModelFiles = "drawings.batchModelFiles";
    public const string DrawingsPlacingViews = "drawings.placingViews";
    public const string DrawingsCheckingLayout = "drawings.checkingLayout";
    public const string DrawingsCheckingConformance = "drawings.checkingConformance";
    public const string DrawingsBuildingFromAttachedDrawing = "drawings.buildingFromAttachedDrawing";
    public const string DrawingsBuildingFromDrawing = "drawings.buildingFromDrawing";
    /// <summary>
    /// Keys beginning "drawings.replica" here also share that prefix with the replicaBatch and
    /// replicaStopped keys earlier in the area. A test on "drawings.replica" reaches well beyond
    /// this run of declarations.
    /// </summary>
    public const string DrawingsReplicaWithdrawn = "drawings.replicaWithdrawn";
    public const string DrawingsReplicaNotStored = "drawings.replicaNotStored";
    public const string DrawingsReplicaNotAttached = "drawings.replicaNotAttached";
    public const string DrawingsReplicaRefused = "drawings.replicaRefused";
    public const string DrawingsReplicaApproximate = "drawings.replicaApproximate";
    public const string DrawingsReplicaMissed = "drawings.replicaMissed";
    public const string DrawingsReplicaRecreated = "drawings.replicaRecreated";
    public const string DrawingsDrawnFromReference = "drawings.drawnFromReference";
    public const string DrawingsReplicaPrintsBuildName = "drawings.replicaPrintsBuildName";
    public const string DrawingsReplicaNotSavedAfterRebuild = "drawings.replicaNotSavedAfterRebuild";
    public const string DrawingsReplicaPredatesReader = "drawings.replicaPredatesReader";
    public const string DrawingsReferenceLearnedSheets = "drawings.referenceLearnedSheets";
    public const string DrawingsOpeningModel = "drawings.openingModel";
    public const string DrawingsExplodingAssembly = "drawings.explodingAssembly";
    public const string DrawingsCreatingSheet = "drawings.creatingSheet";
    public const string DrawingsPlacingView = "drawings.placingView";
    public const string DrawingsSolvingLayout = "drawings.solvingLayout";
    public const string DrawingsCuttingSection = "drawings.cuttingSection";
    public const string DrawingsFittingExplodedView = "drawings.fittingExplodedView";
    public const string DrawingsDimensioningProgram = "drawings.dimensioningProgram";
    public const string DrawingsDimensioningView = "drawings.dimensioningView";
    public const string DrawingsReducingDimensions = "drawings.reducingDimensions";
    public const string DrawingsArrangingDimensions = "drawings.arrangingDimensions";
    public const string DrawingsWritingAnnotations = "drawings.writingAnnotations";
    public const string DrawingsCheckingOverlaps = "drawings.checkingOverlaps";
    public const string DrawingsSavingFile = "drawings.savingFile";
    public const string DrawingsInsertingBom = "drawings.insertingBom";
    public const string DrawingsBallooningViews = "drawings.ballooningViews";
    public const string DrawingsFindingBalloonAttachments = "drawings.findingBalloonAttachments";
    public const string DrawingsScanningBalloonAttachments = "drawings.scanningBalloonAttachments";
    public const string DrawingsPlacingBalloons = "drawings.placingBalloons";
    public const string DrawingsLoadingStandard = "drawings.loadingStandard";
    public const string DrawingsTypingReferencesFromTheirModels = "drawings.typingReferencesFromTheirModels";
    public const string DrawingsPlanningWithDefaults = "drawings.planningWithDefaults";
    public const string DrawingsApplyingLearnedStandard = "drawings.applyingLearnedStandard";
    public const string DrawingsPlanningViews = "drawings.planningViews";
    public const string DrawingsReadingSheetContents = "drawings.readingSheetContents";
    public const string DrawingsCapturingSheet = "drawings.capturingSheet";
    public const string DrawingsDrawingBatchItem = "drawings.drawingBatchItem";
    public const string DrawingsInspectingLayout = "drawings.inspectingLayout";
    public const string DrawingsRefiningLayout = "drawings.refiningLayout";
    public const string DrawingsStillRefiningLayout = "drawings.stillRefiningLayout";
    public const string DrawingsFinalLayoutInspection = "drawings.finalLayoutInspection";
    public const string DrawingsSeparatingViews = "drawings.separatingViews";
    public const string DrawingsSpacingAnnotations = "drawings.spacingAnnotations";
    public const string DrawingsReadingReviewSheet = "drawings.readingReviewSheet";
    public const string DrawingsReviewingSheetImage = "drawings.reviewingSheetImage";
    public const string DrawingsEditsNotSaved = "drawings.editsNotSaved";
    /// <summary>
    /// Five keys below begin "drawings.kept": UnprovenDrawing, LearnedReference, OpenDrawing,
    /// EditCopy and AnotherModelsDrawing. "drawings.batchKeptNote" and "drawings.batchItemKept"
    /// contain the word but do not start with it.
    /// </summary>
    public const string DrawingsReplacedOwnDrawing = "drawings.replacedOwnDrawing";
    public const string DrawingsKeptUnprovenDrawing = "drawings.keptUnprovenDrawing";
    public const string DrawingsKeptLearnedReference = "drawings.keptLearnedReference";
    public const string DrawingsKeptOpenDrawing = "drawings.keptOpenDrawing";
    public const string DrawingsKeptEditCopy = "drawings.keptEditCopy";
    public const string DrawingsKeptAnotherModelsDrawing = "drawings.keptAnotherModelsDrawing";
    public const string DrawingsFamilyFull = "drawings.familyFull";
    public const string DrawingsSaveOrCloseFirst = "drawings.saveOrCloseFirst";
    public const string DrawingsCloseLeftoverFirst = "drawings.closeLeftoverFirst";
    public const string DrawingsCloseNamesakeFirst = "drawings.closeNamesakeFirst";
    public const string DrawingsAssemblyHasUnsavedChanges = "drawings.assemblyHasUnsavedChanges";
    public const string DrawingsAssemblyItselfUnsaved = "drawings.assemblyItselfUnsaved";
    /// <summary>
    /// These keys put saved, closed and unverified outcomes into one string each.
    /// "drawings.documentSaved" is a prefix of "drawings.documentSavedAndClosed",
    /// "drawings.documentSavedStillOpen" and "drawings.documentSavedCloseUnverified", so only an
    /// exact comparison keeps the plain saved case apart from those three.
    /// </summary>
    public const string DrawingsDocumentSaved = "drawings.documentSaved";
    public const string DrawingsDocumentClosed = "drawings.documentClosed";
    public const string DrawingsDocumentSavedAndClosed = "drawings.documentSavedAndClosed";
    public const string DrawingsDocumentNotVellafens = "drawings.documentNotVellafens";
    public const string DrawingsDocumentNotVellafensNotClosed = "drawings.documentNotVellafensNotClosed";
    public const string DrawingsDocumentNotClosedUnsaved = "drawings.documentNotClosedUnsaved";
    public const string DrawingsDocumentNotSaved = "drawings.documentNotSaved";
    public const string DrawingsDocumentNotSavedNotClosed = "drawings.documentNotSavedNotClosed";
    public const string DrawingsDocumentSavedStillOpen = "drawings.documentSavedStillOpen";
    public const string DrawingsDocumentStillOpen = "drawings.documentStillOpen";
    public const string DrawingsDocumentCloseUnverified = "drawings.documentCloseUnverified";
    public const string DrawingsDocumentSavedCloseUnverified = "drawings.documentSavedCloseUnverified";
    public const string DrawingsDocumentNoneInFront = "drawings.documentNoneInFront";
    public const string DrawingsDocumentNotInFront = "drawings.documentNotInFront";
    public const string DrawingsDocumentNotOpen = "drawings.documentNotOpen";
    public const string DrawingsDocumentActionUnclear = "drawings.documentActionUnclear";
    public const string DrawingsWriteNotRecorded = "drawings.writeNotRecorded";
    public const string DrawingsAssemblySaveStateUnread = "drawings.assemblySaveStateUnread";
    public const string DrawingsModelGone = "drawings.modelGone";
    /// <summary>
    /// A prefix test on "drawings.explode" takes every key declared with that stem here. Because
    /// "exploded" begins with "explode", it also takes "drawings.explodedNotSaved",
    /// "drawings.explodedAndSaved" and "drawings.explodedNotSavable". It misses
    /// "drawings.explodingAssembly", since "exploding" does not contain "explode".
    /// </summary>
    public const string DrawingsExplodeUnnamed = "drawings.explodeUnnamed";
    public const string DrawingsExplodePathUnread = "drawings.explodePathUnread";
    public const string DrawingsExplodeProtected = "drawings.explodeProtected";
    public const string DrawingsExplodeReadOnlyFile = "drawings.explodeReadOnlyFile";
    public const string DrawingsExplodeOpenReadOnly = "drawings.explodeOpenReadOnly";
    public const string DrawingsExplodeSaveabilityUnread = "drawings.explodeSaveabilityUnread";
    public const string DrawingsExplodeTooFewComponents = "drawings.explodeTooFewComponents";
    public const string DrawingsExplodeTooManyComponents = "drawings.explodeTooManyComponents";
    public const string DrawingsExplodeNotAsked = "drawings.explodeNotAsked";
    public const string DrawingsExplodeUnsavedWork = "drawings.explodeUnsavedWork";
    public const string DrawingsExplodeItselfUnsaved = "drawings.explodeItselfUnsaved";
    public const string DrawingsExplodeFailed = "drawings.explodeFailed";
    public const string DrawingsExplodeLeftBehind = "drawings.explodeLeftBehind";
    public const string DrawingsExplodeCarriedUnsaved = "drawings.explodeCarriedUnsaved";
    public const string DrawingsExplodeCarriedUnread = "drawings.explodeCarriedUnread";
    public const string DrawingsExplodePartial = "drawings.explodePartial";
    public const string DrawingsExplodedNotSaved = "drawings.explodedNotSaved";
    public const string DrawingsExplodedAndSaved = "drawings.explodedAndSaved";
    public const string DrawingsExplodedNotSavable = "drawings.explodedNotSavable";
    public const string DrawingsAnswerWithAssemblyNote = "drawings.answerWithAssemblyNote";
    public const string DrawingsAnswerWithEditNote = "drawings.answerWithEditNote";
    public const string DrawingsGeneratedAnswer = "drawings.generatedAnswer";
    public const string DrawingsEditAnswer = "drawings.editAnswer";
    public const string DrawingsEditLine = "drawings.editLine";
    public const string DrawingsLayoutFinding = "drawings.layoutFinding";
    public const string DrawingsEditsOnlyInOpenDrawing = "drawings.editsOnlyInOpenDrawing";
    /// <summary>
    /// "drawings.usingReference" is a prefix of "drawings.usingReferenceSheets".
    /// "drawings.usingChatReference", declared later, does not share that stem.
    /// </summary>
    public const string DrawingsUsingReference = "drawings.usingReference";
    public const string DrawingsUsingReferenceSheets = "drawings.usingReferenceSheets";
    public const string DrawingsUsingMirrorSource = "drawings.usingMirrorSource";
    public const string DrawingsUsingStoredReference = "drawings.usingStoredReference";
    public const string DrawingsAssemblySheetNotDrawn = "drawings.assemblySheetNotDrawn";
    public const string DrawingsReferenceShowsNoPartsList = "drawings.referenceShowsNoPartsList";
    public const string DrawingsPartLeftModified = "drawings.partLeftModified";
    public const string DrawingsPartsMissing = "drawings.partsMissing";
    public const string DrawingsModelLeftChanged = "drawings.modelLeftChanged";
    public const string DrawingsCouldNotRecreate = "drawings.couldNotRecreate";
    /// <summary>
    /// "drawings.referenceNoteLeftOut" starts four keys: ForMaterial, MaterialUnmatched, Hand and
    /// Leader. The shorter "drawings.referenceNote" also takes "drawings.referenceNotesCarried" and
    /// "drawings.referenceNotesNotWritten", because "Notes" begins with "Note".
    /// </summary>
    public const string DrawingsReferenceValuesLeftBlank = "drawings.referenceValuesLeftBlank";
    public const string DrawingsReferenceValuesStillPrinted = "drawings.referenceValuesStillPrinted";
    public const string DrawingsReferenceNotesCarried = "drawings.referenceNotesCarried";
    public const string DrawingsReferenceNotesNotWritten = "drawings.referenceNotesNotWritten";
    public const string DrawingsReferenceNoteLeftOutForMaterial = "drawings.referenceNoteLeftOutForMaterial";
    public const string DrawingsReferenceNoteLeftOutMaterialUnmatched = "drawings.referenceNoteLeftOutMaterialUnmatched";
    public const string DrawingsReferenceNoteLeftOutHand = "drawings.referenceNoteLeftOutHand";
    public const string DrawingsReferenceNoteLeftOutLeader = "drawings.referenceNoteLeftOutLeader";
    public const string DrawingsReferenceWeldsLeftOut = "drawings.referenceWeldsLeftOut";
    public const string DrawingsReferenceTableLeftOut = "drawings.referenceTableLeftOut";
    /// <summary>
    /// "drawings.noFlatPattern" is a prefix of "drawings.noFlatPatternMirrored".
    /// "drawings.flatShown" starts both the configuration key and the folded key.
    /// </summary>
    public const string DrawingsFlatShownAsConfiguration = "drawings.flatShownAsConfiguration";
    public const string DrawingsFlatShownFolded = "drawings.flatShownFolded";
    public const string DrawingsNoFlatPattern = "drawings.noFlatPattern";
    public const string DrawingsNoFlatPatternMirrored = "drawings.noFlatPatternMirrored";

    /// <summary>
    /// The blank line above sets this block apart in the source only. A constant's position changes
    /// neither its value nor how it compares, so blocks can be reordered without effect on any
    /// string.
    /// </summary>
    public const string DrawingsViewsCrowdTheSheet = "drawings.viewsCrowdTheSheet";
    public const string DrawingsHolesNotCalledOut = "drawings.holesNotCalledOut";
    public const string DrawingsTitleBlockNotPrinted = "drawings.titleBlockNotPrinted";
    public const string DrawingsTitleBlockSampleLeft = "drawings.titleBlockSampleLeft";
    public const string DrawingsTableColumnsLeftBlank = "drawings.tableColumnsLeftBlank";
    public const string DrawingsTitleBlockValueOverruns = "drawings.titleBlockValueOverruns";
    public const string DrawingsDecimalsNotHeld = "drawings.decimalsNotHeld";
    public const string DrawingsViewsLeftUndimensioned = "drawings.viewsLeftUndimensioned";
    public const string DrawingsSizesLeftToTheTitleBlockTolerance = "drawings.sizesLeftToTheTitleBlockTolerance";
    public const string DrawingsBendLinesUndimensioned = "drawings.bendLinesUndimensioned";
    public const string DrawingsThicknessUndimensioned = "drawings.thicknessUndimensioned";
    public const string DrawingsOverallSizesUndimensioned = "drawings.overallSizesUndimensioned";
    public const string DrawingsItemsWithoutBalloons = "drawings.itemsWithoutBalloons";
    public const string DrawingsPartsListLeftOff = "drawings.partsListLeftOff";
    public const string DrawingsPartsListShortened = "drawings.partsListShortened";
    public const string DrawingsReleaseCheck = "drawings.releaseCheck";

    /// <summary>
    /// Although these keys mention chat, they start with "drawings.", so a split on the first dot
    /// files them under drawings, not under the chat area.
    /// </summary>
    public const string DrawingsUsingChatReference = "drawings.usingChatReference";
    public const string DrawingsChatReferenceLearned = "drawings.chatReferenceLearned";
    public const string DrawingsReferenceNotUsed = "drawings.referenceNotUsed";
    public const string DrawingsReferenceNotLearnedParts = "drawings.referenceNotLearnedParts";

    /// <summary>
    /// "drawings.referenceNoReplica" starts three keys: Pdf, NotRecorded and PartNotFound. The
    /// shorter "drawings.referenceNo" also matches "drawings.referenceNotUsed",
    /// "drawings.referenceNotLearnedParts" and the "referenceNotes" keys, because "Not" and "Notes"
    /// begin with "No".
    /// </summary>
    public const string DrawingsReferenceNoReplicaPdf = "drawings.referenceNoReplicaPdf";
    public const string DrawingsReferenceNoReplicaNotRecorded = "drawings.referenceNoReplicaNotRecorded";
    public const string DrawingsReferenceNoReplicaPartNotFound = "drawings.referenceNoReplicaPartNotFound";
    public const string DrawingsReferenceAlternatives = "drawings.referenceAlternatives";
    public const string DrawingsTemplateWaitsForAReference = "drawings.templateWaitsForAReference";
    public const string DrawingsCannotReadKind = "drawings.cannotReadKind";
    public const string DrawingsAttachALearnableDrawing = "drawings.attachALearnableDrawing";
    public const string DrawingsReplicaIgnoresInstructions = "drawings.replicaIgnoresInstructions";
    public const string DrawingsInstructionsFollowed = "drawings.instructionsFollowed";
    /// <summary>
    /// "drawings.instructionsNot" starts both NotFollowed and NotSaved.
    /// "drawings.instructionsFollowed" is a separate string, not a prefix of the NotFollowed key.
    /// </summary>
    public const string DrawingsInstructionsNotFollowed = "drawings.instructionsNotFollowed";
    public const string DrawingsInstructionsUnavailable = "drawings.instructionsUnavailable";
    public const string DrawingsInstructionsNotSaved = "drawings.instructionsNotSaved";
    public const string DrawingsInstructionsTooLong = "drawings.instructionsTooLong";
    /// <summary>
    /// "drawings.reviewed" starts four more keys: Reference, Recreation, EditedReference and
    /// WithoutModel. "drawings.review" reaches further still, taking "drawings.reviewFailed" and
    /// "drawings.reviewingSheetImage" from earlier in the area.
    /// </summary>
    public const string DrawingsReviewed = "drawings.reviewed";
    public const string DrawingsReviewOneAtATime = "drawings.reviewOneAtATime";
    public const string DrawingsReviewedReference = "drawings.reviewedReference";
    public const string DrawingsReviewedRecreation = "drawings.reviewedRecreation";
    public const string DrawingsReviewedEditedReference = "drawings.reviewedEditedReference";
    public const string DrawingsReviewDrawingChanged = "drawings.reviewDrawingChanged";
    public const string DrawingsReviewNamesakeOpen = "drawings.reviewNamesakeOpen";
    public const string DrawingsReviewNotOpened = "drawings.reviewNotOpened";
    /// <summary>
    /// The compiler rejects a second field with an existing name. It accepts a new field whose
    /// value repeats an existing one, though, so a new code's string has to be checked against the
    /// values, not just the names.
    /// </summary>
    public const string DrawingsReviewedWithoutModel = "drawings.reviewedWithoutModel";
}
