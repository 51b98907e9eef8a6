/*
 * Converts stream events to single-line JSON frames and back. Render switches on the event's
 * runtime type, writes a `kind` discriminator, and writes optional members only when they are set.
 * Read parses a line, switches on `kind`, and rebuilds the event, filling absent members with
 * null, 0 or empty. Line appends a newline, so each event becomes one newline-delimited frame of
 * the ndjson content type declared here. Usage frames do not round-trip field for field: the
 * cache-write total is not read back directly but split again through CacheWriteSplit.Of.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Vellafen.Shared;

/// <summary>
/// The one mapping between the canonical <see cref="ModelStreamEvent"/> and
/// the JSON-lines frames the model service forwards to the add-in.
/// </summary>
/// <remarks>
/// Render and read live together because they must agree: the
/// <c>contentBlock*</c> lines are Anthropic Messages' own event kinds, while
/// <c>toolSearch</c>, <c>metadata</c>, <c>attachments</c> and <c>error</c>
/// are service-native frames the add-in renders.
/// </remarks>
public static class ModelStreamWire
{
    /// <summary>
    /// The same media type twice, once with an explicit UTF-8 charset parameter, for the places
    /// that need the charset spelled out.
    /// </summary>
    public const string ContentType = "application/x-ndjson";
    public const string ContentTypeUtf8 = "application/x-ndjson; charset=utf-8";

    /// <summary>
    /// Render and Read both use these key constants, so a renamed key changes the writer and the
    /// reader together.
    /// </summary>
    private const string KindKey = "kind";
    private const string IndexKey = "index";
    private const string ToolUseIdKey = "toolUseId";
    private const string ToolUseNameKey = "toolUseName";
    private const string TextKey = "text";
    private const string SignatureKey = "signature";
    private const string PartKey = "part";
    private const string TitleKey = "title";
    private const string ToolInputKey = "toolInput";
    private const string StopReasonKey = "stopReason";
    private const string InputTokensKey = "inputTokens";
    private const string OutputTokensKey = "outputTokens";
    private const string TotalTokensKey = "totalTokens";
    private const string CacheReadKey = "cacheReadInputTokens";
    private const string CacheWriteKey = "cacheWriteInputTokens";
    private const string CacheWrite1hKey = "cacheWrite1hInputTokens";
    private const string CacheWrite5mKey = "cacheWrite5mInputTokens";
    private const string ReasoningTokensKey = "reasoningTokens";
    private const string CacheRetentionKey = "cacheRetention";
    private const string MessageKey = "message";
    private const string ItemsKey = "items";
    private const string PathsKey = "paths";
    private const string LoadedKey = "loaded";

    /// <summary>
    /// Formatting.None keeps the JSON on one line, so the appended newline is the only line break
    /// and a reader that splits on newlines gets exactly one frame per line.
    /// </summary>
    public static string Line(ModelStreamEvent wireEvent) => Render(wireEvent).ToString(Formatting.None) + "\n";

    private static JObject Render(ModelStreamEvent wireEvent)
    {
        // Only the first matching case renders. The turn-finished, usage, attachments and error
        // frames carry no index, which Read then takes as 0.
        switch (wireEvent)
        {
            case ModelToolCallStart start:
                return new JObject
                {
                    [KindKey] = "contentBlockStart",
                    [IndexKey] = start.Index,
                    [ToolUseIdKey] = start.ToolCallId,
                    [ToolUseNameKey] = start.ToolName,
                };

            case ModelTextDelta text:
                return new JObject { [KindKey] = "contentBlockDeltaText", [IndexKey] = text.Index, [TextKey] = text.Text };

            case ModelReasoningDelta reasoning:
                var delta = new JObject
                {
                    [KindKey] = "contentBlockDeltaReasoning",
                    [IndexKey] = reasoning.Index,
                    [TextKey] = reasoning.Text,
                };
                // Optional members are left out instead of written as null. Read maps their
                // absence back to null or 0, so a Part of 0 and a missing part read back the same.
                if (reasoning.Signature != null) delta[SignatureKey] = reasoning.Signature;
                if (reasoning.Part != 0) delta[PartKey] = reasoning.Part;
                if (reasoning.Title != null) delta[TitleKey] = reasoning.Title;
                return delta;

            case ModelToolCallDelta tool:
                return new JObject
                {
                    [KindKey] = "contentBlockDeltaToolUse",
                    [IndexKey] = tool.Index,
                    [ToolInputKey] = tool.ArgumentsJson,
                };

            // Both name lists become JSON arrays, and Read turns either array, when absent, into
            // an empty list.
            case ModelToolSearched search:
                return new JObject
                {
                    [KindKey] = "toolSearch",
                    [IndexKey] = search.Index,
                    [PathsKey] = new JArray(search.Paths),
                    [LoadedKey] = new JArray(search.Loaded),
                };

            case ModelTurnFinished finished:
                var stop = new JObject { [KindKey] = "messageStop" };
                if (finished.StopReason != null) stop[StopReasonKey] = finished.StopReason;
                return stop;

            case ModelUsageReported usage:
                return UsageLine(usage.Usage);

            case ModelAttachmentsPersisted attachments:
                // The items are serialised with Newtonsoft's default settings, and Read
                // deserialises them back as PersistedAttachmentWire.
                return new JObject { [KindKey] = "attachments", [ItemsKey] = JArray.FromObject(attachments.Items) };

            case ModelStreamFaulted fault:
                var error = new JObject { [KindKey] = "error" };
                // The status and retry delay are written only when they have a value. The failure
                // is written only when non-empty, so an empty failure string reads back as null.
                if (fault.UpstreamStatus is { } status) error["upstreamStatus"] = status;
                error[MessageKey] = fault.Message;
                if (fault.Failure is { Length: > 0 } failure) error["failure"] = failure;
                if (fault.RetryAfterSeconds is { } after) error["retryAfterSeconds"] = after;
                return error;

            default:
                // An event type with no case here throws, whereas Read returns null for an unknown
                // kind.
                throw new InvalidOperationException("No stream line renders " + wireEvent.GetType().Name + ".");
        }
    }

    private static JObject UsageLine(ModelUsage usage)
    {
        // Token counts and the cache read and write totals are written even when they are zero, so
        // Read always finds at least one usage key here.
        var line = new JObject
        {
            [KindKey] = "metadata",
            [InputTokensKey] = usage.InputTokens,
            [OutputTokensKey] = usage.OutputTokens,
            [TotalTokensKey] = usage.TotalTokens,
            [CacheReadKey] = usage.CachedInputTokens,
            [CacheWriteKey] = usage.CacheWriteTokens,
        };
        // The split is only written when there were cache writes to split.
        if (usage.CacheWriteTokens > 0)
        {
            // Both shares are written together, so Read gets the 1-hour share to split the total
            // with. When there were no writes, Read passes 0 for both.
            line[CacheWrite1hKey] = usage.CacheWrite1hTokens;
            line[CacheWrite5mKey] = usage.CacheWrite5mTokens;
        }
        // Reasoning tokens are omitted at zero, and Read defaults them back to 0.
        if (usage.ReasoningTokens > 0) line[ReasoningTokensKey] = usage.ReasoningTokens;
        // Retention is written only when non-empty, so an empty string reads back as null.
        if (usage.CacheRetention is { Length: > 0 } retention) line[CacheRetentionKey] = retention;
        return line;
    }

    /// <summary>
    /// Reads one frame into the event it carries, or null when the line is
    /// not JSON or carries no recognised `kind`. An unrecognised kind is
    /// skipped rather than fatal, so a frame outside the vocabulary never
    /// fails a run mid-stream.
    /// </summary>
    public static ModelStreamEvent? Read(string line)
    {
        JObject node;
        // Text that is not valid JSON yields null, the same as an unrecognised kind, so the caller
        // skips the line.
        try { node = JObject.Parse(line); }
        catch (JsonException) { return null; }

        // The index is read once for every kind. Kinds that render none, and a frame missing it,
        // get 0.
        var index = (int?)node[IndexKey] ?? 0;
        // A missing kind falls through to the discard arm and yields null.
        return (string?)node[KindKey] switch
        {
            "contentBlockStart" => new ModelToolCallStart(index, (string?)node[ToolUseIdKey], (string?)node[ToolUseNameKey]),

            "contentBlockDeltaText" => new ModelTextDelta(index, (string?)node[TextKey] ?? ""),

            "contentBlockDeltaReasoning" => new ModelReasoningDelta(
                index,
                (string?)node[TextKey] ?? "",
                (string?)node[SignatureKey],
                (int?)node[PartKey] ?? 0,
                (string?)node[TitleKey]),

            "contentBlockDeltaToolUse" => new ModelToolCallDelta(index, (string?)node[ToolInputKey] ?? ""),

            "toolSearch" => new ModelToolSearched(index, Names(node[PathsKey]), Names(node[LoadedKey])),

            "messageStop" => new ModelTurnFinished((string?)node[StopReasonKey]),

            "metadata" => ReadUsage(node),

            "attachments" => new ModelAttachmentsPersisted(
                node[ItemsKey]?.ToObject<List<PersistedAttachmentWire>>() ?? new List<PersistedAttachmentWire>()),

            "error" => new ModelStreamFaulted(
                (string?)node[MessageKey] ?? "the model service ended the stream without saying why.",
                (int?)node["upstreamStatus"],
                (string?)node["failure"],
                (int?)node["retryAfterSeconds"]),

            _ => null,
        };
    }

    /// <summary>Reads a string array, or an empty list when it is absent.</summary>
    private static IReadOnlyList<string> Names(JToken? token) =>
        token?.ToObject<List<string>>() ?? new List<string>();

    /// <summary>Reads a usage line, or an empty usage when it carries no usage keys at all.</summary>
    /// <remarks>
    /// The cache-write split is derived from the total and the 1-hour share,
    /// so a line that carries no split still costs the same.
    /// </remarks>
    private static ModelStreamEvent ReadUsage(JObject line)
    {
        // Only these five keys count as usage. A line with nothing but reasoning tokens or
        // retention reads as an empty ModelUsage, and those two values are dropped.
        if (line[InputTokensKey] == null && line[OutputTokensKey] == null && line[TotalTokensKey] == null
            && line[CacheReadKey] == null && line[CacheWriteKey] == null)
        {
            return new ModelUsageReported(new ModelUsage());
        }
        // For a line with cacheWriteInputTokens 100 and cacheWrite1hInputTokens 30, those two
        // numbers go to CacheWriteSplit.Of. The ModelUsage below is then filled from the split's
        // Tokens5m and Tokens1h, not from the written total. A line with no 1-hour key passes 0 as
        // the share.
        var splitWrites = CacheWriteSplit.Of(
            (int?)line[CacheWriteKey] ?? 0,
            (int?)line[CacheWrite1hKey] ?? 0);
        // Every count defaults to 0 when its key is absent, matching Render's habit of omitting
        // zero reasoning tokens.
        return new ModelUsageReported(new ModelUsage
        {
            InputTokens = (int?)line[InputTokensKey] ?? 0,
            OutputTokens = (int?)line[OutputTokensKey] ?? 0,
            TotalTokens = (int?)line[TotalTokensKey] ?? 0,
            CachedInputTokens = (int?)line[CacheReadKey] ?? 0,
            CacheWrite5mTokens = splitWrites.Tokens5m,
            CacheWrite1hTokens = splitWrites.Tokens1h,
            ReasoningTokens = (int?)line[ReasoningTokensKey] ?? 0,
            CacheRetention = (string?)line[CacheRetentionKey],
        });
    }
}
