using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.Drawings;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Execution.Toolbox;
using Vellafen.Shared;
using Microsoft.Extensions.Logging;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// The workspace's refine stage: the language model's agency over a created sheet, after
/// the deterministic validator has established what is wrong.
/// </summary>
public sealed partial class DrawingRefineAgent
{
    /// <summary>A host observer's wall-clock limit for one refine round's model request.</summary>
    private static readonly TimeSpan DefaultRefineRoundTimeout = TimeSpan.FromSeconds(150);

    /// <summary>
    /// The cadence of the host observer's heartbeat during one refine round.
    /// </summary>
    private static readonly TimeSpan DefaultRefineRoundHeartbeat = TimeSpan.FromSeconds(45);

    /// <summary>
    /// This holds per-round state that can be changed after it is created, which is why it is a
    /// class and not a record.
    /// </summary>
    private sealed class RoundLayout
    {
        /// <summary>
        /// The setter is public so the round can raise this flag while it is running.
        /// </summary>
        public bool Moved { get; set; }
    }

    /// <summary>
    /// Control tools the model may call without a layout revision: finishing, a lookup,
    /// and loading the drawing tools.
    /// </summary>
    internal static readonly IReadOnlySet<string> AgentControlToolNames = new HashSet<string>(
        new[] { "finish_refine", LookUpToolName, "load_drawing_tools" },
        StringComparer.OrdinalIgnoreCase).ToReadOnlySet();

    /// <summary>
    /// The readable text of the standard's scale ladder: the standard's own rungs, joined
    /// in the ladder's order.
    /// </summary>
    internal static readonly string StandardScaleLadderText =
        "ASME " + string.Join(
            " → ",
            StandardScaleLadder.ForStandard("ASME")
                .Select(scale => scale.ToString("0.####")));

    /// <summary>
    /// Shared JSON defaults for the toolbox's own wire shape (case-insensitive member
    /// names, nulls omitted when writing).
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// The dimension-lane and text collision codes deterministic lane-spacing repair is
    /// allowed to move.
    /// </summary>
    private static readonly HashSet<string> LaneSpacingFixableCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        "dimension_text_overlaps_text",
        "dimension_overlaps_dimension",
        "dimension_text_over_geometry",
        "dimension_line_crosses_text",
        "dimension_text_inside_arrows",
        "dimension_leader_too_long",
        "dimension_far_from_view",
        "dimension_cluster_too_dense",
        "dimension_overlaps_note",
        "text_crosses_border",
        "text_over_format"
    };

    /// <summary>
    /// The finding codes the host clears on its own — the union of
    /// <see cref="SnapshotViewPlacement.RepairableCodes"/> and
    /// <see cref="LaneSpacingFixableCodes"/>.
    /// </summary>
    private static readonly HashSet<string> ViewAndLaneRepairCodes = new(
        SnapshotViewPlacement.RepairableCodes.Concat(LaneSpacingFixableCodes),
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The standing instruction on how many edit calls one round executes.
    /// </summary>
    private static readonly string BatchBoundLine =
        "\nBATCH BOUND: every tool call you send in a round is executed, in order — up to 24 edit "
        + "calls per round, and finish_refine never uses one of them. Send the round's whole repair at once; a call past the bound comes back marked not executed, so resend it in the next round.\n";

    /// <summary>
    /// The wrapper manifest embedded in the drawing execution library.
    /// </summary>
    private static readonly WrapperManifest ProbedWrappers = WrapperResolver.LoadEmbeddedManifest();

    /// <summary>
    /// This is the single argument the lookup tool advertises to the model. The description steers
    /// the model toward drafting vocabulary rather than tool names.
    /// </summary>
    private static readonly IReadOnlyList<ToolArgument> LookUpArguments =
    [
        new(
            "query",
            new ToolArgumentSchema("string") { Description = "What to check, in the words a drafter would use — e.g. 'ASME Y14.5 position tolerance datum reference frame order'." }),
    ];

    /// <summary>What the model reports as it finishes — the account its owner receives.</summary>
    private static readonly IReadOnlyList<ToolArgument> FinishArguments =
    [
        new(
            "summary",
            new ToolArgumentSchema("string") { Description = "What you did and could not do, one line per instruction if several. CAD words, no tool names." }),
    ];

    /// <summary>
    /// The serialising options a request's signature is built with.
    /// </summary>
    private static readonly JsonSerializerOptions SignatureJson = new()
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>Members dropped from the identity: words, not the edit.</summary>
    private static readonly string[] NonIdentityFields = ["mode", "reason"];

    /// <summary>
    /// The per-identity cap's exemptions: edits that may legitimately repeat with an
    /// identical normalised tuple.
    /// </summary>
    private static readonly HashSet<string> RepeatableTools = new(StringComparer.OrdinalIgnoreCase)
    {
        "undo_drawing_edit",
        "add_drawing_sheet"
    };

    /// <summary>
    /// Whether a call only reads the drawing: a lookup, or one of the registry's read tools.
    /// </summary>
    private static bool ReadsTheDrawing(ModelToolCall call) =>
        string.Equals(call.Name, LookUpToolName, StringComparison.OrdinalIgnoreCase)
        || DrawingToolRegistry.Default.Reads.Contains(call.Name, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The refusal returned for a read call that was already answered while the sheet
    /// has not changed.
    /// </summary>
    private static string RepeatedReadJson =>
        System.Text.Json.JsonSerializer.Serialize(
            Vellafen.Drawings.Contracts.DrawingEditResult.Refuse(
                "not executed: this exact read was already answered above and the sheet has not changed since — "
                + "act on that answer, or finish_refine"),
            JsonOpts);

    /// <summary>
    /// The exact-repetition identity of a read call: its lower-cased name and its
    /// arguments, minus the non-identity fields, in key order.
    /// </summary>
    internal static string ReadSignature(ModelToolCall call)
    {
        // This object is rebuilt with its keys in ordinal order. Two reads that differ only in the
        // order of their arguments then produce the same signature, e.g. {"b":1,"a":2} and
        // {"a":2,"b":1} both sign as name:{"a":2,"b":1}.
        var identity = new JsonObject();
        // When the input is not a JSON object, the read is signed as the name followed by an empty
        // object. As a result, all such calls to the same tool are treated as the same read.
        var arguments = call.Input as JsonObject ?? [];

        // In key order, not the model's order (the EditSignature argument).
        foreach (var (key, node) in arguments
            .Where(pair => !NonIdentityFields.Contains(pair.Key, StringComparer.OrdinalIgnoreCase))
            .OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            // The value is cloned because a JsonNode can only have one parent. Attaching the
            // model's own node here would throw, because it is already a child of the call's
            // input.
            identity[key] = node?.DeepClone();
        }

        // The name is lower-cased so that the signature agrees with the case-insensitive tool-name
        // sets above. "Get_View" and "get_view" are therefore the same read.
        return call.Name.ToLowerInvariant() + ":" + identity.ToJsonString();
    }

    /// <summary>
    /// The identity of a request: its serialisation, with the non-identity members
    /// (<c>mode</c>, <c>reason</c>) dropped and numbers inside arrays rounded to three
    /// decimals, so float noise the model echoed back does not make a different edit.
    /// </summary>
    internal static string EditSignature(DrawingEditRequest request)
    {
        // A request that does not serialise to a JSON object falls back to an empty object. In
        // that case every such request gets the same signature.
        var node = JsonSerializer.SerializeToNode(request, SignatureJson) as JsonObject ?? [];

        // Words, not the edit.
        foreach (var name in NonIdentityFields)
        {
            // Dropping "mode" and "reason" means two calls that differ only in wording or mode
            // count as one edit for the repeat checks. Anything that should make an edit distinct
            // must not be placed in these fields.
            node.Remove(name);
        }

        // Numbers in arrays are rounded so a re-stated value names the same edit.
        foreach (var (name, value) in node.ToList())
        {
            if (value is JsonArray array)
            {
                for (var index = 0; index < array.Count; index++)
                {
                    // Elements that are not numbers, and null elements, are left as they are. Only
                    // the first level of each array is visited, so numbers inside nested arrays or
                    // objects keep every digit.
                    if (array[index] is { } element && element.GetValueKind() == JsonValueKind.Number)
                    {
                        // Only array elements are rounded; a number held directly by a member of
                        // the request is kept at full precision. So [10.00041] and [10.0004] give
                        // the same signature, while a bare 10.00041 and 10.0004 do not.
                        array[index] = Math.Round(
                            array[index]!.GetValue<double>(),
                            SignatureCoordinateDecimals);
                    }
                }
            }
        }

        return node.ToJsonString();
    }

    /// <summary>
    /// The target an edit names: the first of view, note, note text prefix, dimension,
    /// field and view kind that is set, or empty.
    /// </summary>
    private static string EditTarget(DrawingEditRequest request) =>
        request.ViewName ?? request.NoteId ?? request.NoteTextPrefix ?? request.DimensionId
        ?? request.FieldName ?? request.ViewKind ?? string.Empty;

    /// <summary>The run's bounds: rounds in all, and read-only rounds in a row.</summary>
    internal sealed record RefineBudget(int Rounds, int ReadOnlyRoundsInARow);

    // ---- the outcome, in drafting words ------------------------------------------

    /// <summary>An edit the document applied — the account the engineer reads as a change.</summary>
    /// <param name="Line">The sheet's own description of the edit — one line.</param>
    /// <param name="Edit">The request paired with its raw result and the sheet it was answered on.</param>
    /// <param name="ByTheHost">Whether the host applied it itself rather than the model.</param>
    public sealed record AppliedEdit(string Line, RefinementEdit Edit, bool ByTheHost)
    {
        /// <summary>What the reader is told was done, from the edit's request, result and sheet.</summary>
        public LocalizedText Told => DrawingEditWords.Applied(this.Edit.Request, this.Edit.Result, this.Edit.Sheet);
    }

    /// <summary>An edit the document refused, with what the engineer is told about it; <c>AsksToReplace</c> marks a request for what the sheet already has.</summary>
    public sealed record RejectedEdit(string Line, LocalizedText Told, bool AsksToReplace);

    /// <summary>What the run did and how it ended — the account an engineer can act on.</summary>
    public sealed class RefineOutcome
    {
        /// <summary>
        /// This callback is optional. When it is null, edits are still recorded but nobody is
        /// notified.
        /// </summary>
        private readonly Action<LocalizedText>? _told;
        private readonly List<AppliedEdit> _applied = [];
        private readonly List<RejectedEdit> _rejected = [];

        public RefineOutcome(Action<LocalizedText>? told = null)
        {
            _told = told;
        }

        /// <summary>The run's notes.</summary>
        public List<string> Diagnostics { get; } = [];

        /// <summary>
        /// Whether the stage actually ran a refine model.
        /// </summary>
        public bool AgentRan { get; set; }

        /// <summary>
        /// The fingerprint of the sheet the refine stage worked on.
        /// </summary>
        public string? InitialSheet { get; set; }

        /// <summary>
        /// What the host tidied on the sheet between the model's edits.
        /// </summary>
        internal RefineTidyScope? Tidy { get; set; }

        /// <summary>The accepted edits, in the order they were applied.</summary>
        public IReadOnlyList<AppliedEdit> Applied => _applied;

        /// <summary>The accepted edits as plain lines, for consumers that only print.</summary>
        public IReadOnlyList<string> EditsApplied => _applied.Select(edit => edit.Line).ToList();

        /// <summary>The model's own calls that took — its work as distinct from the host's repairs of it.</summary>
        public IReadOnlyList<AppliedEdit> ModelEdits => _applied.Where(edit => !edit.ByTheHost).ToList();

        /// <summary>The host's own tidying calls that took.</summary>
        public IReadOnlyList<AppliedEdit> HostTidies => _applied.Where(edit => edit.ByTheHost).ToList();

        /// <summary>
        /// Records one of the model's edits, with the line the drawing answered.
        /// </summary>
        public void ModelApplied(string line, RefinementEdit edit) => Record(new(line, edit, ByTheHost: false));

        /// <summary>A tidying the host installed, named for what it is — not a model's edit.</summary>
        public void HostTidied(string line, RefinementEdit edit) => Record(new(line, edit, ByTheHost: true));

        /// <summary>The edits the document refused, in attempt order.</summary>
        public IReadOnlyList<RejectedEdit> Rejected => _rejected;

        /// <summary>The refused edits as plain lines, for consumers that only print.</summary>
        public IReadOnlyList<string> EditsRejected => _rejected.Select(edit => edit.Line).ToList();

        /// <summary>A refusal the model could not act on — told exactly as the drawing refused it.</summary>
        public void NotApplied(string line, LocalizedText told) => Reject(new(line, told, AsksToReplace: false));

        /// <summary>
        /// The model asked for what the sheet already has.
        /// </summary>
        public void AskedToReplace(string line, LocalizedText told) => Reject(new(line, told, AsksToReplace: true));

        /// <summary>
        /// A refusal is stored before the observer is told about it. Anything the callback reads
        /// back therefore already includes this edit in Rejected.
        /// </summary>
        private void Reject(RejectedEdit edit)
        {
            _rejected.Add(edit);
            _told?.Invoke(edit.Told);
        }

        /// <summary>Records an applied edit and passes on what it told.</summary>
        private void Record(AppliedEdit edit)
        {
            // The edit is added to the list before the observer is invoked, so Applied already
            // contains it when the callback runs. If the callback throws, the edit stays recorded.
            _applied.Add(edit);
            _told?.Invoke(edit.Told);
        }

        /// <summary>The summary of the run.</summary>
        public string? AgentSummary { get; set; }

        /// <summary>How the run ended.</summary>
        public RefineHalt Halt { get; set; }

        /// <summary>The validation findings the run started with.</summary>
        public List<LayoutIssue> InitialIssues { get; set; } = [];

        /// <summary>What the sheet still says at the end.</summary>
        public List<LayoutIssue> RemainingIssues { get; set; } = [];

        /// <summary>
        /// The sheet's final validation snapshot.
        /// </summary>
        public DrawingLayoutSnapshot? FinalSnapshot { get; set; }
    }

    /// <summary>
    /// These wire names are fixed by the attributes, so a hit reads as title/url/snippet whatever
    /// JSON options are used with it.
    /// </summary>
    private sealed record LookUpHit(
        [property: JsonPropertyName("title")] string Title,
        [property: JsonPropertyName("url")] string Url,
        [property: JsonPropertyName("snippet")] string Snippet);

}
