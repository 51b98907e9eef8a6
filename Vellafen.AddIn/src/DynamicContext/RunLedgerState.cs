using Vellafen.AddIn.Core.WebSearch;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// The per-turn housekeeping log: what this run changed, the native tools that succeeded, the files
/// the run wrote, the changes not yet written to disk and the dropped plan steps. It is handed through
/// the turn as one object.
/// </summary>
public sealed class RunLedgerState
{
    /// <summary>
    /// Captures and discards are counted separately, so a discard that follows a capture cancels it
    /// out in MacroEmittedThisRun.
    /// </summary>
    private int _macroEmissionsCaptured;
    private int _macroEmissionsDiscarded;

    /// <summary>Native tool names that have succeeded this user turn.</summary>
    public HashSet<string> SucceededNativeToolsThisLoop { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Whether the native FeatureEngine mutation tool was called this loop.</summary>
    public bool                            NativeFeatureEngineInvokedThisLoop {
        get; set; }

    /// <summary>Whether more macro emissions were captured this run than were discarded.</summary>
    public bool                            MacroEmittedThisRun => _macroEmissionsCaptured > _macroEmissionsDiscarded;

    /// <summary>
    /// Call once per captured emission; MacroEmittedThisRun holds only while captures outnumber
    /// discards, so two captures and one discard still reads true.
    /// </summary>
    public void NoteMacroCaptured() => _macroEmissionsCaptured++;

    /// <summary>
    /// Each discard offsets one capture; with equal counts MacroEmittedThisRun reads false again.
    /// </summary>
    public void NoteMacroDiscarded() => _macroEmissionsDiscarded++;

    /// <summary>Whether the native FeatureEngine mutation tool reported success this loop.</summary>
    public bool                            NativeFeatureEngineSucceededThisLoop {
        get; set; }

    /// <summary>Whether the native FeatureEngine mutation tool reported a failure this loop.</summary>
    public bool                            NativeFeatureEngineFailedThisLoop {
        get; set; }
    /// <summary>Raw result of the last native FeatureEngine call.</summary>
    public string?                         LastNativeFeatureEngineResultJson {
        get; set; }
    /// <summary>Native FeatureEngine tool name corresponding to <see cref="LastNativeFeatureEngineResultJson"/>.</summary>
    public string?                         LastNativeFeatureEngineToolName {
        get; set; }

    /// <summary>Records a saved file once, ignoring case.</summary>
    public void RecordSavedFile(string path)
    {
        // A linear, case-insensitive scan keeps SavedFilesThisRun free of paths that differ only
        // in case, while still keeping the first spelling seen.
        if (!SavedFilesThisRun.Contains(path, StringComparer.OrdinalIgnoreCase))
            SavedFilesThisRun.Add(path);
    }

    /// <summary>Whether this loop observed an existing solid body in the working document.</summary>
    public bool                            ObservedExistingSolidBody {
        get; set; }
    /// <summary>Whether the last sketch held only circles.</summary>
    public bool                            LastSketchWasCircleOnly {
        get; set; }
    /// <summary>The name of the last sketch that was created successfully.</summary>
    public string?                         LastSuccessfulSketchName {
        get; set; }
    /// <summary>Whether the document was empty before this loop's features were made.</summary>
    public bool                            ObservedEmptyDocument {
        get; set; }

    /// <summary>Whether a change not yet written to disk belongs to the named document.</summary>
    public bool HasUnwrittenChangesIn(string document)
        => ChangesNotWrittenToDisk.Any(change => change.Document is { } changed
            && BuildDocument.Named(changed).NamesTheSameDocumentAs(BuildDocument.Named(document)));

    /// <summary>Forgets the unwritten changes that belong to the named document.</summary>
    public void ForgetUnwrittenChangesIn(string document)
        => ChangesNotWrittenToDisk.RemoveAll(change => change.Document is { } changed
            && BuildDocument.Named(changed).NamesTheSameDocumentAs(BuildDocument.Named(document)));

    /// <summary>Forgets the unwritten changes that name no document.</summary>
    public void ForgetUnattributedUnwrittenChanges()
        => ChangesNotWrittenToDisk.RemoveAll(change => string.IsNullOrWhiteSpace(change.Document));

    /// <summary>The document this run is working on; null until a tool names one.</summary>
    public BuildDocument?                  WorkingDocument { get; set; }

    /// <summary>How many circles the last circle-only sketch held.</summary>
    public int                             LastCircleOnlySketchCircleCount {
        get; set; }
    /// <summary>Whether a hole pattern was applied this loop.</summary>
    public bool                            HolePatternAppliedThisLoop {
        get; set; }
    /// <summary>The last mutating call that succeeded.</summary>
    public string?                         LastMutatingSuccessToolName { get; set; }
    /// <summary>How many holes the last hole-create request asked for.</summary>
    public int                             LastHoleCreateRequestedCount { get; set; } = 1;
    /// <summary>How many holes the last hole-create request landed.</summary>
    public int                             LastHoleCreateLandedCount { get; set; } = 0;
    /// <summary>How many holes this loop has created.</summary>
    public int                             HolesCreatedThisLoop { get; set; }
    /// <summary>Whether a tool executed this run.</summary>
    public bool                            ToolExecutedThisRun { get; set; }
    /// <summary>How many reverts or deletes this loop has made.</summary>
    public int                             RevertOrDeleteCountThisLoop { get; set; }
    /// <summary>Whether a web search ran this turn.</summary>
    public bool                            WebSearchInvokedThisLoop { get; set; }
    /// <summary>The sources of the web searches this run has run.</summary>
    public List<WebSearchResult>           WebSearchSources { get; } = new();
    /// <summary>The files this run saved.</summary>
    public List<string>                    SavedFilesThisRun { get; } = new();
    /// <summary>How many times each native tool succeeded.</summary>
    public Dictionary<string, int>         NativeToolSuccessCounts { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The saves this run made under a new name.</summary>
    public Dictionary<string, string>      SavedUnderANewName { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>The record of the model mutations this run attempted.</summary>
    public ModelChangesThisRun             ModelChanges { get; } = new();
    /// <summary>The features this run committed.</summary>
    public List<CommittedFeature>          CommittedFeaturesThisRun { get; } = new();
    /// <summary>The features this run deleted itself.</summary>
    public HashSet<string>                 FeaturesRemovedThisRun { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Plan steps the handoff dropped for being over its round cap.</summary>
    public List<string>                    DroppedPastTheRoundCap { get; } = new();
    /// <summary>Changes this run made that are not yet written to disk.</summary>
    public List<UnwrittenChange>           ChangesNotWrittenToDisk { get; } = new();
    /// <summary>The findings the turn ended on.</summary>
    public List<HostFinding>               FindingsTheTurnEndedOn { get; } = new();

    /// <summary>The mutation failures not yet resolved.</summary>
    public UnresolvedMutationFailures      UnresolvedMutationFailures { get; } = new();

    /// <summary>
    /// Internal, so only this assembly reads or changes the ledger of unchanged answers.
    /// </summary>
    internal UnchangedAnswerLedger         UnchangedAnswers { get; } = new();
}
