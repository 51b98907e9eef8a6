using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// One model-requested tool call's lifecycle: the input it decoded to, the result the
/// executor produced, and the provenance that later decisions read — whether the
/// mutation gate cleared it, the plan step it was filed under, and its span.
/// </summary>
internal sealed class ToolCallState
{
    /// <summary>
    /// The input text used for a call whose arguments never arrived.
    /// </summary>
    internal const string EmptyJsonObject = "{}";

    private ToolCallState(int index, string name, string toolUseId,
        JsonNode? rawInput = null)
    {
        Index = index;
        Name = name;
        ToolCallId = toolUseId;
        // InputJson starts as the empty object so a call built from a stream block, whose input is
        // never bound here, still serializes to valid JSON.
        InputJson = EmptyJsonObject;
        RawInput = rawInput;
    }

    /// <summary>A call the model's own stream announced.</summary>
    internal static ToolCallState ForBlock(int index, ModelToolCall block)
        => new(index, block.Name ?? string.Empty, block.ToolCallId ?? string.Empty, block.Input);

    /// <summary>A call the host dispatches on the model's behalf, with an already
    /// decoded input and no provider identifier.</summary>
    internal static ToolCallState ForDispatchOrder(
        int index, string name,
        IReadOnlyDictionary<string, object?>? input)
    {
        ToolCallState state = new(index, name, string.Empty);
        // The input is passed through even when null, so the call then carries a null Input and an
        // InputJson of "{}".
        state.BindInput(input!);
        return state;
    }

    /// <summary>The call's position.</summary>
    internal int Index { get; }

    internal string Name { get; }

    /// <summary>Provider identifier (<c>tool_use.id</c> / <c>tool_call_id</c>); empty
    /// for a host-dispatched call.</summary>
    internal string ToolCallId { get; }

    /// <summary>
    /// The structured input as the model sent it, or null.
    /// </summary>
    internal JsonNode? RawInput { get; }

    /// <summary>The decoded input the executor will receive.</summary>
    internal IReadOnlyDictionary<string, object?>? Input { get; private set; }

    /// <summary>The serialized form of <see cref="Input"/>, or an empty JSON object.</summary>
    internal string InputJson { get; private set; }

    /// <summary>
    /// The executor's result JSON once the call has been dispatched.
    /// </summary>
    internal string? Result { get; private set; }

    /// <summary><see cref="Result"/>, or an empty JSON object when the call never produced one.</summary>
    internal string ResultOrEmpty => Result ?? "{}";

    /// <summary>
    /// An empty string counts as a result; only null does not.
    /// </summary>
    internal bool HasResult => Result != null;

    /// <summary>
    /// The call passed through <see cref="TurnMutationGate"/> and was cleared.
    /// </summary>
    internal bool AuthorityCleared { get; private set; }

    /// <summary>
    /// Marks that <see cref="TurnMutationGate"/> cleared this call.
    /// </summary>
    internal void NoteAuthorityCleared() => AuthorityCleared = true;

    /// <summary>
    /// Asserts the call carries the gate's adjudication before its executor runs.
    /// </summary>
    internal void RequireAuthorityCleared()
    {
        if (AuthorityCleared)
        {
            return;
        }

        // Throwing rather than returning false keeps any dispatch path that skipped the gate from
        // reaching the executor at all.
        throw new InvalidOperationException(
            $"{Name} reached the executor without TurnMutationGate adjudicating it. "
            + "Mutation authority is carried by the turn's mode, and a dispatch path "
            + "that executes a call the gate never saw can run a model change on a "
            + "read-only turn.");
    }

    /// <summary>The call was refused by the plan-commit check.</summary>
    internal bool PlanCommitRejected { get; private set; }

    internal void MarkPlanCommitRejected() => PlanCommitRejected = true;

    internal bool ToolActuallyRan { get; private set; }

    /// <summary>
    /// Passing false clears the flag, so a caller can undo an earlier mark.
    /// </summary>
    internal void MarkRan(bool ran = true) => ToolActuallyRan = ran;

    /// <summary>
    /// Set once the call is abandoned; span stamps arriving afterwards are ignored.
    /// </summary>
    private volatile bool _abandoned;

    internal bool Abandoned => _abandoned;

    private long _spanStartMs;

    private long _spanEndMs;

    internal long SpanStartMs => Interlocked.Read(ref _spanStartMs);

    internal long SpanEndMs => Interlocked.Read(ref _spanEndMs);

    /// <summary>
    /// Rebind the structured view the executor will decode and its serialized text.
    /// </summary>
    internal void BindInput(IReadOnlyDictionary<string, object?>? input)
    {
        Input = input;
        InputJson = input != null
            ? JsonSerializer.Serialize(input)
            : EmptyJsonObject;
    }

    /// <summary>
    /// Sets one field of the input, keeping every other field as it was. Keys are
    /// matched without regard to case.
    /// </summary>
    internal void FillOmittedField(string field, string value)
    {
        // The copy is case-insensitive, so input keys differing only in case collapse into one
        // entry, and the later key's value wins.
        Dictionary<string, object?> filled = new(StringComparer.OrdinalIgnoreCase);
        if (Input != null)
        {
            foreach (KeyValuePair<string, object?> kv in Input)
            {
                filled[kv.Key] = kv.Value;
            }
        }
        // Assigning by indexer overwrites a field the model already sent, under any casing,
        // instead of adding a duplicate.
        filled[field] = value;
        BindInput(filled);
    }

    internal void SetResult(string? resultJson) => Result = resultJson;

    /// <summary>Stores the result together with the settlement the host decided.</summary>
    internal void Settle(string? resultJson, ToolCallStage stage, ToolFailure? failure)
    {
        Result = resultJson;
        // Once a host settlement is stored, Settlement ignores whatever the result JSON itself
        // says.
        HostSettlement = new ToolCallSettlement(stage, failure);
    }

    /// <summary>Replaces the result with a transformed one, when there is a result.</summary>
    internal void Rewrite(Func<string, string> transform)
    {
        string? current = Result;
        if (current != null)
        {
            // A call with no result is left without one; the transform never sees null.
            Result = transform(current);
        }
    }

    internal string? HostCapturedView { get; private set; }

    /// <summary>
    /// The result the host wants the model to be handed back verbatim.
    /// </summary>
    internal void AttachHostView(string? capture) => HostCapturedView = capture;

    /// <summary>Marks the call abandoned; later span stamps are ignored.</summary>
    internal void Abandon() => _abandoned = true;

    internal DiscardedToolOutcome? DiscardedOutcome { get; private set; }

    /// <summary>
    /// Records an outcome that replaces the body discovered after dispatch.
    /// </summary>
    internal void NoteDiscarded(DiscardedToolOutcome outcome) => DiscardedOutcome = outcome;

    internal ToolCallSettlement? HostSettlement { get; private set; }

    /// <summary>The host's settlement when one was set; otherwise the one read from the result.</summary>
    internal ToolCallSettlement Settlement(string resultJson)
        => HostSettlement ?? ToolCallOutcome.Of(resultJson);

    /// <summary>Stamps start and end of the span with the same instant.</summary>
    internal void StampInstant()
    {
        // Both ends take one reading, so the span length is exactly zero rather than two clock
        // reads apart.
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        _ = Interlocked.Exchange(ref _spanStartMs, now);
        _ = Interlocked.Exchange(ref _spanEndMs, now);
    }

    internal void NoteSpanStart()
    {
        // Abandoned calls keep whatever span they had; a late start or end stamp cannot stretch
        // it.
        if (_abandoned) return;
        _ = Interlocked.Exchange(ref _spanStartMs,
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    internal void NoteSpanEnd()
    {
        if (_abandoned) return;
        _ = Interlocked.Exchange(ref _spanEndMs,
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    private bool _filed;

    private int? _planStepId;

    /// <summary>The plan step this call was filed under, or <c>null</c> when it
    /// never was.</summary>
    internal int? PlanStepId
    {
        get { lock (_filingGate) { return _planStepId; } }
    }

    /// <summary>Files the call under a plan step; only the first filing counts.</summary>
    internal int? FileUnder(Func<int?> planStep)
    {
        lock (_filingGate)
        {
            // The delegate runs only on the first filing and inside the lock, so later callers get
            // the first step even if theirs would differ.
            if (!_filed) { _planStepId = planStep(); _filed = true; }
            return _planStepId;
        }
    }

    private bool _outcomeAnnounced;

    /// <summary>Takes the outcome latch. False when an earlier writer already
    /// announced the outcome.</summary>
    internal bool TryClaimOutcome()
    {
        lock (_outcomeGate)
        {
            // Only the first caller gets true; every later caller, on any thread, is told the
            // outcome is already announced.
            if (_outcomeAnnounced) return false;
            _outcomeAnnounced = true;
            return true;
        }
    }

    /// <summary>True for an <c>update_plan</c> call that only reports progress.</summary>
    internal bool IsProgressOnlyPlanUpdate(bool planAlreadyCommitted)
        => string.Equals(Name, "update_plan", StringComparison.OrdinalIgnoreCase)
            && (planAlreadyCommitted || UpdatePlanTool.IsProgressOnlyUpdate(Input));

    /// <summary>Guards the outcome latch.</summary>
    private readonly object _outcomeGate = new();

    /// <summary>Guards first-write-wins filing, kept separate from
    /// <see cref="_outcomeGate"/>.</summary>
    private readonly object _filingGate = new();
}
