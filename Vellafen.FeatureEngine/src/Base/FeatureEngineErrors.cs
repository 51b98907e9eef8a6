namespace Vellafen.FeatureEngine.Base;

/// <summary>
/// Centralizes the literal error-message strings the FeatureEngine library returns, so
/// each has one home rather than being repeated inline.
/// </summary>
public static class FeatureEngineErrors
{
    /// <summary>
    /// For any tool that requires a document context but finds no open document.
    /// </summary>
    public const string NoDocumentOpen = "No SolidWorks document is currently open.";

    /// <summary>For tools that find no active document.</summary>
    public const string NoActiveDocument = "No active document.";

    /// <summary>Sentence tail for a tool that needs a part document to run against.</summary>
    public const string OpenAPartDocument = "Start one yourself with create_new_document(type='Part'), or open_document for a file the user named.";

    /// <summary><see cref="OpenAPartDocument"/> with a request to retry.</summary>
    public const string OpenAPartDocumentAndRetry =
        "Start one yourself with create_new_document(type='Part'), or open_document for a file the user named, then retry.";

    /// <summary>For tools that need the active document's sketch manager and cannot get one.</summary>
    public const string SketchManagerUnavailable = "SketchManager is unavailable.";

    /// <summary>Twin of <see cref="SketchManagerUnavailable"/> for callers that address the active document.</summary>
    public const string SketchManagerUnavailableOnActiveDocument =
        "SketchManager is unavailable on the active document.";

    /// <summary>Grammatical subject for tool outputs that describe the post-rebuild feature-error scan.</summary>
    public const string ErrorScanSubject = "The post-rebuild feature-error scan";

    /// <summary>Grammatical subject for tool outputs that describe the geometry probe.</summary>
    public const string GeometryProbeSubject = "The geometry probe";

    /// <summary>Sentence tail for missing-active-document errors on tools whose targets can live in either a Part doc or an Assembly doc.</summary>
    public const string OpenAPartOrAssembly = "Start one yourself: create_new_document(type='Part') for a single part, create_new_document(type='Assembly') for anything made of several parts, or open_document for a file the user named.";

    /// <summary>For a sketch left open in edit mode that could not be closed.</summary>
    public const string SketchInEditMode = "A sketch is open in edit mode and closing it did not take.";

    /// <summary>Appended to a tool's locate-a-component error.</summary>
    public const string FindComponentPath = "Call list_components() to get the instance name, then retry with componentPath='<name>'.";

    /// <summary>
    /// Each of these three sentences names the next tool calls, so renaming a tool means updating
    /// its text here.
    /// </summary>
    public const string OpenAnAssembly = "Start one yourself: create_new_document(type='Assembly'), or open_document for a file the user named.";

    public const string OpenAPart = "Start one yourself: create_new_document(type='Part'), or open_document for a file the user named.";

    public const string NameTheComponentInstance = "Read componentName from get_selection items[0], or call list_components(), then retry with componentPath='<name>'.";

    /// <summary>Returned to the user when a COM call fails because the SolidWorks session is no
    /// longer connected.</summary>
    public const string SolidWorksConnectionLost = "Lost the connection to SolidWorks — it may have been closed or stopped responding. Reopen your model and try again.";

    /// <summary>Placeholder for a step that has no title.</summary>
    public const string UnnamedStep = "this step";

    /// <summary>Builds the sentence a tool uses when a required string argument is empty after trimming.</summary>
    public static string MustBeNonEmpty(string fieldName) => fieldName + " must be non-empty.";

    /// <summary>The sentence a caller puts in its <c>reportAlternative</c> when the post-rebuild error
    /// scan stopped at its visit cap.</summary>
    public static string ScanStoppedAtCap(string subject, int visitCap) =>
        $"{subject} stopped at {visitCap} feature-tree nodes — everything past that point was NOT checked, " +
        "so a clean result here is not proof the rebuild is clean. Call list_features on the area you changed to confirm it.";

    /// <summary>The sentence a caller puts in its <c>reportAlternative</c> when reads of its own
    /// failed.</summary>
    public static string ReadsFailed(string subject, IReadOnlyList<string> notes) =>
        $"{subject} is incomplete — {notes.Count} SolidWorks read(s) failed, so the values they stand in for are " +
        $"defaults, not measurements ({string.Join("; ", notes)}). Treat what it reports as a floor, not a total.";

    /// <summary>Sentence tail for tools that operate on a part document or an assembly document. Caller supplies the tool name so the sentence names the right tool.</summary>
    public static string RequiresPartOrAssembly(string toolName) => toolName + " requires an open Part or Assembly document.";

    /// <summary>Sentence tail for tools whose target is assembly-level.</summary>
    public static string RequiresAssembly(string toolName) => toolName + " requires an open Assembly document.";

    /// <summary>Sentence tail for tools whose target is part-level.</summary>
    public static string RequiresPart(string toolName) => toolName + " requires an open Part document.";

    /// <summary>For a <c>componentPath</c>-routed tool called on an assembly without naming the
    /// component instance.</summary>
    public static string RequiresComponentPathInAssembly(string toolName, string routed) =>
        $"{toolName} requires 'componentPath' when the active document is an Assembly — name the " +
        $"component instance (e.g. 'Crank Shaft final-1'). {toolName} routes {routed} into that " +
        "component's part, not into the assembly.";

    /// <summary>The attempt record's reason for a target the run never reached.</summary>
    public static string StoppedMidRun(string toolName) =>
        "Not attempted — the run was stopped, so " + toolName +
        " left this target and every one after it untouched. The targets reported above it did land; reissue the rest if you still want them.";

    /// <summary>The attempt record's reason for a target the run stopped before starting.</summary>
    public static string StoppedBeforeStarting(string toolName) =>
        toolName + " was not started because the run was stopped. Nothing in the model changed at this step.";

    /// <summary>The attempt record's recovery step when SolidWorks kept a sketch open. Caller
    /// supplies the tool name so the retry call names the right verb.</summary>
    public static string ExitTheActiveSketch(string toolName) =>
        "The host already tried to close it before running " + toolName +
        " and SolidWorks kept it open — an unresolved relation or an open dialog is holding it. " +
        "Call get_sketch_introspection on that sketch to see what is unresolved and fix it, or ask the user to close the sketch, " +
        "then call " + toolName + " again.";
}
