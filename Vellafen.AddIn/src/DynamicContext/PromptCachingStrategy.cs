using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.AddIn.Core.Bedrock;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// The per-model prompt-caching policy: where cache points go on the system blocks, the tool
/// list and the conversation, and how long the stable prefix lives.
/// </summary>
public sealed class PromptCachingStrategy
{
    private int _messagesSentLastRound;

    public bool SupportsPromptCaching { get; }

    public bool SupportsExtendedPrefixLifetime { get; }

    public bool MarksItsOwnCacheBoundary { get; }

    public void HistoryWasSent(int messageCount)
    {
        // Taking the maximum keeps the watermark from moving back when a shorter history is
        // reported later.
        _messagesSentLastRound = Math.Max(_messagesSentLastRound, messageCount);
    }

    /// <summary>
    /// The first message index that can be rewritten without invalidating the cached history.
    /// </summary>
    public int FirstFreelyRewritableMessageIndex => SupportsPromptCaching ? _messagesSentLastRound : 0;

    private int _tailOfPreviousRound = -1;

    public PromptCachingStrategy(string modelId)
    {
        SupportsPromptCaching = ModelCatalog.ModelSupportsPromptCaching(modelId);
        SupportsExtendedPrefixLifetime = ModelCatalog.ModelSupportsExtendedCacheTtl(modelId);
        MarksItsOwnCacheBoundary = ModelCatalog.ModelMarksItsOwnCacheBoundary(modelId);
    }

    public static TimeSpan ExtendedPrefixLifetime => Extended.Span;

    public static TimeSpan ProviderDefaultPrefixLifetime => ProviderDefault.Span;

    private PrefixLifetime StablePrefix => SupportsExtendedPrefixLifetime ? Extended : ProviderDefault;

    public TimeSpan StablePrefixLifetime => StablePrefix.Span;

    private ModelCachePoint StablePrefixPoint() => new(StablePrefix.Wire);

    private static ModelCachePoint TurnLocalPoint() => new(ProviderDefault.Wire);

    /// <summary>
    /// Two system blocks, the static one cached; a single joined block when the model does not cache.
    /// </summary>
    public List<ModelPart> BuildSystemBlocks(string staticPart, string dynamicPart)
    {
        if (!SupportsPromptCaching)
        {
            return [new ModelPart { Text = staticPart + dynamicPart }];
        }
        // The cache point follows the static block, so only that prefix is cached and the dynamic
        // block can change freely between calls.
        return [ModelPart.OfText(staticPart).CachedAfter(StablePrefixPoint()), ModelPart.OfText(dynamicPart)];
    }

    /// <summary>
    /// Three system blocks with the cache point after the document-scoped one; a single joined
    /// block when the model does not cache.
    /// </summary>
    public List<ModelPart> BuildSystemBlocks(string staticPart, string documentScopedPart, string volatilePart)
    {
        if (!SupportsPromptCaching)
        {
            // Joining keeps the same text order as the cached layout, so a non-caching model sees
            // identical content.
            return [new ModelPart { Text = staticPart + documentScopedPart + volatilePart }];
        }
        return
        [
            ModelPart.OfText(staticPart),
            ModelPart.OfText(documentScopedPart).CachedAfter(StablePrefixPoint()),
            ModelPart.OfText(volatilePart),
        ];
    }

    public ModelTools BuildToolConfig(List<ModelToolSpec> toolSpecs) =>
        BuildToolConfig(toolSpecs, toolSpecs?.Count ?? 0);

    /// <summary>
    /// Copies the tool specs without metadata and, when caching is supported, puts the cache
    /// point after the last always-loaded tool.
    /// </summary>
    public ModelTools BuildToolConfig(List<ModelToolSpec> toolSpecs, int alwaysLoadedCount)
    {
        var specs = new List<ModelToolSpec>(toolSpecs.Count);
        // Clamping keeps a negative or oversized count inside the list, e.g. 12 with 8 tools
        // caches all 8 and -3 caches none.
        var alwaysLoaded = Math.Clamp(alwaysLoadedCount, 0, toolSpecs.Count);
        foreach (var spec in toolSpecs)
        {
            // Metadata is stripped from every spec, not only the cached ones, so it is never sent
            // to the model.
            specs.Add(spec with { Metadata = null });
        }
        var cachedCount = Math.Min(alwaysLoaded, specs.Count);
        if (cachedCount > 0 && SupportsPromptCaching)
        {
            // Marking only the last always-loaded tool caches that whole leading run; tools after
            // it can vary without invalidating the cache.
            specs[cachedCount - 1] = specs[cachedCount - 1].CachedAfter(StablePrefixPoint());
        }
        return new ModelTools { Specs = specs };
    }

    public List<ModelPart> BuildUserContent(string staticPrefix, string dynamicTail, List<ModelPart>? middleBlocks = null)
    {
        var parts = new List<ModelPart> { new ModelPart { Text = staticPrefix } };
        if (middleBlocks != null)
        {
            parts.AddRange(middleBlocks);
        }
        parts.Add(new ModelPart { Text = dynamicTail });
        return parts;
    }

    /// <summary>
    /// Adds a turn-local cache point to the last message and, where possible, re-anchors the
    /// previous round's tail. Returns the original list when nothing changes.
    /// </summary>
    public List<ModelMessage> WithRollingCacheBreakpoint(List<ModelMessage> messages)
    {
        // A null or empty list comes back as it was, null included.
        if (!SupportsPromptCaching || !MarksItsOwnCacheBoundary || messages == null || messages.Count <= 0)
        {
            return messages!;
        }

        var last = messages[messages.Count - 1];
        var content = last.Parts;
        if (content == null || content.Count == 0)
        {
            return messages;
        }

        // The old tail is read before being replaced, so the anchor is chosen against the previous
        // round even though the field now holds this round's tail.
        var previousTail = _tailOfPreviousRound;
        _tailOfPreviousRound = messages.Count - 1;
        var canAdd = CanAddRollingBreakpoint(messages, content);
        // Re-anchoring only happens together with a new rolling point; if the last message can't
        // take a point, the earlier tail is left alone.
        var anchor = canAdd ? AnchorIndexFor(messages, previousTail) : -1;
        if (!canAdd && anchor < 0)
        {
            return messages;
        }

        // A copy is returned so the caller's list and messages are never changed; messages that
        // change are rebuilt, not edited in place.
        var result = new List<ModelMessage>(messages);
        if (anchor >= 0)
        {
            result[anchor] = WithTrailingCachePoint(messages[anchor]);
        }
        if (canAdd)
        {
            result[result.Count - 1] = WithTrailingCachePoint(last);
        }
        return result;
    }

    internal static int AnchorIndexFor(List<ModelMessage> messages, int previousTail)
    {
        // Index 0 is never anchored, and the tail must be before the current last message; a
        // history that shrank or did not grow gives -1.
        if (previousTail > 0 && previousTail < messages.Count - 1)
        {
            var parts = messages[previousTail].Parts;
            // A tail that already ends in a cache boundary is skipped so it never gets a second
            // point.
            if (parts != null && parts.Count > 0 && !parts[parts.Count - 1].CacheBoundary.HasValue)
            {
                return previousTail;
            }
        }
        return -1;
    }

    private static ModelMessage WithTrailingCachePoint(ModelMessage message)
    {
        var parts = new List<ModelPart>(message.Parts);
        // Callers only pass messages whose parts are non-empty, as checked before, so the last
        // part always exists.
        parts[parts.Count - 1] = parts[parts.Count - 1].CachedAfter(TurnLocalPoint());
        return new ModelMessage { Role = message.Role, Parts = parts };
    }

    private static bool CanAddRollingBreakpoint(List<ModelMessage> messages, List<ModelPart> content)
    {
        // If the last part is already marked, adding another point would duplicate it.
        if (content[content.Count - 1].CacheBoundary.HasValue)
        {
            return false;
        }

        var boundaries = 0;
        foreach (var message in messages)
        {
            var parts = message.Parts;
            if (parts == null) continue;
            for (var i = 0; i < parts.Count; i++)
            {
                if (parts[i].CacheBoundary.HasValue)
                {
                    boundaries++;
                }
            }
        }
        // With fewer than two boundaries already in the history, room is left for the new point;
        // two or more blocks it.
        return boundaries < 2;
    }

    private static List<ModelPart> AsOneSystemBlock(List<ModelPart> system) =>
        [new ModelPart { Text = string.Concat(system.Select(b => b.Text).Where(t => !string.IsNullOrEmpty(t))) }];

    public CachedRequestView BuildRequestView(List<ModelPart> system, List<ModelMessage> messages)
    {
        // This assigns the count outright, unlike HistoryWasSent, so a shorter history here lowers
        // the watermark.
        _messagesSentLastRound = messages?.Count ?? 0;
        if (!SupportsPromptCaching || system == null)
        {
            // Without caching, or without system blocks, the request passes through with no
            // joining and no markers.
            return new CachedRequestView(system!, messages!);
        }
        return new CachedRequestView(
            SystemView(system),
            MarksItsOwnCacheBoundary ? WithRollingCacheBreakpoint(messages!) : messages!);
    }

    /// <summary>
    /// Joins the system blocks into one when the model caches but does not mark its own boundary.
    /// </summary>
    public List<ModelPart> SystemView(List<ModelPart> system) =>
        SupportsPromptCaching && !MarksItsOwnCacheBoundary ? AsOneSystemBlock(system) : system;

    private static readonly PrefixLifetime Extended = new(TimeSpan.FromHours(1), ModelCacheTtl.OneHour);

    private static readonly PrefixLifetime ProviderDefault = new(ModelCacheRetention.ProviderDefault, ModelCacheTtl.ProviderDefault);

    private readonly record struct PrefixLifetime(TimeSpan Span, ModelCacheTtl Wire);

    public readonly record struct CachedRequestView(List<ModelPart> System, List<ModelMessage> Messages);
}
