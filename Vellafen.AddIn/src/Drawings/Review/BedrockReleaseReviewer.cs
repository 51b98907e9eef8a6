/*
 * Asks the hosted model for a release review of one drawing sheet and reads the answer back.
 * ReviewAsync builds a single user turn through RequestFor, made of labelled text sections
 * followed by each usable sheet image after its label. It offers only the report_release_review
 * tool through Tools and forces the model to call it. It then reads the first matching tool call's
 * JSON arguments as a ReviewReport. Every outcome except the caller's own cancellation comes back
 * as a ReviewerAnswer, holding either the report or a short failure reason.
 */
using System.Text;
using System.Text.Json;
using Vellafen.AddIn.Core.Bedrock;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Core.Usage;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Drawings.Review;

/// <summary>
/// The release reviewer on the hosted model: one forced tool call that returns the review's items, read back
/// into a <see cref="ReviewReport"/>. A failure of any kind is an answer that says why, never an exception; the
/// leash and the measured findings stand without it.
/// </summary>
internal sealed class BedrockReleaseReviewer : IReleaseReviewer
{
    /// <summary>
    /// The prompt text names this tool literally, so renaming it here also means changing Prompt.
    /// The tool spec, the forced choice and the lookup in ReviewAsync all read this constant.
    /// </summary>
    public const string ToolName = "report_release_review";

    private const int MaxTokens = 8192;
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(90);

    private const string Prompt = """
        You are a senior drafting checker doing the final, read-only check of ONE drawing sheet before release.
        You get what the user asked, how the sheet relates to its precedent, the sheet's elements as read from
        SolidWorks, the findings already measured, the rules it is held to (when there are any) and pictures of the
        sheet. Report only definite problems that the measured findings do not already cover, each as one item:
        kind (one of the listed kinds), subject (the element id it is about), cites (the ids of the elements, rules or
        findings that show it), line (one sentence saying what to change, in the language of the user's request) and
        evidence (what on the sheet shows it). Report nothing you cannot cite. Call report_release_review exactly once.
        """;

    private readonly IModelTurnClient _model;
    private readonly string _modelId;

    public BedrockReleaseReviewer(IModelTurnClient model, string modelId)
    {
        _model = model ?? throw new ArgumentNullException(nameof(model));
        // A blank or whitespace id falls back to ModelCatalog.DefaultModelId, so every request
        // carries a model id.
        _modelId = string.IsNullOrWhiteSpace(modelId) ? ModelCatalog.DefaultModelId : modelId;
    }

    public async Task<ReviewerAnswer> ReviewAsync(ReleaseReviewCall call, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(call);
        // The token is linked so that either the caller's token or the 90-second Timeout cancels
        // the call. The catch filters below tell the two apart by checking ct.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(Timeout);
        try
        {
            // The scope tags usage for this model call as ModelHop.ReviewNarration and ends with
            // the try block.
            using var _ = UsageRequestContext.EnterModelHop(ModelHop.ReviewNarration);
            var response = await _model.CompleteTurnAsync(RequestFor(call), timeout.Token).ConfigureAwait(false);
            // A turn that IsTruncated flags is rejected before any tool call in it is read.
            if (DrawingRoutingFailure.IsTruncated(response?.StopReason))
                return ReviewerAnswer.Failed($"the review model stopped early ({response?.StopReason})");

            // Only the first tool call whose name matches ToolName, ignoring case, is read. Text
            // parts and any later calls are ignored.
            var arguments = response?.Message?.Parts?
                .Select(part => part.ToolCall)
                .FirstOrDefault(tool => tool is not null && string.Equals(tool.Name, ToolName, StringComparison.OrdinalIgnoreCase))
                ?.ArgumentsJson;
            if (string.IsNullOrWhiteSpace(arguments))
                return ReviewerAnswer.Failed("the review model returned no report");

            // A malformed arguments string makes Deserialize throw. That exception lands in the
            // general catch below and is reported as unavailable.
            var report = JsonSerializer.Deserialize<ReviewReport>(arguments!);
            // A report whose Items is null counts as unreadable. An empty Items list is a valid
            // answer that found nothing.
            return report?.Items is null
                ? ReviewerAnswer.Failed("the review model's report could not be read")
                : new ReviewerAnswer(report, null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation the caller asked for escapes. This filtered clause must stay ahead
            // of the plain one, or the caller's cancellation would be turned into a timeout
            // answer.
            throw;
        }
        catch (OperationCanceledException)
        {
            // Reached when the linked timeout fired while the caller's token was still live.
            Logger.Warn($"[DrawReview] the release review timed out after {Timeout.TotalSeconds:0}s; measured findings only.");
            return ReviewerAnswer.Failed("the review model timed out");
        }
        catch (Exception error)
        {
            // Any other exception is logged and turned into a failed answer instead of
            // propagating.
            Logger.Warn($"[DrawReview] the release review failed ({error.GetType().Name}: {error.Message}); measured findings only.");
            return ReviewerAnswer.Failed("the review model was unavailable");
        }
    }

    private ModelTurnRequest RequestFor(ReleaseReviewCall call)
    {
        var text = new StringBuilder();
        text.AppendLine("=== THE USER'S REQUEST ===");
        // A null request becomes an empty string. Each block passes through PromptSanitizer with
        // its own size argument: 512 here, 12000 for the sheet and 6000 for the findings and the
        // reference.
        text.AppendLine(PromptSanitizer.SanitizeField(call.UserRequest ?? "", 512));
        text.AppendLine("=== THE SHEET'S PRECEDENT ===");
        text.AppendLine(JsonSerializer.Serialize(call.Relation, ModelJson.ModelReadable));
        text.AppendLine("=== THE SHEET, READ FROM SOLIDWORKS ===");
        text.AppendLine(PromptSanitizer.SanitizeRetrievedContext(JsonSerializer.Serialize(call.Drawing, ModelJson.ModelReadable), 12000));
        text.AppendLine("=== MEASURED FINDINGS (do not repeat) ===");
        text.AppendLine(PromptSanitizer.SanitizeRetrievedContext(JsonSerializer.Serialize(call.Measured, ModelJson.ModelReadable), 6000));
        if (call.Reference is not null)
        {
            text.AppendLine("=== THE PRECEDENT'S SHEET ===");
            text.AppendLine(PromptSanitizer.SanitizeRetrievedContext(JsonSerializer.Serialize(call.Reference, ModelJson.ModelReadable), 6000));
        }

        // Rules appear only when present and Available. Each is written as one "id: json" line in
        // rules.Ordered order, which gives the model ids to cite.
        if (call.Rules is { Available: true } rules)
        {
            text.AppendLine("=== RULES (cite by id) ===");
            foreach (var (id, value) in rules.Ordered)
                text.AppendLine(id + ": " + JsonSerializer.Serialize(value, ModelJson.ModelReadable));
        }

        text.AppendLine("=== KINDS ===");
        // The same ReviewItemKinds.All list feeds the kind enum in Tools, so the listed kinds and
        // the accepted values stay identical.
        text.AppendLine(string.Join(", ", ReviewItemKinds.All));

        List<ModelPart> parts = [new() { Text = text.ToString() }];
        foreach (var image in call.Images)
        {
            // An image the guard rejects is skipped together with its label, so no label is left
            // without its picture.
            if (BedrockImageGuard.PngForVision(image.Png, image.Label) is not { } picture) continue;
            parts.Add(new ModelPart { Text = image.Label });
            parts.Add(picture);
        }

        return new ModelTurnRequest
        {
            ModelId = _modelId,
            System = [new ModelPart { Text = Prompt }],
            Messages = [new ModelMessage { Role = ModelRole.User, Parts = parts }],
            Tools = Tools(),
            Inference = new ModelInference { MaxTokens = MaxTokens, Temperature = 0f },
        };
    }

    /// <summary>
    /// The schema requires the items array and all five fields on each item. Choice names the tool
    /// so the model must answer through it rather than in prose.
    /// </summary>
    private static ModelTools Tools() => new()
    {
        Specs =
        [
            new ModelToolSpec
            {
                Name = ToolName,
                Description = "Return the read-only release review of this sheet. Call exactly once.",
                Schema = ModelJson.ObjectFrom(new
                {
                    type = "object",
                    properties = new
                    {
                        items = new
                        {
                            type = "array",
                            items = new
                            {
                                type = "object",
                                properties = new
                                {
                                    kind = new { type = "string", @enum = ReviewItemKinds.All.ToArray() },
                                    subject = new { type = "string" },
                                    cites = new { type = "array", items = new { type = "string" } },
                                    line = new { type = "string" },
                                    evidence = new { type = "string" },
                                },
                                required = new[] { "kind", "subject", "cites", "line", "evidence" },
                            },
                        },
                    },
                    required = new[] { "items" },
                }),
            },
        ],
        Choice = ModelToolChoice.Of(ToolName),
    };
}
