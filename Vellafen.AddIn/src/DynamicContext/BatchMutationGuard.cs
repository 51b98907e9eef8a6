using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Withholds the model mutations of a tool-use batch that depend on a failed one.
///
/// The agent asks for several actions in a single reply and the host runs them in order.
/// When one of them fails the rest were already written down and would run anyway, cutting
/// holes the agent then had to chase one detection report at a time.
///
/// This withholds only what cannot stand on its own. Every delete, replace and
/// remove-subtree call names an entity that already exists: by id, by name, or by a
/// selection the host has made since the last one it ran. Names in the agent's own words
/// are the suspect kind, since a target it invented by analogy is the very entity it is
/// about to take apart. A failure withholds the call that merely states what the model
/// should become, the save that would write it down and any call naming that entity.
/// </summary>
public sealed class BatchMutationGuard
{
    /// <summary>
    /// The only statement of the withholding rule that may differ between the extractor
    /// prompt and the profile slot's, so exactly that much of the dynamic-context prefix
    /// can still be shared.
    /// </summary>
    public const string Rule =
        "a failed or refused mutation skips each later call that names what it produced, and "
        + "each later call on its document that names no existing entity of its own by id, by "
        + "name, or by a selection made after it in this batch (selectors, saves, properties)";

    private readonly List<Failure> _failures = new();
    private readonly List<string> _producedNames = new();

    // Ids and names a later call may name and still run against a failure:
    // the host's own selection afterwards. It is emptied again by anything other than a
    // successful selection, since that is what invalidates it.
    private readonly List<string> _liveSelection = new();

    // The fields that ship a feature, a sketch, a plane or an entity name in, in the
    // words of the tool that introduced it.
    private static readonly string[] ProducedNameFields =
    [
        "featureName",
        "sketchName",
        "name",
        "pid",
    ];

    /// <summary>
    /// Whether a mutation in this batch has failed.
    /// </summary>
    public bool Tripped => _failures.Count > 0;

    // The document each call saw, so a failure of one document never withholds a mutation
    // landing on another.
    internal BatchDocumentVisits Visits { get; } = new();

    /// <summary>
    /// Records a mutation-class tool's outcome.
    ///
    /// A call fails when the host could not carry it out, and also when it answered but the
    /// call did not land: SolidWorks turned the request away, or its own readback contradicts
    /// what the call returned. Either way the change is not in the model, so a call that
    /// depends on it is withheld just the same.
    /// </summary>
    public void Observe(string toolName, string resultJson, string? inputJson = null)
    {
        // The document this call settled on, whatever the call did, so the call that lost the
        // document and the call that re-opened it are never taken for the same document.
        Visits.Note(toolName, resultJson);

        // Only a call that prepares or performs a mutation is recorded here. What a selection
        // left selected is what a later call may name and still run.
        if (!PreparesOrPerformsAMutation(toolName))
        {
            // Returning here, before NoteSelection, means a read-only call in between leaves the
            // live selection as it was; only a mutation or another selection replaces or clears
            // it.
            return;
        }

        var read = ToolResultJson.TryReadSuccess(resultJson, out var succeeded, out _);
        // The non-short-circuit & yields false whenever the result could not be read, so an
        // unreadable result clears the live selection just as a failed selection does.
        NoteSelection(toolName, read & succeeded, resultJson, inputJson);

        // A request the host turned away and a contradicted readback are both calls that did
        // not land, and each depends on whether a call produced what it names just the same.
        if (!read || AccountOfWhatDidNotLand(toolName, resultJson, succeeded) is not { } account)
        {
            return;
        }

        // The failure keeps the visit that was current when it was observed, so
        // FailureInTheCurrentDocument can tell later whether that document is still the one in
        // use.
        _failures.Add(new Failure(toolName, account, Visits.Current));
        // Names are taken from both the result and the input. A failed call may echo nothing back,
        // yet a later call can still name what it was asked to produce. Duplicates are harmless,
        // since RepeatsAProducedName stops at the first match.
        _producedNames.AddRange(ReadProducedNames(resultJson));
        _producedNames.AddRange(ReadProducedNames(inputJson));
    }

    /// <summary>
    /// What did not land earlier in the batch, in words to send with a withheld call, or null
    /// when the call landed.
    /// </summary>
    private static string? AccountOfWhatDidNotLand(string toolName, string resultJson, bool success)
    {
        if (!success)
        {
            // FailedCallMessage falls back to pointing at the call's own result when there is no
            // userFacingMessage, so this account always has text after the colon.
            return $"{toolName} did not land earlier in this batch. The refusal: {FailedCallMessage(toolName, resultJson)}";
        }

        // A call that reported success is still treated as a failure when its receipt is
        // contradicted. Null is returned only when no contradicted receipt is found.
        return ToolCallReceipt.ContradictedReceiptOf(resultJson) is not { } receipt
            ? null
            : $"{toolName} landed earlier in this batch, but the host's readback contradicts it: {WhatContradictsIt(receipt)}";
    }

    // The host's own account of the part of the readback that the call's reported outcome
    // disagrees with, so the agent is shown what is in the model rather than a bare refusal.
    private static string WhatContradictsIt(MutationReceipt receipt)
    {
        // Only the parts the call actually contradicts: the receipt also carries evidence
        // that agrees with it, which has nothing to tell the agent about a change that is
        // not in the model.
        var contradiction = receipt.Verification.Evidence
            .Where(evidence => evidence.ContradictsExpected)
            .Select(evidence => evidence.Summary?.Trim())
            .Where(summary => summary is { Length: > 0 })
            .ToList();

        // When no contradicting evidence carries a non-blank summary, the overall verification
        // summary stands in, so the account is never just the prefix.
        return contradiction.Count > 0
            ? string.Join(" ", contradiction!)
            : receipt.Verification.Summary;
    }

    // The failure a new change-making call would be withheld for: one that landed earlier in
    // the document the batch is working in now. A failure from a document that has since been
    // closed describes a project the batch has left, and holding a fresh open back behind it
    // is what the per-document distinction exists to stop.
    private Failure? FailureInTheCurrentDocument =>
        _failures.Find(failure => Visits.IsTheCurrentDocument(failure.Visit));

    /// <summary>
    /// Deferred iterator: the JSON is parsed only when AddRange enumerates it. Malformed JSON, a
    /// non-object root and blank values yield nothing rather than throwing.
    /// </summary>
    private static IEnumerable<string> ReadProducedNames(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            yield break;
        }

        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(json);
        }
        catch (JsonException)
        {
            yield break;
        }

        using (doc)
        {
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                yield break;
            }

            foreach (var fieldName in ProducedNameFields)
            {
                if (!doc.RootElement.TryGetProperty(fieldName, out var v) ||
                    v.ValueKind != JsonValueKind.String)
                {
                    continue;
                }

                var s = v.GetString();
                if (!string.IsNullOrWhiteSpace(s))
                {
                    // Trimmed so a name padded with whitespace still compares equal to the same
                    // name given elsewhere.
                    yield return s.Trim();
                }
            }
        }
    }

    /// <summary>
    /// Whether this call must be withheld because an earlier one failed.
    /// Call-time only; inert until a failure has been observed.
    /// </summary>
    public bool ShouldSkip(string toolName, string? inputJson = null) =>
        Tripped &&
        ChangesTheDocument(toolName, inputJson) &&
        AgentToolRegistry.RequiresMutationAuthorization(toolName) &&
        DependsOnAFailure(toolName, inputJson);

    /// <summary>
    /// A macro is counted as changing the document whatever its contents, since the input is not
    /// inspected for it.
    /// </summary>
    private static bool ChangesTheDocument(string toolName, string? inputJson) =>
        AgentToolRegistry.IsModelMutating(toolName) ||
        string.Equals(toolName, "emit_solidworks_macro", StringComparison.OrdinalIgnoreCase) ||
        SavesTheDocumentItCloses(toolName, inputJson);

    // A close changes the document only when it saves first.
    private static bool SavesTheDocumentItCloses(string toolName, string? inputJson) =>
        string.Equals(toolName, "close_document", StringComparison.OrdinalIgnoreCase) &&
        CloseDocumentInput.SavesFirst(InputOf(inputJson));

    private static IReadOnlyDictionary<string, object?>? InputOf(string? inputJson)
    {
        if (string.IsNullOrWhiteSpace(inputJson))
        {
            return null;
        }

        try
        {
            // Only JsonException is caught; an input that parses but is not an object is left to
            // ToolInputReader to interpret.
            return ToolInputReader.FromWireDocument(JsonNode.Parse(inputJson));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // A call that mutates the model, or one that selects without changing it.
    private static bool PreparesOrPerformsAMutation(string toolName) =>
        AgentToolRegistry.RequiresMutationAuthorization(toolName) ||
        AgentToolRegistry.SelectsWithoutChangingTheModel(toolName);

    // Only a successful selection leaves something a later call may name; any other call,
    // and a cleared selection, leaves nothing selected.
    private void NoteSelection(string toolName, bool succeeded, string resultJson, string? inputJson)
    {
        if (!AgentToolRegistry.SelectsWithoutChangingTheModel(toolName) ||
            !succeeded ||
            string.Equals(toolName, "clear_selection", StringComparison.OrdinalIgnoreCase))
        {
            // Clearing on clear_selection, a failed selection or any mutation means the live
            // selection only ever holds what the most recent run of successful selections left.
            _liveSelection.Clear();
            return;
        }

        // Successive successful selections accumulate rather than replace, since nothing clears
        // the list between them.
        _liveSelection.AddRange(ReadProducedNames(resultJson));
        _liveSelection.AddRange(ReadProducedNames(inputJson));
    }

    private bool DependsOnAFailure(string toolName, string? inputJson)
    {
        // A call still naming what an earlier one produced stands on something that did not
        // land whatever that call turned out to be, and on a document the host closed in
        // between besides. So this is withheld even after a reopen, which the reference
        // rule below alone would let run.
        if (RepeatsAProducedName(StringValues(inputJson, _ => true)))
        {
            return true;
        }

        // The failures that still matter are the ones recorded in the document this call
        // settled on.
        if (FailureInTheCurrentDocument is null)
        {
            return false;
        }

        var named = NamedIdentities(toolName, inputJson);

        // Naming the entity outright grounds the call.
        if (named.Count > 0)
        {
            return false;
        }

        // A selection tool's only target is the selection, so whether it grounds the call
        // turns on what the host has left selected rather than on what it named.
        if (!TakesItsTargetFromTheSelection(toolName))
        {
            return true;
        }

        // An empty selection grounds nothing, and a selection whose ids or names match a produced
        // name stands on the failure all the same. Either way the call is withheld.
        return _liveSelection.Count == 0 || RepeatsAProducedName(_liveSelection);
    }

    private bool RepeatsAProducedName(List<string> values)
    {
        foreach (var value in values)
        {
            foreach (var produced in _producedNames)
            {
                if (FeatureNameNormalizer.SameFeature(value, produced))
                {
                    return true;
                }
            }
        }

        return false;
    }

    // Whether the tool addresses the model's current selection by default, and names a target
    // of its own only when one is asked for. The host's own account of a tool is its
    // dispatch contract: one that declares nothing of the sort acts on a selection that is
    // never there, so such a tool names nothing it would need one of.
    private static bool TakesItsTargetFromTheSelection(string toolName)
    {
        var contract = AgentToolRegistry.Find(toolName)?.Contract;
        // A tool missing from the registry or without a contract is treated as never taking its
        // target from the selection, so with nothing named it is withheld outright.
        return contract is not null &&
            (contract.RequiresSelection
                || contract.SelectionRequirement is not null
                || contract.EntityIdentityFields.Count > 0
                || contract.EntityInputAliases.Count > 0);
    }

    private static List<string> NamedIdentities(string toolName, string? inputJson)
    {
        var declared = AgentToolRegistry.Find(toolName)?.Contract?.EntityIdentityFields;
        // A tool whose contract declares no identity fields can never be grounded by what it
        // names. It runs against a failure only through the selection path, or not at all.
        return declared is null or { Count: 0 }
            ? new List<string>()
            : StringValues(inputJson, field => Contains(declared, field));
    }

    // Whether a field is one of a tool's own identity fields, case-insensitively.
    private static bool Contains(IReadOnlyCollection<string> fields, string field)
    {
        foreach (var declared in fields)
        {
            if (string.Equals(declared, field, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    // Every string inside the fields the predicate selects, however deeply a value there
    // is nested: an array is one reference per element, not one string in all.
    private static List<string> StringValues(string? inputJson, Func<string, bool> underField)
    {
        var values = new List<string>();
        if (string.IsNullOrWhiteSpace(inputJson))
        {
            return values;
        }

        try
        {
            using var doc = JsonDocument.Parse(inputJson);
            if (doc.RootElement.ValueKind is not JsonValueKind.Object)
            {
                return values;
            }

            foreach (var field in doc.RootElement.EnumerateObject())
            {
                if (underField(field.Name))
                {
                    CollectStrings(field.Value, values);
                }
            }
        }
        catch (JsonException)
        {
            // Not JSON to read a reference out of.
        }

        return values;
    }

    private static void CollectStrings(JsonElement value, List<string> into)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.String:
                // Empty strings are dropped here, but whitespace is kept untrimmed; the match
                // relies on FeatureNameNormalizer.SameFeature for how such values compare.
                if (value.GetString() is { Length: > 0 } text)
                {
                    into.Add(text);
                }

                break;

            case JsonValueKind.Array:
                foreach (var element in value.EnumerateArray())
                {
                    CollectStrings(element, into);
                }

                break;

            case JsonValueKind.Object:
                foreach (var property in value.EnumerateObject())
                {
                    CollectStrings(property.Value, into);
                }

                break;
        }
    }

    /// <summary>
    /// A tool error naming the failure this call is withheld for. A single-object reply
    /// with the shape every other tool error already takes.
    /// </summary>
    public string SkipResult(string toolName)
    {
        // A call can be withheld only for repeating a produced name while the current document
        // holds no failure of its own, for example after a reopen. The first failure recorded is
        // then the one named. ShouldSkip returns true only once Tripped is set, so _failures is
        // not empty when a skipped call reaches this.
        var failure = FailureInTheCurrentDocument ?? _failures[0];
        return JsonSerializer.Serialize(new
        {
            success = false,
            reason = "skipped",
            message =
                $"Not executed — {failure.Account} This call either names something it " +
                $"produced or names no entity of its own, so it depends on a change " +
                $"that is not in the model as it was asked for. Fix that and reissue " +
                $"{toolName}. Calls naming their own existing entities by id or name did run.",
        });
    }

    private static string FailedCallMessage(string toolName, string resultJson)
    {
        using var root = ToolResultJson.TryParseRootObject(resultJson);
        if (root is not null &&
            root.RootElement.TryGetProperty("userFacingMessage", out var message) &&
            message.ValueKind is JsonValueKind.String &&
            message.GetString() is { } text &&
            !string.IsNullOrWhiteSpace(text))
        {
            return text.Trim();
        }

        return $"see the {toolName} result in this batch.";
    }

    private sealed record Failure(string ToolName, string Account, int Visit);
}

/// <summary>
/// What a tool-use batch left behind, for telling a batch that did something apart from
/// one that did nothing.
/// </summary>
internal readonly record struct BatchOutcome(int TotalAttempted, int Succeeded, int Failed)
{
    /// <summary>
    /// Whether anything in the batch took effect.
    ///
    /// A batch that carried a change through and closed without saving held every one of
    /// those changes in a document nothing wrote down, so it still landed; only the write
    /// out of this session is missing.
    /// </summary>
    internal bool AnyItemLanded => Succeeded > 0;
}

/// <summary>
/// The host's own account of what a tool call left behind, read from its result.
/// </summary>
internal static class BatchOutcomeReader
{
    private const string PartialSuccessKey = "partialSuccess";
    private const string TotalAttemptedKey = "totalAttempted";
    private const string SucceededKey = "succeeded";
    private const string FailedKey = "failed";

    /// <summary>
    /// What a call left behind, or null when it left the document in the state it was
    /// asked for.
    ///
    /// A call the host applied in full, or one that failed without touching the model,
    /// carries no count at all: the host only says how a batch landed when part of it
    /// did and part of it did not. So a plain failure reads as null here and the
    /// existing compensation path keeps its meaning. A partial success always names
    /// what landed, which is what makes a missing save explainable.
    /// </summary>
    internal static BatchOutcome? TryRead(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // A refused call carries its own count with everything in it failed, which is not
        // what a partial success is: a refusal changed nothing, so there is nothing for a
        // save to have been missing from.
        if (!root.TryGetProperty(PartialSuccessKey, out var partial) ||
            partial.ValueKind != JsonValueKind.True)
        {
            return null;
        }

        var succeeded = ReadCount(root, SucceededKey);
        // A partialSuccess flag with no positive succeeded count still reads as null, so
        // AnyItemLanded is always true for an outcome returned here.
        return succeeded <= 0
            ? null
            : new BatchOutcome(
                TotalAttempted: ReadCount(root, TotalAttemptedKey),
                Succeeded: succeeded,
                Failed: ReadCount(root, FailedKey));
    }

    /// <summary>
    /// Every item of one host batch call's answer, whether the batch landed or refused
    /// everything.
    ///
    /// <see cref="TryRead"/> answers only a batch that left something landed behind, which
    /// is the shape a save has to hand back. A conversation that has to find a batch item
    /// the agent left unsettled needs the other readings too, so this reads the count a
    /// host-written batch always carries rather than requiring the part that does not
    /// always appear. Null only when the result carries no count at all.
    /// </summary>
    internal static BatchOutcome? TryReadAttempted(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // Unlike TryRead, this ignores partialSuccess. A refusal carrying
        // {"totalAttempted":3,"succeeded":0,"failed":3} reads as (3, 0, 3) here but as null from
        // TryRead.
        var attempted = ReadCount(root, TotalAttemptedKey);
        return attempted <= 0
            ? null
            : new BatchOutcome(
                TotalAttempted: attempted,
                Succeeded: ReadCount(root, SucceededKey),
                Failed: ReadCount(root, FailedKey));
    }

    /// <summary>
    /// A missing field, a non-number, a fraction or a value outside Int32 all read as 0. A zero
    /// total or zero succeeded then makes TryReadAttempted and TryRead return null.
    /// </summary>
    private static int ReadCount(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.Number &&
        value.TryGetInt32(out var n)
            ? n
            : 0;
}

// Withholds the profile slot once the batch already has a sketch it will reach.
//
// The slot exists to supply a sketch a call arrived without, and runs after every opening
// in the batch, so it used to reach that far past any sketch an opening had made since.
// A feature the host meant to seed from an ordinary sketch was then built from a profile
// the agent never drew: whatever the slot last held, in whatever document it held it.
//
// So the hold that decides this call is the newest one recorded in the current
// document, and an opening that made a sketch there covers the profile the call names.
internal sealed class BatchProfileSlot
{
    // The document each held sketch belonged to, so a sketch left in a closed document
    // neither withholds the slot nor is handed to a call now working in another.
    private readonly BatchDocumentVisits _visits;

    private readonly List<Holding> _holdings = new();

    internal BatchProfileSlot(BatchDocumentVisits visits)
    {
        _visits = visits;
    }

    /// <summary>
    /// The sketch this call uses when it arrived without one, or null when it should not be
    /// handed one at all.
    /// </summary>
    internal string? Reach(ToolCallState call)
    {
        // A sketch a call authors wins over anything the batch already holds, including one an
        // earlier call in this batch supplied.
        if (BedrockToolAgentRunner.AuthorsASketch(call.Name))
        {
            // Emptying before the call runs means that if this opening fails, a later call is
            // handed nothing rather than a sketch from before it. NoteSettled records the new
            // sketch only when the opening landed.
            Empty();
            return null;
        }

        // A call that gave its profile is left alone, and one whose profile belongs to a
        // different operation is refused by the verifier regardless, so neither is handed a
        // hold.
        if (BedrockToolAgentRunner.SketchFieldLeftForTheHostToFill(call.Name, call.Input) is null)
        {
            // A null here means no sketch field is left for the host to fill. Returning before
            // Empty leaves the held sketch in place for a later call that arrives without one.
            return null;
        }

        // The newest hold in this document is handed over once; the slot is emptied so a
        // later call in the batch is not handed it again.
        var held = Held;
        // Handing the sketch over empties the slot, so two profile-less calls in a row do not both
        // receive the same sketch.
        Empty();
        return held;
    }

    /// <summary>
    /// Records a sketch an opening made, for a call arriving later in the batch.
    /// </summary>
    internal void NoteSettled(ToolCallState call)
    {
        // Only a sketch an opening actually made is recorded, while a call that could not open
        // one leaves the batch holding the one an earlier call established.
        if (!BedrockToolAgentRunner.AuthorsASketch(call.Name) || !ToolCallReceipt.Landed(call.Result))
        {
            return;
        }

        if (AgentRunOrchestrator.TryExtractResultFeatureName(call.ResultOrEmpty) is { Length: > 0 } sketch)
        {
            // The sketch is tied to the visit current when the call settled, so it is reachable
            // only while that document is current.
            _holdings.Add(new Holding(_visits.Current, sketch));
        }
    }

    /// <summary>
    /// Newest first within the current document: a later sketch in the same document replaces an
    /// earlier one. The newest holding may be a null marker from Empty, which withholds the slot.
    /// </summary>
    private string? Held => _holdings.FindLast(holding => _visits.IsTheCurrentDocument(holding.Visit))?.Sketch;

    /// <summary>
    /// Emptying appends a null holding rather than removing anything. FindLast then returns null in
    /// this document, while holdings recorded under other visits stay in the list and are still
    /// ignored unless their visit is current again.
    /// </summary>
    private void Empty() => _holdings.Add(new Holding(_visits.Current, null));

    private sealed record Holding(int Visit, string? Sketch);
}
