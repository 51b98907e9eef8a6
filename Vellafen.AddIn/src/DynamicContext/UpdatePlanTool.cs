using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Vellafen.Drawings.Model;
using Vellafen.AddIn.Core.Usage;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// update_plan — the agent-facing way to write the active plan. A call carries content in
/// exactly one of two channels: `steps` authors the plan or adds to it, `progress` marks
/// committed steps by id. The result carries the plan's receipt; the handler never throws.
/// </summary>
internal static class UpdatePlanTool
{
    public const string ToolName = "update_plan";

    // The two content channels. A channel counts as PRESENT only when it carries content,
    // so an empty sibling (`progress: []` beside a real `steps`) reads as unused.
    private const string ProgressKey = "progress";
    private const string StepsKey = "steps";

    // Each step's execution contract: what KIND of feature it is, and an optional `spec`.
    // Both are simply absent on a plan whose model does not send them.
    internal const string KindKey = "kind";
    internal const string InstancesKey = "instances";
    internal const string ScopeKey = "scope";

    // The description IDs whose completion a revision demoted because nothing held the
    // evidence. Rides the OK result exactly like `adjusted`.
    internal const string DisputedKey = "disputed";

    // How much of a string-typed `steps` a parse failure echoes back.
    private const int StepsPreviewMaxChars = 120;

    // Cap for text salvaged from a collapsed-envelope call — looser than the echo
    // because it becomes a real step.
    private const int SalvagedStepTextMaxChars = 300;

    /// <summary>
    /// Host-owned completion correction riding an OK update_plan result, next to
    /// `receipt` and `adjusted`. No-op when the result is not a JSON object.
    /// </summary>
    internal static string WithDisputedCompletions(string resultJson, IReadOnlyList<string> disputes) =>
        WithField(resultJson, DisputedKey, new JsonArray(disputes.Select(dispute => JsonValue.Create(dispute)).ToArray<JsonNode?>()));

    /// <summary>Adds/overrides one top-level field in a serialized result, or returns it unchanged.</summary>
    private static string WithField(string resultJson, string key, JsonNode value)
    {
        try
        {
            if (JsonNode.Parse(resultJson) is not JsonObject obj) return resultJson;

            obj[key] = value;
            return obj.ToJsonString();
        }
        catch (JsonException) { return resultJson; }
    }

    /// <summary>
    /// Whether a channel value carries content: a non-empty array, object or string, or
    /// any number or boolean. Null/undefined and empty values read as "not sent".
    /// </summary>
    private static bool CarriesContent(object? value)
    {
        if (value is JsonElement element)
        {
            return element.ValueKind switch
            {
                JsonValueKind.Undefined or JsonValueKind.Null => false,
                JsonValueKind.Array => element.GetArrayLength() > 0,
                JsonValueKind.Object => element.EnumerateObject().MoveNext(),
                JsonValueKind.String => !string.IsNullOrWhiteSpace(element.GetString()),
                _ => true, // number or boolean: sent, and not meaningfully "empty"
            };
        }

        // A wire that already arrived deserialized (the in-process callers' shape).
        return value switch
        {
            string s => !string.IsNullOrWhiteSpace(s),
            System.Collections.IEnumerable e => e.GetEnumerator().MoveNext(),
            _ => true,
        };
    }

    private static bool TryReadChannel(
        IReadOnlyDictionary<string, object>? input, string key, [NotNullWhen(true)] out object? value)
    {
        if (input is not null
            && input.TryGetValue(key, out var received)
            && received is not null
            && UpdatePlanTool.CarriesContent(received))
        {
            value = received;
            return true;
        }

        value = null;
        return false;
    }

    private static bool HasChannel(IReadOnlyDictionary<string, object>? input, string key) =>
        TryReadChannel(input, key, out _);

    internal static bool IsProgressOnlyUpdate(IReadOnlyDictionary<string, object>? input) =>
        HasChannel(input, ProgressKey) && !HasChannel(input, StepsKey);

    /// <summary>Which channel carried the intent, and its declarative status entries (both or neither present → None).</summary>
    internal static PlanUpdateIntent IntentOf(IReadOnlyDictionary<string, object>? input)
    {
        var hasSteps = HasChannel(input, StepsKey);
        var hasProgress = HasChannel(input, ProgressKey);
        if (hasProgress == hasSteps) return PlanUpdateIntent.None;

        if (TryReadChannel(input, ProgressKey, out var progress))
            return new PlanUpdateIntent(false, StatusChanges(progress));

        return TryReadChannel(input, StepsKey, out var steps)
            ? new PlanUpdateIntent(true, StatusChanges(steps))
            : PlanUpdateIntent.None;
    }

    /// <summary>
    /// Declarative status requests among the entries: valid id + parsable status only, in
    /// the model's order. Malformed rows are IGNORED here — the revision parser rejects the
    /// same payload authoritatively, so IntentOf adds no second failure mode.
    /// </summary>
    private static IReadOnlyList<PlanStepStatusChange> StatusChanges(object entries)
    {
        if (!TryReadArray(entries, out var array)) return Array.Empty<PlanStepStatusChange>();

        var changes = new List<PlanStepStatusChange>();
        foreach (var item in array.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object) continue;

            if (!item.TryGetProperty("id", out var idProp)
                || !UpdatePlanTool.TryReadStepId(idProp, out var id)) continue;
            if (!item.TryGetProperty("status", out var statusProp)
                || statusProp.ValueKind != JsonValueKind.String
                || !ActivePlanState.TryParseStatus(statusProp.GetString(), out var status)) continue;

            changes.Add(new PlanStepStatusChange(id, status));
        }

        return changes;
    }

    /// <summary>Re-boxes a deserialized runner value as its JsonElement shape.</summary>
    private static JsonElement AsElement(object channel) =>
        channel is JsonElement element ? element : JsonSerializer.SerializeToElement(channel);

    /// <summary>
    /// An entries channel as a JSON array: a real array, or a string carrying one (bare
    /// JSON, or with leaked tool-call markup around it). `false` when no array comes out.
    /// </summary>
    private static bool TryReadArray(object channel, out JsonElement entries)
    {
        try { entries = AsElement(channel); }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            entries = default;
            return false;
        }

        if (entries.ValueKind == JsonValueKind.String
            && TryExtractEmbeddedStepsArray(entries.GetString(), out var recovered))
        {
            entries = recovered;
        }

        return entries.ValueKind == JsonValueKind.Array;
    }

    /// <summary>
    /// Applies the revision. Never throws — every failure comes back as an `ok: false`
    /// result the model can act on.
    /// </summary>
    public static string Handle(
        IReadOnlyDictionary<string, object>? input,
        AgentSession session,
        IPlanRevisionPort? ctx)
    {
        static string Reject(string message) =>
            JsonSerializer.Serialize(new { ok = false, error = message });

        if (session is null)
            return Reject("update_plan is only available inside an agent run.");

        if (HasChannel(input, StepsKey) && HasChannel(input, ProgressKey))
            return Reject(
                "this call carried a NON-EMPTY `steps` AND a NON-EMPTY `progress`; send one or the other. " +
                "`steps` authors or adds to the plan (texts and statuses); `progress` marks committed steps by id. " +
                "An empty array is always accepted and means the mode is unused, so `progress: []` beside " +
                "`steps` is fine. Re-send with only the one you meant.");

        // The progress channel is read before `steps` because a present progress channel, valid or
        // not, decides the whole call. When it is present its patch replaces the steps parse
        // entirely, and its error is returned as is, without falling through to a steps error.
        var progress = ReadProgressChannel(input, session.ActivePlan);
        if (progress.Error is not null) return Reject(progress.Error);
        var progressPresent = progress.Present;

        List<ActivePlanState.PlanStepUpdate> updates;
        if (progress.Updates is not null)
            updates = progress.Updates;
        else if (!TryParseSteps(input, out updates, out var stepError))
            return Reject(stepError!);

        // A steps revision is read against the run's structured plan, or else the plan
        // governing the session's goal; a progress patch is already built from the active plan.
        var committed = !progressPresent
            ? ctx?.StructuredPlan ?? session.GoverningPlanFor(session.Goal)
            : session.ActivePlan;

        // MERGE-ON-UPDATE: a revision that does not resend the whole committed plan is an
        // addition, so it is merged into the committed steps instead of replacing them.
        if (!progressPresent)
            updates = UpdatePlanTool.MergeWithCommittedPlan(committed, updates);

        // IntentOf re-reads the raw input rather than `updates`. It yields None when both channels
        // or neither carried content, so a recovered collapsed-envelope call declares no step to
        // work on.
        var intent = UpdatePlanTool.IntentOf(input);

        try
        {
            // A completed or missing plan is never revised in place. A fresh plan is started for
            // the goal, carrying a mark if tools already ran.
            var plan = committed is { Completed: false } livePlan
                ? livePlan
                : UpdatePlanTool.NewPlanWithRunEvidence(session, ctx);

            // A call carrying the plan that already governs makes no progress, so it is
            // answered as unchanged instead of minting a no-op revision.
            if (plan.StructuredAuthoring && UpdatePlanTool.RepeatsTheCommittedPlan(plan, updates))
                return UpdatePlanTool.UnchangedPlanResult(plan, session, ctx, intent.Declared);

            if (!plan.TryApplyStructuredUpdate(
                    updates,
                    UpdatePlanTool.ResumeEvidenceFor(session, ctx),
                    out var failure))
            {
                Vellafen.AddIn.Utils.Logger.Warn($"[UpdatePlan] rejected revision: {failure}");
                return Reject(failure!);
            }

            // Govern runs only after the update has applied. A rejected revision leaves the
            // session's adopted plan untouched.
            UpdatePlanTool.Govern(session, ctx, plan, intent.Declared);

            // The panel is reported in flight only for a steps revision. A progress patch only
            // changes statuses.
            var panelInFlight = !progressPresent;

            Vellafen.AddIn.Utils.Logger.Info(
                $"[UpdatePlan] revision {plan.Revision} accepted: {plan.Steps.Count} step(s), " +
                $"resolved={plan.EveryStepIsDone(UpdatePlanTool.CommittedFeaturesOf(ctx))}, blocked={plan.HasBlockedStep}, " +
                $"held={plan.LastRevisionHeldCompletions.Count}, " +
                $"adjusted={plan.LastRevisionAdjustments.Count}");
            Vellafen.AddIn.Core.Usage.AgentTraceContext.Current?.AddNudge($"update_plan rev {plan.Revision}");

            var adjustments = plan.LastRevisionAdjustments;
            var heldCompletions = plan.LastRevisionHeldCompletions;
            var okResult = JsonSerializer.Serialize(new
            {
                ok = true,
                revision = plan.Revision,
                receipt = plan.ToReceipt(panelInFlight, UpdatePlanTool.CommittedFeaturesOf(ctx)),
                adjusted = adjustments.Count > 0 ? adjustments : null,
                note = heldCompletions.Count > 0
                    ? "Revision applied — this is NOT a block. Some completions were HELD pending " +
                      "evidence (see adjustments): do that work, then send ONLY " +
                      "update_plan(progress=[{id:N,status:\"completed\"}]) for those ids — do NOT " +
                      "re-send `steps`. Emit it in the SAME batch as your next tool call. Everything " +
                      "else in the plan updated as sent."
                    : SingleActionPlanNote(plan, ctx),
            });

            // ScopeFor also records the reported signature on the plan, so it must run after the
            // plan is governed and before the reply is returned.
            var scope = UpdatePlanTool.ScopeFor(plan, ctx, progressPresent);
            return scope is not null
                ? UpdatePlanTool.WithField(okResult, ScopeKey, JsonSerializer.SerializeToNode(scope)!)
                : okResult;
        }
        catch (Exception ex)
        {
            Vellafen.AddIn.Utils.Logger.Warn($"[UpdatePlan] revision threw: {ex.Message}");
            return Reject($"update_plan failed: {ex.Message}. Re-send with unique step ids.");
        }
    }

    /// <summary>
    /// Merges an additive revision into the committed plan. Incoming steps are matched to
    /// committed ones by id first, then by exact (case-insensitive) text; every committed
    /// step keeps its slot, unmatched incoming steps follow the matched step they came
    /// after, and those sent before any match go last.
    /// </summary>
    private static List<ActivePlanState.PlanStepUpdate> MergeWithCommittedPlan(
        ActivePlanState? committed,
        List<ActivePlanState.PlanStepUpdate> incoming)
    {
        // With no live plan or an empty one there is nothing to merge into, so the incoming list
        // becomes the whole plan.
        if (committed is not { Completed: false } plan || plan.Steps.Count == 0)
            return incoming;

        var indexById = new Dictionary<int, int>();
        var indexByText = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // When an id repeats, the last incoming index wins. When a text repeats, the first wins. A
        // step carrying an id is never indexed by its text.
        for (var i = 0; i < incoming.Count; i++)
        {
            var update = incoming[i];
            if (update.Id.HasValue)
                indexById[update.Id.Value] = i;
            else if (!string.IsNullOrWhiteSpace(update.Text) && !indexByText.ContainsKey(update.Text.Trim()))
                indexByText[update.Text.Trim()] = i;
        }

        // `matchedStepIds[i]` holds the committed id that incoming entry i was bound to. It
        // ensures each incoming entry binds to at most one committed step, and it marks which
        // entries are new.
        var matchedStepIds = new int?[incoming.Count];
        var mergedById = new Dictionary<int, ActivePlanState.PlanStepUpdate>();
        foreach (var step in plan.Steps)
        {
            if (indexById.TryGetValue(step.Id, out var idIndex) && !matchedStepIds[idIndex].HasValue)
            {
                matchedStepIds[idIndex] = step.Id;
                var update = incoming[idIndex];
                // An id match keeps the model's own text and kind. A note it left out is filled
                // from the committed step for the new status.
                mergedById[step.Id] = update with { Note = update.Note ?? step.NoteCarriedInto(update.Status) };
                continue;
            }

            // A text match happens only for a committed step not already claimed by id. The
            // committed id and text are kept, while status, note, dependencies, spec and kind come
            // from the update.
            if (indexByText.TryGetValue(step.Text.Trim(), out var textIndex) && !matchedStepIds[textIndex].HasValue)
            {
                var update = incoming[textIndex];
                matchedStepIds[textIndex] = step.Id;
                mergedById[step.Id] = new ActivePlanState.PlanStepUpdate(
                    step.Id, step.Text, update.Status, update.Note ?? step.NoteCarriedInto(update.Status),
                    update.DependsOn, update.Spec, update.Kind);
            }
        }

        var followers = new Dictionary<int, List<ActivePlanState.PlanStepUpdate>>();
        var unanchored = new List<ActivePlanState.PlanStepUpdate>();
        int? anchor = null;
        // Each new entry follows the most recent matched entry before it in the model's order.
        // Entries sent before any match have no anchor and go at the end. For example, with
        // incoming [X, #2, Y, #1], Y follows #2 and X is appended last.
        for (var i = 0; i < incoming.Count; i++)
        {
            if (matchedStepIds[i] is { } matchedId)
            {
                anchor = matchedId;
            }
            else if (anchor is { } anchorId)
            {
                if (!followers.TryGetValue(anchorId, out var tail))
                    followers[anchorId] = tail = new List<ActivePlanState.PlanStepUpdate>();
                tail.Add(incoming[i]);
            }
            else
            {
                unanchored.Add(incoming[i]);
            }
        }

        // Matched ids are dequeued in the model's order, not in committed order. Matched steps
        // therefore keep the committed slots they occupy but may swap among themselves. For
        // example, committed [1,2,3] with incoming [#3, #1] yields slots 1→#3, 2→2, 3→#1. This
        // means the count of matched steps equals the queue length, so Dequeue cannot run dry.
        var matchedOrder = new Queue<int>(matchedStepIds.OfType<int>());
        var merged = new List<ActivePlanState.PlanStepUpdate>(plan.Steps.Count + incoming.Count);
        foreach (var step in plan.Steps)
        {
            // `key` is the id whose update and followers fill this slot. Unmatched committed steps
            // fill the slot with themselves.
            var key = mergedById.ContainsKey(step.Id) ? matchedOrder.Dequeue() : step.Id;
            merged.Add(mergedById.TryGetValue(key, out var update)
                ? update
                : new ActivePlanState.PlanStepUpdate(step.Id, step.Text, step.Status, step.Note, null, null, PlanCapability.None));
            if (followers.TryGetValue(key, out var tail))
                merged.AddRange(tail);
        }

        merged.AddRange(unanchored);
        return merged;
    }

    /// <summary>Capabilities already built: the live feature tree's plus the features committed this run.</summary>
    internal static PlanResumeEvidence ResumeEvidenceFor(AgentSession session, IPlanRevisionPort? ctx)
    {
        // Capabilities seen in the live tree and capabilities committed through tools this run
        // both count as resume evidence. Duplicates are passed on as they are.
        var treeCapabilities = (session.LiveFeatureTreeHead ?? Array.Empty<FeatureTreeEntry>())
            .Select(entry => PlanCapabilityVocabulary.OfFeatureType(entry.Type));
        var committedCapabilities = CommittedFeaturesOf(ctx)
            .Select(feature => PlanCapabilityVocabulary.OfTool(feature.ToolName));

        return new PlanResumeEvidence(treeCapabilities.Concat(committedCapabilities), session.BuildDocuments.Snapshot);
    }

    /// <summary>A fresh plan for the session's goal, marked when tools already ran this run.</summary>
    private static ActivePlanState NewPlanWithRunEvidence(AgentSession session, IPlanRevisionPort? ctx)
    {
        var plan = new ActivePlanState(session.Goal ?? "", Array.Empty<string>(), ctx?.SessionMode);
        // Either signal marks the fresh plan. A run context may report execution that the session
        // count has not seen, and the reverse can also happen.
        if (ctx is { ToolExecutedThisRun: true } || session.ToolExecutionCount > 0)
            plan.NoteToolExecution();
        return plan;
    }

    private static string? SingleActionPlanNote(ActivePlanState plan, IPlanRevisionPort? ctx)
    {
        // Host-scoped turns with a one-step plan only.
        if (ctx is null || ctx.Scope != IPlanRevisionPort.MutationScope.Host)
            return null;
        // Zero or one step counts as a single action.
        if (plan.Steps.Count > 1) return null;
        return "Recorded — but this turn is ONE model change, so the plan adds nothing the " +
            "request did not already say. Do NOT call update_plan again on this turn: make the " +
            "change now with its native tool, then confirm it in one sentence.";
    }

    /// <summary>The plan's forward scope estimate for the tool reply.</summary>
    private static PlanScopeReport? ScopeFor(ActivePlanState plan, IPlanRevisionPort? ctx, bool progressOnly)
    {
        var estimate = PlanScope.Estimate(plan.Steps, ctx?.Pace ?? new RunPace());

        // A progress-only revision carries a report only when something needs action and
        // the model has not seen that shape yet. Content revisions ALWAYS carry it.
        if (progressOnly && (!estimate.NeedsAction || estimate.Signature == plan.ReportedScope))
            return null;

        plan.ReportedScope = estimate.Signature;

        if (estimate.NeedsAction)
        {
            Vellafen.AddIn.Utils.Logger.Info(
                $"[UpdatePlan] scope: {estimate.EstimatedRounds} round(s) estimated, {estimate.AffordableRounds} " +
                $"affordable, pastRunway=[{string.Join(",", estimate.PastRunway)}], " +
                $"oneCallPerRepeat=[{string.Join(",", estimate.OneCallPerRepeat.Select(cost => cost.StepId))}], " +
                $"integratesLate={estimate.IntegratesLate}");
        }

        return PlanScope.Report(estimate);
    }

    private static void Govern(
        AgentSession session,
        IPlanRevisionPort? ctx,
        ActivePlanState plan,
        int? declared)
    {
        // A declared step id is marked as worked on before adoption, so the adopted plan already
        // reflects it.
        if (declared is { } id) plan.WorkOn(id);
        session.AdoptPlan(plan);
        session.NoteBuildStarted();
        ctx?.AdoptStructuredPlan(plan);
    }

    /// <summary>The features committed in this run, or none without a run context.</summary>
    private static IReadOnlyList<CommittedFeature> CommittedFeaturesOf(IPlanRevisionPort? ctx) =>
        ctx?.CommittedFeatures ?? Array.Empty<CommittedFeature>();

    /// <summary>
    /// The answer to a resend of the governing plan: no revision bump, the plan is adopted
    /// as it stands, and the note tells the model its evidence still counts.
    /// </summary>
    private static string UnchangedPlanResult(
        ActivePlanState plan, AgentSession session, IPlanRevisionPort? ctx, int? declared)
    {
        Govern(session, ctx, plan, declared);
        Vellafen.AddIn.Utils.Logger.Info(
            $"[UpdatePlan] revision {plan.Revision} unchanged: the update repeats every committed " +
            "step, so it was not applied and the evidence for the next completion still stands.");
        Vellafen.AddIn.Core.Usage.AgentTraceContext.Current?.AddNudge($"update_plan rev {plan.Revision} unchanged");
        return JsonSerializer.Serialize(new
        {
            ok = true,
            revision = plan.Revision,
            receipt = plan.ToReceipt(false, CommittedFeaturesOf(ctx)),
            note = "Not applied — the plan already reads exactly this, so revision " + plan.Revision
                + " stands and the work backing your next completion is still counted. "
                + "Call update_plan again only when a status actually changes.",
        });
    }

    /// <summary>
    /// Whether the updates restate the committed plan step for step: same ids, statuses,
    /// kinds (an unset kind matches any), texts (a blank text matches any) and notes.
    /// </summary>
    private static bool RepeatsTheCommittedPlan(
        ActivePlanState plan, IReadOnlyList<ActivePlanState.PlanStepUpdate> updates)
    {
        var committed = plan.Steps;
        // A resend with a different step count is never unchanged. After the merge, an additive
        // call usually has more entries than the committed plan.
        if (updates.Count != committed.Count) return false;

        for (var i = 0; i < committed.Count; i++)
        {
            var step = committed[i];
            var update = updates[i];
            if (update.Id != step.Id
                || update.Status != step.Status
                || (update.Kind != PlanCapability.None && update.Kind != step.Kind)
                || !UpdatePlanTool.RepeatsText(update.Text, step.Text)
                || !UpdatePlanTool.RepeatsNote(update.Note, step.Note))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>A resent step may omit its text; that is the default phrasing, not a change the model requested.</summary>
    private static bool RepeatsText(string incoming, string committed) =>
        string.IsNullOrWhiteSpace(incoming) || string.Equals(incoming.Trim(), committed, StringComparison.Ordinal);

    private static bool RepeatsNote(string? incoming, string? committed) =>
        !string.IsNullOrWhiteSpace(incoming)
            ? string.Equals(incoming.Trim(), committed?.Trim(), StringComparison.Ordinal)
            : string.IsNullOrWhiteSpace(committed);

    /// <summary>The statuses a model may set, as quoted in rejection messages.</summary>
    private static readonly string SettableStatusList =
        string.Join("|", ActivePlanState.ModelSettableStatuses);

    /// <summary>
    /// The progress channel as read: absent, rejected with an error, or parsed into the
    /// same patch entries the steps channel produces.
    /// </summary>
    private readonly record struct ProgressChannel(
        bool Present,
        List<ActivePlanState.PlanStepUpdate>? Updates,
        string? Error)
    {
        internal static ProgressChannel Absent => new(false, null, null);

        internal static ProgressChannel Rejected(string error) => new(true, null, error);

        internal static ProgressChannel Parsed(List<ActivePlanState.PlanStepUpdate> updates) =>
            new(true, updates, null);
    }

    private static ProgressChannel ReadProgressChannel(
        IReadOnlyDictionary<string, object>? input,
        ActivePlanState? activePlan)
    {
        if (!TryReadChannel(input, ProgressKey, out var entries))
            return ProgressChannel.Absent;

        // Progress cannot create a plan. It needs a live plan with at least one step.
        if (activePlan is not { Completed: false } || activePlan.Steps.Count == 0)
            return ProgressChannel.Rejected(
                "progress updates an EXISTING plan, and none is committed yet. Send `steps` with the " +
                "full plan first; use `progress` for every update after that.");

        JsonElement items;
        try
        {
            items = AsElement(entries);
        }
        catch (Exception ex)
        {
            return ProgressChannel.Rejected($"update_plan.progress was not readable as a JSON array: {ex.Message}");
        }

        // A string carrying the array (leaked tool-call markup) is recovered like `steps`.
        if (items.ValueKind == JsonValueKind.String
            && TryExtractEmbeddedStepsArray(items.GetString(), out var recovered))
        {
            Vellafen.AddIn.Utils.Logger.Warn(
                "[Agent] update_plan.progress arrived as a STRING and was recovered as an array (leaked tool-call markup in the argument value). The update was applied.");
            items = recovered;
        }

        if (items.ValueKind != JsonValueKind.Array)
            return ProgressChannel.Rejected("update_plan.progress must be an array: [{ id, status, note? }] — a real JSON array, not a string.");

        var patched = new Dictionary<int, (PlanStepStatus Status, string? Note)>();
        // Any single malformed entry rejects the whole patch, unlike StatusChanges, which skips
        // it. When an id is repeated, the later entry wins.
        foreach (var item in items.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object
                || !item.TryGetProperty("id", out var idEl)
                || !UpdatePlanTool.TryReadStepId(idEl, out var id))
                return ProgressChannel.Rejected("each progress entry needs the step's `id` (from the plan you committed).");

            if (!item.TryGetProperty("status", out var statusEl)
                || statusEl.ValueKind != JsonValueKind.String
                || !ActivePlanState.TryParseStatus(statusEl.GetString(), out var status))
                return ProgressChannel.Rejected($"progress entry for step {id} needs a status of {SettableStatusList}.");

            var note = item.TryGetProperty("note", out var noteEl) && noteEl.ValueKind == JsonValueKind.String
                ? noteEl.GetString()
                : null;
            patched[id] = (status, note);
        }

        var committedIds = activePlan.Steps.Select(s => s.Id).ToHashSet();
        // Unknown ids are sorted so that the error lists them in a stable order, along with every
        // valid id and its text.
        var unknown = patched.Keys.Where(id => !committedIds.Contains(id)).OrderBy(id => id).ToList();
        if (unknown.Count > 0)
            return ProgressChannel.Rejected(
                $"progress refers to step id(s) {string.Join(", ", unknown)}, which are not in the " +
                $"committed plan. Its ids are: {string.Join(", ", activePlan.Steps.Select(s => $"{s.Id} ({s.Text})"))}. " +
                "Use those ids, or add the step with `steps`.");

        // Merge into the COMMITTED plan: every unmentioned field comes from the plan,
        // so the patch cannot delete, reorder, or re-describe a single step.
        var updates = activePlan.Steps
            .Select(step => patched.TryGetValue(step.Id, out var patch)
                ? new ActivePlanState.PlanStepUpdate(step.Id, step.Text, patch.Status, patch.Note ?? step.NoteCarriedInto(patch.Status), null, null, PlanCapability.None)
                : new ActivePlanState.PlanStepUpdate(step.Id, step.Text, step.Status, step.Note, null, null, PlanCapability.None))
            .ToList();

        return ProgressChannel.Parsed(updates);
    }

    internal static bool TryReadStepId(JsonElement element, out int id)
    {
        id = 0;
        return element.ValueKind switch
        {
            JsonValueKind.Number => element.TryGetInt32(out id) || element.TryGetDouble(out var d) && d == Math.Floor(d) && TrySet(out id, (int)d),
            JsonValueKind.String => NumberTokens.TryReadCount(element.GetString(), out id),
            _ => false,
        };
    }

    /// <summary>
    /// This is a helper so the double branch can assign `id` inside a single boolean expression.
    /// </summary>
    private static bool TrySet(out int target, int value)
    {
        target = value;
        return true;
    }

    private static bool TryParseSteps(
        IReadOnlyDictionary<string, object>? input,
        out List<ActivePlanState.PlanStepUpdate> updates,
        out string? error)
    {
        updates = new List<ActivePlanState.PlanStepUpdate>();

        if (!TryReadChannel(input, StepsKey, out var stepsValue))
        {
            // No `steps` array, but one step's worth of top-level fields (a collapsed
            // tool-call envelope): recover it as a one-step plan before rejecting.
            if (UpdatePlanTool.TryRecoverCollapsedSingleStep(input, null, out var recoveredFromKeys))
            {
                Vellafen.AddIn.Utils.Logger.Warn(
                    "[Agent] update_plan arrived with no `steps` array but a top-level step (collapsed tool-call envelope); recovered it as a one-step plan.");
                return TryReadStepArray(recoveredFromKeys, out updates, out error);
            }

            error =
                "update_plan needs content in exactly one channel and both arrived empty: `steps` — " +
                "[{ id?, text, status, kind, note? }, ...], the plan or the steps it adds — or, once a " +
                "plan is committed, `progress` — [{ id, status, note? }]. An empty array counts as unused.";
            return false;
        }

        JsonElement stepsElement;
        try
        {
            stepsElement = AsElement(stepsValue);
        }
        catch (Exception ex)
        {
            error = $"update_plan.steps was not readable as a JSON array: {ex.Message}";
            return false;
        }

        // The array can land inside a STRING, possibly with envelope markup around it.
        if (stepsElement.ValueKind == JsonValueKind.String
            && UpdatePlanTool.TryExtractEmbeddedStepsArray(stepsElement.GetString(), out var recovered))
        {
            Vellafen.AddIn.Utils.Logger.Warn(
                "[Agent] update_plan.steps arrived as a STRING and was recovered as an array (leaked tool-call markup in the argument value). The plan was applied.");
            stepsElement = recovered;
        }

        // A string with no array inside: the collapsed envelope, where the step's text sits
        // in the `steps` value itself. Recover it as a one-step plan instead of losing it.
        if (stepsElement.ValueKind == JsonValueKind.String)
        {
            var raw = stepsElement.GetString();

            // `raw` is the text source here, while the top-level `text` still takes precedence
            // inside the recovery.
            if (UpdatePlanTool.TryRecoverCollapsedSingleStep(input, raw, out var recoveredStep))
            {
                Vellafen.AddIn.Utils.Logger.Warn(
                    "[Agent] update_plan.steps arrived as a STRING with no array inside (collapsed tool-call envelope); recovered the step text and applied it as a one-step plan.");
                stepsElement = recoveredStep;
            }
        }

        if (stepsElement.ValueKind != JsonValueKind.Array)
        {
            // By this point every string has been tried as both an embedded array and a collapsed
            // step, so whatever remains is a shape error.
            var receivedKind = stepsElement.ValueKind;

            // A string-typed arrival gets a snippet of what the model actually sent.
            var receivedDetail = receivedKind == JsonValueKind.String
                ? $" Received the string: \"{TextTruncation.Ellipsize(stepsElement.GetString(), StepsPreviewMaxChars)}\"."
                : $" Received a JSON {receivedKind}.";

            var correctedCall = BuildCorrectedCallSuggestion(stepsElement, input);
            error =
                "update_plan.steps must be an array of step objects: [{ id?, text, status, note? }]." +
                receivedDetail +
                " Send `steps` as a real JSON array — not a string, and not wrapped in any markup." +
                correctedCall;
            return false;
        }

        return UpdatePlanTool.TryReadStepArray(stepsElement, out updates, out error);
    }

    /// <summary>
    /// Rebuilds a one-step array from a collapsed tool-call envelope: the step text from a
    /// top-level `text` or the given source, its note, status and id from the top-level
    /// fields. `false` when the call does not look collapsed or no text survives.
    /// </summary>
    private static bool TryRecoverCollapsedSingleStep(
        IReadOnlyDictionary<string, object>? input, string? textSource, out JsonElement steps)
    {
        steps = default;
        if (input is null) return false;

        // A non-blank top-level `text` outranks the given source as the step's text.
        var topLevelText = ReadTopLevelString(input, "text");
        var textCarrier = !string.IsNullOrWhiteSpace(topLevelText) ? topLevelText : textSource;
        if (!LooksLikeCollapsedStepEnvelope(input, textSource ?? topLevelText)) return false;

        var text = StripLeakedMarkup(textCarrier);
        if (string.IsNullOrWhiteSpace(text)) return false;

        var note = StripLeakedMarkup(ReadTopLevelString(input, "note"));
        var status = ResolveRecoveredStatus(input, note);

        int? id = null;
        // The id comes from a top-level `id`. Failing that, it comes from the source string, but
        // only when the text came from the top-level field. The source is then left over, and a
        // bare number in it is read as the id.
        if (NumberTokens.TryReadCount(StripLeakedMarkup(ReadTopLevelString(input, "id")), out var topLevelId))
            id = topLevelId;
        else if (!ReferenceEquals(textCarrier, textSource)
                 && NumberTokens.TryReadCount(StripLeakedMarkup(textSource), out var sourceId))
            id = sourceId;

        steps = JsonSerializer.SerializeToElement(new object[] { new { id, text, status, note } });
        return true;
    }

    /// <summary>
    /// A collapsed envelope shows either leaked `&lt;parameter` markup in the text source or
    /// a parsable top-level `status`.
    /// </summary>
    private static bool LooksLikeCollapsedStepEnvelope(
        IReadOnlyDictionary<string, object> input, string? textSource) =>
        (!string.IsNullOrWhiteSpace(textSource) &&
            textSource.IndexOf("<parameter", StringComparison.OrdinalIgnoreCase) >= 0)
        || (ReadTopLevelString(input, "status") is { } status
            && !string.IsNullOrWhiteSpace(status)
            && ActivePlanState.TryParseStatus(status, out _));

    private static string ResolveRecoveredStatus(
        IReadOnlyDictionary<string, object> input, string? note)
    {
        var raw = ReadTopLevelString(input, "status");
        if (string.IsNullOrWhiteSpace(raw) || !ActivePlanState.TryParseStatus(raw, out var parsed))
            return "pending";
        // A recovered step is never blocked without a note. It falls back to pending instead.
        if (parsed == PlanStepStatus.Blocked && string.IsNullOrWhiteSpace(note))
            return "pending";
        return ActivePlanState.StatusLabel(parsed);
    }

    /// <summary>
    /// A number is returned as its raw JSON text so it can be parsed as an id. An already
    /// deserialized value goes through ToString.
    /// </summary>
    private static string? ReadTopLevelString(
        IReadOnlyDictionary<string, object> input, string key)
    {
        if (!input.TryGetValue(key, out var value) || value is null) return null;
        return value is JsonElement element
            ? element.ValueKind switch
            {
                JsonValueKind.String => element.GetString(),
                JsonValueKind.Number => element.GetRawText(),
                _ => null,
            }
            : value.ToString();
    }

    /// <summary>Reads a real JSON array of step objects into <paramref name="updates"/>; the common tail of the parse paths.</summary>
    private static bool TryReadStepArray(
        JsonElement stepsElement,
        out List<ActivePlanState.PlanStepUpdate> updates,
        out string? error)
    {
        updates = new List<ActivePlanState.PlanStepUpdate>();

        foreach (var item in stepsElement.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                error = "Each update_plan step must be an object: { id?, text, status, note? }.";
                return false;
            }

            int? id = null;
            // An explicit null id counts as no id, making the step an addition. Any other
            // non-integer id rejects the whole call.
            if (item.TryGetProperty("id", out var idEl) && idEl.ValueKind != JsonValueKind.Null)
            {
                if (!UpdatePlanTool.TryReadStepId(idEl, out var parsed))
                {
                    error = "update_plan step id must be an integer (the id from a previous update_plan result).";
                    return false;
                }
                id = parsed;
            }

            // A missing or non-string text becomes "". Downstream this means "keep the committed
            // text", as in RepeatsText.
            var text = item.TryGetProperty("text", out var textEl) && textEl.ValueKind == JsonValueKind.String
                ? textEl.GetString() ?? ""
                : "";

            string? status = null;
            if (item.TryGetProperty("status", out var statusEl) && statusEl.ValueKind == JsonValueKind.String)
                status = statusEl.GetString();
            // A missing status also reaches TryParseStatus, as null. Whether it passes is decided
            // there.
            if (!ActivePlanState.TryParseStatus(status, out var parsedStatus))
            {
                error = $"Unknown step status '{status}' — use {SettableStatusList}.";
                return false;
            }

            var note = item.TryGetProperty("note", out var noteEl) && noteEl.ValueKind == JsonValueKind.String
                ? noteEl.GetString()
                : null;

            // The execution contract (kind + spec); absent on a plan that does not send it.
            var rawKind = item.TryGetProperty(KindKey, out var kindEl) && kindEl.ValueKind == JsonValueKind.String
                ? kindEl.GetString()
                : null;
            // An unreadable kind is ignored rather than rejected, leaving whatever value TryRead
            // sets.
            PlanStepKind.TryRead(rawKind, out var kind);

            updates.Add(new ActivePlanState.PlanStepUpdate(id, text, parsedStatus, note, ReadDependsOn(item), ReadSpec(item), kind));
        }

        error = null;
        return true;
    }

    private static IReadOnlyList<int>? ReadDependsOn(JsonElement item)
    {
        if (!item.TryGetProperty("dependsOn", out var element) || element.ValueKind != JsonValueKind.Array)
            return null;

        var ids = new List<int>();
        foreach (var entry in element.EnumerateArray())
        {
            // Dependencies are deduplicated in first-seen order, and an empty or fully invalid
            // list becomes null.
            if (TryReadStepId(entry, out var id) && !ids.Contains(id))
                ids.Add(id);
        }

        return ids.Count > 0 ? ids : null;
    }

    private static PlanStepSpec? ReadSpec(JsonElement item)
    {
        if (!item.TryGetProperty("spec", out var element) || element.ValueKind != JsonValueKind.Object)
            return null;

        var target = ReadSpecString(element, "plane");
        var dimensions = ReadSpecNumbers(element, "dimensionsMm");
        var extents = ReadSpecNumbers(element, "boundsMm");

        // Instances reuse the id reader, so 3 and "3" are both accepted. Zero or a negative count
        // means unset.
        int? instances = element.TryGetProperty(UpdatePlanTool.InstancesKey, out var instancesEl)
            && TryReadStepId(instancesEl, out var count) && count > 0
            ? count
            : null;

        return new PlanStepSpec(target, dimensions, extents, instances);
    }

    private static string? ReadSpecString(JsonElement spec, string field)
    {
        if (!spec.TryGetProperty(field, out var element) || element.ValueKind != JsonValueKind.String)
            return null;

        var text = element.GetString()?.Trim();
        return text is { Length: > 0 } ? text : null;
    }

    private static IReadOnlyList<double>? ReadSpecNumbers(JsonElement spec, string field)
    {
        if (!spec.TryGetProperty(field, out var element) || element.ValueKind != JsonValueKind.Array)
            return null;

        var numbers = new List<double>();
        foreach (var entry in element.EnumerateArray())
        {
            if (entry.ValueKind == JsonValueKind.Number && entry.TryGetDouble(out var value))
                numbers.Add(value);
        }

        return numbers.Count > 0 ? numbers : null;
    }

    /// <summary>
    /// Recovers a `steps` array that rides inside a STRING — the leak shape where the
    /// model appends its tool-call continuation markup to the argument VALUE instead of
    /// closing the argument first.
    /// </summary>
    internal static bool TryExtractEmbeddedStepsArray(string? raw, out JsonElement steps)
    {
        steps = default;
        if (raw is not { } s || string.IsNullOrWhiteSpace(s)) return false;

        // Whole value is already valid JSON (the string just carried a JSON array).
        if (TryParseArray(s, out steps)) return true;

        // Otherwise take the FIRST balanced array no matter what follows it.
        var open = raw.IndexOf('[');
        if (open < 0) return false;

        var close = FindMatchingBracket(raw, open);
        return close >= 0 && TryParseArray(raw.Substring(open, close - open + 1), out steps);
    }

    private static bool TryParseArray(string candidate, out JsonElement steps)
    {
        steps = default;
        try
        {
            using var doc = JsonDocument.Parse(candidate);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return false;
            // The clone outlives the disposed document. Without it the element would point into
            // freed memory.
            steps = doc.RootElement.Clone();
            return true;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>String-aware bracket matching, so a `]` inside a step's `text` cannot close the array early.</summary>
    private static int FindMatchingBracket(string s, int open)
    {
        var depth = 0;
        var inString = false;
        var escaped = false;

        for (var i = open; i < s.Length; i++)
        {
            var c = s[i];

            if (inString)
            {
                // An escaped quote, as in `\"`, does not end the string, so brackets inside step
                // text are never counted.
                if (escaped) escaped = false;
                else if (c == '\\') escaped = true;
                else if (c == '"') inString = false;
                continue;
            }

            switch (c)
            {
                case '"': inString = true; break;
                case '[': depth++; break;
                // The depth is decremented for every `]` outside a string, and the first return to
                // zero closes the array. A return of -1 means the brackets never balanced.
                case ']' when --depth == 0: return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Builds the corrected-call hint for a collapsed-envelope arrival: the step the model
    /// sent, restated in the shape this tool accepts.
    /// </summary>
    private static string BuildCorrectedCallSuggestion(
        JsonElement stepsElement,
        IReadOnlyDictionary<string, object>? input)
    {
        if (stepsElement.ValueKind != JsonValueKind.String) return "";

        if (input is null) return "";

        // A hint is offered only for a collapsed-envelope string. Any other bad shape gets just
        // the generic error.
        if (!LooksLikeCollapsedStepEnvelope(input, stepsElement.GetString())) return "";

        var taskText = StripLeakedMarkup(stepsElement.GetString());
        if (string.IsNullOrWhiteSpace(taskText)) return "";

        var suggestion = JsonSerializer.Serialize(new
        {
            steps = new[]
            {
                new
                {
                    text = taskText,
                    status = ActivePlanState.StatusLabel(PlanStepStatus.Pending),
                },
            },
        });

        return " The step you sent, in the shape this tool accepts: " + suggestion
               + " — resend that, adding your remaining steps.";
    }

    /// <summary>
    /// Salvages free text out of content that leaked tool-call markup into it: drops
    /// anything that looks like an XML-style tag, collapses whitespace, and cuts at
    /// <see cref="SalvagedStepTextMaxChars"/>. Returns null when nothing usable survives.
    /// </summary>
    private static string? StripLeakedMarkup(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;

        // Conservative: only a real tag-opening shape (`<name`, `</name`), so a step's own
        // `<` comparisons in geometry text survive.
        var stripped = Regex.Replace(raw, @"</?[a-zA-Z][^>]*>", " ");
        // Whitespace is collapsed after stripping, because every removed tag leaves a space
        // behind.
        stripped = Regex.Replace(stripped, @"\s+", " ").Trim();

        return stripped.Length > 0
            ? TextTruncation.Ellipsize(stripped, SalvagedStepTextMaxChars)
            : null;
    }

}
