/*
 * Routes an agent tool call to the code that answers it and returns the result as a JSON string.
 * Execute first tries the chat's probe cache under a canonical tool name and input. On a miss it
 * runs document-less tools directly on the caller thread, and otherwise builds a
 * SolidWorksThreadProbe whose work goes through InvokeRevocable, inside the reentrancy fence when
 * the probe asks for it. The probe's disposition decides whether the result comes back raw, merged
 * with the document handle, chat epoch and revision, or merged and also stored in the cache. Bulk
 * feature reads become per-target reads that share cache entries with their single-target
 * sub-tools. The other helpers read tool input and build assembly summaries, component trees and
 * quantity roll-ups while tolerating failing COM reads.
 */
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Vellafen.AddIn.Core.Drawings;
using Vellafen.AddIn.Core.WebSearch;
using Vellafen.AddIn.Utils;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Microsoft.Extensions.Logging;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.AddIn.Core.DynamicContext;

public sealed partial class SolidWorksProbeTools : IAgentToolExecutor
{
    /// <summary>
    /// Convenience overload with no cache, so nothing is looked up or stored, and with no session
    /// or loop context, so the epoch values fall back to their defaults.
    /// </summary>
    public string Execute(string toolName, IReadOnlyDictionary<string, object?> input)
        => Execute(toolName, input, cache: null);

    /// <param name="cache">The chat's probe result cache; null disables caching.</param>
    /// <param name="epochSession">The chat session whose document handle and epoch stamp the result.</param>
    /// <param name="ctx">The invocation's loop context, or null when there isn't one.</param>
    public string Execute(
        string toolName,
        IReadOnlyDictionary<string, object?> input,
        ProbeResultCache? cache,
        AgentSession? epochSession = null,
        LoopExecutionContext? ctx = null)
    {
        // Note the tool call for the batch baseline, flagging tools that can change the model.
        BatchBaselineMemo.NoteToolCall(AgentToolRegistry.CanChangeModelState(toolName));
        // The handle and chat epoch come from the session and fall back to defaults when there is
        // none; they are stamped into results and the handle also keys cache lookups.
        var epochDoc = epochSession?.DocHandleId ?? Guid.Empty;
        var epochChat = epochSession?.ChatEpoch ?? 0;
        // The revision prefers the cache passed in, then the session's own probe cache, then zero;
        // a write that bumps the revision makes earlier cache entries miss, because TryGet is
        // keyed on it.
        var epochRev = cache?.DocRevision ?? epochSession?.ProbeCache.DocRevision ?? 0;

        // Cacheable tools are looked up under their canonical name and input.
        string? cached = null;
        // The canonical name and input are computed even without a cache, because the same pair
        // keys every later Store call in this method.
        var cacheRoute = CanonicalCacheToolName(toolName);
        var cacheInput = CanonicalCacheInput(cacheRoute, input);
        // Only tools that ProbeResultCache.IsCacheable accepts are looked up, and the entry must
        // match the current document handle and revision as well as the canonical name and input.
        if (cache != null && ProbeResultCache.IsCacheable(toolName)
            && cache.TryGet(cacheRoute, cacheInput, epochDoc, epochRev, out cached))
        {
            Logger.Info($"[Probe] cache HIT tool={toolName} docHandle={epochDoc:N} docRev={epochRev} hits={cache.Hits} misses={cache.Misses}");
            // A hit is merged again with this call's handle, chat epoch and revision, so a result
            // stored under an earlier chat epoch reaches the caller stamped with the current one.
            return VellafenToolResultEpoch.MergeIntoJson(cached, epochDoc, epochChat, epochRev);
        }

        // Document-less tools run on the caller thread.
        var callerThreadWork = CallerThreadWork(toolName, input, epochSession, ctx);

        // A non-null delegate means the tool is one of the document-less tools, so the SolidWorks
        // hop, the reentrancy fence and the epoch stamp are all skipped.
        if (callerThreadWork is not null)
        {
            // The delegate returned by InvariantWireCulture.Wrap is invoked at once, on this
            // thread.
            var threadResult = Vellafen.Shared.InvariantWireCulture.Wrap(callerThreadWork)();
            // Only static-cacheable tools memoise their caller-thread result.
            if (ProbeResultCache.IsStaticCacheable(toolName))
            {
                // The stored caller-thread result carries no epoch stamp; a later cache hit still
                // has one merged in, since the hit path stamps before returning.
                cache?.Store(cacheRoute, cacheInput, threadResult);
            }
            return threadResult;
        }

        // The probe bundles the work delegate, its disposition and the fence flag;
        // TurnSaveRule.Of(ctx) is resolved here, before the hop, and passed into the work.
        var work = SolidWorksThreadWork(
            toolName, input, cache,
            epochSession, epochDoc, epochChat, epochRev, TurnSaveRule.Of(ctx));

        // The reentrancy fence brackets the SolidWorks hop and nothing larger.
        string marshalled;
        // A using statement accepts a null resource, so when no fence is needed the block runs
        // with nothing to dispose.
        using (work.NeedsReentrancyFence ? SolidWorksReentrancyGuard.Enter() : null)
        {
            // Any exception raised by the work, such as the ArgumentException for an unknown
            // switched tool, leaves through this call and out of Execute.
            marshalled = InvokeRevocable(
                toolName, Vellafen.Shared.InvariantWireCulture.Wrap(work.Work));
        }

        // Raw results, currently only screenshots, skip both the stamp and the cache.
        if (work.Disposition == ProbeResultDisposition.Raw)
        {
            return marshalled;
        }

        // The stamp is applied on the caller thread, after the hop.
        var stampedResult = VellafenToolResultEpoch.MergeIntoJson(marshalled, epochDoc, epochChat, epochRev);
        // Stamped results from the feature dispatcher are returned but never stored; only
        // StampedAndCached results are written back under the canonical key.
        if (work.Disposition == ProbeResultDisposition.StampedAndCached)
        {
            cache?.Store(cacheRoute, cacheInput, stampedResult);
        }
        return stampedResult;
    }

    /// <summary>
    /// The path of SolidWorks's active document, or null when it cannot be read.
    /// </summary>
    private string? ActiveDocumentPath()
    {
        // COM calls on the active document can throw, for example while SolidWorks is busy, so
        // failures are logged and turned into null.
        try
        {
            // Also null when no document is open or the active object is not an IModelDoc2.
            return (_swApp.ActiveDoc as IModelDoc2)?.GetPathName();
        }
        catch (Exception ex)
        {
            Logger.Warn($"[Probe] the active document path could not be read: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// The document-less tools, run on the caller thread; null for every other tool.
    /// </summary>
    private Func<string>? CallerThreadWork(
        string toolName,
        IReadOnlyDictionary<string, object?>? input,
        AgentSession? epochSession,
        LoopExecutionContext? ctx)
    {
        // The first six arms match tool names exactly and are case-sensitive; the last three use
        // guards so their names match regardless of case. The model-context lookup reads only the
        // path on the SolidWorks thread and runs the lookup on the caller thread, while the
        // material list runs wholly on the SolidWorks thread.
        return toolName switch
        {
            "web_search" => () => HandleWebSearch(input),
            "fetch_url" => () => FetchUrlProbe.Fetch(_webFetchClient, input),
            "lookup_engineering_table" => () => EngineeringTableProbe.Lookup(input),
            "lookup_model_context" => () => ModelContextProbe.Lookup(_ragClient, _solidWorksThread.Invoke(ActiveDocumentPath), input),
            "list_materials" => () => _solidWorksThread.Invoke(() => MaterialLibraryProbe.List(_swApp, input)),
            "propose_preliminary_design" => () => HandleProposePreliminaryDesign(input, ctx),
            _ when string.Equals(toolName, "emit_solidworks_macro", StringComparison.OrdinalIgnoreCase)
                => () => HandleEmitSolidWorksMacro(input, ctx),
            _ when string.Equals(toolName, "update_plan", StringComparison.OrdinalIgnoreCase)
                => () => UpdatePlanTool.Handle(input, epochSession, ctx),
            _ when string.Equals(toolName, "propose_design_concepts", StringComparison.OrdinalIgnoreCase)
                => () => ConceptProposalTool.Handle(input, ctx),
            _ => null,
        };
    }

    /// <summary>
    /// Builds the work for a tool that touches SolidWorks, together with how its result is
    /// stamped and cached and whether the hop needs the reentrancy fence.
    /// </summary>
    private SolidWorksThreadProbe SolidWorksThreadWork(
        string toolName,
        IReadOnlyDictionary<string, object?>? input,
        ProbeResultCache? cache,
        AgentSession? epochSession,
        Guid me,
        long ce,
        long rev,
        TurnSaveRule rule)
    {
        // The fence flag comes from the registry for every branch except feature operations, which
        // always ask for it.
        var requiresReentrancyGuard = AgentToolRegistry.RequiresReentrancyGuard(toolName);

        // Bulk reads: one hop for all targets, each target cached under the sub-tool's own key.
        var bulkSubTool = BulkReadSubTool(toolName);
        // Bulk reads need the cache for their per-target entries; HandleBulkRead checks cache
        // against null before each use, so a call without a cache still reads every target.
        if (bulkSubTool is not null)
        {
            // A null input becomes an empty map here, which HandleBulkRead answers with its
            // "Provide pids[] or names[]" error.
            return new SolidWorksThreadProbe(() => HandleBulkRead(bulkSubTool, input ?? new Dictionary<string, object?>(), cache!, me, ce, rev),
                ProbeResultDisposition.StampedAndCached, requiresReentrancyGuard);
        }

        // Screenshots return their envelope raw, unstamped and uncached.
        if (toolName == "capture_model_screenshot")
        {
            // Screenshots are marked Raw, so Execute returns their envelope unchanged.
            return new SolidWorksThreadProbe(() => HandleCaptureModelScreenshot(input ?? new Dictionary<string, object?>()),
                ProbeResultDisposition.Raw, requiresReentrancyGuard);
        }

        // Feature operations go through the feature dispatcher; their result is stamped but not cached.
        if (_featureDispatcher.Handles(toolName))
        {
            // The audit id and the input JSON are built on the caller thread, before the hop, so
            // the SolidWorks-thread delegate only dispatches.
            var requestId = BuildAuditId(epochSession);
            var inputJson = System.Text.Json.JsonSerializer.Serialize(input ?? new Dictionary<string, object?>());
            // The disposition is Stamped rather than StampedAndCached because feature operations
            // can change the model, and a cached answer would replay a write.
            return new SolidWorksThreadProbe(() => _featureDispatcher.Dispatch(toolName, inputJson, requestId),
                ProbeResultDisposition.Stamped, true);
        }

        // The fallback probe is cacheable, so Execute stores its result after merging the epoch
        // values once more.
        return new SolidWorksThreadProbe(() =>
        {
            // Every tool but those of the switch below is answered by the document-bound
            // dispatcher, which also runs the tools that need no open document, stamps its result
            // with the document it read and answers an unknown tool itself.
            if (!SwitchedProbeTools.Contains(toolName))
            {
                // The dispatcher's result is merged with the same handle, epoch and revision that
                // Execute merges again after the hop, so both merges write identical values.
                return VellafenToolResultEpoch.MergeIntoJson(
                    ExecuteOnUi(toolName, input ?? new Dictionary<string, object?>(), epochSession!, new LocateScope(me, rev), rule),
                    me, ce, rev);
            }

            // Without an active document the switched tools answer with an error object, which is
            // stamped and cached like any other result of this probe.
            var doc = ActiveModelDoc();
            if (doc is null)
            {
                return VellafenToolResultEpoch.MergeIntoJson(
                    System.Text.Json.JsonSerializer.Serialize(new
                    {
                        error = "No active SolidWorks document.",
                        isPartDocument = false,
                    }),
                    me, ce, rev);
            }

            // A null assembly interface selects the error arms below for the assembly-only tools.
            var asmDoc = doc as IAssemblyDoc;
            var asmBottomUp = toolName.Equals("get_assembly_bottom_up_index", StringComparison.OrdinalIgnoreCase);

            var docPath = doc.GetPathName();
            // The switch runs on the lower-cased name, so these tools match regardless of case.
            // Each guarded error arm for an assembly tool comes before that tool's handler arm,
            // because switch arms are tried in order and the handler assumes an assembly. Any name
            // that reaches the default arm throws.
            var raw = (object)(toolName.ToLowerInvariant() switch
            {
                "get_active_document" => new
                {
                    path = docPath,
                    title = doc.GetTitle(),
                    isPartDocument = doc.GetType() == (int)swDocumentTypes_e.swDocPART,
                    isAssemblyDocument = doc.GetType() == (int)swDocumentTypes_e.swDocASSEMBLY,
                    dirty = doc.GetSaveFlag(),
                },
                "list_features" => (object)HandleListFeatures(doc, input),
                "list_features_ui_order" => HandleListFeaturesUiOrder(doc, input),
                "get_feature_tree_single_pass" => HandleGetFeatureTreeSinglePass(doc, input),
                "get_assembly_top_summary" when asmDoc is null => new { error = "Document is not an assembly (.sldasm)." },
                "get_assembly_top_summary" => BuildAssemblyTopSummary(doc, asmDoc),
                "get_assembly_components" when asmDoc is null => (object)new { error = "Document is not an assembly (.sldasm)." },
                "get_assembly_components" => HandleGetAssemblyComponents(doc, input),
                "get_assembly_bottom_up_index" when asmDoc is null => new { error = $"{toolName} requires an active assembly document." },
                "get_assembly_bottom_up_index" => HandleGetAssemblyBottomUpIndex(doc, input),
                "inspect_assembly_component" when asmDoc is null => new { error = $"{toolName} requires an active assembly document." },
                "get_assembly_third_levels" when asmDoc is null => new { error = $"{toolName} requires an active assembly document." },
                "get_assembly_component_second_levels" when asmDoc is null => new { error = $"{toolName} requires an active assembly document." },
                "inspect_assembly_component" => HandleInspectAssemblyComponent(doc, input),
                "get_assembly_third_levels" => HandleGetAssemblyThirdLevels(doc, input),
                "get_assembly_component_second_levels" => HandleGetAssemblyComponentSecondLevels(doc, input),
                "list_custom_properties" => HandleListCustomProperties(doc, input),
                "list_materials" => (object)HandleListMaterials(input),
                "get_mass_properties" => HandleGetMassProperties(doc),
                "list_work_planes" => HandleListWorkPlanes(doc),
                "list_dimension_values" => HandleListDimensionValues(doc, input),
                "list_equations" => HandleListEquations(doc),
                _ => throw new ArgumentException($"Unknown SolidWorks probe tool: {toolName}."),
            });

            // The payload is measured before AddSeam, with a lower threshold of 120,000
            // characters, so the log shows the size of the tool's own data.
            var baseSerialized = System.Text.Json.JsonSerializer.Serialize(raw);
            if (_logger is not null && baseSerialized.Length > 120_000)
            {
                _logger.LogInformation("[Probe] {Tool} result is large: {Length} chars", toolName, baseSerialized.Length);
            }

            // The seam-augmented object is serialized again in full, so a large result is
            // serialized twice.
            raw = AddSeam(raw);
            var serialized = System.Text.Json.JsonSerializer.Serialize(raw);

            // Large results bloat the next request's context; log their size.
            if (_logger is not null && serialized.Length > 200_000)
            {
                // The warning fires only above 200,000 characters; the result is still returned in
                // full, and nothing here trims it.
                _logger.LogWarning(
                    "[Probe] Tool {Tool} returned {Length} chars (envelope cap exceeded — should be truncated by ChatEnvelopeBuilder).",
                    toolName, serialized.Length);
            }
            // Every switched result, error objects included, leaves the SolidWorks thread already
            // stamped.
            return VellafenToolResultEpoch.MergeIntoJson(serialized, me, ce, rev);
        }, ProbeResultDisposition.StampedAndCached, requiresReentrancyGuard);
    }

    /// <summary>
    /// <c>list_features_ui_order</c> shares the cache partition of <c>list_features</c>.
    /// </summary>
    private static string CanonicalCacheToolName(string toolName) =>
        string.Equals(toolName, "list_features_ui_order", StringComparison.OrdinalIgnoreCase)
            ? "list_features"
            : toolName;

    /// <summary>
    /// Folds inputs that <c>list_features</c> treats as equivalent onto one cache key: a
    /// <c>pageSize</c> equal to the effective default and a <c>pageToken</c> of zero are dropped.
    /// Every other tool's input is returned unchanged.
    /// </summary>
    private static IReadOnlyDictionary<string, object?>? CanonicalCacheInput(
        string toolName, IReadOnlyDictionary<string, object?>? input)
    {
        // Null and empty inputs are returned as is, since there is nothing to fold.
        if (input is null || input.Count == 0)
        {
            return input;
        }

        // Every tool other than list_features returns its input unchanged, so only that partition
        // is folded; the ui-order variant reaches here already renamed by CanonicalCacheToolName.
        if (!string.Equals(toolName, "list_features", StringComparison.OrdinalIgnoreCase))
        {
            return input;
        }

        // The folded map compares keys without regard to case, so a later key that differs only in
        // case overwrites an earlier one.
        var folded = new Dictionary<string, object?>(input.Count, StringComparer.OrdinalIgnoreCase);
        foreach (var pair in input)
        {
            // The checks re-read the values through ToolInputReader, not pair.Value. For example
            // {pageSize: EffectiveFeatureListPageSize, pageToken: 0, filter: "Cut"} folds to
            // {filter: "Cut"}, the same key as {filter: "Cut"} alone, while pageToken: 2 is kept.
            var isPageSize = string.Equals(pair.Key, "pageSize", StringComparison.OrdinalIgnoreCase)
                && ToolInputReader.GetPositiveInt(input, "pageSize", EffectiveFeatureListPageSize) == EffectiveFeatureListPageSize;
            var isToken = string.Equals(pair.Key, "pageToken", StringComparison.OrdinalIgnoreCase)
                && ToolInputReader.GetInt(input, "pageToken", 0) == 0;
            if (!isPageSize && !isToken)
            {
                folded[pair.Key] = pair.Value;
            }
        }

        // The result is a new dictionary even when nothing was dropped, so the caller's input is
        // never changed.
        return folded;
    }

    /// <summary>Invokes the internal SolidWorks API call for one target in a bulk request.</summary>
    private string InvokeBulkSubTool(string subTool, IModelDoc2 doc, IReadOnlyDictionary<string, object?> subInput) =>
        subTool == "get_feature_dimensions"
            ? HandleGetFeatureDimensions(doc, subInput)
            : HandleGetFeatureDetails(doc, subInput);

    /// <summary>
    /// The bulk request list: <c>pids</c> entries first, then <c>names</c> entries, each keyed by
    /// its kind. Entries beyond <paramref name="hardCap"/> are reported in <paramref name="dropped"/>.
    /// </summary>
    internal static List<Dictionary<string, string>> BulkReadRequests(
        IReadOnlyDictionary<string, object?> input, int hardCap, out List<string> dropped)
    {
        // Both lists go through ExtractStringList, so blank entries are skipped and the rest
        // trimmed before they are counted against the cap.
        var pids = ExtractStringList(input, "pids");
        var names = ExtractStringList(input, "names");
        var requests = new List<Dictionary<string, string>>(pids.Count + names.Count);
        foreach (var pid in pids)
        {
            // Each request holds exactly one key, "pid" or NewDocumentNameKey, and the drop loop
            // below relies on that.
            requests.Add(new Dictionary<string, string> { ["pid"] = pid });
        }

        foreach (var name in names)
        {
            requests.Add(new Dictionary<string, string> { [NewDocumentNameKey] = name });
        }

        // dropped is assigned on every path, so callers always get a list, empty when nothing
        // exceeded the cap.
        dropped = [];
        if (requests.Count <= hardCap)
        {
            return requests;
        }

        // The overflow is the tail of the list in order. With hardCap 2, pids [a, b] and names
        // [c], the result is [a, b] and dropped is [c].
        for (var index = hardCap; index < requests.Count; index++)
        {
            // The name key is checked first, and a request without it must be a pid request.
            dropped.Add(requests[index].TryGetValue(NewDocumentNameKey, out var name) ? name : requests[index]["pid"]);
        }

        return requests.Take(hardCap).ToList();
    }

    /// <summary>
    /// Maps a bulk-read tool to the single-target sub-tool each of its targets is routed
    /// through; null for every other tool.
    /// </summary>
    internal static string? BulkReadSubTool(string toolName) => toolName switch
    {
        "get_features_bulk" => "get_feature_details",
        "get_feature_dimensions_bulk" => "get_feature_dimensions",
        _ => null,
    };

    /// <summary>
    /// Executes a bulk-feature-read tool: each target in <c>pids</c> and <c>names</c> is served
    /// from the cache under the sub-tool's own key when possible, otherwise read through
    /// <paramref name="subTool"/>, stamped and cached; the results are returned in one envelope.
    /// </summary>
    /// <param name="subTool">The sub-tool name (e.g. "get_feature_details") that performs each read.</param>
    /// <param name="input">Bulk call's input map, carrying <c>pids</c> and/or <c>names</c>.</param>
    /// <param name="cache">ProbeResultCache used both to check for HITs and to populate MISSes.</param>
    /// <param name="me">The document handle for cache keying and stamping.</param>
    /// <param name="ce">The chat epoch for stamping.</param>
    /// <param name="rev">The current doc revision for cache keying and stamping.</param>
    private string HandleBulkRead(
        string subTool,
        IReadOnlyDictionary<string, object?> input,
        ProbeResultCache cache,
        Guid me, long ce, long rev)
    {
        // The lists are copied into fresh List instances, so the clamping below can remove entries
        // without touching the caller's input.
        var pidList = ExtractStringList(input, "pids");
        var nameList = ExtractStringList(input, "names");
        // The error envelope still carries an empty results array, so readers of the results field
        // always find an array.
        if (pidList.Count == 0 && nameList.Count == 0)
        {
            return System.Text.Json.JsonSerializer.Serialize(new
            {
                error = "Provide pids[] or names[] (or both).",
                results = new List<object>(),
            });
        }

        // At most 25 targets are read per call; the rest are reported as dropped.
        var requestCount = pidList.Count + nameList.Count;
        var dropped = new List<string>();
        if (requestCount > ProbeLimits.FeaturesBulkMaxRequests)
        {
            Logger.Warn($"[Probe] get_features_bulk: clamping {requestCount} requests to {ProbeLimits.FeaturesBulkMaxRequests}");

            // Entries come off the tail, names before pids, so pids are kept first. With a cap of
            // 25, 20 pids and 10 names, the last five names are dropped and every pid is kept.
            while (pidList.Count + nameList.Count > ProbeLimits.FeaturesBulkMaxRequests)
            {
                // Drop from the tail, names before pids.
                if (nameList.Count > 0)
                {
                    dropped.Add(nameList[^1]);
                    nameList.RemoveAt(nameList.Count - 1);
                }
                else
                {
                    dropped.Add(pidList[^1]);
                    pidList.RemoveAt(pidList.Count - 1);
                }
            }

            // The drops were collected tail first; reversing puts droppedRequests back in input
            // order.
            dropped.Reverse();
        }

        // Slots are created in request order, pids then names. Each miss remembers its slot index
        // so a later read fills the right entry in place.
        var resultsArr = new List<Dictionary<string, object?>>(pidList.Count + nameList.Count);

        var cacheHitCount = 0;
        var cacheMissCount = 0;
        // Misses are collected first and read afterwards, so every cache probe runs before any
        // SolidWorks read in this call.
        var pendingMisses = new List<(int Index, string Pid)>();

        var pendingNameMisses = new List<(int Index, string Name)>();
        for (var i = 0; i < pidList.Count; i++)
        {
            var pid = pidList[i];
            var slotIndex = resultsArr.Count;
            var resultSlot = new Dictionary<string, object?> { ["pid"] = pid };
            resultsArr.Add(resultSlot);
            // The cache key is the single-target sub-tool with a one-key input, the same shape as
            // subInput below, so a bulk read and a lone get_feature_details call for the same pid
            // share one entry.
            var cacheInput = new Dictionary<string, object?> { ["pid"] = pid };

            if (cache != null && cache.TryGet(subTool, cacheInput, me, rev, out var cachedJson))
            {
                // The cached JSON is parsed back into an object so the envelope nests it rather
                // than embedding an escaped string.
                resultSlot["result"] = SafeParseJsonObject(cachedJson);
                cacheHitCount++;
                continue;
            }

            pendingMisses.Add((slotIndex, pid));
        }

        for (var i = 0; i < nameList.Count; i++)
        {
            var name = nameList[i];
            var slotIndex = resultsArr.Count;
            var resultSlot = new Dictionary<string, object?>
            {
                [NewDocumentNameKey] = name,
            };
            resultsArr.Add(resultSlot);

            // Name lookups key on NewDocumentNameKey, matching the shape that the name read below
            // stores under.
            var cacheInput = new Dictionary<string, object?> { [NewDocumentNameKey] = name };
            if (cache != null && cache.TryGet(subTool, cacheInput, me, rev, out var cachedJson))
            {
                resultSlot["result"] = SafeParseJsonObject(cachedJson);
                cacheHitCount++;
                continue;
            }

            pendingNameMisses.Add((slotIndex, name));
        }

        // The miss count is every target not served from the cache, whether its later read
        // succeeds or fails.
        cacheMissCount = pendingMisses.Count + pendingNameMisses.Count;
        Logger.Info($"[Probe] get_features_bulk: total={resultsArr.Count} cacheHits={cacheHitCount} cacheMisses={cacheMissCount}");

        // Misses are read one at a time on the SolidWorks thread; the active document is read
        // again for each target, so one that becomes unavailable mid-batch fails only the
        // remaining targets.
        foreach (var (idx, pid) in pendingMisses)
        {
            try
            {
                if (_swApp.ActiveDoc is not IModelDoc2 doc)
                {
                    resultsArr[idx]["error"] = "No active document";
                    continue;
                }

                var subInput = new Dictionary<string, object?> { ["pid"] = pid };
                // Each result is stamped before it is stored, so later hits, single or bulk, carry
                // the epoch values they were read under.
                var subJson = VellafenToolResultEpoch.MergeIntoJson(InvokeBulkSubTool(subTool, doc, subInput), me, ce, rev);
                cache?.Store(subTool, subInput, subJson);
                resultsArr[idx]["result"] = SafeParseJsonObject(subJson);
            }
            catch (Exception subEx)
            {
                resultsArr[idx]["error"] = subEx.Message; // per-target error — one bad pid doesn't fail the whole batch
            }
        }

        foreach (var (idx, name) in pendingNameMisses)
        {
            try
            {
                if (_swApp.ActiveDoc is not IModelDoc2 doc)
                {
                    resultsArr[idx]["error"] = "No active document";
                    continue;
                }

                var subInput = new Dictionary<string, object?> { [NewDocumentNameKey] = name };
                var subJson = VellafenToolResultEpoch.MergeIntoJson(InvokeBulkSubTool(subTool, doc, subInput), me, ce, rev);
                cache?.Store(subTool, subInput, subJson);
                resultsArr[idx]["result"] = SafeParseJsonObject(subJson);
            }
            catch (Exception subEx)
            {
                // As with pids, a failing name fills only its own slot's error and the batch goes
                // on.
                resultsArr[idx]["error"] = subEx.Message;
            }
        }

        // requestCount is the count before clamping and servedCount the count of slots after it,
        // errors included; the dropped fields are null when nothing was clamped.
        var envelope = new
        {
            results = resultsArr,
            cacheHits = cacheHitCount,
            cacheMisses = cacheMissCount,
            requestCount,
            servedCount = resultsArr.Count,
            clamped = dropped.Count > 0,
            droppedRequests = dropped.Count > 0 ? dropped : null,
            droppedNote = dropped.Count > 0
                ? $"{dropped.Count} of {requestCount} requests exceeded the {ProbeLimits.FeaturesBulkMaxRequests}-per-call cap and were NOT "
                    + "read. They are listed in droppedRequests — call again for those before concluding anything about them."
                : null,
        };

        return System.Text.Json.JsonSerializer.Serialize(envelope);
    }

    private static List<string> ExtractStringList(IReadOnlyDictionary<string, object?>? input, string key)
    {
        // Accepts any non-string enumerable or a single string; blank entries are skipped and
        // the rest trimmed.
        var result = new List<string>();
        // A missing key and a null value both give an empty list.
        if (input is null || !input.TryGetValue(key, out var raw) || raw is null)
        {
            return result;
        }

        // A string is itself enumerable, as characters, so it is excluded here and handled as a
        // single entry below. For example ["a", " b ", "", null] yields ["a", "b"].
        if (raw is IEnumerable enumerable and not string)
        {
            foreach (var item in enumerable)
            {
                var text = item?.ToString();
                if (!string.IsNullOrWhiteSpace(text))
                {
                    // Each item's ToString text is kept, so numeric pids given as numbers become
                    // their string forms.
                    result.Add(text!.Trim());
                }
            }

            return result;
        }

        // A non-string, non-enumerable value such as a bare number yields an empty list.
        if (raw is string single && !string.IsNullOrWhiteSpace(single))
        {
            result.Add(single.Trim());
        }

        return result;
    }

    /// <summary>
    /// Parses a cached per-target JSON string back into an object so it can be embedded
    /// inline in the bulk envelope; embedding it raw would double-encode it on the wire.
    /// If the string is not parseable, or parses to nothing, the string itself is returned.
    /// </summary>
    private static object? SafeParseJsonObject(string json)
    {
        // A blank string yields an empty object, not the blank string itself.
        if (string.IsNullOrWhiteSpace(json))
        {
            return new Dictionary<string, object?>();
        }

        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            // The element is converted while the JsonDocument is still open, since the using
            // declaration disposes it when the method returns.
            return JsonElementToObject(doc.RootElement) ?? json;
        }
        catch
        {
            // Malformed JSON falls back to the raw string, so one unreadable cache entry cannot
            // fail the whole bulk envelope.
            return json;
        }
    }

    /// <summary>
    /// This and the readers below forward straight to ToolInputReader: FirstNonBlank to
    /// GetFirstString and each of the others to the method of the same name, so their null, default
    /// and parsing rules are those of ToolInputReader.
    /// </summary>
    private static string? GetString(IReadOnlyDictionary<string, object?>? input, string key)
    {
        return ToolInputReader.GetString(input, key);
    }

    /// <summary>
    /// First non-blank string among <paramref name="keys"/>.
    /// </summary>
    private static string? FirstNonBlank(IReadOnlyDictionary<string, object?>? input, params string[] keys)
    {
        return ToolInputReader.GetFirstString(input, keys);
    }

    private static double? GetNullableDouble(IReadOnlyDictionary<string, object?>? input, string key)
    {
        return ToolInputReader.GetNullableDouble(input, key);
    }

    private static bool GetBool(IReadOnlyDictionary<string, object?>? input, string key, bool defaultValue)
    {
        return ToolInputReader.GetBool(input, key, defaultValue);
    }

    private static int? GetNullableInt(IReadOnlyDictionary<string, object?>? input, string key)
    {
        return ToolInputReader.GetNullableInt(input, key);
    }

    private static int GetInt(IReadOnlyDictionary<string, object?>? input, string key, int defaultValue)
    {
        return ToolInputReader.GetInt(input, key, defaultValue);
    }

    private static int GetPositiveInt(IReadOnlyDictionary<string, object?>? input, string key, int defaultValue)
    {
        return ToolInputReader.GetPositiveInt(input, key, defaultValue);
    }

    /// <summary>
    /// Reads a string list through the shared <see cref="ToolInputReader"/> normaliser.
    /// </summary>
    private static List<string> GetStringList(IReadOnlyDictionary<string, object?>? input, string key)
    {
        return ToolInputReader.GetStringList(input, key);
    }

    /// <summary>
    /// The emit tool's list reader.
    /// </summary>
    private static List<string> ParseStringListForEmit(IReadOnlyDictionary<string, object?>? input, string key)
    {
        return ToolInputReader.ParseStringListForEmit(input, key);
    }

    private static Dictionary<string, object?>? GetNestedInput(
        IReadOnlyDictionary<string, object?>? input,
        string key)
    {
        return ToolInputReader.GetNestedInput(input, key);
    }

    private static object? JsonElementToObject(JsonElement el)
    {
        return ToolInputReader.JsonElementToObject(el);
    }

    private object BuildAssemblyTopSummary(IModelDoc2 doc, IAssemblyDoc asmDoc)
    {
        // Each section runs in its own try with an empty catch, so a failing read leaves only that
        // key out and the rest of the summary is still returned.
        var summary = new Dictionary<string, object?>();
        try
        {
            // totalComponentCount is missing from the summary whenever the extractor throws.
            summary["totalComponentCount"] = _extractor.ExtractComponentCount(doc);
        }
        catch
        {
        }

        try
        {
            // mateCount is likewise missing when walking the mates fails.
            summary["mateCount"] = MateTreeWalker.AllMates(doc).Count;
        }
        catch
        {
        }

        var topLevel = new List<Dictionary<string, object?>>();
        // At most 40 top-level rows are returned; topLevelTruncated is set only when a 41st
        // component is reached, and it is absent otherwise.
        const int cap = 40;
        try
        {
            // Passing true to GetComponents asks SolidWorks for the top-level components only; a
            // null or non-array result leaves the list empty.
            var roots = asmDoc.GetComponents(true) as object[];
            if (roots is not null)
            {
                foreach (var root in roots)
                {
                    // Entries that are not components are skipped and do not count toward the cap.
                    if (root is not IComponent2 rootComp)
                    {
                        continue;
                    }

                    if (topLevel.Count >= cap)
                    {
                        summary["topLevelTruncated"] = true;
                        break;
                    }

                    var suppRoot = SafeSuppression(rootComp);
                    // Children are read through SafeInvokeObject; only their count is reported,
                    // and 0 when the call yields no array.
                    var children = ComInteropHelpers.SafeInvokeObject(rootComp, "GetChildren") as object[];
                    var row = new Dictionary<string, object?>
                    {
                        ["name"] = SafeComponentName(rootComp),
                        ["state"] = SuppressionLabel(suppRoot),
                        ["configuration"] = SafeReferencedConfig(rootComp),
                        ["childCount"] = children?.Length ?? 0,
                    };

                    // The placement and instance-state keys are merged into the row, so a key from
                    // those projections would replace one set above.
                    foreach (var kv in PlacementAndInstanceState(rootComp))
                    {
                        row[kv.Key] = kv.Value;
                    }

                    topLevel.Add(row);
                }
            }
        }
        catch
        {
        }

        summary["topLevelComponents"] = topLevel;
        summary["topLevelCount"] = topLevel.Count;
        return summary;
    }

    private Dictionary<string, object?> BuildComponentTreeNode(
        IModelDoc2 doc,
        IComponent2 comp,
        ref int budget,
        int maxDepth,
        int depth,
        bool includePlacement)
    {
        // The budget is shared by reference across the whole recursion, and every node, this one
        // included, spends one unit before anything else.
        budget -= 1;
        // The pid is an empty string when no persistent reference id can be read.
        var pid = ComInteropHelpers.TryGetPersistentReferenceId(doc, comp) ?? "";
        var supp = SafeSuppression(comp);
        var node = new Dictionary<string, object?>
        {
            ["pid"] = pid,
            ["name"] = SafeComponentName(comp),
            ["type"] = SuppressionLabel(supp),
            ["configuration"] = SafeReferencedConfig(comp),
            ["referencedDocument"] = SafeReferencedDocumentName(comp),
        };
        if (includePlacement)
        {
            foreach (var kv in PlacementAndInstanceState(comp))
            {
                node[kv.Key] = kv.Value;
            }
        }

        // Children are expanded only below maxDepth and while budget remains. For example, with
        // budget 3 and a root of five leaf children, the root leaves 2, two children spend the
        // rest, and the third child finds 0 and sets childrenTruncated.
        if (depth < maxDepth && budget > 0)
        {
            var children = ComInteropHelpers.SafeInvokeObject(comp, "GetChildren") as object[];
            if (children is { Length: > 0 })
            {
                // childCount is the number of children returned, which can exceed the nodes kept
                // once the budget runs out or non-components are skipped.
                node["childCount"] = children.Length;
                var kids = new List<Dictionary<string, object?>>();
                foreach (var ch in children)
                {
                    if (ch is not IComponent2 childComp)
                    {
                        continue;
                    }

                    // The budget is checked before each child, so a deep subtree that used up the
                    // budget truncates its later siblings too.
                    if (budget <= 0)
                    {
                        node["childrenTruncated"] = true;
                        break;
                    }
                    kids.Add(BuildComponentTreeNode(doc, childComp, ref budget, maxDepth, depth + 1, includePlacement));
                }

                // A node whose children were all skipped gets no "children" key, though childCount
                // is still set.
                if (kids.Count > 0)
                {
                    node["children"] = kids;
                }
            }
        }

        return node;
    }

    /// <summary>
    /// The placement and instance-state columns, delegated to the shared
    /// <c>ComponentPlacement</c> and <c>ComponentInstanceState</c> projections rather than
    /// recomputed here.
    /// </summary>
    internal static IEnumerable<KeyValuePair<string, object?>> PlacementAndInstanceState(IComponent2? comp)
    {
        // An iterator method, so the COM reads behind both projections run only when the caller
        // enumerates the result; placement keys come before instance-state keys.
        foreach (var kv in ComponentPlacement.Row(comp))
        {
            yield return kv;
        }

        foreach (var kv in ComponentInstanceState.Row(comp))
        {
            yield return kv;
        }
    }

    internal static string SafeComponentName(IComponent2 comp)
    {
        try
        {
            // A null name and a throwing COM read both come back as an empty string.
            return comp.Name2 ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>Suppression state as the int GetSuppression* returns.</summary>
    internal static int SafeSuppression(IComponent2 comp)
    {
        try
        {
            // GetSuppression2 is tried first and GetSuppression only when that throws.
            return comp.GetSuppression2();
        }
        catch
        {
            try
            {
                return comp.GetSuppression();
            }
            catch
            {
                // -1 is returned when both reads throw, and SuppressionLabel turns it into
                // "Unreadable".
                return -1;
            }
        }
    }

    private static string SafeReferencedConfig(IComponent2 comp)
    {
        try
        {
            // A null configuration or a failing read both give an empty string.
            return comp.ReferencedConfiguration ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Extracts the bare file name from a component's referenced document path; empty when
    /// there is no path.
    /// </summary>
    internal static string ReferencedDocumentNameOf(string? referencedPath)
    {
        // Path.GetFileName keeps only the last segment, so a path ending in "bracket.sldprt"
        // becomes "bracket.sldprt".
        return string.IsNullOrWhiteSpace(referencedPath) ? "" : Path.GetFileName(referencedPath);
    }

    internal static string SafeReferencedDocumentName(IComponent2 comp)
    {
        try
        {
            // A failure while resolving the path is swallowed, and the component then reports an
            // empty document name.
            return ReferencedDocumentNameOf(LiveDocumentResolver.GetReferencedDocumentPath(comp));
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Folds <c>get_assembly_components</c>'s flat component list into per-document and
    /// per-configuration quantities, counting suppressed instances separately and instances
    /// without a referenced document on their own.
    /// </summary>
    internal static object BuildComponentQuantityRollup(List<Dictionary<string, object?>> items)
    {
        // Rows are grouped case-insensitively, so two keys that differ only in case count as one
        // document.
        var byDocument = new Dictionary<string, Dictionary<string, object?>>(StringComparer.OrdinalIgnoreCase);
        var withoutDocument = 0;
        foreach (var item in items)
        {
            var document = item.TryGetValue("referencedDocument", out var documentValue)
                ? documentValue as string ?? ""
                : "";
            // Items without a document name are only counted in withoutDocument and never appear
            // in byQuantity.
            if (string.IsNullOrWhiteSpace(document))
            {
                withoutDocument++;
                continue;
            }

            var documentPath = item.TryGetValue("referencedDocumentPath", out var pathValue) ? pathValue as string ?? "" : "";
            var configuration = item.TryGetValue("configuration", out var configValue) ? configValue as string ?? "" : "";
            // An instance counts as suppressed only when its "type" label equals "Suppressed", the
            // label SuppressionLabel gives state 0.
            var suppressed = item.TryGetValue("type", out var typeValue)
                && string.Equals(typeValue as string, nameof(ModelComponentQuantityInventory.ComponentQuantityState.Suppressed), StringComparison.OrdinalIgnoreCase);
            // The key is the normalized path, or the bare name when there is no path, joined to
            // the configuration by a NUL character, so one document used in two configurations
            // yields two rows.
            var key = (string.IsNullOrWhiteSpace(documentPath) ? document : LiveDocumentResolver.NormalizeDocumentPath(documentPath)) + "\0" + configuration;
            if (!byDocument.TryGetValue(key, out var row))
            {
                row = new Dictionary<string, object?>
                {
                    ["document"] = document,
                    ["documentPath"] = documentPath,
                    ["configuration"] = configuration,
                    ["quantity"] = 0,
                    ["suppressedQuantity"] = 0,
                };
                byDocument[key] = row;
            }

            var field = suppressed ? "suppressedQuantity" : "quantity";
            // For example, three instances of one document and configuration, one of them
            // suppressed, give quantity 2 and suppressedQuantity 1.
            row[field] = (int)row[field]! + 1;
        }

        // Rows are sorted by unsuppressed quantity, highest first, and ties are broken by document
        // name.
        var byQuantity = byDocument.Values.OrderByDescending(r => (int)r["quantity"]!).ThenBy(r => (string)r["document"]!).ToList();
        return new { byQuantity, distinctDocumentCount = byDocument.Count, withoutDocument };
    }

    /// <summary>
    /// States 1 and 4 both map to Lightweight and 2 and 3 both to Resolved; any other value,
    /// including the -1 from SafeSuppression, is reported as Unreadable.
    /// </summary>
    internal static string SuppressionLabel(int supp) => supp switch
    {
        0 => "Suppressed",
        1 => "Lightweight",
        4 => "Lightweight",
        3 => "Resolved",
        2 => "Resolved",
        5 => "IdMismatch",
        _ => "Unreadable",
    };

    private string ExecuteWithoutAnActiveDocument(string toolName, IReadOnlyDictionary<string, object?> input)
    {
        try
        {
            // Three tools that open or switch documents are handled here; every other name goes to
            // PaidAnalysisTools.RunWithoutADocument.
            return toolName switch
            {
                "create_new_document" => HandleCreateNewDocument(input),
                "activate_document" => HandleActivateDocument(input),
                "open_document" => HandleOpenDocument(input),
                _ => PaidAnalysisTools.RunWithoutADocument(toolName, input, _swApp, _documentReads, _logger),
            };
        }
        catch (Exception ex)
        {
            // A failing tool is logged and answered with {ok: false, error} instead of throwing to
            // the caller.
            _logger?.LogWarning(ex, "SolidWorksProbeTools.{Tool} failed", toolName);
            // Only the exception message reaches the result; the full exception goes to the log
            // when a logger is present.
            return JsonSerializer.Serialize(new { ok = false, error = ex.Message });
        }
        finally
        {
            // Rebind the run's document to whatever SolidWorks reports active after the tool.
            RebindRunDocumentToActive();
        }
    }

}
