using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Assembly-side probe tool handlers: component listing and details, features
/// inside a named component, interference detection, and the argument checks for
/// creating a new document. All handlers are read-only.
/// </summary>
public sealed partial class SolidWorksProbeTools : IAgentToolExecutor
{
    /// <summary>
    /// Lists components (subcomponents) of the active assembly as one flat, paged list.
    /// </summary>
    /// <param name="doc">The active assembly document.</param>
    /// <param name="input">
    /// Tool input: pageSize (default 20), pageToken, recursive (default true),
    /// includePlacement (default true), hierarchical (default true on the first page),
    /// nameFilter (optional substring). The filter applies before paging.
    /// </param>
    /// <returns>
    /// JSON envelope with `items` (name, type, configuration, referencedDocument,
    /// referencedDocumentPath, the identity and constraint facts and — unless
    /// includePlacement=false — the placement state), `totalCount`, `nextPageToken`,
    /// `hasMore`, `hierarchy` and `quantities`.
    /// </returns>
    private string HandleListComponents(IModelDoc2 doc, IReadOnlyDictionary<string, object?> input)
    {
        const string toolName = "list_components";
        var documentType = ComInteropHelpers.SwDocumentType(doc);
        // A document type that cannot be read is reported as a read failure, kept apart from the
        // refusal for a wrong document type.
        if (documentType is not int resolvedDocumentType)
            return JsonSerializer.Serialize(new { error = "SolidWorks did not answer what kind of document this is, so no tool can say whether it is the right kind. This is a read failure, not a wrong document." });
        var refusal = AssemblyProbeRequest.RefusalText(resolvedDocumentType, toolName);
        if (refusal is not null)
            return JsonSerializer.Serialize(new { error = refusal, items = new List<object>() });

        // pageSize must be positive. A missing or invalid value falls back to FeatureSearchLimit.
        var pageSize = GetPositiveInt(input, "pageSize", FeatureSearchLimit);
        // A negative page token is clamped to 0 and starts from the first row.
        var pageToken = Math.Max(0, GetInt(input, "pageToken", 0));
        var recursive = GetBool(input, "recursive", true);
        var includePlacement = GetBool(input, "includePlacement", true);

        // The cast is checked again after the type check, because the COM object may still not
        // expose IAssemblyDoc.
        var ad = doc as IAssemblyDoc;
        if (ad is null)
            return JsonSerializer.Serialize(new { error = ProbeErrors.InterfaceUnavailable("IAssemblyDoc", swDocumentTypes_e.swDocASSEMBLY), items = new List<object>(), totalCount = 0 });

        try
        {
            // ToplevelOnly == !recursive: true returns top-level only, false returns all descendants.
            var raw = ad.GetComponents(!recursive) as object[];
            if (raw is null)
            {
                // Never report a null item list as an empty assembly: a still-loading
                // assembly also returns nothing, and "no components" baked into a
                // spec is a confident wrong answer.
                return JsonSerializer.Serialize(new
                {
                    error =
                        "IAssemblyDoc.GetComponents did not return a readable component array, so this assembly's components could NOT be listed. " +
                        "An assembly with no components returns an empty array, so this is a failed read and not an empty assembly — do not conclude the assembly is empty. " +
                        "Retry once the assembly is fully resolved (a lightweight or still-loading assembly is the usual cause)."
                });
            }
            var allRows = new List<Dictionary<string, object?>>();
            var allComps = new List<IComponent2>();
            if (raw is not null)
            {
                // The filter is trimmed, and an empty or missing filter matches everything. The
                // filter runs before paging, so totalCount counts only the matching rows.
                var nameFilter = GetString(input, "nameFilter")?.Trim() ?? "";
                foreach (var o in raw)
                {
                    if (o is not IComponent2 c) continue;
                    if (nameFilter.Length > 0 && !SafeComponentName(c).Contains(nameFilter, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // A component whose referenced path cannot be read gets an empty path, not
                    // null, so the row shape stays the same.
                    var path = LiveDocumentResolver.GetReferencedDocumentPath(c) ?? "";
                    var row = new Dictionary<string, object?>
                    {
                        ["name"] = SafeComponentName(c),
                        ["type"] = SuppressionLabel(SafeSuppression(c)),
                        ["configuration"] = SafeReferencedConfig(c),
                        ["referencedDocument"] = ReferencedDocumentNameOf(path),
                        ["referencedDocumentPath"] = path,
                    };
                    allRows.Add(row);
                    allComps.Add(c);
                }
            }
            var totalCount = allRows.Count;

            var items = allRows.Skip(pageToken).Take(pageSize).ToList();
            for (var i = 0; i < items.Count; i++)
            {
                // allComps is filled in lockstep with allRows, so index pageToken + i in allComps
                // is the component behind items[i]. Adding a row without adding its component
                // would shift every later read onto the wrong component.
                var c = allComps[pageToken + i];
                // PID + constraint status are read for every item on the page;
                // placement only when it was asked for.
                foreach (var (k, v) in ComponentIdentityReads.PersistentIdAndConstraintState(doc, c))
                    items[i][k] = v;
                if (includePlacement)
                {
                    foreach (var (k, v) in PlacementAndInstanceState(c))
                        items[i][k] = v;
                }
            }

            // The page token is a plain row offset. With pageToken 20, pageSize 20 and 45 matched
            // rows, this page holds 20 items and the next token is "40". At token 40 the 5
            // remaining items reach 45, so the token is null.
            var nextToken = pageToken + items.Count < totalCount ? (pageToken + pageSize).ToString() : null;
            // The quantity rollup runs over every matched row, not just the page, so
            // the per-part counts still include rows the page dropped.
            object? hierarchy = null;
            // The hierarchy defaults on only for the first page, so later pages do not rebuild the
            // same tree unless asked.
            if (GetBool(input, "hierarchical", pageToken == 0))
            {
                // The walk budget is shared across the whole tree. It is passed by ref, so every
                // subtree spends from the same 250 nodes, and the loop stops adding top-level
                // nodes once it reaches zero.
                const int walkLimit = 250;
                var walkBudget = walkLimit;
                var built = new List<Dictionary<string, object?>>();
                try
                {
                    // The tree is always built from the top-level components, whatever recursive
                    // was set to for the flat list.
                    var topLevel = ad.GetComponents(true) as object[];
                    if (topLevel is not null)
                    {
                        foreach (var o in topLevel)
                        {
                            if (walkBudget <= 0) break;
                            if (o is IComponent2 top)
                                built.Add(BuildComponentTreeNode(doc, top, ref walkBudget, 8, 0, includePlacement));
                        }
                    }
                    // truncated only reports that the budget reached zero during the walk.
                    hierarchy = new { nodes = built, truncated = walkBudget <= 0 };
                }
                catch (Exception ex)
                {
                    Vellafen.AddIn.Utils.Logger.Warn("[Probe] list_components hierarchy build failed: " + ex.Message);
                    hierarchy = new { unavailableReason = "The component hierarchy could not be read (" + ex.Message + "). This is a READ failure, not an empty assembly — do not conclude the assembly is flat or that a sub-component is absent. Retry, or use the flat items list plus get_component_details instead." };
                }
            }
            object? quantities = null;
            // A failed rollup only replaces quantities with a reason; the items already read are
            // still returned.
            try { quantities = BuildComponentQuantityRollup(allRows); }
            catch (Exception ex)
            {
                Vellafen.AddIn.Utils.Logger.Warn("[Probe] list_components BOM rollup failed: " + ex.Message);
                quantities = new { unavailableReason = "Per-part quantities could not be rolled up (" + ex.Message + "). This is a READ failure, not an empty assembly — do not report a BOM with missing rows. Retry, or count the flat items list yourself." };
            }
            // A missing next page is written as an empty string, not as null. hasMore is the field
            // that says whether another page exists.
            return JsonSerializer.Serialize(new { items, totalCount, nextPageToken = nextToken ?? "", hasMore = nextToken != null, hierarchy, quantities });
        }
        catch (Exception ex)
        {
            // Any exception in the listing returns an error with empty items and a zero count,
            // never a partial page.
            return JsonSerializer.Serialize(new { error = ex.Message, items = new List<object>(), totalCount = 0 });
        }
    }

    /// <summary>
    /// Inspects ONE component of the active assembly, addressed by PID or by name —
    /// names are not unique in an assembly, so the answer carries the component's own
    /// PID either way. The payload is the component node's populated properties, joined
    /// with its constrained status and its degrees of freedom.
    /// </summary>
    private string HandleGetComponentDetails(IModelDoc2 doc, IReadOnlyDictionary<string, object?> input)
    {
        const string toolName = "get_component_details";
        var documentType = ComInteropHelpers.SwDocumentType(doc);
        if (documentType is not int resolvedDocumentType)
            return JsonSerializer.Serialize(new { error = "SolidWorks did not answer what kind of document this is, so no tool can say whether it is the right kind. This is a read failure, not a wrong document." });
        var refusal = AssemblyProbeRequest.RefusalText(resolvedDocumentType, toolName);
        if (refusal is not null)
            return JsonSerializer.Serialize(new { error = refusal });

        // Both argument names are accepted for each: componentName/name and componentPid/pid.
        var name = FirstNonBlank(input, "componentName", "name");
        var requestedPid = FirstNonBlank(input, "componentPid", "pid");
        if (doc is not IAssemblyDoc)
            return JsonSerializer.Serialize(new { error = ProbeErrors.InterfaceUnavailable("IAssemblyDoc", swDocumentTypes_e.swDocASSEMBLY) });
        if (string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(requestedPid))
            return JsonSerializer.Serialize(new { error = "name or pid is required" });

        try
        {
            // Refuse to answer for a different component than was asked for: a
            // confident answer about the wrong component is a worse failure than no answer.
            var resolved = LiveDocumentResolver.ResolveComponent(doc, requestedPid, name, out var match, true);
            // A null result means no component matched exactly. The match outcome carries why, and
            // ComponentMatchFailureText turns it into the error.
            if (resolved is null)
                return ComponentMatchFailureText.ToJson(match, name, requestedPid, resolvedDocumentType);

            var detailsNode = new FeatureTreeNode { Name = resolved.Name };
            var extractor = new ComponentExtractor(_logger);
            extractor.PopulateComponentNode(detailsNode, resolved.Component, doc, FeatureTreeDetail.Full);
            // Movement facts: whether the component is fixed, its constrained status
            // and its degrees of freedom.
            try
            {
                var isFixed = false;
                // If IsFixed throws, the component is treated as not fixed. The outer catch leaves
                // constrainedStatus out instead of failing the whole call.
                try { isFixed = resolved.Component.IsFixed(); } catch { }
                detailsNode.Properties["constrainedStatus"] = ProbeDocumentReads.DescribeConstrainedStatus(resolved.Component, isFixed, out _, out _);
            }
            catch { }
            // Unlike the status read, this read is not wrapped in its own try, so an exception
            // here fails the whole call through the outer catch.
            detailsNode.Properties["dof"] = ComponentDegreesOfFreedom.Read(resolved.Component);
            var resolvedName = resolved.Name;
            var pid = resolved.PersistentId;
            // The extractor may report only the generic "Component" type. In that case the
            // referenced document type from the resolver is used instead.
            var typeName = string.IsNullOrWhiteSpace(detailsNode.TypeName) || string.Equals(detailsNode.TypeName, "Component", StringComparison.OrdinalIgnoreCase)
                ? resolved.ReferencedDocumentType
                : detailsNode.TypeName;
            // The resolver's referenced type wins unless it is blank or "Unknown". Then the
            // extractor's type name is used, and "Unknown" only when both are empty.
            var refType = string.IsNullOrWhiteSpace(resolved.ReferencedDocumentType) || string.Equals(resolved.ReferencedDocumentType, "Unknown", StringComparison.OrdinalIgnoreCase)
                ? (string.IsNullOrWhiteSpace(detailsNode.TypeName) ? "Unknown" : detailsNode.TypeName)
                : resolved.ReferencedDocumentType;
            // The resolver's path comes first, then the extractor's referencedDocument property,
            // and an empty string when neither has one.
            var refPath = !string.IsNullOrWhiteSpace(resolved.ReferencedDocumentPath)
                ? resolved.ReferencedDocumentPath
                : (detailsNode.Properties.TryGetValue("referencedDocument", out var rd) ? rd?.ToString() : null) ?? "";
            return JsonSerializer.Serialize(ComponentDetailsResponseBuilder.Build(
                resolvedName, pid, typeName, refType, refPath, detailsNode.Properties));
        }
        catch (Exception ex)
        {
            return JsonSerializer.Serialize(new { error = ex.Message });
        }
    }

    /// <summary>
    /// Lists the features that belong to one named component of an assembly,
    /// read from that component's own document.
    /// </summary>
    /// <param name="doc">The enclosing assembly document.</param>
    /// <param name="input">
    /// Tool input: the component that is resolved, plus the usual list paging /
    /// pattern filters.
    /// </param>
    /// <returns>JSON envelope with the list_features payload, wrapped with the component context.</returns>
    private string HandleListComponentFeatures(IModelDoc2 doc, IReadOnlyDictionary<string, object?> input)
    {
        var resolution = _componentScope.Resolve(doc, input);
        if (resolution.ErrorJson is not null) return resolution.ErrorJson;
        try
        {
            return ProbeComponentScope.WrapWithComponentContext(
                ComponentFeatureApiWalk.ListFeatures(resolution.Document!, input), resolution.Component);
        }
        finally
        {
            // The component's document scope is released in finally, so it is let go even when the
            // listing throws.
            _componentScope.Release(resolution);
        }
    }

    /// <summary>
    /// Searches for features within one named component of an assembly, read from
    /// that component's own document.
    /// </summary>
    /// <param name="doc">The enclosing assembly document.</param>
    /// <param name="input">
    /// Tool input: the search arguments, plus the component that is resolved.
    /// </param>
    /// <returns>JSON envelope with the search_features response, wrapped with the component context.</returns>
    private string HandleSearchComponentFeatures(IModelDoc2 doc, IReadOnlyDictionary<string, object?> input)
    {
        var resolution = _componentScope.Resolve(doc, input);
        if (resolution.ErrorJson is not null) return resolution.ErrorJson;
        try
        {
            return ProbeComponentScope.WrapWithComponentContext(
                ComponentFeatureApiWalk.SearchFeatures(resolution.Document!, input), resolution.Component);
        }
        finally
        {
            _componentScope.Release(resolution);
        }
    }

    /// <summary>
    /// Returns detailed params for one feature inside a named component of an
    /// assembly. The feature is matched by its name or persistent ID against the
    /// component's own document, not the outer assembly.
    /// </summary>
    /// <param name="doc">The enclosing assembly document.</param>
    /// <param name="input">
    /// Tool input: featureName or featurePid/pid identifying the feature, plus the
    /// component that is resolved.
    /// </param>
    /// <returns>The feature details wrapped with the component context, or an error envelope.</returns>
    private string HandleGetComponentFeatureDetails(IModelDoc2 doc, IReadOnlyDictionary<string, object?> input)
    {
        var resolution = _componentScope.Resolve(doc, input);
        if (resolution.ErrorJson is not null) return resolution.ErrorJson;
        try
        {
            // Only non-blank identifiers are forwarded. featurePid wins over pid, and if neither a
            // pid nor a name is given, HandleGetFeatureDetails receives an empty request and
            // reports the error itself.
            var idObj = new Dictionary<string, object?>();
            var pid = GetString(input, "featurePid") ?? GetString(input, "pid");
            var featureName = GetString(input, "featureName");
            if (!string.IsNullOrWhiteSpace(pid)) idObj["pid"] = pid;
            if (!string.IsNullOrWhiteSpace(featureName)) idObj["name"] = featureName;
            // The feature lookup runs against the component's own document, so names and PIDs are
            // those of the part, not of the outer assembly.
            var raw = HandleGetFeatureDetails(resolution.Document!, idObj);
            return ProbeComponentScope.WrapWithComponentContext(raw, resolution.Component);
        }
        finally
        {
            _componentScope.Release(resolution);
        }
    }

    /// <summary>
    /// Reads the names of the components an interference result involves.
    /// <c>IInterference.Components</c> may not marshal as an array to .NET, and the
    /// fallback, <c>IGetComponents</c>, returns only the first entry — so a clash may
    /// be named only in part, or as "components unavailable". The clash itself is
    /// always real.
    /// </summary>
    private static List<string> ReadInterferingComponentNames(object interference, out string? unavailableReason)
    {
        unavailableReason = null;
        var names = new List<string>();
        object[]? directComponents = null;
        if (interference is IInterference ii)
        {
            try { directComponents = ii.Components as object[]; }
            catch (Exception ex)
            {
                unavailableReason = "IInterference.Components could not be read (" + ex.Message +
                    "). This is a READ failure — the interference is real, only the component names are missing.";
            }
            // A result that did not marshal as an array falls back to IGetComponents.
            if (directComponents == null && unavailableReason == null)
            {
                try
                {
                    var n = ii.GetComponentCount();
                    if (n > 0)
                    {
                        // The call is given the full count n, but only the first component of the
                        // array reaches .NET.
                        var one = ii.IGetComponents(n) as IComponent2;
                        if (one != null)
                        {
                            names.Add(SafeComponentName(one));
                            if (n > 1)
                                unavailableReason =
                                    $"Only 1 of the {n} interfering components could be named: " +
                                    "IInterference.Components did not marshal as an array, and IGetComponents returns just the first entry of the array to .NET. " +
                                    "This is a READ limitation — the interference is real and involves more components than are listed.";
                            // Returning here skips the array loop below, so the single name is
                            // never added twice.
                            return names;
                        }
                    }
                }
                catch (Exception ex)
                {
                    unavailableReason = "IInterference.IGetComponents could not be read (" + ex.Message +
                        "). This is a READ failure — the interference is real, only the component names are missing.";
                }
            }
        }
        else if (unavailableReason == null)
        {
            unavailableReason = "The interference result did not marshal as IInterference, so its components could not be named. This is a READ failure — the interference is real.";
        }
        // When the array did marshal, every entry that is a component is named. Entries of any
        // other type are skipped without a reason.
        if (directComponents is object[] many)
            foreach (var o in many)
                if (o is IComponent2 c)
                    names.Add(SafeComponentName(c));
        // An empty name list is never returned silently. It always carries a reason, so an unnamed
        // clash cannot read as no clash.
        if (names.Count == 0 && unavailableReason == null)
            unavailableReason = "SolidWorks reported this interference without naming its components. This is a READ failure — do not conclude the pair is clear.";
        return names;
    }

    /// <summary>
    /// Whether an interference result is a real shared volume rather than a face
    /// contact. SolidWorks reports touching parts as interfering with a (near-)zero
    /// volume, so the volume is what tells two parts actually share material.
    /// A result that did not expose a volume is kept — dropping it could hide a real
    /// collision the SolidWorks build simply does not report a volume for.
    /// </summary>
    internal static bool SharesVolume(double? volumeM3)
        => !volumeM3.HasValue || volumeM3.Value > ContactVolumeM3;

    /// <summary>
    /// Applies the detection rules. Reports which rules the SolidWorks build would
    /// not take, so a count measured under different rules says so instead of
    /// passing for the answer to the question that was asked.
    /// </summary>
    private static List<string> ApplyDetectionSettings(object idm)
    {
        var unapplied = new List<string>();
        // Each rule is set on its own, so one refused rule does not stop the others from being
        // applied.
        foreach (var (name, value) in DetectionSettings)
            if (!ComInteropHelpers.TrySetProperty(idm, name, value))
                unapplied.Add(name);
        return unapplied;
    }

    /// <summary>The caveat to put in a result when a requested rule could not be applied.</summary>
    internal static string? DetectionSettingsCaveat(IReadOnlyList<string> unapplied)
        => unapplied.Count == 0
            ? null
            : "SolidWorks refused " + string.Join(", ", unapplied) +
              ", so this count was measured under different rules than the ones asked for. Treat it as indicative, not as the answer.";

    private string HandleCheckInterference(IModelDoc2 doc, IReadOnlyDictionary<string, object?> input)
    {
        var (refusal, request) = AssemblyProbeRequest.ForInterference(ComInteropHelpers.SwDocumentType(doc), input);
        if (refusal is not null)
            return refusal;
        var requiredMm = request.MinClearanceMm;

        object? idm = null;
        // The local function clears idm after Done, so the explicit close before the clearance
        // check and the close in finally never call Done twice.
        void CloseDetectionManager()
        {
            if (idm == null)
                return;
            ComInteropHelpers.SafeInvokeObject(idm, "Done");
            idm = null;
        }

        try
        {
            // The manager is reached by late-bound invocation. A null result means this session
            // offers no detection, which is reported as an error, not as zero clashes.
            idm = ComInteropHelpers.SafeInvokeObject(doc, "InterferenceDetectionManager");
            if (idm == null)
                return JsonSerializer.Serialize(new { error = "Interference Detection Manager unavailable in this SolidWorks session." });

            // ── Detection rules ────────────────────────────────────────────────
            var detectionSettingsUnapplied = ApplyDetectionSettings(idm);

            // ── Run ────────────────────────────────────────────────────────────
            var hasTargetFilter = requiredMm.HasValue
                                  || ToolInputReader.GetStringList(input, "componentNames").Count >= 2;
            // The count and the array are read separately, and zero is reported only when the
            // array is null and the count also says zero.
            var rawCount = ComInteropHelpers.SafeInvokeInt(idm, "GetInterferenceCount");
            var rawItems = ComInteropHelpers.SafeInvokeObject(idm, "GetInterferences") as object?[];
            // Zero is only the answer when the count said zero. A null array with a
            // non-zero count is a read that failed — reporting it as a clean "no
            // interferences" would hand the agent a confident false all-clear.
            if (rawItems is null && rawCount == 0)
            {
                // Without a target filter the zero result returns directly, and finally closes the
                // manager.
                if (!hasTargetFilter) {
                    var items = Array.Empty<object>();
                    return JsonSerializer.Serialize(new { interferenceCount = 0, measurementCaveat = DetectionSettingsCaveat(detectionSettingsUnapplied), items, affectedComponents = Array.Empty<string>(),
                        summary = "No interferences detected between the assembly's components, including components inside sub-assemblies." });
                }
                CloseDetectionManager();
                return JsonSerializer.Serialize(new { interferenceCount = 0, measurementCaveat = DetectionSettingsCaveat(detectionSettingsUnapplied), items = Array.Empty<object>(), affectedComponents = Array.Empty<string>(),
                    summary = "No interferences detected between the assembly's components, including components inside sub-assemblies. Zero interference is NOT a clearance: parts can miss each other and still sit closer than you need. The measured clearance below is the answer.",
                    minimumClearanceCheck = RunClearanceCheck(doc, input, requiredMm, new List<Dictionary<string, object?>>()) });
            }
            // A null array with a non-zero count is a failed run. It is flagged inconclusive,
            // never counted as zero.
            if (rawItems is null)
                return JsonSerializer.Serialize(new { error = "Interference detection could not run in this SolidWorks session (GetInterferences returned no result). This is NOT a clean result — clash status is UNKNOWN. Fall back to Tools > Interference Detection manually or retry.", inconclusive = true });

            // ── Filter touching, keep real clashes ─────────────────────────────
            // SolidWorks hands back every zero-volume contact between two faces as an
            // interference. A shared volume is the test for a genuine clash; touching
            // pairs are listed separately.
            var interferingCount = 0;
            var returnedItems = new List<Dictionary<string, object?>>();
            var touchingPairs = new List<string>();
            foreach (var item in rawItems)
            {
                // Volume is tried first as a property and then as a method, because the
                // interference object may expose it either way. A null from both counts as a real
                // clash under SharesVolume.
                var volume = ComInteropHelpers.SafeGetPropertyDouble(item, "Volume");
                double? volumeM3 = volume ?? ComInteropHelpers.SafeInvokeDouble(item, "Volume");
                var names = ReadInterferingComponentNames(item, out var namesUnavailable);

                // Touching pairs are set aside before counting, so interferenceCount only counts
                // shared volumes.
                if (!SharesVolume(volumeM3))
                {
                    // At most 40 touching pairs are listed, and pairs past that are dropped
                    // without a count.
                    if (touchingPairs.Count < 40)
                        touchingPairs.Add(string.Join(" / ", names));
                    continue;
                }

                // The count covers every clash, while items stop at 40. truncated compares the
                // two, so with 55 clashes, 40 items are returned and truncated is true.
                interferingCount++;
                if (returnedItems.Count < 40)
                {
                    var clash = new Dictionary<string, object?>
                    {
                        ["components"] = names,
                        ["volumeM3"] = volumeM3,
                        ["volumeMm3"] = volumeM3.HasValue ? volumeM3.Value * 1e9 : null,
                    };
                    if (namesUnavailable != null)
                        clash["componentsUnavailableReason"] = namesUnavailable;
                    AddInterferenceClassification(clash, item);
                    AddInterferenceExtent(clash, item);
                    returnedItems.Add(clash);
                }
            }

            if (hasTargetFilter)
            {
                // The detection manager is closed before the clearance measurement runs.
                CloseDetectionManager();
                return JsonSerializer.Serialize(new
                {
                    interferenceCount = interferingCount,
                    measurementCaveat = DetectionSettingsCaveat(detectionSettingsUnapplied),
                    hasInterference = interferingCount > 0,
                    itemsReturned = returnedItems.Count,
                    truncated = interferingCount > returnedItems.Count,
                    items = returnedItems,
                    touchingPairs,
                    minimumClearanceCheck = RunClearanceCheck(doc, input, requiredMm, returnedItems)
                });
            }

            return JsonSerializer.Serialize(new
            {
                interferenceCount = interferingCount,
                measurementCaveat = DetectionSettingsCaveat(detectionSettingsUnapplied),
                hasInterference = interferingCount > 0,
                itemsReturned = returnedItems.Count,
                truncated = interferingCount > returnedItems.Count,
                items = returnedItems,
                touchingPairs
            });
        }
        catch (Exception ex)
        {
            // Any exception becomes an error envelope with no count, so it cannot be read as zero
            // interferences.
            return JsonSerializer.Serialize(new { error = ex.Message });
        }
        finally
        {
            // Done runs on every exit, including errors, unless an earlier close already cleared
            // idm.
            CloseDetectionManager();
        }
    }

    /// <summary>
    /// Reads the fastener and possible-interference classification off an
    /// interference result, so fasteners that pass through parts by design can be
    /// told apart from other clashes.
    /// </summary>
    private static void AddInterferenceClassification(Dictionary<string, object?> row, object interference)
    {
        if (interference is not IInterference ii) return;
        // Each flag is read on its own, so a build missing one still reports the other. A failed
        // read leaves the key absent.
        try { row["isPossibleInterference"] = ii.IsPossibleInterference; } catch { }
        try { row["isFastener"] = ii.IsFastener; } catch { }
    }

    /// <summary>
    /// Attaches where a clash is and how deep, from the bounding box of the
    /// interference's volume. Without this an interference is only a pair of names
    /// and a volume.
    /// </summary>
    private static void AddInterferenceExtent(Dictionary<string, object?> row, object interference)
    {
        if (interference is not IInterference ii) return;
        double[]? box = null;
        try
        {
            if (ii.GetInterferenceBody() is IBody2 body)
                box = body.GetBodyBox() as double[];
        }
        catch (Exception ex)
        {
            // A failed body read records a reason and attaches no extent. The clash row itself is
            // kept.
            row["extentUnavailableReason"] = "IInterference.GetInterferenceBody could not be read (" + ex.Message +
                "). This is a READ failure — the clash is real, only its location and depth are missing.";
            return;
        }
        // The bounding box is in metres. A box that cannot be turned into an extent adds no keys
        // at all.
        var extent = InterferenceExtent.FromBodyBoxMeters(box);
        if (extent is null) return;
        foreach (var kv in extent)
            row[kv.Key] = kv.Value;
    }

    /// <summary>
    /// Measures each requested part pair's minimum surface-to-surface gap and
    /// sets it against the required one. Interference detection reports zero for
    /// parts that miss each other, however close they sit.
    /// </summary>
    private static object? RunClearanceCheck(IModelDoc2 doc, IReadOnlyDictionary<string, object?> input, double? requiredMm, List<Dictionary<string, object?>> interferenceItems)
        => ComponentClearanceProbe.Run(doc, input, requiredMm, interferenceItems);

    internal static bool TryResolveNewDocumentType(
        IReadOnlyDictionary<string, object?> input,
        out string type,
        out string? error)
    {
        error = null;
        var raw = GetString(input, "type")?.Trim();
        // A missing or blank type defaults to a part document.
        if (string.IsNullOrWhiteSpace(raw)) { type = PartDocumentType; return true; }
        if (string.Equals(raw, PartDocumentType, StringComparison.OrdinalIgnoreCase))
        {
            type = PartDocumentType;
            return true;
        }
        if (string.Equals(raw, AssemblyDocumentType, StringComparison.OrdinalIgnoreCase))
        {
            type = AssemblyDocumentType;
            return true;
        }

        // The out value must be assigned even on failure, so type holds the part default here. The
        // return value and error are what say the input was rejected.
        type = PartDocumentType;
        error = $"type must be '{PartDocumentType}' or '{AssemblyDocumentType}', got '{raw}'.";
        return false;
    }

    internal static bool TryResolveNewDocumentUnit(
        IReadOnlyDictionary<string, object?> input,
        out LinearUnit unit,
        out string? error)
    {
        var raw = GetString(input, NewDocumentUnitKey);
        // An unparseable or missing unit is rejected, not defaulted. The error lists the accepted
        // spellings.
        if (!LinearUnits.TryParse(raw, out var parsed))
        {
            unit = default;
            error = $"{NewDocumentUnitKey} must be one of {LinearUnits.SupportedHints}, got '{raw}'.";
            return false;
        }

        // TryParse hands back a nullable, and a successful parse is what makes this value
        // meaningful.
        unit = parsed.GetValueOrDefault();
        error = null;
        return true;
    }

    internal static bool TryResolveNewDocumentName(
        IReadOnlyDictionary<string, object?> input,
        out string name,
        out string? error)
        => DocumentNaming.TryAccept(GetString(input, NewDocumentNameKey), out name, out error);
}
