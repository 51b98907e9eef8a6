using System.Text;
using System.Text.Json.Nodes;
using Vellafen.AddIn.Core.Bedrock;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Core.WebSearch;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Qa;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Drawings;

public sealed partial class DrawingRefineAgent
{
    /// <summary>An agent on the default round timeout and heartbeat; <paramref name="requestTimeout"/> replaces the
    /// timeout of each model round.</summary>
    public DrawingRefineAgent(
        IModelTurnClient bedrock,
        string modelId,
        string permissionTier,
        IWebSearch? webSearch = null,
        TimeSpan? requestTimeout = null)
        : this(bedrock, modelId, permissionTier, requestTimeout ?? DefaultRefineRoundTimeout,
            DefaultRefineRoundHeartbeat, webSearch)
    {
    }

    /// <summary>True for the pass the person asked for; every other mode is an automatic pass.</summary>
    private static bool IsUserRequested(string mode) =>
        string.Equals(mode, DrawingEditModes.UserRequested, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Refines the drawing at <paramref name="drawingPath"/>: for <c>user_requested</c> toward the person's
    /// instruction, for <c>auto_refine</c> toward the readability work list.
    /// </summary>
    /// <param name="liveViews">The readability work list read from the sheet's live views; null on the person's pass.</param>
    public Task<RefineOutcome> RefineAsync(
        IDrawingSubsystem subsystem,
        string drawingPath,
        DrawingPlan? plan,
        IReadOnlyList<string>? createdViews,
        string trigger,
        string? instruction,
        CancellationToken ct,
        Action<LocalizedText>? onStep = null,
        Action<LocalizedText>? logAwaiting = null,
        ModelContextSummary? model = null,
        string? transcript = null,
        string? drawingInstructions = null,
        ReadabilityWorkList? liveViews = null,
        byte[]? referenceSheetPng = null) =>
        RunAsync(subsystem, drawingPath, plan, createdViews, model, model, trigger, instruction ?? string.Empty,
            transcript, logAwaiting, onStep, ct, drawingInstructions, liveViews, referenceSheetPng);

    /// <summary>One model round, on the round's own timeout and heartbeat.</summary>
    private Task<(ModelTurnResponse? Turn, string? Error)> RunRoundAsync(
        List<ModelMessage> messages, string mode, RefineTools tools, int roundNumber,
        Action<LocalizedText>? onStep, RefineOutcome outcome, CancellationToken ct) =>
        RequestModelTurnAsync(roundNumber, onStep!, messages, mode, tools, outcome, ct);

    /// <summary>The model request of a round: the pass's system prompt, the conversation so far and the round's tools.</summary>
    private ModelTurnRequest BuildRequest(List<ModelMessage> messages, string mode, RefineTools tools) => new()
    {
        ModelId = _modelId,
        System = _cachingStrategy.BuildSystemBlocks(
            RemotePromptCache.Get(SystemPromptNamePrefix + mode, SystemPromptFor(mode)), string.Empty),
        Messages = messages,
        Tools = _cachingStrategy.BuildToolConfig(tools.Specs.ToList()),
        Inference = new ModelInference { MaxTokens = MaxTokens, Temperature = 0f },
    };

    private static string SystemPromptFor(string mode)
    {
        var prompt = new StringBuilder();
        prompt.AppendLine("You refine ONE SolidWorks drawing sheet through the drawing edit tools you are given.");
        prompt.AppendLine("You see the sheet as data read from SolidWorks (and, once, as a picture); every edit you make is run");
        prompt.AppendLine("on the open drawing and the sheet is read back to you after each round.");
        prompt.AppendLine(IsUserRequested(mode)
            ? "This pass is the person's request: do what it asks, and only that."
            : "This pass is automatic: make the sheet readable by working the QA work list, and touch nothing else.");
        prompt.AppendLine("Give every edit a short reason. Never invent a value the model, the sheet or the request does not give.");
        prompt.AppendLine($"Use {LookUpToolName} only for a convention you are not certain of.");
        prompt.AppendLine($"When the work is done, or nothing more can be done, call {FinishToolName} with a summary of what you changed.");
        prompt.Append(SummaryScope);
        return prompt.ToString();
    }

    /// <summary>The first message of a pass: the request, the work list, the sheet, and what the model and the chat say.</summary>
    private static string BuildFirstUserMessage(
        DrawingLayoutSnapshot sheet,
        DrawingPlan? plan,
        string userInstruction,
        string? modelFacts,
        string? conversation,
        string? instructions,
        ReadabilityWorkList? workList)
    {
        var sb = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(userInstruction))
        {
            sb.AppendLine("=== THE REQUEST ===");
            sb.AppendLine(PromptSanitizer.SanitizeField(userInstruction, 2000));
            sb.AppendLine();
        }

        if (workList is not null) AppendWorkList(sb, workList);

        if (!string.IsNullOrWhiteSpace(instructions))
        {
            sb.AppendLine("=== THE DRAWING INSTRUCTIONS OF THIS CHAT ===");
            sb.AppendLine(instructions);
            sb.AppendLine();
        }

        if (plan?.Meta.Standard is { Length: > 0 } standard)
        {
            sb.AppendLine("=== THE DRAFTING STANDARD ===");
            sb.AppendLine(standard);
            sb.AppendLine();
        }

        sb.AppendLine("=== THE SHEET, READ FROM SOLIDWORKS ===");
        sb.AppendLine(BuildSnapshotJson(sheet));
        if (!string.IsNullOrWhiteSpace(modelFacts))
        {
            sb.AppendLine();
            sb.AppendLine("=== THE MODEL ===");
            sb.AppendLine(PromptSanitizer.SanitizeRetrievedContext(modelFacts, 6000));
        }

        if (!string.IsNullOrWhiteSpace(conversation))
        {
            sb.AppendLine();
            sb.AppendLine("=== EARLIER IN THIS CHAT (context, not the job) ===");
            sb.AppendLine(PromptSanitizer.SanitizeRetrievedContext(conversation, 4000));
        }

        return sb.ToString();
    }

    /// <summary>What a round's edits did to the sheet: what moved, and the issues left (only the workable ones on an
    /// automatic pass).</summary>
    private static string BuildRoundInspectionText(
        DrawingLayoutSnapshot after, DrawingLayoutSnapshot? previous, Func<LayoutIssue, bool>? workable)
    {
        var sb = new StringBuilder();
        sb.AppendLine("=== THE SHEET AFTER YOUR EDITS ===");
        sb.AppendLine(BuildSnapshotJson(after, DrawingLayoutDelta.Between(previous, after)));
        var issues = after.Issues.Where(issue => workable?.Invoke(issue) ?? true).ToList();
        sb.AppendLine(issues.Count == 0
            ? "No issue of this pass is left on the sheet."
            : $"{issues.Count} issue(s) of this pass are still on the sheet:");
        foreach (var issue in issues)
            sb.AppendLine($"- [{issue.Severity}] {issue.Code}: {issue.Message}");
        return sb.ToString();
    }

    /// <summary>Runs the model's look-up as a focused web search; a look-up that cannot search says why.</summary>
    private async Task<LookUpAnswer> LookUpAsync(ModelToolCall call, RefineOutcome outcome, CancellationToken ct)
    {
        var query = QueryOf(ToolInputJson(call));
        if (string.IsNullOrWhiteSpace(query)) return LookUpAnswer.Unsearched(string.Empty, NoQuery);
        if (_webSearch is null) return LookUpAnswer.Unsearched(query!, NoSearchHere);

        var found = await _webSearch.SearchAsync(query!, LookUpResultCount, ct).ConfigureAwait(false);
        if (!found.Searched)
        {
            outcome.Diagnostics.Add($"look_up '{query}' did not search: {found.FailureReason}");
            return LookUpAnswer.Unsearched(query!, NoSearchHere);
        }

        var hits = found.Results.Select(hit => new LookUpHit(hit.Title, hit.Url, hit.Snippet)).ToList();
        var answer = string.IsNullOrWhiteSpace(found.Answer) ? null : found.Answer;
        var any = hits.Count > 0 || answer is not null;
        return LookUpAnswer.Searching(new LookUpSaid(any, query!, any ? null : NothingFound, answer, hits));
    }

    private static string? QueryOf(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            return (JsonNode.Parse(json!) as JsonObject)?[LookUpQueryArgument]?.GetValue<string>()?.Trim();
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }
}

/// <summary>
/// A title-block value the pass was not asked for. A refine pass fills in a title-block field only when the
/// request names the field or the value, or the sheet reports that field as missing.
/// </summary>
internal static class TitleBlockValueAsk
{
    public static string? Refusal(DrawingEditRequest request, string? userInstruction, DrawingLayoutSnapshot? sheet)
    {
        if (!string.Equals(request.Tool, DrawingEditToolNames.UpdateTitleBlockField, StringComparison.OrdinalIgnoreCase))
            return null;

        var field = request.FieldName ?? string.Empty;
        var said = Squeezed(userInstruction);
        if (field.Length > 0 && said.Contains(Squeezed(field))) return null;
        if (request.NewText is { Length: > 0 } value && said.Contains(Squeezed(value))) return null;
        if (field.Length > 0 && sheet?.Issues.Any(issue => Squeezed(issue.Message).Contains(Squeezed(field))) == true)
            return null;

        return $"the title-block field '{field}' is not one the request asked to fill, and the sheet does not report it missing, "
               + "so its value was left as it is";
    }

    /// <summary>Lower case with spaces, underscores and hyphens taken out, so "Drawn by" matches "drawn_by".</summary>
    private static string Squeezed(string? text) =>
        new((text ?? string.Empty).Where(c => !char.IsWhiteSpace(c) && c is not '_' and not '-').Select(char.ToLowerInvariant).ToArray());
}
