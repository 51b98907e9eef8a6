using System.Runtime.InteropServices;
using System.Text.Json;
using Vellafen.AddIn.Core.SolidWorksAutomation;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Vellafen.FeatureEngine.Context;
using Vellafen.AddIn.Utils;
using FtnFeatureParameters = Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction.FeatureParameterExtractor;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.AddIn.Core.DynamicContext;

public sealed partial class SolidWorksProbeTools : IAgentToolExecutor
{
    private string HandleListFeatures(
        IModelDoc2 doc,
        IReadOnlyDictionary<string, object> input,
        ProbeResultCache? cache = null)
    {
        // pageSize must be positive and falls back to the configured page size. pageToken defaults
        // to 0, the start of the filtered list.
        var pageSize = GetPositiveInt(input, "pageSize", EffectiveFeatureListPageSize);
        var pageToken = GetInt(input, "pageToken", 0);
        var typeFilter = GetString(input, "typeFilter");
        var nameFilter = GetString(input, "nameFilter");

        Logger.Info($"[Probe] list_features input: pageSize={pageSize}, pageToken={pageToken}, typeFilter='{typeFilter}', nameFilter='{nameFilter}'");

        // The probe walks the tree, which can change the user's selection. The scope restores the
        // selection when the method returns, on every path.
        using var _ = SelectionPreserver.Capture(doc);

        var all = IdentityFeatureTree(doc, cache);
        Logger.Info($"[Probe] list_features: tree flat count={all.Count} (before filters)");

        // Index the full, unfiltered tree: every row's roleTags must be stable whether
        // or not the caller filtered, so the same feature never changes role per page.
        var index = BuildFeatureIndex(all);

        // Map each node back to its walk position before any filtering. Reference
        // identity is used, so each node instance keeps its own position.
        var orderOf = new Dictionary<FeatureTreeNode, int>(ReferenceEqualityComparer.Instance);
        for (var i = 0; i < all.Count; i++)
            orderOf[all[i]] = i;

        // typeFilter and nameFilter narrow the full walk *before* counting or paging, so
        // totalCount and nextPageToken describe the filtered set.
        var filtered = all;
        if (!string.IsNullOrWhiteSpace(typeFilter))
        {
            var tf = typeFilter.Trim();
            if (FeatureFamilyQuery.TryResolve(tf, out var families))
            {
                // A bare term ("hole") is an intent: resolve it to its engineering
                // vocabulary so callers need not know the model's naming conventions.
                // Owner detection is only done for hole families so non-hole queries stay free.
                IReadOnlySet<string> owners = WantsHoles(families)
                    ? BoreOwners(doc)
                    : new HashSet<string>(StringComparer.OrdinalIgnoreCase).ToReadOnlySet();
                filtered = filtered.Where(n => FeatureFamilyQuery.Matches(
                    n.TypeName,
                    owners.Contains(n.Name ?? ""),
                    families)).ToList();
            }
            else
            {
                // If the filter is not a known family, it is a plain case-insensitive substring
                // match on TypeName. A null TypeName matches nothing.
                filtered = filtered.Where(n =>
                        (n.TypeName ?? "").IndexOf(tf, StringComparison.OrdinalIgnoreCase) >= 0)
                    .ToList();
            }
        }
        if (!string.IsNullOrWhiteSpace(nameFilter))
        {
            var nf = nameFilter.Trim();
            filtered = filtered.Where(n =>
                    (n.Name ?? "").IndexOf(nf, StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();
        }

        var total = filtered.Count;
        // Paging is offset-based: pageToken is the index of the first row in the filtered list. A
        // token past the end gives an empty page, and totalCount is still reported.
        var sliced = filtered.Skip(pageToken).Take(pageSize).ToList();
        var items = sliced.Select(n => {
            var row = BuildFeatureListRow(n);
            // Every row also names the feature's role in the model, in the same
            // engineering vocabulary the rest of the tools use.
            var position = orderOf.TryGetValue(n, out var p) ? p : 0;
            var entry = new CadModelIndex.FeatureEntry
                { Name = n.Name ?? "", TypeName = n.TypeName ?? n.NodeType ?? "", Order = position };
            var tags = index.FeatureTagsOf(entry);
            if (tags.Count > 0) row["roleTags"] = tags;
            return row;
        }).ToList();
        var nextOffset = pageToken + sliced.Count;
        // The next token is pageToken + pageSize, and it is null when this page reaches the end.
        // Example: total=45, pageSize=20, pageToken=40 gives 5 rows, nextOffset=45, so there is no
        // next page.
        string? nextPageToken = nextOffset >= total
            ? null
            : (pageToken + pageSize).ToString();

        Logger.Info($"[Probe] list_features: after filters total={total}, page count={items.Count}, itemNames=[{string.Join(", ", items.Select(i => i["name"].ToString()))}]");

        // Tell the caller when this view is the whole tree and when it emphatically isn't.
        // A single-part document has no level to cut, so an exhaustive walk there carries no
        // caveat; only an actual assembly pays the nested-subassembly disclaimer.
        var isAssembly = ComInteropHelpers.SwDocumentType(doc) == (int)swDocumentTypes_e.swDocASSEMBLY;
        var result = new Dictionary<string, object?>
        {
            ["items"] = items,
            ["totalCount"] = total,
            ["nextPageToken"] = nextPageToken ?? "",
            ["viewIsCompleteTree"] = ComputeViewIsCompleteTree(
                items.Count, total, typeFilter, nameFilter, isAssembly, _extractor.LastWalkTruncatedAtMaxDepth)
        };
        // Only assemblies get the depth caveat, since a part has no nested levels to cut.
        if (isAssembly)
        {
            result["completenessCaveat"] =
                "This walk stops at depth 2, so features inside nested " +
                "sub-assemblies are NOT listed and viewIsCompleteTree is false on every assembly. Absence from this list is not evidence a feature does not exist — read inside a component with list_component_features or search_component_features.";
        }
        // This only fires when the walk had rows but the filters removed them all. An empty tree
        // reports totalCount 0 with no hint.
        if (total == 0 && all.Count > 0)
        {
            // The filter emptied the walk — say so, and show the caller what types the
            // walk actually contained, so they can fix the filter instead of concluding
            // the feature is absent.
            result["filterMatchedNothing"] = true;
            result["unfilteredCount"] = all.Count;
            // NodeType stands in where TypeName is null, and "Unknown" only when both are null.
            // Blank types are dropped and duplicates are merged ignoring case.
            result["availableTypes"] = all
                .Select(n => n.TypeName ?? n.NodeType ?? "Unknown")
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(t => t, StringComparer.OrdinalIgnoreCase)
                .ToList();
            result["filterHint"] =
                "Your filter matched no features, but the tree is NOT empty — this is not evidence the feature is absent. Re-read availableTypes above and re-filter, or call list_features with no filter to see the whole tree.";
        }
        return JsonSerializer.Serialize(result);
    }

    private string HandleSearchFeatures(
        IModelDoc2 doc, IReadOnlyDictionary<string, object> input,
        ProbeResultCache? cache = null)
    {
        var query = GetString(input, "query");
        Logger.Info($"[Probe] search_features input: query={TelemetryRedaction.RedactText(query)}");
        // A blank query returns an error object with an empty matches list instead of searching
        // the whole tree.
        if (string.IsNullOrWhiteSpace(query))
            return JsonSerializer.Serialize(new { error = "query is required", matches = new List<object>() });

        var q = query.Trim();
        using var _ = SelectionPreserver.Capture(doc);

        var flat = IdentityFeatureTree(doc, cache);
        Logger.Info($"[Probe] search_features: tree flat count={flat.Count}");

        // Resolve the query once, up front: its family and (only for holes) the model's
        // hole owners feed the engineering-vocabulary pass below, so a bare term
        // ("hole") also finds features whose names don't contain it.
        var queryResolvesToFamilies =
            FeatureFamilyQuery.TryResolve(q, out var queryFamilies);
        IReadOnlySet<string> queryBoreOwners =
            queryResolvesToFamilies && WantsHoles(queryFamilies)
                ? BoreOwners(doc)
                : new HashSet<string>(StringComparer.OrdinalIgnoreCase).ToReadOnlySet();

        // Scope is the FULL walk, not a typed-feature subset: a sheet-metal base
        // flange or an imported "Part1" is a legitimate operation or root whose
        // name IS the commanded operand.
        var index = BuildFeatureIndex(flat, queryBoreOwners);

        // Fuzzy hit per walk order. It only ever scores FuzzyNameMatchScore, and it is
        // bounds-guarded so a mismatched order can never score an out-of-range feature.
        var fuzzyRank = index.RankFeatures(q, FeatureSearchLimit)
            .Where(r => r.Feature.Order >= 0 && r.Feature.Order < flat.Count)
            .ToDictionary(r => r.Feature.Order, r => r);

        var scored = flat.Select((n, order) =>
        {
            var name = n.Name ?? "";
            var type = n.TypeName ?? n.NodeType ?? "";
            double score = 0;

            // Match tiers, first match wins: exact name 1.0, name substring 0.8, type or family
            // match 0.5, then the fuzzy score. Rows that score 0 are dropped before sorting.
            if (string.Equals(name, q, StringComparison.OrdinalIgnoreCase)) score = 1.0;
            else if (name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) score = 0.8;
            else if (type.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                     || (queryResolvesToFamilies && FeatureFamilyQuery.Matches(
                         type, queryBoreOwners.Contains(name), queryFamilies)))
                // Type or engineering-vocabulary match: scored below a name hit,
                // so a genuine lexical hit still ranks first.
                score = 0.5;
            else if (fuzzyRank.ContainsKey(order)) score = FuzzyNameMatchScore;

            return (node: n, order, score);
        })
        .Where(x => x.score > 0)
        .OrderByDescending(x => x.score)
        .ToList();

        // matchedTotal counts every scored row before the FeatureSearchLimit cap.
        var matchedTotal = scored.Count;

        var matches = scored
            .Take(FeatureSearchLimit)
            .Select(x => {
                var dict = new Dictionary<string, object?>
                {
                    ["pid"] = x.node.PersistentReferenceId ?? "",
                    ["name"] = x.node.Name ?? "",
                    ["type"] = x.node.TypeName ?? x.node.NodeType ?? "Unknown",
                    ["score"] = x.score
                };
                // Role annotation: the fuzzy rank's tags when it has any, otherwise
                // the feature's own roles (a hole query -> feature, bore).
                if (fuzzyRank.TryGetValue(x.order, out var rank) && rank.Tags.Count > 0)
                    dict["tags"] = rank.Tags;
                else
                {
                    var roles = index.FeatureTagsOf(new CadModelIndex.FeatureEntry
                    {
                        Name = x.node.Name ?? "",
                        TypeName = x.node.TypeName ?? x.node.NodeType ?? "",
                        Order = x.order,
                        IsHole = queryBoreOwners.Contains(x.node.Name ?? "")
                    });
                    if (roles.Count > 0) dict["tags"] = roles;
                }

                // Mark pure approximate-name matches so a caller can tell a
                // typo-suggestion apart from a genuine name/vocabulary match.
                if (x.score == FuzzyNameMatchScore) dict["matchedBy"] = "approximate name";
                return dict;
            })
            .ToList();

        Logger.Info($"[Probe] search_features: matches count={matches.Count}, topNames=[{string.Join(", ", matches.Take(5).Select(m => m["name"].ToString()))}]");

        // totalCount is the number of matches found before the 20-row cap; truncated says
        // the cap actually cut the list.
        return JsonSerializer.Serialize(new { matches, totalCount = matchedTotal, truncated = matchedTotal>matches.Count });
    }

    /// <summary>
    /// Resolution goes in three steps, each tried only if the one before found nothing: direct
    /// lookup by trimmed name, then the persistent id, then a tree walk by name. strategyUsed
    /// records which step succeeded and is null if none did.
    /// </summary>
    private IFeature? ResolveFeatureByNameOrPid(
        IModelDoc2 doc, string? name, string? pid,
        string probeName, out string? resolvedPid, out string? strategyUsed)
    {
        // resolvedPid starts as the given pid. Only the tree-walk step replaces it, with the id
        // read from the found feature.
        resolvedPid = pid;
        strategyUsed = null;
        IFeature? feat = null;

        if (!string.IsNullOrWhiteSpace(name))
        {
            var trimmedName = name.Trim();
            feat = FindFeatureByName(doc, trimmedName);
            if (feat != null)
            {
                strategyUsed = "direct COM";
                Logger.Info($"[Probe] {probeName}: Strategy 1 OK - found '{trimmedName}' via direct COM");
            }
            else
            {
                Logger.Info($"[Probe] {probeName}: Strategy 1 - direct COM did not find '{trimmedName}'");
            }
        }

        if (feat == null && !string.IsNullOrWhiteSpace(pid))
        {
            var resolved = ComInteropHelpers.TryResolvePersistentReference(doc, pid, out var resolveStatus);
            // The resolved object is used only if it is an IFeature. Any other object type counts
            // as a failure and falls through to the tree walk.
            if (resolved is IFeature fByPid)
            {
                feat = fByPid;
                strategyUsed = "PID";
                Logger.Info($"[Probe] {probeName}: Strategy 2 OK - resolved PID (status={resolveStatus})");
            }
            else
            {
                Logger.Warn($"[Probe] {probeName}: Strategy 2 FAILED - PID resolution (status={resolveStatus}), resolvedType={resolved?.GetType().Name ?? "null"}");
            }
        }

        if (feat == null && !string.IsNullOrWhiteSpace(name))
        {
            var nameToSearch = name.Trim();
            var tree = FeatureNameSearch.FindByName(doc, nameToSearch);
            if (tree == null)
            {
                var allNames = FeatureNameSearch.AllNames(doc);
                // If there is no exact name, the first name that contains the query, ignoring
                // case, is taken. With several candidates the tree order decides, so the result
                // may not be the intended feature.
                var fuzzyMatch = allNames.Find(n => n.IndexOf(nameToSearch, StringComparison.OrdinalIgnoreCase) >= 0);
                if (fuzzyMatch != null)
                {
                    tree = FeatureNameSearch.FindByName(doc, fuzzyMatch);
                }
                Logger.Info($"[Probe] {probeName}: Strategy 3 - name count={allNames.Count}, fuzzyMatch={fuzzyMatch ?? "null"}");
            }

            if (tree != null)
            {
                // Strategy 3 returns the feature even if this id lookup gives null, in which case
                // resolvedPid becomes null.
                var pidStr = ComInteropHelpers.TryGetPersistentReferenceId(doc, tree);
                feat = tree;
                resolvedPid = pidStr;
                strategyUsed = "tree";
                Logger.Info($"[Probe] {probeName}: Strategy 3 OK - resolved '{tree.Name}' via tree walk");
            }
            else
            {
                Logger.Info($"[Probe] {probeName}: Strategy 3 - no match for '{nameToSearch}' in document tree");
            }
        }

        return feat;
    }
}
