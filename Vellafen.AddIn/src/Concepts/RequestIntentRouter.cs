using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.Bedrock;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Core.Telemetry;
using Vellafen.AddIn.Utils;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Concepts;

/// <summary>
/// Tells what a request asks for by asking, rather than by matching words the way
/// <see cref="RequestIntent"/> does. One bounded read types the message: it carries the open task and
/// the open document, so a follow-up names its own situation through the pronoun the act is written
/// with, and a request phrased any way is read the way it is meant. See doc/design/request-intent.md.
/// </summary>
public sealed class RequestIntentRouter
{
    internal const string ReadToolName = "read_request_intent";

    // Inside the reading, the arguments are named for what they carry, not for the branch they select:
    // the turn READS a message, and ROUTES on what it read.
    private const string IntentField = "intent";
    private const string WorkField = "work";

    private const string Instructions = """
        Read the user's latest message to a CAD assistant working inside SolidWorks and call read_request_intent exactly once. The message may be in any language, full of typos, one word or a long specification.
        - open_brief: asks for a new object, part or assembly and names only what it is or must do, with at most a size or a detail — its pieces and shape are still the assistant's to design.
        - named_assembly_brief: asks for a new object and already names what it is made of — its parts, subassemblies or exact dimensions — so the design is given and only the building is left.
        - feature_edit: changes or adds a feature, dimension, material, mate or other property of the model that is open, or saves or exports it.
        - question: asks for an answer or an explanation, about the open task too, rather than for a change.
        - continuation (only when a task is open): tells the assistant to carry on, retry or steer the open task — naming the next piece of it to build, leaving a choice to it or picking a shown concept included. A message asking for a different object than the open task's is a new brief, even as a reply.
        - conversation: a greeting, thanks, complaint or remark that asks for nothing.
        Also record the work the message asks for, as work. A continuation asks for the open task's work; a reply that only acknowledges, reports or complains is answer.
        - answer: an answer, explanation, measurement, review, advice or remark — nothing is made or changed, even when the message is about the model or a drawing.
        - change_model: the 3D part or assembly is created, changed, repaired, saved or exported, including a model built from an attached picture, PDF or drawing.
        - drawing: a 2D engineering drawing of a part or assembly is created, changed or exported — its sheets, views, dimensions, notes or title block.
        - concept_images: rendered pictures or visual concepts of an idea rather than a CAD model.
        """;

    private static readonly RequestIntentKind[] Readings =
    [
        RequestIntentKind.OpenBrief,
        RequestIntentKind.NamedAssemblyBrief,
        RequestIntentKind.FeatureEdit,
        RequestIntentKind.Question,
        RequestIntentKind.Continuation,
        RequestIntentKind.Conversation,
    ];

    /// <summary>Each open-task state, as the reading is given it.</summary>
    private static readonly IReadOnlyDictionary<string, string> OpenTaskStates = new Dictionary<string, string>
    {
        [OpenTask.PlanInProgress] = "a build plan for it is in progress",
        [OpenBriefState.TokenOf(ConceptPhaseOutcome.Failed)] = "design concepts for it could not be generated",
        [OpenBriefState.TokenOf(ConceptPhaseOutcome.Dismissed)] = "the user dismissed the design concepts shown for it",
        [OpenBriefState.TokenOf(ConceptPhaseOutcome.Presented)] = "design concepts for it are on screen to pick from",
    };

    private readonly IModelTurnClient _client;
    private readonly string _modelId;

    public RequestIntentRouter(IModelTurnClient client, string modelId)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _modelId = string.IsNullOrWhiteSpace(modelId)
            ? throw new ArgumentException("The request read names the row it runs on.", nameof(modelId))
            : modelId;
    }

    /// <summary>
    /// The turn's reading of its own request: the one a host read already issued when its brief grading
    /// asked for it, else a fresh one. Begins its own turn without it, so a call that sends no grading
    /// terms still reads the way this turn does. A host that
    /// cannot word one leaves the host's word reading, so nothing here refuses the turn. See
    /// doc/design/request-intent.md.
    /// </summary>
    public static Task<RequestReading?> ReadTurnAsync(
        IModelTurnClient client,
        OpenTask? openTask,
        string? request,
        JObject? payload,
        RequestReading? readBefore,
        DocHandle? document,
        string documentType,
        CancellationToken ct)
    {
        // A reading already taken this turn, or one the host carried in the payload, wins over a
        // fresh model call, so one turn never pays for two reads.
        var reading = readBefore ?? HostReadingPayload.ReadingIn(payload);
        if (reading is not null) return Task.FromResult<RequestReading?>(reading);
        // A document handle without a type still passes through: documentType is taken as given,
        // and the handle contributes only its display name.
        var situation = new TurnSituation(openTask, document is null ? null : new OpenDocument(documentType, document.DisplayName));
        var router = new RequestIntentRouter(client, ModelCatalog.RequestReadModelId);
        return router.ReadAsync(request, situation, ct);
    }

    /// <summary>The model's reading of <paramref name="request"/>, or the host's word reading where it fails.</summary>
    /// <remarks>The artifact kind (edit / drawing / concepts) is deliberately NOT decided by this one call: a
    /// single classifier keeps collapsing one artifact kind, however the answer space is named, so it degrades
    /// to these host answers and the per-artifact host specialist decides. See doc/design/agent-routing.md.</remarks>
    public async Task<RequestReading> ReadAsync(string? request, TurnSituation situation, CancellationToken ct)
    {
        var openTask = situation.OpenTask;
        // A blank or whitespace-only message never reaches the model; with a task open it is read
        // as carrying that task on, otherwise as conversation.
        if (string.IsNullOrWhiteSpace(request))
        {
            return RequestReading.OfABlankRequest(openTask);
        }

        var answer = await BoundedModelRead
            .CallAsync(_client, _modelId, ReadFor(openTask), MessageFor(request, situation), ct)
            .ConfigureAwait(false);

        // A failed call still reports its elapsed time, so the fallback warning can say how long
        // the model was waited on.
        if (answer.Failure is not null)
        {
            return Degraded(request, openTask, answer.Failure, answer.ElapsedMs);
        }

        // A well-formed answer can still be unusable, for instance naming continuation when no
        // task is open; that is treated like a failed call rather than trusted.
        var reading = ReadingIn(answer.ArgumentsJson, openTask);
        if (reading is null)
        {
            return Degraded(request, openTask, "no reading the situation allows", answer.ElapsedMs);
        }

        Logger.Info($"[RequestIntent] read = {RequestIntent.Token(reading.Intent)}, work = {reading.WorkToken} ({answer.ElapsedMs} ms, model={_modelId}, openTask={openTask?.State ?? "none"}).");
        return reading;
    }

    /// <summary>
    /// The host's word reading, loudly: the reading is words' last stand, so a fallback every turn is
    /// the signal the model read has stopped being the one the turn runs on. See
    /// doc/design/agent-routing.md.
    /// </summary>
    private RequestReading Degraded(string? request, OpenTask? openTask, string why, long elapsedMs)
    {
        // The fallback reading never throws for a missing task: the word classifier is only told
        // whether a task is open, so continuation stays possible only then.
        var reading = RequestReading.Degraded(request, openTask);
        Logger.Warn(
            $"[RequestIntent] DEGRADED: the model read failed after {elapsedMs} ms ({why}); the turn runs " +
            $"on the host's word reading '{RequestIntent.Token(reading.Intent)}', which opens no concept " +
            "phase and leaves the brief's form to the loop.");
        // Emitted on every fallback so that a run of degraded turns shows up in telemetry, not
        // just in the log.
        VellafenTelemetry.Emit("agent_guard", TelemetryLevel.Warn, "request read fell back to the word reading", new
        {
            Event = "request_intent_fallback",
            Intent = RequestIntent.Token(reading.Intent),
            Model = _modelId,
            ElapsedMs = elapsedMs,
            Failure = why,
        });
        return reading;
    }

    /// <summary>
    /// The schema is rebuilt per call because the allowed intent tokens depend on whether a task is
    /// open; the work enum is always the full set of RequestedWork values.
    /// </summary>
    private static BoundedRead ReadFor(OpenTask? openTask) => new(
        ReadToolName,
        "Record how the latest message reads.",
        Instructions,
        new
        {
            type = "object",
            properties = new Dictionary<string, object?>
            {
                [IntentField] = new { type = "string", @enum = ReadingsFor(openTask).Select(RequestIntent.Token).ToArray() },
                [WorkField] = new { type = "string", @enum = Enum.GetValues<RequestedWork>().Select(RequestedWorks.Token).ToArray() },
            },
            required = new[] { IntentField, WorkField },
        });

    /// <summary>What the reading may answer: the open task's state decides which replies it can be.</summary>
    internal static IEnumerable<RequestIntentKind> ReadingsFor(OpenTask? openTask) =>
        openTask is not null ? Readings : Readings.Where(kind => kind != RequestIntentKind.Continuation);

    /// <summary>
    /// Both the task goal and the message are trimmed; the open-task line reads "Open task (a build
    /// plan for it is in progress): &lt;goal&gt;" when one is open.
    /// </summary>
    internal static string MessageFor(string request, TurnSituation situation)
    {
        return $"""
        Open document: {(situation.Document is { } document ? document.ToString() : "none")}
        Open task{(situation.OpenTask is { } task ? $" ({OpenTaskStates[task.State]}): {task.Goal.Trim()}" : ": none")}

        Latest message:
        {request.Trim()}
        """;
    }

    /// <summary>
    /// Any missing field or non-string value yields null, which the callers treat as no reading.
    /// </summary>
    private static string? Token(JsonElement arguments, string field) =>
        arguments.TryGetProperty(field, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Returns null on absent, unparsable or out-of-range arguments; ReadAsync turns every null
    /// into the word fallback.
    /// </summary>
    private static RequestReading? ReadingIn(string? argumentsJson, OpenTask? openTask)
    {
        if (argumentsJson is null) return null;
        try
        {
            using var document = JsonDocument.Parse(argumentsJson);
            // The intent must parse and also be one this situation allows; the schema enum alone
            // is not relied on to keep continuation out when no task is open.
            if (Token(document.RootElement, IntentField) is not { } token
                || !RequestIntent.TryParseToken(token, out var kind)
                || !ReadingsFor(openTask).Contains(kind))
            {
                return null;
            }

            // A missing or unrecognised work token discards the whole reading instead of keeping
            // the intent with no work.
            return RequestedWorks.TryParseToken(Token(document.RootElement, WorkField), out var work)
                ? RequestReading.OfTheModel(kind, openTask, work)
                : null;
        }
        catch (JsonException ex)
        {
            // Only JSON parse failures are caught here; other exceptions propagate to the caller.
            Logger.Warn($"[RequestIntent] the read returned unreadable arguments: {ex.Message}");
            return null;
        }
    }
}

/// <summary>The open task as a turn sees it: what it set out to do, and where it stands.</summary>
/// <remarks>
/// <see cref="State"/> takes the tokens a turn reads: "plan_in_progress", or a concept
/// phase's <see cref="ConceptPhaseOutcome"/> (presented, failed or dismissed). The host builds it
/// from live state — the DPM's task when a plan runs, the shelved brief when none does — so a
/// worker's single turn reads the same shape. See doc/design/request-intent.md.
/// </remarks>
public sealed record OpenTask(string Goal, string State)
{
    /// <summary>
    /// The one state token that does not come from a concept phase outcome.
    /// </summary>
    public const string PlanInProgress = "plan_in_progress";
}

/// <summary>What the refreshed document is, as the turn sees it: a type and a name.</summary>
/// <remarks>
/// The decision space is three labels — part, assembly, drawing — so those are the kinds that come out
/// of the session ("Part", "Assembly", "Drawing", and "None" for none open, whose <see cref="Name"/> is
/// blank); a host that names a bare ProgID further down maps it to one of them there. See
/// doc/design/request-intent.md.
/// </remarks>
public sealed record OpenDocument(string Type, string Name)
{
    /// <summary>"Part 'Bracket'", or the bare type when the document carries no name.</summary>
    public override string ToString() => string.IsNullOrWhiteSpace(Name) ? Type : $"{Type} '{Name}'";
}

/// <summary>The situation a request is read against: the task the previous turn left behind, and the open document's kind.</summary>
public sealed record TurnSituation(OpenTask? OpenTask, OpenDocument? Document);

/// <summary>What a turn decides the request asks for, and how that became known.</summary>
/// <remarks>
/// The reading needs one read per turn, before either half of the fan-out runs. The host's word reading
/// is a degraded reading for the same reason keyword routing was: it is the turn's last stand when the
/// model read fails, never its first resort. See doc/design/request-intent.md.
/// </remarks>
public sealed record RequestReading(RequestIntentKind Intent, RequestReadingSource Source)
{
    /// <summary>False only when the reading is the host's last-stand word reading rather than the model's or the host's. <see cref="Object"/> and <see cref="Work"/> carry what being UNSETTLED leaves undecided: they are the model's words for that one reading, and degrade with it.</summary>
    public bool Settled => Source is not RequestReadingSource.LexicalFallback;

    /// <summary>The object the model read the request to build, and the identity that grades it.</summary>
    public ObjectToBuild Object { get; init; } = ObjectToBuild.Unstated;

    /// <summary>
    /// The work the model read the request to ask for, or null where the reading named none.
    /// See doc/design/request-intent.md.
    /// </summary>
    public RequestedWork? Work { get; init; }

    /// <summary>A continuation names an open task, so its producer passes the one it was asked about.</summary>
    public static RequestReading OfTheModel(
        RequestIntentKind intent, OpenTask? openTask, RequestedWork? work = null)
    {
        // Guards the invariant that a model-sourced continuation always has a task it continues;
        // ReadingIn filters such replies out before reaching here.
        if (intent == RequestIntentKind.Continuation && openTask is null)
        {
            // A reply with nothing open to steer is never the model's reading.
            throw new ArgumentException("A reply continues only a task that is open.", nameof(intent));
        }

        // Object is left at Unstated here; only Work is set from the model's answer.
        return new RequestReading(intent, RequestReadingSource.Model) { Work = work };
    }

    /// <summary>
    /// The model was not asked, so the host holds the reading: a turn no request led, or one whose
    /// circumstances the host already decided. See doc/design/request-intent.md.
    /// </summary>
    public static RequestReading OfTheHost(RequestIntentKind intent) =>
        new(intent, RequestReadingSource.Host);

    /// <summary>A phase handover: the design is already determined, so the reading stands
    /// without asking, and a labelled artifact read would collapse back to building. See doc/design/agent-routing.md.</summary>
    public static RequestReading OfAGivenDesign => OfTheHost(RequestIntentKind.NamedAssemblyBrief);

    /// <summary>
    /// The host's word reading, for the one case the model's call has no answer: it failed, and the
    /// turn cannot wait on a reasoning model. <see cref="RequestIntent.Classify"/> reads this request
    /// by words alone. See doc/design/request-intent.md.
    /// </summary>
    internal static RequestReading Degraded(string? request, OpenTask? openTask) =>
        new(RequestIntent.Classify(request, openTask is not null), RequestReadingSource.LexicalFallback);

    /// <summary>An absent request names no reading: there is nothing to read, so there is nothing to ask.</summary>
    public static RequestReading OfABlankRequest(OpenTask? openTask) =>
        OfTheHost(openTask is null ? RequestIntentKind.Conversation : RequestIntentKind.Continuation);

    /// <summary>The work's token as the turn reports it, or "unread" where the reading named no work.</summary>
    public string WorkToken => Work is { } work ? RequestedWorks.Token(work) : "unread";

    /// <summary>What settled the reading, as a turn reports it: the model's touch, the host's, or the word fallback's.</summary>
    public string SourceToken => Source switch
    {
        RequestReadingSource.Model => "model",
        RequestReadingSource.Host => "host",
        _ => "lexical_fallback",
    };
}
