/*
 * Critiques one rendered drawing sheet with a model. CritiqueAsync builds a rubric from the
 * document model, overlays the rubric's numbered marks on the sheet image through
 * SetOfMarkOverlay, then sends that image and the questions in independent requests, one per
 * sample. Each request forces a single tool call; TryParse and ParseJson keep only answers whose
 * ids belong to the rubric, and CriticAggregator merges the completed samples into verdicts. Every
 * shortfall ends in a report with a SkipReason rather than an exception, except cancellation by
 * the caller. DrawingCriticPolicy reads the environment to decide how many samples a session runs.
 */
using System.Globalization;
using System.Text;
using Vellafen.AddIn.Core.Bedrock;
using Vellafen.AddIn.Core.Usage;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts.Critique;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Qa.Critique;
using Vellafen.Shared;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Drawings.Critics;

/// <summary>The drawing critic: the sheet, overlaid with numbered marks, and its rubric go to a
/// model as yes/no questions. A shortage is a <i>skipped</i> answer, never a fabricated one.</summary>
public sealed class DrawingCriticPanel(IModelTurnClient bedrock, string modelId)
{
    /// <summary>The tool a critic answers through.</summary>
    public const string ToolName = "report_critique";

    /// <summary>
    /// Output cap passed as MaxTokens for each critic completion.
    /// </summary>
    private const int MaxTokens = 2500;

    private const string SystemPrompt =
        "You are a senior drawing checker. You are shown one engineering drawing sheet with numbered marks (V = views, D = dimensions, " +
        "N = notes) and a list of yes/no questions that each name a mark. Answer every question from what you see. Answer only yes or no; " +
        "add a note of at most fifteen words when you answer against the expected answer. Never invent values: every number on the sheet " +
        "has already been measured through the CAD API, so you judge placement, legibility, choice of views and balance, not correctness of " +
        "numbers. Call the tool exactly once.";

    /// <summary>The time budget for one completion.</summary>
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(75);

    /// <summary>
    /// A null client fails at construction, while a blank model id falls back to the catalog
    /// default instead of failing.
    /// </summary>
    private readonly IModelTurnClient _bedrock = bedrock ?? throw new ArgumentNullException(nameof(bedrock));
    private readonly string _modelId = string.IsNullOrWhiteSpace(modelId) ? ModelCatalog.DefaultModelId : modelId;
    private readonly TimeSpan _timeout = DefaultTimeout;

    /// <summary>The test seam: an injectable <paramref name="timeout"/>.</summary>
    internal DrawingCriticPanel(IModelTurnClient bedrock, string modelId, TimeSpan timeout)
        : this(bedrock, modelId)
    {
        // Replaces the 75-second default, which the primary constructor's field initializer has
        // already set.
        _timeout = timeout;
    }

    /// <summary>Critique one rendered sheet.</summary>
    public async Task<CriticReport> CritiqueAsync(
        DrawingDocumentModel ddm, byte[]? sheetPng, int samples, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(ddm);

        // The rubric is built before any skip check, so even a skipped report still carries the
        // marks.
        var rubric = CritiqueRubric.Build(ddm);
        var report = new CriticReport { Samples = samples, ModelId = _modelId, Marks = [.. rubric.Marks] };

        // Checked before the image, so with critics off no overlay is drawn and no model call is
        // made, even when the image is missing.
        if (samples <= 0) { report.SkipReason = "critics are off"; return report; }
        if (rubric.Items.Count == 0) { report.SkipReason = "nothing on the sheet to critique"; return report; }

        var sheet = ddm.Sheets.FirstOrDefault(s => s.Id == rubric.Sheet);
        // Skips unless the PNG is non-empty, a sheet with the rubric's id exists, and both its
        // width and height in metres are known; the overlay needs those metres to place the marks.
        if (sheetPng is not { Length: > 0 } || sheet?.WidthM is not { } widthM || sheet.HeightM is not { } heightM)
        { report.SkipReason = "no sheet image"; return report; }

        byte[] overlaid;
        try { overlaid = SetOfMarkOverlay.Draw(sheetPng, widthM, heightM, rubric.Marks); }
        catch (Exception ex)
        {
            report.SkipReason = $"the marks could not be drawn ({ex.GetType().Name}: {ex.Message})";
            Logger.Warn($"[Critics] {report.SkipReason}");
            return report;
        }

        // The returned bytes and format, not the overlay itself, are what each sample sends.
        var (bytes, format) = BedrockImageGuard.ClampToLongEdge(overlaid, "png", 1568, "critic sheet png");
        report.ImageSent = true;

        var answers = new List<IReadOnlyList<CritiqueAnswer>>();
        for (var sample = 0; sample < samples; sample++)
        {
            // Checked before each sample, so a caller cancelling between samples stops the loop
            // before the next request.
            cancellationToken.ThrowIfCancellationRequested();
            // Linked so that either the caller's token or this sample's own timeout cancels the
            // call; each sample gets a fresh budget.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(_timeout);
            try
            {
                using var _ = UsageRequestContext.EnterModelHop(ModelHop.ReviewNarration);
                var response = await _bedrock
                    .CompleteTurnAsync(BuildRequest(rubric, bytes, format, sample), timeoutCts.Token)
                    .ConfigureAwait(false);

                // An unreadable reply is not added to answers, so it does not count toward
                // CompletedSamples.
                var parsed = TryParse(response, rubric.Items);
                if (parsed is null) { Logger.Warn($"[DrawCritic] sample {sample + 1} returned no usable answers"); continue; }
                answers.Add(parsed);
            }
            // Our own token cancelling a failed call is the caller stopping, not our budget running out.
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                // A timeout of this sample alone lands here, because the caller's token is not
                // cancelled; the loop then moves on to the next sample.
                Logger.Warn($"[DrawCritic] sample {sample + 1} failed: {ex.GetType().Name}: {ex.Message}");
            }
        }

        // Can be lower than Samples; for example, 3 requested with one timeout and one unreadable
        // reply gives 1.
        report.CompletedSamples = answers.Count;
        if (answers.Count == 0) { report.SkipReason = "no critic sample completed"; return report; }

        // Reached only when at least one sample produced a list of answers.
        report.Verdicts = CriticAggregator.Aggregate(rubric.Items, answers);
        return report;
    }

    private ModelTurnRequest BuildRequest(CritiqueRubric rubric, byte[] image, string format, int sample)
    {
        var parts = new StringBuilder();

        parts.AppendLine("=== MARKS ON THE ATTACHED SHEET ===");
        foreach (var mark in rubric.Marks)
        {
            parts.Append(mark.Id).Append(" = ").AppendLine(mark.Name);
        }
        parts.AppendLine();
        parts.AppendLine("=== QUESTIONS (answer each id with yes or no) ===");
        foreach (var item in rubric.Items)
        {
            parts.Append(item.Id).Append(": ").AppendLine(item.Question);
        }
        parts.AppendLine();
        // The sample number makes each sample's request text differ from the others.
        parts.AppendLine($"Critic sample {sample + 1}. Judge independently.");

        var userParts = new List<ModelPart>
        {
            new() { Text = parts.ToString() },
            ModelPart.OfFile(ModelFile.OfImage(format, image)),
        };

        return new ModelTurnRequest
        {
            ModelId = _modelId,
            System = [new ModelPart { Text = SystemPrompt }],
            Messages = [new ModelMessage { Role = ModelRole.User, Parts = userParts }],
            Tools = BuildToolConfig(),
            Inference = new ModelInference { MaxTokens = MaxTokens },
        };
    }

    private static ModelTools BuildToolConfig()
    {
        // Each answer needs an id and a boolean yes; the note is optional, and the answers array
        // itself is required.
        var schema = ModelJson.ObjectFrom(new
        {
            type = "object",
            properties = new
            {
                answers = new
                {
                    type = "array",
                    items = new
                    {
                        type = "object",
                        properties = new { id = new { type = "string" }, yes = new { type = "boolean" }, note = new { type = "string" } },
                        required = new[] { "id", "yes" },
                    },
                },
            },
            required = new[] { "answers" },
        });

        // Choice names the tool, so the model is directed to answer through report_critique.
        return new ModelTools
        {
            Specs =
            [
                new ModelToolSpec
                {
                    Name = ToolName,
                    Description = "Return one yes/no answer per question id. Call exactly once.",
                    Schema = schema,
                },
            ],
            Choice = ModelToolChoice.Of(ToolName),
        };
    }

    /// <summary>Read the tool input strictly; a critic whose answers cannot be read yields
    /// none, and the sample then counts as not completed.</summary>
    private static IReadOnlyList<CritiqueAnswer>? TryParse(ModelTurnResponse response, IReadOnlyList<CritiqueItem> items)
    {
        var parts = response?.Message?.Parts;
        if (parts is null) { return null; }

        foreach (var part in parts)
        {
            var call = part.ToolCall;
            // The tool name is matched case-insensitively, and calls to any other tool are
            // ignored.
            if (call is null || !string.Equals(call.Name, ToolName, StringComparison.OrdinalIgnoreCase)) { continue; }
            if (call.Input is null) { continue; }

            // A parse failure is logged and the loop goes on to any later matching call, so one
            // malformed call does not end the search.
            try { return ParseJson(call.ArgumentsJson, items); }
            catch (Exception ex) { Logger.Warn($"[DrawCritic] answer parse failed: {ex.GetType().Name}: {ex.Message}"); }
        }

        return null;
    }

    /// <summary>Parse the answers, dropping an id outside the rubric, so an invented mark can
    /// grade nothing.</summary>
    internal static IReadOnlyList<CritiqueAnswer>? ParseJson(string? json, IReadOnlyList<CritiqueItem> items)
    {
        // Blank JSON yields null, meaning no answers, not an empty list.
        if (string.IsNullOrWhiteSpace(json)) { return null; }

        // JObject.Parse throws on malformed text or a non-object root; TryParse catches that.
        var root = JObject.Parse(json);
        if (root["answers"] is not JArray array) { return null; }

        // Rubric ids are matched ignoring case, so "d3" counts for an item with id "D3".
        var ids = new HashSet<string>(items.Select(i => i.Id), StringComparer.OrdinalIgnoreCase);
        var parsed = new List<CritiqueAnswer>();
        foreach (var elem in array.OfType<JObject>())
        {
            var id = elem["id"]?.ToString();
            // Answers with a missing id, or an id not in the rubric, are dropped silently.
            if (string.IsNullOrWhiteSpace(id) || !ids.Contains(id)) { continue; }

            parsed.Add(new CritiqueAnswer
            {
                ItemId = id,
                Yes = elem["yes"]?.Type == JTokenType.Boolean ? (bool?)elem["yes"]!.Value<bool>() : null,
                Note = elem["note"]?.ToString(),
            });
        }

        // This can be an empty list when no id matched; it is returned as it is, not as null, and
        // the caller counts it as a completed sample.
        return parsed;
    }
}

/// <summary>The one decision for whether a critic look happens and how often it samples.
/// Off by default.</summary>
internal static class DrawingCriticPolicy
{
    /// <summary>Off by default.</summary>
    public const int DefaultSamples = 0;

    /// <summary>The most samples a session can opt into per sheet.</summary>
    public const int MaxSamples = 5;

    /// <summary>The critic count for a session.</summary>
    public static int Samples(Func<string, string?>? getEnv = null)
    {
        // Tests can pass getEnv to override the lookup; otherwise ReadEnv is used.
        var raw = (getEnv ?? ReadEnv)("VELLAFEN_DRAWINGS_CRITICS");
        if (string.IsNullOrWhiteSpace(raw)) { return DefaultSamples; }

        var normalized = raw.Trim();
        // These words are matched exactly, so "ON" is not matched; it also fails the integer parse
        // and falls back to DefaultSamples.
        if (normalized is "on" or "true") { return 3; }
        if (normalized is "off" or "false") { return 0; }
        if (!int.TryParse(normalized, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)) { return DefaultSamples; }

        // Out-of-range numbers are clamped, not rejected: "9" gives 5 and "-2" gives 0.
        return Math.Clamp(parsed, 0, MaxSamples);
    }

    private static string? ReadEnv(string key)
    {
        // Blank values become null, so unset and whitespace-only variables take the same path in
        // Samples.
        var raw = EnvLoader.GetEnv(key, "");
        return string.IsNullOrWhiteSpace(raw) ? null : raw;
    }
}
