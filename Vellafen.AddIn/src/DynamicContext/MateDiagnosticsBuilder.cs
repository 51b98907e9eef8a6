using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.AddIn.Core.SolidWorksAutomation;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// The per-mate "what did this mate see, and where is it broken" single call. Walks every mate the
/// solver exposes (including sub-assemblies) and, for each, returns the entities it references (entity
/// PID + entity type), the components those entities belong to, assembly-resolver status (resolved /
/// out-of-context / suppressed / fixed), and the error/warning text.
/// </summary>
/// <remarks>
/// <para>
/// Sub-assemblies are walked: every nested sub-assembly returns its own mates, and the per-mate
/// <c>components</c> list names every component whose entities the mate references.
/// </para>
/// <para>
/// Every mate also carries a scope-invariant comparable key - the OwningComponent
/// PID plus the mate's member persistent refs
/// (<c>EntitySignatureCanonicalizer</c>) - surfaced as <c>signatureKey</c> /
/// <c>signatureComparable</c>.
/// </para>
/// </remarks>
internal sealed class MateDiagnosticsBuilder
{
    public const string ComponentIdentityUnreadableKey = "componentIdentityUnreadable";

    private readonly ILogger _logger;

    internal MateDiagnosticsBuilder(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// The sub-assembly component a mate instance names as its owner, or null for a top-level mate
    /// (an empty name) or a name that no longer resolves.
    /// </summary>
    internal static IComponent2? OwningComponentOf(IModelDoc2 doc, string? owningComponent) =>
        string.IsNullOrWhiteSpace(owningComponent)
            ? null
            : Vellafen.FeatureEngine.Context.AssemblyComponentResolver.ResolveComponent(doc, owningComponent!).Component;

    internal MateDiagnostics Build(IModelDoc2 doc)
    {
        var mates = new List<Dictionary<string, object>>();
        // The snapshot is disposed at method end and restores the user's selection only if
        // extraction changed it.
        using var selectionSnapshot = SelectionPreserver.Capture(doc, SelectionRestorePolicy.IfChanged);

        var extractorApi = new MateExtractor(_logger);
        MateInventory inventory = MateTreeWalker.AllMateInstances(doc);
        // One mate per SolidWorks instance, including mates inside sub-assemblies.
        foreach (MateInstance instance in inventory.Mates)
        {
            IFeature feature = instance.Feature;
            IMate2? mate = null;
            try
            {
                // GetSpecificFeature2 can throw or return a non-mate object; either way the
                // feature is skipped rather than aborting the whole walk.
                mate = feature.GetSpecificFeature2() as IMate2;
            }
            catch
            {
            }

            if (mate == null)
            {
                continue;
            }

            var rawNode = new FeatureTreeNode
            {
                Name = instance.QualifiedName
            };
            // ExtractMateInfo requires a ref counter; its value is not used here.
            int ignored = 0;
            // Propagate the owning component down the shared walker so every __Entities
            // child resolves in the mate's own component scope.
            bool? suppressed = ComInteropHelpers.TryFeatureIsSuppressedThisConfiguration(feature);
            // The instance names its owning sub-assembly component; the walker needs the component itself.
            IComponent2? owningComponent = OwningComponentOf(doc, instance.OwningComponent);
            extractorApi.ExtractMateInfo(rawNode, mate, instance.OwnerDocument, ref ignored, suppressed,
                owningComponent: owningComponent);

            // The persistent reference is only useful for locating the mate in the requested
            // document's tree; nested mates can't be addressed that way, so they carry an empty locator.
            string rowPersistentRef = instance.IsInSubAssembly
                ? ""
                : (ComInteropHelpers.TryGetPersistentReferenceId(doc, feature) ?? "");

            // lastError is set below once health is known, because BuildLastError depends on it.
            var row = MateRowProjection.Build(
                rowPersistentRef,
                instance.QualifiedName,
                instance.OwningComponent,
                rawNode.Properties);
            var issues = ExtractMateIssues(rawNode.Properties);

            var unreadableIdentities = new List<string>();
            var entityRefs = ExtractMateEntityRefs(rawNode, unreadableIdentities);
            AddComponentsJoined(row, entityRefs, unreadableIdentities);
            row["entityRefs"] = entityRefs.Select(r => new Dictionary<string, object>
            {
                ["entityPid"] = r.EntityPid,
                ["selectTypeName"] = r.SelectTypeName,
                ["ownerFeatureName"] = r.OwnerFeatureName,
                ["componentName"] = r.Component.Name,
                ["componentPid"] = r.Component.Pid
            }).ToList();
            int? suppressionState = TryGetFeatureSuppressionState(feature);
            // Any positive state counts as suppressed; a null state (every accessor failed) is
            // treated as not suppressed and written as an empty string.
            bool isSuppressed = suppressionState.HasValue && suppressionState.Value > 0;
            row["suppressionState"] = suppressionState?.ToString() ?? "";
            row["isSuppressed"] = isSuppressed;

            bool isWarning = false;
            int errorCode = 0;
            try
            {
                // The call can throw through COM; on failure errorCode stays 0 and isWarning
                // false, so the mate is classified from suppression alone.
                errorCode = feature.GetErrorCode2(out isWarning);
            }
            catch
            {
            }

            // Error fields are added only for a nonzero code, so their absence on a row means no
            // error was reported.
            if (errorCode != 0)
            {
                row["errorCode"] = errorCode;
                row["errorIsWarning"] = isWarning;
                issues.Add(MapMateErrorCodeName(errorCode));
            }

            string health = ClassifyMateHealth(isSuppressed, errorCode, isWarning);
            row["health"] = health;
            // Resolution diagnostic for Error/Warning mates (null for healthy mates).
            row["lastError"] = MateRowProjection.BuildLastError(doc, mate, health);
            // ToList takes a copy, so later additions do not change the issues list held by the
            // rawNode-derived source.
            var issueList = issues.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // A mate classified Healthy can still have a corpus entry for its error code; its name
            // is appended so the known code stays visible even though health reports no problem.
            if (health == "Healthy" && InteropQuirkCorpus.LookupMateSwMateErrorCode(errorCode)?.SwMateErrorCodeName is { } swMateErrorCodeName)
            {
                issueList.Add(swMateErrorCodeName);
            }

            // Deduplicated again because the corpus name may repeat an issue already present,
            // compared case-insensitively.
            row["issues"] = issueList.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Derive the comparable key directly from the owner + child refs captured during extraction.
            var memberRefs = rawNode
                .Children?
                .Where(c => string.Equals(c.Name, "__Entities", StringComparison.OrdinalIgnoreCase))
                .SelectMany(e => e.Children ?? Enumerable.Empty<FeatureTreeNode>())
                .Select(c => c.PersistentReferenceId)
                .Where(r => !string.IsNullOrEmpty(r))
                .Select(r => r!)
                .ToArray() ?? Array.Empty<string>();
            var keyInput = new EntitySignatureCanonicalizer.ComparableKeyInput(
                OwnerComponentPersistentRef: owningComponent is null ? "" : ComInteropHelpers.TryGetPersistentReferenceId(doc, owningComponent) ?? "",
                MemberPersistentRefs: memberRefs,
                MemberDigests: null);
            row["signatureKey"] = EntitySignatureCanonicalizer.ComparableKey(keyInput);
            // The key is still computed with no member refs, but it then rests only on the owner
            // PID, so it is flagged as not comparable.
            row["signatureComparable"] = memberRefs.Length > 0;
            mates.Add(row);
        }

        return new MateDiagnostics(mates, inventory.CompletenessCaveat);
    }

    private static List<string> ExtractMateIssues(Dictionary<string, object> properties)
    {
        var issues = new List<string>();
        foreach (var pair in properties)
        {
            string key = pair.Key ?? "";
            string normalized = key.ToLowerInvariant();
            // Matching is by substring on the lowercased key, so "over" also catches keys like
            // "overDefined" and any other key containing it.
            if (!normalized.Contains("error") &&
                !normalized.Contains("fail") &&
                !normalized.Contains("dangling") &&
                !normalized.Contains("unsatisfied") &&
                !normalized.Contains("over") &&
                !normalized.Contains("warning"))
            {
                continue;
            }

            object? value = pair.Value;
            if (value == null)
            {
                continue;
            }
            // Boolean flags are reported by key only and only when true; other values are reported
            // as "key:value" unless blank or the text "false".
            if (value is bool flag)
            {
                if (flag)
                {
                    issues.Add(key);
                }
                continue;
            }

            string text = value.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(text) || string.Equals(text, "false", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            issues.Add(key + ":" + text);
        }
        return issues;
    }

    internal static void AddComponentsJoined(
        Dictionary<string, object> row,
        IReadOnlyList<MateEntityRef> entityRefs,
        List<string> unreadableIdentities)
    {
        // Distinct by PID when present; fall back to name only when a mate reports no PID.
        var distinctComponentRefs = DistinctComponentRefs(entityRefs);
        // Names are deduplicated a second time because two distinct PIDs can share a display name;
        // blank names are dropped so a PID-only ref never yields an empty entry.
        row["components"] = distinctComponentRefs
            .Select(r => r.Name)
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Distinct()
            .ToList();
        // Any member ref whose component identity could not be read. Populated only on that path.
        if (unreadableIdentities.Count > 0)
        {
            // The key is written only when at least one reason was collected, so its absence means
            // every member identity was read.
            row[ComponentIdentityUnreadableKey] = unreadableIdentities.Distinct().ToList();
        }
        row["componentRefs"] = distinctComponentRefs.Select(r => new Dictionary<string, object>
        {
            ["componentName"] = r.Name ?? "",
            ["componentPid"] = r.Pid ?? "",
            ["componentPath"] = r.Path ?? ""
        }).ToList();
    }

    internal static List<MateEntityRef> ExtractMateEntityRefs(FeatureTreeNode node, List<string> unreadableIdentities)
    {
        var refs = new List<MateEntityRef>();
        if (node.Children == null || node.Children.Count == 0)
        {
            return refs;
        }

        foreach (var child in node.Children)
        {
            if (!string.Equals(child.Name, "__Entities", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (child.Children == null)
            {
                continue;
            }

            foreach (var entNode in child.Children)
            {
                // The unreadable reason is recorded alongside the entity ref, not instead of it;
                // the ref is still added with whatever component fields were read.
                string unreadableReason = PropertyText(entNode, ComponentIdentityUnreadableKey);
                if (!string.IsNullOrWhiteSpace(unreadableReason))
                {
                    unreadableIdentities.Add(unreadableReason);
                }

                var component = new MateComponentRef(
                    NormalizeComponentName(PropertyText(entNode, "componentName")),
                    PropertyText(entNode, "componentPid"),
                    PropertyText(entNode, "componentPath"));
                // Entities without a persistent reference keep an empty EntityPid rather than
                // being dropped, so entityRefs lists every member.
                string entityPid = entNode.PersistentReferenceId ?? "";
                string selectTypeName = PropertyText(entNode, "selectTypeName");
                string ownerFeatureName = PropertyText(entNode, "ownerFeatureName");
                refs.Add(new MateEntityRef(entityPid, selectTypeName, ownerFeatureName, component));
            }
        }

        return refs;
    }

    private static List<MateComponentRef> DistinctComponentRefs(IReadOnlyList<MateEntityRef> entityRefs)
    {
        var distinct = new List<MateComponentRef>();
        var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entityRef in entityRefs)
        {
            var compRef = entityRef.Component;
            // A ref with neither name nor PID carries no component identity and is dropped rather
            // than collapsing every anonymous ref into one "name:" entry.
            if (string.IsNullOrWhiteSpace(compRef.Name) && string.IsNullOrWhiteSpace(compRef.Pid))
            {
                continue;
            }
            // PID wins over name as the dedupe key, so two instances sharing a leaf name but
            // carrying different PIDs both survive; keys compare case-insensitively.
            string key = !string.IsNullOrWhiteSpace(compRef.Pid) ? "pid:" + compRef.Pid : "name:" + compRef.Name;
            if (seenKeys.Add(key))
            {
                distinct.Add(compRef);
            }
        }
        return distinct;
    }

    private static string PropertyText(FeatureTreeNode node, string key)
    {
        if (node.Properties == null || !node.Properties.TryGetValue(key, out object? value) || value == null)
        {
            return "";
        }
        return value.ToString() ?? "";
    }

    internal static string NormalizeComponentName(string componentName)
    {
        if (string.IsNullOrWhiteSpace(componentName))
        {
            return "";
        }
        // Callers may pass container-qualified names (e.g. "Cylinder@Part@Asm") or bare
        // instance names (e.g. "Cylinder"). Compare on leaf instance identity.
        string clean = componentName.Trim();
        // Only the text before the first '@' is kept, e.g. "Cylinder@Part@Asm" becomes "Cylinder";
        // a name starting with '@' becomes empty.
        int at = clean.IndexOf('@');
        if (at >= 0)
        {
            clean = clean.Substring(0, at);
        }
        return clean;
    }

    internal static string ScopeNotFoundJson(string requested, string? detail = null, string? resolution = null)
    {
        var payload = new
        {
            kind = "Component not found",
            requested,
            detail = detail ?? $"Component '{requested}' not found in the assembly.",
            resolution = resolution ?? "Call list_components() to get the exact component instance names, then retry.",
            matching_mates = new List<object>()
        };
        // The empty matching_mates array keeps the payload shape consistent with a normal result.
        return JsonSerializer.Serialize(payload);
    }

    internal static bool TouchesComponent(Dictionary<string, object> mate, string normalizedComponent)
    {
        if (!mate.TryGetValue("components", out object? componentsObj))
        {
            return false;
        }

        // The stored list is List<string>, which satisfies this pattern; any other shape means no
        // match rather than an exception.
        if (componentsObj is not IEnumerable<string> components)
        {
            return false;
        }

        foreach (string raw in components)
        {
            if (Vellafen.FeatureEngine.Context.AssemblyComponentResolver.MatchesInstanceName(NormalizeComponentName(raw), normalizedComponent))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the last '/'-separated segment of a qualified component name.
    /// </summary>
    private static string LeafComponentName(string componentName)
    {
        // A name with no '/' is returned unchanged; a trailing '/' yields an empty string.
        int slash = componentName.LastIndexOf('/');
        return slash >= 0 ? componentName.Substring(slash + 1) : componentName;
    }

    /// <remarks>
    /// Selects mates by the name of the feature owning the entities the mate references
    /// (<c>entityRefs[].ownerFeatureName</c>). Match is exact trimmed case-insensitive equality, not a
    /// substring, so "Sketch1" never matches "Sketch10". An empty/whitespace featureName never matches.
    /// </remarks>
    internal static bool TouchesFeature(Dictionary<string, object> mate, string featureName)
    {
        // An empty or whitespace feature name returns false before any lookup, so a blank filter
        // selects nothing rather than every mate.
        if (string.IsNullOrWhiteSpace(featureName))
        {
            return false;
        }

        if (!mate.TryGetValue("entityRefs", out object? entityRefsObj))
        {
            return false;
        }

        // entityRefs rows are stored as List<Dictionary<string, object>>; covariance lets that
        // match IEnumerable<object>.
        if (entityRefsObj is not IEnumerable<object> rawRefs)
        {
            return false;
        }

        foreach (object rawRef in rawRefs)
        {
            if (rawRef is not IDictionary<string, object> refDict)
            {
                continue;
            }

            if (!refDict.TryGetValue("ownerFeatureName", out object? ownerFeatureObj))
            {
                continue;
            }

            // Only the filter is trimmed; the stored owner name is compared as-is.
            if (ownerFeatureObj is string ownerFeature &&
                string.Equals(ownerFeature, featureName.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <remarks>
    /// Selects mates by the PID of a participating component ref. Empty pid never matches
    /// (componentRefs[] entries can legitimately carry an empty PID).
    /// </remarks>
    internal static bool TouchesComponentPid(Dictionary<string, object> mate, string componentPid)
    {
        if (string.IsNullOrWhiteSpace(componentPid))
        {
            return false;
        }

        if (!mate.TryGetValue("componentRefs", out object? componentRefsObj))
        {
            return false;
        }

        if (componentRefsObj is not IEnumerable<object> componentRefs)
        {
            return false;
        }

        foreach (object rawRef in componentRefs)
        {
            if (rawRef is not IDictionary<string, object> refDict)
            {
                continue;
            }
            if (!refDict.TryGetValue("componentPid", out object? pidObj))
            {
                continue;
            }
            // PID comparison is ordinal and case-sensitive, unlike the case-insensitive dedupe
            // used when building componentRefs.
            if (pidObj is string pid && string.Equals(pid, componentPid, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    internal static Dictionary<string, int> BuildStatusCounts(IEnumerable<Dictionary<string, object>> mates)
    {
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var mate in mates)
        {
            string health = GetStringValue(mate, "health");
            // Rows with a missing or blank health are counted under "Unknown"; status keys compare
            // case-insensitively, so "healthy" and "Healthy" share a count.
            string status = string.IsNullOrWhiteSpace(health) ? "Unknown" : health;
            counts[status] = counts.TryGetValue(status, out int value) ? value + 1 : 1;
        }
        return counts;
    }

    private static int? TryGetFeatureSuppressionState(IFeature? feature)
    {
        if (feature == null)
        {
            return null;
        }

        // Late-bound IsSuppressed2 for this configuration; falls back to the older
        // suppression accessors when it is unavailable.
        try
        {
            // Invoked by reflection with the configuration option and a null config-name argument;
            // any binding or COM failure drops to the fallbacks below.
            object? state = ((object)feature).GetType().InvokeMember(
                "IsSuppressed2",
                System.Reflection.BindingFlags.InvokeMethod,
                binder: null,
                target: feature,
                args: new object?[] { (int)swInConfigurationOpts_e.swThisConfiguration, null });
            if (state != null)
            {
                return Vellafen.Shared.NumberTokens.ReadCount(state);
            }
        }
        catch
        {
        }

        // Each fallback is tried in turn and the first non-null result wins; null when all fail.
        return ComInteropHelpers.SafeInvokeInt(feature, "IsSuppressed")
               ?? ComInteropHelpers.SafeInvokeInt(feature, "GetSuppression2");
    }

    /// <summary>
    /// Solver mate state -> "Healthy" | "Suppressed" | "Error" | "Warning".
    /// </summary>
    internal static string ClassifyMateHealth(bool suppressed, int errorCode, bool isWarning)
        => MateHealth.Classify(suppressed, errorCode, isWarning);

    internal static string MapMateErrorCodeName(int errorCode) => MateHealth.ErrorCodeName(errorCode);

    internal static string GetStringValue(Dictionary<string, object> dictionary, string key)
    {
        if (!dictionary.TryGetValue(key, out object? value))
        {
            return "";
        }
        return value?.ToString() ?? "";
    }

    internal readonly record struct MateComponentRef(string Name, string Pid, string Path);

    internal readonly record struct MateEntityRef(
        string EntityPid,
        string SelectTypeName,
        string OwnerFeatureName,
        MateComponentRef Component);
}
