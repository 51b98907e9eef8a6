/*
 * Turns a user's latest message into an ObjectToBuild record by having a model call a single
 * bounded tool, read_object_to_build. ReadAsync frames the message with the open task, sends it,
 * and parses the returned tool arguments one field at a time. When the call fails or its arguments
 * cannot be parsed, it falls back to the host's word reading of the same message and logs and
 * emits telemetry about that fallback. The file also maps an open brief's concept-phase outcome,
 * and each kind of requested work, to string tokens.
 */
using System.Text.Json;
using Vellafen.AddIn.Core.Bedrock;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Core.Telemetry;
using Vellafen.AddIn.Utils;





namespace Vellafen.AddIn.Core.Concepts;





public sealed class ObjectToBuildReader
{
    internal const string ReadToolName = "read_object_to_build";
    private const string UnbuildableFormField = "unbuildable_form";
    private const string SculptedFormField = "sculpted_form";
    private const string SeparatePartsField = "separate_parts";
    private const string OnePartFileField = "one_part_file";
    private const string ParametricField = "parametric";
    private const string MassCeilingField = "mass_ceiling_kg";

    /// <summary>
    /// Both the instruction lines and the unbuildable_form enum are built from
    /// CapabilityBoundaries.UnbuildableForms(), so any form added there shows up in the prompt and
    /// in the allowed values together. The schema allows 0 for the counts, but ObjectIn treats only
    /// positive values as stated.
    /// </summary>
    private static readonly BoundedRead Read = new(
        "read_object_to_build",
        "Record the facts about the object the turn asks to have built.",
        "Read the user's latest message to a CAD assistant working inside SolidWorks and call read_object_to_build " +
        "exactly once. The message may be in any language, full of typos, one word or a long specification. " +
        "The object is the one the latest message asks to have built, or the open task's object when the message " +
        "continues it. Record each fact below that holds for that object and leave out every one that does not; " +
        "a message that asks for nothing to be built records none of them.\n" +
        string.Concat(CapabilityBoundaries.UnbuildableForms()
            .Select(form => $"- {UnbuildableFormField}: {form.Token} when it {form.AskedFor}.\n")) +
        "- sculpted_form: true when its form is organic, sculpted, streamlined or doubly curved (a creature, " +
        "a figurine, a vehicle body, a hull, a bottle), not a prismatic engineering part.\n" +
        "- separate_parts: how many separate parts, bodies or components it must be made of, counting what its " +
        "structure names (the legs of a quadruped, the lid of a hinged box).\n" +
        "- one_part_file: true when those parts must be bodies of ONE part file rather than separate part files.\n" +
        "- parametric: true when it must stay adjustable, parametric or configurable.\n" +
        "- mass_ceiling_kg: the most it may weigh, in kilograms, when a maximum is stated.",
        new
        {
            type = "object",
            properties = new Dictionary<string, object>
            {
                [UnbuildableFormField] = new
                {
                    type = "string",
                    @enum = CapabilityBoundaries.UnbuildableForms().Select(form => form.Token).ToArray(),
                },
                [SculptedFormField] = new { type = "boolean" },
                [SeparatePartsField] = new { type = "integer", minimum = 0 },
                [OnePartFileField] = new { type = "boolean" },
                [ParametricField] = new { type = "boolean" },
                [MassCeilingField] = new { type = "number", minimum = 0 },
            },
        });
    private readonly IModelTurnClient _client;
    private readonly string _modelId;






    public ObjectToBuildReader(IModelTurnClient client, string modelId)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        // A null, empty or whitespace model id is rejected here, so ReadAsync never sends a call
        // without a model.
        _modelId = string.IsNullOrWhiteSpace(modelId)
            ? throw new ArgumentException("The object read names the row it runs on.", nameof(modelId))
            : modelId;
    }

    /// <summary>
    /// Reads with ModelCatalog.RequestReadModelId. Note that the argument order (openTask, request)
    /// differs from ReadAsync's (request, openTask).
    /// </summary>
    public static Task<ObjectToBuild> ReadTurnAsync(IModelTurnClient client, OpenTask openTask, string request, CancellationToken ct)
        => new ObjectToBuildReader(client, ModelCatalog.RequestReadModelId).ReadAsync(request, openTask, ct);













    public async Task<ObjectToBuild> ReadAsync(string request, OpenTask openTask, CancellationToken ct)
    {
        // A blank request skips the model call entirely, and no fallback is logged or emitted for
        // it.
        if (string.IsNullOrWhiteSpace(request))
            return ObjectToBuild.Unstated;

        // The open task goes into the TurnSituation so the model can treat a bare follow-up as
        // continuing that task's object.
        var answer = await BoundedModelRead.CallAsync(_client, _modelId, Read,
            RequestIntentRouter.MessageFor(request, new TurnSituation(openTask, null)), ct).ConfigureAwait(false);
        if (answer.Failure is null)
        {
            var read = ObjectIn(answer.ArgumentsJson);
            if (read is not null)
            {
                Logger.Info($"[ObjectToBuild] read = {read} ({answer.ElapsedMs} ms, model={_modelId}).");
                return read;
            }
        }
        // Two cases reach this line: the call itself failed, and its Failure text becomes the
        // reason; or the call succeeded but ObjectIn returned null, and the reason is "unreadable
        // arguments".
        return Degraded(request, answer.Failure ?? "unreadable arguments", answer.ElapsedMs);
    }



    /// <summary>
    /// The word reading from ConceptAcceptanceCriteria.ObjectNamedIn becomes the turn's result. Its
    /// fields are copied into the telemetry event, next to the model id, elapsed time and reason.
    /// </summary>
    private ObjectToBuild Degraded(string request, string why, long elapsedMs)
    {
        var word = ConceptAcceptanceCriteria.ObjectNamedIn(request);
        Logger.Warn($"[ObjectToBuild] DEGRADED: the model read failed after {elapsedMs} ms ({why}); the turn's " +
                    $"declines and acceptance criteria run on the host's word reading: {word}.");
        VellafenTelemetry.Emit("agent_guard", TelemetryLevel.Warn, "object read fell back to the word reading",
            new
            {
                event_name = "object_to_build_fallback",
                unbuildable_form = word.UnbuildableForm?.Token,
                sculpted = word.Sculpted,
                separate_parts = word.SeparateParts,
                one_part_file = word.OnePartFile,
                parametric = word.Parametric,
                mass_ceiling_kg = word.MassCeilingKg,
                model_id = _modelId,
                elapsed_ms = elapsedMs,
                reason = why,
            });
        return word;
    }







    /// <summary>
    /// Returns null for null input or JSON that fails to parse. Any parsed object gets a record: a
    /// missing or wrongly typed field takes its default (no form, false, 0 parts, no mass ceiling),
    /// so {} reads as an object with nothing stated.
    /// </summary>
    private static ObjectToBuild? ObjectIn(string? argumentsJson)
    {
        if (argumentsJson is null) return null;
        try
        {
            using var document = JsonDocument.Parse(argumentsJson);
            var arguments = document.RootElement;

            CapabilityBoundaries.UnbuildableForm? form = null;
            if (arguments.TryGetProperty(UnbuildableFormField, out var formElement) &&
                formElement.ValueKind == JsonValueKind.String)
            {
                form = CapabilityBoundaries.FormNamed(formElement.GetString());
            }

            // Only a JSON true sets a flag. The string "true", a false value or a missing field
            // all leave it false; the two boolean fields below follow the same rule.
            var sculpted = arguments.TryGetProperty(SculptedFormField, out var sculptedElement) &&
                           sculptedElement.ValueKind == JsonValueKind.True;

            var separateParts = 0;
            // The count is kept only when it is a positive integer that fits Int32. For example, 4
            // gives 4, while 2.5, 0 and -1 all give 0.
            if (arguments.TryGetProperty(SeparatePartsField, out var partsElement) &&
                partsElement.ValueKind == JsonValueKind.Number &&
                partsElement.TryGetInt32(out var parts) && parts > 0)
            {
                separateParts = parts;
            }

            var onePartFile = arguments.TryGetProperty(OnePartFileField, out var oneElement) &&
                              oneElement.ValueKind == JsonValueKind.True;

            var parametric = arguments.TryGetProperty(ParametricField, out var parametricElement) &&
                             parametricElement.ValueKind == JsonValueKind.True;

            double? massCeiling = null;
            // Zero or a negative number means no ceiling, so 12.5 gives 12.5 and 0 gives null.
            if (arguments.TryGetProperty(MassCeilingField, out var massElement) &&
                massElement.ValueKind == JsonValueKind.Number &&
                massElement.TryGetDouble(out var mass) && mass > 0)
            {
                massCeiling = mass;
            }

            return new ObjectToBuild(form, sculpted, separateParts, onePartFile, parametric, massCeiling);
        }
        catch (JsonException exception)
        {
            Logger.Warn($"[ObjectToBuild] the read returned unreadable arguments: {exception.Message}");
            return null;
        }
    }
}

/// <summary>
/// Carries an open brief together with how its concept phase ended. Any outcome other than
/// Presented or Failed reads as concepts_dismissed.
/// </summary>
public sealed record OpenBriefState(string Brief, ConceptPhaseOutcome ConceptPhase)
{
    public string Token => TokenOf(ConceptPhase);

    public static string TokenOf(ConceptPhaseOutcome outcome) => outcome switch
    {
        ConceptPhaseOutcome.Presented => "concepts_presented",
        ConceptPhaseOutcome.Failed => "concepts_failed",
        _ => "concepts_dismissed",
    };
}






public static class RequestedWorks
{
    public static string Token(RequestedWork work) => work switch
    {
        RequestedWork.ModelChange => "change_model",
        RequestedWork.Drawing => "drawing",
        RequestedWork.ConceptImages => "concept_images",
        _ => "answer",
    };

    /// <summary>
    /// Trims the token and compares it case-insensitively against Token of each enum value in turn,
    /// so " Drawing " parses to Drawing. Null or unmatched input returns false with Answer.
    /// </summary>
    public static bool TryParseToken(string? token, out RequestedWork work)
    {
        foreach (var candidate in Enum.GetValues<RequestedWork>())
        {
            if (string.Equals(Token(candidate), token?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                work = candidate;
                return true;
            }
        }
        work = RequestedWork.Answer;
        return false;
    }
}
