/*
 * Answers diagnostic read requests against an open SolidWorks model: mates, the What's Wrong list,
 * feature and component warnings, feature dependencies, sketch relations and external file
 * references. Each entry point takes the model and a loosely typed input dictionary, and it
 * returns a JSON string in which a bad request or an unanswerable read normally shows up as an
 * error field. The mate tools share one route: they check the document type, resolve an optional
 * component scope through ResolveMateScopeComponent, and then filter and count the mate
 * dictionaries that BuildMateDiagnostics produces. Requests scoped to a component borrow that
 * component's document from ProbeComponentScope and hand it back through Release in a finally
 * block. Helpers at the end turn the parallel COM arrays into row dictionaries, and they skip
 * cells that are missing or unreadable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Vellafen.AddIn.Core.SolidWorksAutomation;
using Vellafen.AddIn.Utils;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.Shared;
using Microsoft.Extensions.Logging;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// The diagnostic read tools: mates, warnings, references, and rebuild diagnostics.
/// Every tool answers with a JSON string; failures are reported as an error value rather than thrown.
/// </summary>
internal sealed class ProbeDiagnosticsReads
{
    /// <summary>
    /// Key shared by the entry that CollectComponentWarnings creates and the later increment on
    /// that entry. Because it is internal, other code can read the same key from the returned rows.
    /// </summary>
    internal const string ComponentInstanceCountKey = "instanceCount";
    /// <summary>
    /// Values that LabelMateMatch writes into a mate's "matchedBy" entry. Entity means the mate
    /// touches the target feature; component means it touches the scoped component by name or by
    /// pid.
    /// </summary>
    private const string MateMatchByEntity = "entity";
    private const string MateMatchByComponent = "component";

    /// <summary>
    /// Returned whenever the document type cannot be read, so that an unknown type is never
    /// reported as a refusal for the wrong kind of document. GetWhatsWrong also returns it when the
    /// document has no Extension object.
    /// </summary>
    private const string DocumentTypeUnreadable =
        "SolidWorks did not answer what kind of document this is, so no tool can say whether it is the right kind. "
        + "This is a read failure, not a wrong document.";

    /// <summary>
    /// Optional. Direct uses go through the null-conditional operator, and the same instance is
    /// passed into MateExtractor and MateDiagnosticsBuilder.
    /// </summary>
    private readonly ILogger? _logger;
    /// <summary>
    /// Turns a component scope into that component's own document. Each Resolve here that returns
    /// no ErrorJson is paired with a Release in a finally block.
    /// </summary>
    private readonly ProbeComponentScope _componentScope;

    internal ProbeDiagnosticsReads(ILogger? logger, ProbeComponentScope componentScope)
    {
        _logger = logger;
        // A missing scope helper is rejected when the object is built, not later on the first
        // scoped request.
        _componentScope = componentScope ?? throw new ArgumentNullException(nameof(componentScope));
    }

    // ------------------------------------------------------------------
    // Rebuild + diagnostics
    // ------------------------------------------------------------------

    /// <summary>
    /// Mates of an ASSEMBLY, each with its references resolved to components and a readable type.
    /// A part declares no mates, so the tool refuses rather than returning an empty page.
    /// </summary>
    /// <remarks>Paged, with an optional case-insensitive filter on the qualified mate name.</remarks>
    internal string ListMates(IModelDoc2 doc, IReadOnlyDictionary<string, object?> input)
    {
        // The type gate runs first. When the type is unknown, RefusalText cannot decide, so the
        // tool reports that the read failed instead of guessing that the document is a part.
        if (ComInteropHelpers.SwDocumentType(doc) is not { } docType)
        {
            return JsonSerializer.Serialize(new { error = DocumentTypeUnreadable });
        }

        // RefusalText gives null for an acceptable type and a message otherwise. The refusal still
        // carries an empty mates array, so a caller that reads mates gets a list.
        var refusal = AssemblyProbeRequest.RefusalText(docType, "list_mates");
        if (refusal is not null)
        {
            return JsonSerializer.Serialize(new { error = refusal, mates = Array.Empty<object>() });
        }

        try
        {
            // The using declaration restores the user's selection when the try block is left, if
            // anything during the walk changed it. This happens before the catch below runs.
            using var _ = SelectionPreserver.Capture(doc, SelectionRestorePolicy.IfChanged);
            var extractor = new MateExtractor(_logger);
            var inventory = MateTreeWalker.AllMateInstances(doc);
            // pageToken is a plain item offset, not an opaque cursor. pageSize defaults to 20 and
            // pageToken defaults to 0.
            var pageSize = ToolInputReader.GetPositiveInt(input, "pageSize", 20);
            var pageToken = ToolInputReader.GetInt(input, "pageToken", 0);
            var nameFilter = (ToolInputReader.GetString(input, "nameFilter") ?? "").Trim();
            // An empty filter after trimming keeps the whole inventory. A mate with a null
            // QualifiedName is compared as "", so it drops out under any non-empty filter.
            IReadOnlyList<MateInstance> filtered = nameFilter.Length > 0
                ? inventory.Mates
                    .Where(m => (m.QualifiedName ?? "").Contains(nameFilter, StringComparison.OrdinalIgnoreCase))
                    .ToList()
                : (IReadOnlyList<MateInstance>)inventory.Mates;

            var page = filtered
                .Skip(pageToken)
                .Take(pageSize)
                .Select(instance =>
                {
                    var feature = instance.Feature;
                    var node = new FeatureTreeNode { Name = instance.QualifiedName };
                    IMate2? mate = null;
                    // GetSpecificFeature2 can throw or can return something that is not a mate. In
                    // both cases mate stays null, and the row is projected from an empty set of
                    // node properties.
                    try { mate = feature.GetSpecificFeature2() as IMate2; }
                    catch { /* not a mate — the row is built without mate details */ }
                    if (mate is not null)
                    {
                        var configs = ComInteropHelpers.TryFeatureIsSuppressedThisConfiguration(feature);
                        // ExtractMateInfo takes a ref counter. This tool discards whatever the
                        // extractor writes there.
                        int unusedIndex = 0;
                        extractor.ExtractMateInfo(node, mate, instance.OwnerDocument, ref unusedIndex, configs,
                            MateDiagnosticsBuilder.OwningComponentOf(doc, instance.OwningComponent));
                    }

                    // Persistent references exist for top-level mates only — they are document-scoped.
                    var pid = instance.IsInSubAssembly
                        ? ""
                        : ComInteropHelpers.TryGetPersistentReferenceId(doc, feature) ?? "";

                    // node.Properties holds whatever ExtractMateInfo filled in, so the projection
                    // works the same for rows with and without mate details.
                    var row = MateRowProjection.Build(
                        pid,
                        instance.QualifiedName,
                        instance.OwningComponent,
                        node.Properties,
                        typeNameOverride: null);
                    // A fresh list is made for each row and handed to both builder calls, so one
                    // mate's unresolved references never appear in another mate's row.
                    var unresolvedRefs = new List<string>();
                    MateDiagnosticsBuilder.AddComponentsJoined(
                        row,
                        MateDiagnosticsBuilder.ExtractMateEntityRefs(node, unresolvedRefs),
                        unresolvedRefs);
                    return row;
                })
                .ToList();

            // Worked example with 45 filtered mates and pageSize 20. Token 0 gives 20 rows, and 20
            // < 45, so the next token is "20". Token 40 gives 5 rows, and 45 is not < 45, so the
            // token is null and is serialized as "".
            var nextPageToken = pageToken + page.Count < filtered.Count
                ? (pageToken + pageSize).ToString()
                : null;
            // allListed is true only when this one page holds the entire filtered list and the
            // inventory has no caveat. With 45 filtered mates and pageSize 20 it is false on every
            // page. totalUnfiltered counts mates before the name filter.
            return JsonSerializer.Serialize(new
            {
                mates = page,
                totalAvailable = filtered.Count,
                totalUnfiltered = inventory.Mates.Count,
                nextPageToken = nextPageToken ?? "",
                allListed = page.Count == filtered.Count && string.IsNullOrEmpty(inventory.CompletenessCaveat),
                // NULL means the inventory is complete.
                listingCaveat = inventory.CompletenessCaveat
            });
        }
        catch (Exception ex)
        {
            // Any exception after the gates comes back as its message, together with an empty
            // mates array, matching the shape of the refusal.
            return JsonSerializer.Serialize(new { error = ex.Message, mates = Array.Empty<object>() });
        }
    }

    /// <summary>
    /// One mate's full detail: its reference entities with their owning components and persistent
    /// references. Matched by qualified name, raw name or persistent reference; no match reports "Mate not found".
    /// </summary>
    internal string GetMateDetails(IModelDoc2 doc, IReadOnlyDictionary<string, object?> input)
    {
        // Both identifiers accept two input aliases. Unlike ListMates, this tool has no
        // document-type gate, so the name and pid checks below are its only early exits.
        var name = ToolInputReader.GetFirstString(input, "mateName", "name");
        var pid = ToolInputReader.GetFirstString(input, "matePid", "pid");
        if (string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(pid))
        {
            return JsonSerializer.Serialize(new { error = "name or pid is required" });
        }

        // Walking the mate instances also finds mates inside sub-assemblies.
        var inventory = MateTreeWalker.AllMateInstances(doc);
        MateInstance? instance = null;
        if (!string.IsNullOrWhiteSpace(name))
        {
            // The first match in inventory order wins. A name is compared case-insensitively
            // against both the qualified name and the raw name, so a raw name shared by mates in
            // two sub-assemblies returns the earlier one.
            foreach (var candidate in inventory.Mates)
            {
                if (string.Equals(candidate.QualifiedName, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(candidate.RawName, name, StringComparison.OrdinalIgnoreCase))
                {
                    instance = candidate;
                    break;
                }
            }
        }

        // When the mate is found by pid, instance is null. The owner document then falls back to
        // the active document and the owning component becomes "".
        var feature = instance?.Feature;
        var ownerDoc = instance?.OwnerDocument ?? doc;
        var component = instance?.OwningComponent ?? "";
        // The pid is tried only when no name was given or the name matched nothing. It is resolved
        // in the active document, so a name that matches always wins over the pid.
        if (feature is null && !string.IsNullOrWhiteSpace(pid))
        {
            feature = ComInteropHelpers.TryResolvePersistentReference(doc, pid, out _) as IFeature;
        }
        if (feature is null)
        {
            // The inventory caveat travels with "Mate not found", so a miss can be weighed against
            // an inventory that may be incomplete.
            return JsonSerializer.Serialize(new { error = "Mate not found", listingCaveat = inventory.CompletenessCaveat });
        }

        // A pid can resolve to any kind of feature, so the mate cast is checked before any
        // extraction.
        var mate = feature.GetSpecificFeature2() as IMate2;
        if (mate is null)
        {
            return JsonSerializer.Serialize(new { error = "Not a mate feature" });
        }

        // For the display name, the qualified name from the inventory is preferred, then the
        // feature's own name, then "".
        var featureName = instance?.QualifiedName ?? feature.Name ?? "";
        var node = new FeatureTreeNode { Name = featureName };
        // maxPoints only receives the extractor's ref output. Nothing below reads it.
        int maxPoints = 0;
        var extractor = new MateExtractor(_logger);
        var extractorConfigs = ComInteropHelpers.TryFeatureIsSuppressedThisConfiguration(feature);
        extractor.ExtractMateInfo(node, mate, ownerDoc, ref maxPoints, extractorConfigs,
            MateDiagnosticsBuilder.OwningComponentOf(doc, component));

        // Surface the references as a navigable list — the whole point of a mate.
        var entities = new List<Dictionary<string, object>>();
        // Entity rows come from two levels down: each child of node groups entries, and each
        // grandchild becomes one entity row.
        foreach (var child in node.Children ?? new List<FeatureTreeNode>())
        {
            foreach (var item in child.Children ?? new List<FeatureTreeNode>())
            {
                var entity = new Dictionary<string, object> { ["name"] = item.Name ?? "" };
                // Only these keys are copied, and only when their value is non-null, so a missing
                // property is absent from the JSON rather than written as null.
                string[] passKeys =
                {
                    "selectTypeName", "ownerFeatureName", "componentName",
                    "componentPath", "componentPid", "mateEntityType", "index"
                };
                for (var pk = 0; pk < passKeys.Length; pk++)
                {
                    var key = passKeys[pk];
                    if (item.Properties != null
                        && item.Properties.TryGetValue(key, out var value)
                        && value is not null)
                    {
                        entity[key] = value;
                    }
                }

                // The pid key is added only when the entity has a non-blank persistent reference.
                if (!string.IsNullOrWhiteSpace(item.PersistentReferenceId))
                {
                    entity["pid"] = item.PersistentReferenceId!;
                }

                entities.Add(entity);
            }
        }

        // A mate inside a sub-assembly has no persistent reference in this document, so none is reported.
        var mateProjectionPid = instance is { IsInSubAssembly: true }
            ? ""
            : ComInteropHelpers.TryGetPersistentReferenceId(doc, feature) ?? pid ?? "";

        // The mate pid is read from the model first, then falls back to the pid the caller passed,
        // then to "". A top-level mate whose id cannot be read therefore still reports the
        // caller's pid.
        var projected = MateRowProjection.Build(
            mateProjectionPid,
            featureName,
            component,
            node.Properties,
            typeNameOverride: null);
        // The cast needs Build's result to be writable as a string-keyed dictionary. The raw
        // properties and the entity list are added next to the projected fields.
        var details = (IDictionary<string, object?>)projected;
        details["properties"] = node.Properties;
        details["entities"] = entities;
        return JsonSerializer.Serialize(details);
    }

    /// <summary>
    /// Mate health for an ASSEMBLY document: the same bad-mate signal the FeatureManager shows,
    /// read from SOLIDWORKS. Optionally scoped to one component by componentName/componentPid.
    /// </summary>
    internal string ValidateMates(IModelDoc2 doc, IReadOnlyDictionary<string, object?> input)
    {
        // Same type gate and refusal shape as ListMates.
        if (ComInteropHelpers.SwDocumentType(doc) is not { } docType)
        {
            return JsonSerializer.Serialize(new { error = DocumentTypeUnreadable });
        }

        var refusal = AssemblyProbeRequest.RefusalText(docType, "validate_mates");
        if (refusal is not null)
        {
            return JsonSerializer.Serialize(new { error = refusal, mates = Array.Empty<object>() });
        }

        var componentNameInput = ToolInputReader.GetString(input, "componentName");
        var componentPidInput = ToolInputReader.GetString(input, "componentPid");
        var onlyIssues = ToolInputReader.GetBool(input, "onlyIssues", false);

        // A failed scope comes back as finished error JSON, which is returned as it is. When no
        // scope is given, both parts are null and the whole document is validated.
        var (scopeName, scopeError) = ResolveMateScopeComponent(doc, componentNameInput, componentPidInput);
        if (scopeError is not null)
        {
            return scopeError;
        }

        // The resolved name is normalized so that TouchesComponent compares it in the form the
        // mate diagnostics use.
        var normalizedComponent = MateDiagnosticsBuilder.NormalizeComponentName(scopeName);
        var diagnostics = BuildMateDiagnostics(doc);
        var mates = diagnostics.Mates;
        // A mate is kept if it touches the resolved name or the pid. The pid used here is the raw
        // input, not a pid derived from the resolved component.
        if (!string.IsNullOrWhiteSpace(normalizedComponent) || !string.IsNullOrWhiteSpace(componentPidInput))
        {
            mates = mates.Where(m =>
                    (!string.IsNullOrWhiteSpace(normalizedComponent) && MateDiagnosticsBuilder.TouchesComponent(m, normalizedComponent))
                    || (!string.IsNullOrWhiteSpace(componentPidInput) && MateDiagnosticsBuilder.TouchesComponentPid(m, componentPidInput)))
                .ToList();
        }

        // Any mate whose health string is not "Healthy" (case-insensitive) counts as an issue,
        // whatever its other status.
        var unhealthy = mates
            .Where(m => !string.Equals(MateDiagnosticsBuilder.GetStringValue(m, "health"), "Healthy", StringComparison.OrdinalIgnoreCase))
            .ToList();
        // onlyIssues trims only the list. With 10 scoped mates of which 3 are unhealthy, mates
        // holds 3 rows while scopedMateCount stays 10, healthyMateCount is 7, and the status
        // counts still cover all 10.
        var reported = onlyIssues ? unhealthy : mates;
        var statusCounts = MateDiagnosticsBuilder.BuildStatusCounts(mates);
        // documentLevelScope is true exactly when a normalized component name is present. A
        // request scoped only by a pid that resolved to no name leaves it false.
        return JsonSerializer.Serialize(new
        {
            scope = new
            {
                componentName = scopeName ?? "",
                componentPid = componentPidInput ?? "",
                documentLevelScope = !string.IsNullOrWhiteSpace(normalizedComponent)
            },
            scopedMateCount = mates.Count,
            unhealthyMateCount = unhealthy.Count,
            healthyMateCount = mates.Count - unhealthy.Count,
            mateStatusCounts = statusCounts,
            mates = reported,
            listingCaveat = diagnostics.CompletenessCaveat
        });
    }

    /// <summary>
    /// Every mate that TOUCHES one component — the impact-first question ("what is referencing
    /// this") that otherwise means listing the assembly's mates and checking each one.
    /// </summary>
    internal string FindMatesForComponent(IModelDoc2 doc, IReadOnlyDictionary<string, object?> input)
    {
        if (ComInteropHelpers.SwDocumentType(doc) is not { } docType)
        {
            return JsonSerializer.Serialize(new { error = DocumentTypeUnreadable });
        }

        var refusal = AssemblyProbeRequest.RefusalText(docType, "find_mates_for_component");
        if (refusal is not null)
        {
            return JsonSerializer.Serialize(new { error = refusal, mates = Array.Empty<object>() });
        }

        var componentName = ToolInputReader.GetString(input, "componentName");
        var componentPid = ToolInputReader.GetString(input, "componentPid");
        // Unlike ValidateMates, a scope is mandatory here, because "every mate" is not an answer
        // to this question.
        if (string.IsNullOrWhiteSpace(componentName) && string.IsNullOrWhiteSpace(componentPid))
        {
            return JsonSerializer.Serialize(new { error = "componentName or componentPid is required", mates = Array.Empty<object>() });
        }

        var (scopeName, scopeError) = ResolveMateScopeComponent(doc, componentName, componentPid);
        if (scopeError is not null)
        {
            return scopeError;
        }

        var normalized = MateDiagnosticsBuilder.NormalizeComponentName(scopeName);
        var diagnostics = BuildMateDiagnostics(doc);
        // Uses the same name-or-pid test as ValidateMates. A mate is kept if either identifier
        // touches it.
        var matches = diagnostics.Mates
            .Where(m =>
                (!string.IsNullOrWhiteSpace(normalized) && MateDiagnosticsBuilder.TouchesComponent(m, normalized))
                || (!string.IsNullOrWhiteSpace(componentPid) && MateDiagnosticsBuilder.TouchesComponentPid(m, componentPid)))
            .ToList();
        // A mate with no readable identity is a mate this list cannot speak for — counting zero
        // matches without saying so would read as "nothing mates this component."
        var unreadable = diagnostics.Mates.Count(m => m.ContainsKey("componentIdentityUnreadable"));
        // unattributedMateCount is taken over every mate in the diagnostics, not just the matches.
        // The warning text is null when that count is 0, so the field is present only to say when
        // the list is incomplete.
        return JsonSerializer.Serialize(new
        {
            componentName = scopeName ?? "",
            componentPid = componentPid ?? "",
            totalMates = matches.Count,
            mateStatusCounts = MateDiagnosticsBuilder.BuildStatusCounts(matches),
            mates = matches,
            listingCaveat = diagnostics.CompletenessCaveat,
            unattributedMateCount = unreadable,
            unattributedMateWarning = unreadable == 0
                ? null
                : $"{unreadable} mate(s) exposed no reference component, so this list cannot say "
                  + "whether they touch this component. A count of 0 above means 'none FOUND', not "
                  + "'none exist' — resolve or unsuppress those mates and ask again before "
                  + "treating the component as unmated."
        });
    }

    /// <summary>
    /// The model-level truth about what SOLIDWORKS flags, read straight from its own What's Wrong
    /// list — every feature with an error or warning code.
    /// </summary>
    internal string GetWhatsWrong(IModelDoc2 doc, IReadOnlyDictionary<string, object?> input)
    {
        // Without an Extension object, neither What's Wrong call can be made. The method answers
        // with the document-type error.
        var extension = doc.Extension; if (extension is null) { return JsonSerializer.Serialize(new { error = DocumentTypeUnreadable }); }

        int count;
        try
        {
            // The count and the list come from two separate calls, so reportedCount can differ
            // from the number of rows built below.
            count = extension.GetWhatsWrongCount();
        }
        catch (Exception ex)
        {
            _logger?.LogWarning("get_whats_wrong: count unreadable — {Message}", ex.Message);
            return JsonSerializer.Serialize(new { error = "SOLIDWORKS did not report a What's Wrong count." });
        }

        object? names = null, codes = null, warnings = null;
        bool got;
        try
        {
            got = extension.GetWhatsWrong(out names, out codes, out warnings);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning("get_whats_wrong: list unreadable — {Message}", ex.Message);
            return JsonSerializer.Serialize(new { error = "SOLIDWORKS did not return a What's Wrong list." });
        }

        // Each out value is taken only if it is an object array. Rows are driven by the names
        // array; a codes or warnings array that is shorter or missing falls back to the defaults
        // in ToInt and ToBool.
        var namesArr = names as object[];
        var codesArr = codes as object[];
        var warningsArr = warnings as object[];
        var issues = new List<Dictionary<string, object?>>();
        var rows = namesArr is null ? 0 : namesArr.Length;
        for (var i = 0; i < rows; i++)
        {
            var code = ToInt(codesArr, i);
            issues.Add(new Dictionary<string, object?>
            {
                ["feature"] = namesArr![i]?.ToString() ?? "",
                ["code"] = code,
                ["meaning"] = FeatureErrorScan.Describe(code),
                ["isWarning"] = ToBool(warningsArr, i)
            });
        }
        // A row whose warning flag is missing or unreadable gets false from ToBool, so it counts
        // as a real error. warningCount is whatever remains of the total.
        var realErrors = issues.Count(issue =>
            issue["isWarning"] is false);
        // The note text depends only on whether any rows were built, not on reportedCount or on
        // got.
        return JsonSerializer.Serialize(new
        {
            returned = got,
            reportedCount = count,
            realErrorCount = realErrors,
            warningCount = issues.Count - realErrors,
            issues = issues,
            note = issues.Count == 0
                ? "SOLIDWORKS reports nothing wrong with this document. A feature can still be wrong in a way SOLIDWORKS does not flag — read the tree before concluding the model is healthy."
                : "This is the same list the FeatureManager What's Wrong dialog shows, straight from "
                  + "SOLIDWORKS. An error stops the feature from building; a warning does not. Call "
                  + "get_feature_details and get_dependencies on the FIRST error to find what it "
                  + "lost, because later rows are usually downstream of it."
        });
    }

    /// <summary>
    /// A null array or an index past its end gives 0. A cell that ReadCount cannot read also gives
    /// 0, and the meaning then shows whatever Describe returns for 0.
    /// </summary>
    private static int ToInt(object[]? values, int index)
    {
        if (values is null || index >= values.Length) { return 0; }
        // The codes can come back as a boxed int or as a count token.
        try { return NumberTokens.ReadCount(values[index]); } catch { return 0; }
    }

    /// <summary>
    /// Convert.ToBoolean returns false for null, and any cell it cannot convert is also treated as
    /// false. An unreadable flag therefore marks the row as an error.
    /// </summary>
    private static bool ToBool(object[]? values, int index)
    {
        if (values is null || index >= values.Length) { return false; }
        try { return Convert.ToBoolean(values[index]); } catch { return false; }
    }

    /// <summary>
    /// Rebuild (optionally a scoped component first, then the active document), then report the
    /// bad-mate list and per-feature warning codes. Never saves.
    /// </summary>
    internal string RebuildAndCollectDiagnostics(IModelDoc2 doc, IReadOnlyDictionary<string, object?> input)
    {
        // The selection is captured before any rebuild and restored when the method returns, if
        // the rebuilds changed it.
        using var _ = SelectionPreserver.Capture(doc, SelectionRestorePolicy.IfChanged);
        // The scope is trimmed and lower-cased, with "active" as the default. Only
        // "component+assembly" adds the component step; any other value rebuilds the active
        // document alone but is still echoed back.
        var scope = (ToolInputReader.GetString(input, "scope") ?? "active").Trim().ToLowerInvariant();
        var rebuilds = new List<Dictionary<string, object?>>();
        var errors = new List<string>();

        if (scope == "component+assembly")
        {
            // This gate uses the interface, not the type code, and it runs before any rebuild, so
            // a part gets an error and is left untouched.
            if (doc is not IAssemblyDoc)
            {
                return JsonSerializer.Serialize(new
                {
                    error = "scope=component+assembly requires active assembly document",
                    rebuilds,
                    diagnostics = new { }
                });
            }

            // The component comes from the same input dictionary. A resolution error is returned
            // before anything is rebuilt.
            var resolution = _componentScope.Resolve(doc, input);
            if (resolution.ErrorJson is not null)
            {
                return resolution.ErrorJson;
            }

            try
            {
                // A resolution without a document skips the component step and goes straight on to
                // the active rebuild.
                if (resolution.Document is not null)
                {
                    var (ok, method) = RebuildDocumentBestEffort(resolution.Document);
                    rebuilds.Add(new Dictionary<string, object?>
                    {
                        ["step"] = "component_rebuild",
                        ["documentName"] = resolution.Document.GetTitle() ?? "",
                        ["success"] = ok,
                        ["method"] = method
                    });
                    if (!ok)
                    {
                        errors.Add("Component rebuild failed");
                    }
                }
            }
            finally
            {
                // Release runs even if reading the title or rebuilding throws, so the borrowed
                // component document is always handed back.
                _componentScope.Release(resolution);
            }
        }

        // The active document is always rebuilt, whether or not the component step ran or failed.
        // Each failure adds its own entry to errors.
        var (activeOk, activeMethod) = RebuildDocumentBestEffort(doc);
        rebuilds.Add(new Dictionary<string, object?>
        {
            ["step"] = "active_document_rebuild",
            ["documentName"] = doc.GetTitle() ?? "",
            ["success"] = activeOk,
            ["method"] = activeMethod
        });
        if (!activeOk)
        {
            errors.Add("Active document rebuild failed");
        }

        var diagnostics = new Dictionary<string, object?>();

        // The type decides whether this document HAS mates; an unreadable type is reported, not guessed.
        if (ComInteropHelpers.SwDocumentType(doc) is not { } diagnosticsDocType)
        {
            // The document type is read after the rebuilds, so this error is returned after they
            // have already run, and their records are not included.
            return JsonSerializer.Serialize(new { error = DocumentTypeUnreadable });
        }
        // Only assemblies get the mate and component sections. A part's diagnostics hold
        // featureWarnings alone.
        if (diagnosticsDocType == (int)swDocumentTypes_e.swDocASSEMBLY)
        {
            var mates = BuildMateDiagnostics(doc).Mates;
            diagnostics["mateStatusCounts"] = MateDiagnosticsBuilder.BuildStatusCounts(mates);
            // The count covers every unhealthy mate, but the list stops at 50. With 73 issues,
            // mateIssueCount is 73 and mateIssues holds 50 rows.
            diagnostics["mateIssueCount"] = mates.Count(m =>
                !string.Equals(MateDiagnosticsBuilder.GetStringValue(m, "health"), "Healthy", StringComparison.OrdinalIgnoreCase));
            diagnostics["mateIssues"] = mates
                .Where(m => !string.Equals(MateDiagnosticsBuilder.GetStringValue(m, "health"), "Healthy", StringComparison.OrdinalIgnoreCase))
                .Take(50)
                .ToList();
            diagnostics["componentWarnings"] = CollectComponentWarnings(doc);
        }

        // The truncation key is written only when true, so its absence means the scan finished.
        diagnostics["featureWarnings"] = CollectFeatureWarnings(doc, out var featureScanTruncated);
        if (featureScanTruncated)
        {
            diagnostics["featureWarningScanTruncated"] = true;
        }

        // success reflects only the rebuild steps. A rebuild that succeeds with mate issues or
        // feature warnings still reports true.
        return JsonSerializer.Serialize(new
        {
            scope,
            rebuilds,
            success = errors.Count == 0,
            errors,
            diagnostics
        });
    }

    /// <summary>Distinct named components carrying feature errors.</summary>
    /// <remarks>
    /// Deduplicated by referenced document name with instance counts, because a large assembly holds
    /// many instances of the same few parts.
    /// </remarks>
    internal List<Dictionary<string, object?>> CollectComponentWarnings(IModelDoc2 assemblyDoc)
    {
        // results keeps the order of first encounter; byDocument indexes the same entry objects so
        // later instances can update them in place.
        var results = new List<Dictionary<string, object?>>();
        var byDocument = new Dictionary<string, Dictionary<string, object?>>(StringComparer.OrdinalIgnoreCase);
        // Records every document that has been scanned, including those that produced nothing.
        // Later instances of a document with no warnings are skipped without being scanned again.
        var scannedDocuments = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // A document that is not an assembly, or one whose component list is not an array,
            // yields an empty list rather than an error.
            if (assemblyDoc is not IAssemblyDoc assembly)
            {
                return results;
            }
            // With true, GetComponents returns top-level components only, so nested components are
            // reached only if their parent's scan reports them.
            if (assembly.GetComponents(true) is not object[] instances)
            {
                return results;
            }
            foreach (var instance in instances)
            {
                if (instance is not IComponent2 comp)
                {
                    continue;
                }
                try
                {
                    // A suppressed or lightweight component is skipped before the code asks for
                    // its model document.
                    var suppression = comp.GetSuppression();
                    // Suppressed or lightweight components have no model to scan.
                    if (suppression == (int)swComponentSuppressionState_e.swComponentSuppressed
                        || suppression == (int)swComponentSuppressionState_e.swComponentLightweight)
                    {
                        continue;
                    }
                    if (comp.GetModelDoc2() is not IModelDoc2 compDoc)
                    {
                        continue;
                    }
                    // The key is the referenced document name, or the instance name when that is
                    // empty. Instances without a document name are therefore counted separately by
                    // instance.
                    var documentName = SolidWorksProbeTools.SafeReferencedDocumentName(comp) is { Length: > 0 } rn
                        ? rn
                        : (comp.Name2 ?? "");
                    // Worked example: three instances of one part that has warnings. The first
                    // creates an entry with count 1, and the next two raise it to 3. The name and
                    // pid stay those of the first instance.
                    if (byDocument.TryGetValue(documentName, out var existing))
                    {
                        existing[ComponentInstanceCountKey] = (int)existing[ComponentInstanceCountKey]! + 1;
                        continue;
                    }
                    // This line is reached only when no entry exists. A false return means the
                    // document was already scanned and found clean.
                    if (!scannedDocuments.Add(documentName))
                    {
                        continue;
                    }
                    var warnings = CollectFeatureWarnings(compDoc, out var componentScanTruncated);
                    // A scan that was cut off is reported even when it found no warnings, so an
                    // unfinished scan is not read as clean.
                    if (warnings.Count == 0 && !componentScanTruncated)
                    {
                        continue;
                    }
                    // The pid is read in the assembly document, which is where the component
                    // instance lives.
                    var pid = ComInteropHelpers.TryGetPersistentReferenceId(assemblyDoc, comp) ?? "";
                    var entry = new Dictionary<string, object?>
                    {
                        ["componentName"] = comp.Name2 ?? "",
                        ["componentPid"] = pid,
                        [ComponentInstanceCountKey] = 1,
                        ["warningCount"] = warnings.Count,
                        ["warnings"] = warnings,
                        ["scanTruncated"] = componentScanTruncated
                    };
                    byDocument[documentName] = entry;
                    results.Add(entry);
                }
                catch (Exception ex)
                {
                    // One unreadable component must not erase the warning reports for the rest.
                    Logger.Debug("[Diagnostics] a component's feature scan was skipped: " + ex.Message);
                }
            }
        }
        catch (Exception ex)
        {
            // The walk itself failed before completing; report the components gathered so far.
            Logger.Warn("[Diagnostics] the component warning walk stopped early: " + ex.Message);
        }
        return results;
    }

    /// <summary>
    /// What a change to one FEATURE would disturb: its dependencies and, in an assembly, the
    /// mates that touch the feature or the scoped component.
    /// </summary>
    internal string TraceFeatureImpact(IModelDoc2 doc, IReadOnlyDictionary<string, object?> input)
    {
        var featureName = ToolInputReader.GetFirstString(input, "featureName", "name");
        var featurePid = ToolInputReader.GetFirstString(input, "featurePid", "pid");
        if (string.IsNullOrWhiteSpace(featureName) && string.IsNullOrWhiteSpace(featurePid))
        {
            return JsonSerializer.Serialize(new { error = "name or pid is required" });
        }

        // A component scope selects the feature's own document.
        var featureDoc = doc;
        ResolvedAssemblyComponent? scopedComponent = null;
        ComponentDocumentResolution? scopedResolution = null;
        var component = ToolInputReader.GetString(input, "componentName");
        var componentPid = ToolInputReader.GetString(input, "componentPid");
        // A component scope switches the lookup to the component's own document. A resolution
        // error is returned before the try block.
        if (!string.IsNullOrWhiteSpace(component) || !string.IsNullOrWhiteSpace(componentPid))
        {
            scopedResolution = _componentScope.Resolve(doc, ProbeComponentScope.ScopeInput(component, componentPid));
            if (scopedResolution.ErrorJson is { } error)
            {
                return error;
            }
            // A resolution without a document leaves the lookup in the active document.
            featureDoc = scopedResolution.Document ?? doc;
            scopedComponent = scopedResolution.Component;
        }

        try
        {
            // The feature is looked up by name first and by pid second, in the scoped document
            // when one is set.
            var feature = ResolveProbeFeature(featureDoc, featureName, featurePid);
            if (feature is null)
            {
                return JsonSerializer.Serialize(new { error = "Feature not found" });
            }

            // Dependencies reuse GetDependencies, keyed by the resolved feature's name only, and
            // its JSON is parsed back into a dictionary. Output that is not a JSON object is kept
            // under "raw".
            var dependencies = ParseJsonObject(GetDependencies(
                featureDoc,
                new Dictionary<string, object?> { ["name"] = feature.Name ?? "" }));

            var affectedMates = new List<Dictionary<string, object?>>();
            // Mates are read from the active assembly even when the feature lives in a component
            // document, because mates belong to the assembly.
            if (doc is IAssemblyDoc)
            {
                var mates = BuildMateDiagnostics(doc).Mates;
                var targetFeatureName = feature.Name ?? "";
                // The resolved component's name and pid are preferred over the raw inputs. Without
                // a scope, both are null and only the feature match applies.
                var normalizedComponent = MateDiagnosticsBuilder.NormalizeComponentName(scopedComponent?.Name ?? component);
                var targetComponentPid = scopedComponent?.PersistentId ?? componentPid;
                // LabelMateMatch writes matchedBy into each mate it keeps, so every returned mate
                // says why it was included.
                affectedMates = mates
                    .Where(m => LabelMateMatch(m, targetFeatureName, normalizedComponent, targetComponentPid) != null)
                    .ToList();
            }

            return JsonSerializer.Serialize(new
            {
                target = new
                {
                    featureName = feature.Name ?? "",
                    featureType = feature.GetTypeName2() ?? "",
                    componentName = scopedComponent?.Name ?? component ?? "",
                    componentPid = scopedComponent?.PersistentId ?? componentPid ?? ""
                },
                dependencies,
                affectedMates,
                affectedMateCount = affectedMates.Count
            });
        }
        finally
        {
            // Runs only when a scope was resolved, handing back the borrowed component document on
            // every path after the try block.
            if (scopedResolution is not null)
            {
                _componentScope.Release(scopedResolution);
            }
        }
    }

    // ------------------------------------------------------------------
    // External-reference reads
    // ------------------------------------------------------------------

    /// <summary>
    /// Read out every outside document this model points at — which feature points out, and
    /// where that document is, by path or by component. Optional feature/entityPid filters narrow the
    /// returned references.
    /// </summary>
    internal string CheckExternalRefs(IModelDoc2 doc, IReadOnlyDictionary<string, object?> input)
    {
        // Indeterminate is set only when the query itself could not run. An empty but answered
        // query falls through with a total of 0.
        var read = ReadExternalReferences(doc);
        if (read.Indeterminate)
        {
            // An unanswered query must be distinguishable from "no references exist".
            return JsonSerializer.Serialize(new
            {
                documentName = doc.GetTitle() ?? "",
                error = "External reference query could not run in this SolidWorks session. " +
                        "This is NOT a clean result — external-reference status is UNKNOWN.",
                queryFailed = true,
                references = new List<object>()
            });
        }

        // total counts every reference read, and matched counts those that survive the optional
        // filters.
        var featureName = ToolInputReader.GetFirstString(input, "featureName", "feature");
        var entityPid = ToolInputReader.GetFirstString(input, "entityPid", "pid");
        var filtered = FilterExternalReferences(read.References, featureName, entityPid);
        return JsonSerializer.Serialize(new
        {
            documentName = doc.GetTitle() ?? "",
            configOption = read.ConfigOption,
            configName = read.ConfigName ?? "",
            featureFilter = featureName ?? "",
            entityPidFilter = entityPid ?? "",
            total = read.References.Count,
            matched = filtered.Count,
            references = filtered
        });
    }

    /// <summary>
    /// Apply optional feature/entity filters across already-enumerated references. Pure so it is unit-
    /// testable without SOLIDWORKS; empty filters preserve the whole enumeration.
    /// </summary>
    private static List<Dictionary<string, object?>> FilterExternalReferences(
        List<Dictionary<string, object?>> references, string? featureName, string? entityPid)
    {
        // With both filters blank, the same list instance is returned unchanged.
        if (string.IsNullOrWhiteSpace(featureName) && string.IsNullOrWhiteSpace(entityPid))
        {
            return references;
        }

        // A row is kept if either filter matches. The feature comparison ignores case and the pid
        // comparison is exact; both inputs are trimmed. For example, feature "sketch1" keeps a row
        // whose feature is "Sketch1".
        return references.Where(r =>
            (!string.IsNullOrWhiteSpace(featureName)
             && string.Equals(
                 MateDiagnosticsBuilder.GetStringValue(r, "feature"),
                 featureName!.Trim(),
                 StringComparison.OrdinalIgnoreCase))
            || (!string.IsNullOrWhiteSpace(entityPid)
                && string.Equals(
                    MateDiagnosticsBuilder.GetStringValue(r, "referencedEntityPid"),
                    entityPid!.Trim(),
                    StringComparison.Ordinal)))
        .ToList();
    }

    /// <summary>Single-feature resolution for dependencies/broken checks (name OR pid).</summary>
    private IFeature? ResolveProbeFeature(IModelDoc2 doc, string? name, string? pid)
    {
        // A name that resolves wins even if the pid points at a different feature. The pid is
        // tried only when no name was given or the name was not found.
        IFeature? feature = null;
        if (!string.IsNullOrWhiteSpace(name))
        {
            feature = SketchEditHelper.FindFeatureByName(doc, name!);
        }

        if (feature is null && !string.IsNullOrWhiteSpace(pid))
        {
            feature = ComInteropHelpers.TryResolvePersistentReference(doc, pid!, out _) as IFeature;
        }

        return feature;
    }

    /// <summary>
    /// One feature's relationship layer from the model: ancestors, transitive dependents, and the
    /// equations that drive or reference it. With allFeatures, the whole document's graph instead.
    /// </summary>
    internal string GetDependencies(IModelDoc2 doc, IReadOnlyDictionary<string, object?> input)
    {
        // allFeatures bypasses the name and pid requirement and returns the whole-document graph.
        if (ToolInputReader.GetBool(input, "allFeatures", false))
        {
            return SerializeWholeDependencyGraph(doc);
        }

        var name = ToolInputReader.GetFirstString(input, "featureName", "name");
        var featurePid = ToolInputReader.GetFirstString(input, "featurePid", "pid");
        if (string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(featurePid))
        {
            return JsonSerializer.Serialize(new { error = "name or pid is required" });
        }

        var feature = ResolveProbeFeature(doc, name, featurePid);
        if (feature is null)
        {
            return JsonSerializer.Serialize(new { error = "Feature not found" });
        }
        try
        {
            var featureName = feature.Name ?? "";
            // Ancestors and dependents are walked with the same limits. Each walk's DepthScanned
            // and Truncated values are returned, so a capped walk can be told apart from a
            // complete one.
            var ancestors = DependentResolver.ResolveAncestors(feature, 8, 200);
            var dependents = DependentResolver.ResolveTransitive(feature, 8, 200);
            // The equation graph is read for the whole document and then filtered by feature name,
            // once for equations that drive the feature and once for those that reference it.
            var graph = EquationGraph.Read(doc);
            return JsonSerializer.Serialize(new
            {
                featureName,
                ancestors = RelationRows(ancestors),
                ancestorDepthScanned = ancestors.DepthScanned,
                ancestorTruncated = ancestors.Truncated,
                dependents = RelationRows(dependents),
                dependentDepthScanned = dependents.DepthScanned,
                dependentTruncated = dependents.Truncated,
                equationsDriving = EquationRows(graph.EquationsDriving(featureName)),
                equationsReferencing = EquationRows(graph.EquationsReferencing(featureName))
            });
        }
        catch (Exception ex)
        {
            return JsonSerializer.Serialize(new { error = ex.Message });
        }
    }

    private static string SerializeWholeDependencyGraph(IModelDoc2 doc)
    {
        // featureCount is the document total, while returnedFeatureCount is what came back under
        // the limit, so the two differ exactly when truncated is set.
        var model = FeatureDependencyGraph.Read(doc, 400);
        var eq = EquationGraph.Read(doc);
        return JsonSerializer.Serialize(new
        {
            whole = true,
            featureCount = model.TotalFeatureCount,
            returnedFeatureCount = model.Features.Count,
            truncated = model.Truncated,
            features = model.Features.Select(f => new Dictionary<string, object?>
            {
                ["name"] = f.Name,
                ["type"] = f.TypeName,
                ["dependsOn"] = f.DependsOn,
                ["dependedBy"] = f.DependedBy
            }).ToList(),
            equations = EquationRows(eq.Relations)
        });
    }

    /// <summary>
    /// Flattens a walk into rows. depth is the value the walk recorded for each related feature.
    /// </summary>
    private static List<Dictionary<string, object?>> RelationRows(FeatureRelationWalk walk) => walk.Related
        .Select(r => new Dictionary<string, object?> { ["name"] = r.Name, ["type"] = r.TypeName, ["depth"] = r.Depth })
        .ToList();

    /// <summary>
    /// One row per equation relation. isGlobal and references pass through as the graph reported
    /// them.
    /// </summary>
    private static List<Dictionary<string, object?>> EquationRows(IReadOnlyList<EquationRelation> relations) =>
        relations.Select(r => new Dictionary<string, object?>
        {
            ["index"] = r.Index,
            ["expression"] = r.Expression,
            ["lhs"] = r.Lhs,
            ["value"] = r.Value,
            ["isGlobal"] = r.IsGlobal,
            ["references"] = r.References
        }).ToList();

    /// <summary>
    /// Per-sketch reference health: broken relations, dangling relations, the sketch's
    /// constrained status and its error code.
    /// </summary>
    internal string CheckReferences(IModelDoc2 doc, IReadOnlyDictionary<string, object?> input)
    {
        var featureName = ToolInputReader.GetFirstString(input, "featureName", "name");
        var featurePid = ToolInputReader.GetFirstString(input, "featurePid", "pid");
        if (string.IsNullOrWhiteSpace(featureName) && string.IsNullOrWhiteSpace(featurePid))
        {
            return JsonSerializer.Serialize(new { error = "name or pid is required" });
        }

        var feature = ResolveProbeFeature(doc, featureName, featurePid);
        if (feature is null)
        {
            return JsonSerializer.Serialize(new { error = "Feature not found" });
        }

        try
        {
            // A scan that reports it is not a sketch has two meanings: either the scan could not
            // run, or the feature truly is not a sketch. ScanFailed tells them apart.
            var scan = SketchReferenceIntegrity.ScanFeature(feature);
            if (!scan.IsSketch)
            {
                return JsonSerializer.Serialize(new
                {
                    isSketch = false,
                    scanned = false,
                    scanFailed = scan.ScanFailed,
                    caveat = scan.ScanFailed
                        ? "The sketch-relation scan could not run for this feature in this SolidWorks session. " +
                          "This is NOT a clean result — its reference health is UNKNOWN."
                        : "Feature is not a sketch — check_references inspects sketch relations only.",
                    brokenRelations = new List<object>(),
                    danglingRelations = new List<object>()
                });
            }

            // A sketch whose scan partly failed still returns the lists it read, with a caveat
            // marking them incomplete.
            return JsonSerializer.Serialize(new
            {
                isSketch = true,
                scanned = true,
                scanFailed = scan.ScanFailed,
                caveat = scan.ScanFailed
                    ? "Part of this sketch's relation scan could not be read — the lists below are INCOMPLETE."
                    : "",
                brokenRelations = scan.Broken.Select(RelationRow).ToList(),
                danglingRelations = scan.Dangling.Select(RelationRow).ToList(),
                constrainedStatus = scan.ConstrainedStatus,
                constrainedStatusName = scan.ConstrainedStatusName,
                errorCode = scan.ErrorCode,
                errorIsWarning = scan.ErrorIsWarning,
                hasIssues = scan.HasIssues
            });
        }
        catch (Exception ex)
        {
            return JsonSerializer.Serialize(new { error = ex.Message });
        }
    }

    private static object RelationRow(SketchRelationRecord r) => new
    {
        index = r.Index,
        type = r.Type,
        relationType = r.RelationType,
        relationTypeName = r.RelationTypeName,
        entities = r.Entities
    };

    /// <summary>
    /// Says whether a mate touches the feature (by entity) or the component (by name or pid),
    /// records the answer as "matchedBy" on the mate, and returns it; null when it touches neither.
    /// </summary>
    internal static string? LabelMateMatch(
        Dictionary<string, object?> mate, string? featureName, string? normalizedComponent, string? componentPid)
    {
        // Checks run in a fixed priority: entity, then component name, then component pid. The
        // first hit decides the label, so a mate touching both the feature and the component is
        // labelled entity.
        string? matchedBy = null;
        if (!string.IsNullOrWhiteSpace(featureName) && MateDiagnosticsBuilder.TouchesFeature(mate, featureName))
        {
            matchedBy = MateMatchByEntity;
        }
        else if (!string.IsNullOrWhiteSpace(normalizedComponent) && MateDiagnosticsBuilder.TouchesComponent(mate, normalizedComponent))
        {
            matchedBy = MateMatchByComponent;
        }
        else if (!string.IsNullOrWhiteSpace(componentPid) && MateDiagnosticsBuilder.TouchesComponentPid(mate, componentPid))
        {
            matchedBy = MateMatchByComponent;
        }

        // The mate dictionary itself is changed, so the label stays on the object that the caller
        // returns.
        if (matchedBy is not null)
        {
            mate["matchedBy"] = matchedBy;
        }

        return matchedBy;
    }

    /// <summary>
    /// A new builder runs for every call. Nothing is cached, so each tool call reads the model as
    /// it is now.
    /// </summary>
    private MateDiagnostics BuildMateDiagnostics(IModelDoc2 doc)
        => new MateDiagnosticsBuilder(_logger).Build(doc);

    /// <summary>
    /// Resolves an optional component scope to its display name. The pid wins when it resolves;
    /// otherwise the name is resolved in the assembly. A scope that resolves to nothing returns error JSON.
    /// </summary>
    private (string? Name, string? ErrorJson) ResolveMateScopeComponent(
        IModelDoc2 doc, string? componentName, string? componentPid)
    {
        // No scope at all is not an error. Both parts come back null and the caller works
        // unscoped.
        if (string.IsNullOrWhiteSpace(componentName) && string.IsNullOrWhiteSpace(componentPid))
        {
            return (null, null);
        }

        if (!string.IsNullOrWhiteSpace(componentPid))
        {
            // A pid that resolves supplies the name directly and the name input is ignored. A pid
            // that fails falls back to the name when one was given.
            var nameByPid = ResolveComponentNameByPid(doc, componentPid);
            if (!string.IsNullOrWhiteSpace(nameByPid))
            {
                return (nameByPid, null);
            }
            if (string.IsNullOrWhiteSpace(componentName))
            {
                return (null, MateDiagnosticsBuilder.ScopeNotFoundJson(
                    componentPid,
                    "No component in this assembly has persistent id '" + componentPid + "'.",
                    "Call list_components() to get current component PIDs and instance names, then retry."));
            }
        }

        // The name is trimmed before resolving. The resolver's failure message and resolution hint
        // become the error JSON.
        var (component, failure) = Vellafen.FeatureEngine.Context.AssemblyComponentResolver.ResolveComponent(doc, componentName!.Trim());
        if (component is null)
        {
            return (null, MateDiagnosticsBuilder.ScopeNotFoundJson(
                componentName,
                failure?.UserFacingMessage,
                failure?.Resolution));
        }

        // The component's own name is preferred, with the trimmed input as the fallback when that
        // name is blank.
        var resolvedName = SolidWorksProbeTools.SafeComponentName(component);
        return (string.IsNullOrWhiteSpace(resolvedName) ? componentName.Trim() : resolvedName, null);
    }

    private (bool Ok, string Method) RebuildDocumentBestEffort(IModelDoc2 modelDoc)
    {
        try
        {
            // EditRebuild3 is tried first. ForceRebuild3(false) runs only when EditRebuild3
            // returns false, and an exception in either call ends the attempt with (false,
            // "none").
            if (modelDoc.EditRebuild3())
            {
                return (true, "EditRebuild3");
            }
            if (modelDoc.ForceRebuild3(false))
            {
                return (true, "ForceRebuild3");
            }
        }
        catch (Exception ex)
        {
            // The failure goes to both the injected logger and the static Logger.
            _logger?.LogWarning(ex, "RebuildDocumentBestEffort failed.");
            Logger.Warn("RebuildDocumentBestEffort failed: " + ex.Message);
        }
        return (false, "none");
    }

    /// <summary>Feature errors and warnings of one document, one row per feature name.</summary>
    private List<Dictionary<string, object?>> CollectFeatureWarnings(IModelDoc2 doc, out bool truncated)
    {
        var features = new List<Dictionary<string, object?>>();
        var byName = new Dictionary<string, Dictionary<string, object?>>(StringComparer.OrdinalIgnoreCase);
        // The selection is captured around the scan and restored when the block exits, if the scan
        // changed it.
        using (SelectionPreserver.Capture(doc, SelectionRestorePolicy.IfChanged))
        {
            foreach (var error in FeatureErrorScan.Collect(doc, 200, 8, out truncated))
            {
                var severity = FeatureHealthSeverity.Of(error.IsWarning);
                // Each finding becomes one line of severity, code and meaning, for example
                // severity text followed by "Code:12 (meaning)". An identical line for the same
                // feature is kept only once.
                var line = $"{severity}Code:{error.Code} ({error.Meaning})";
                if (byName.TryGetValue(error.Name, out var existing))
                {
                    var warnings = existing["warnings"] as List<string> ?? new List<string>();
                    if (!warnings.Contains(line))
                    {
                        warnings.Add(line);
                    }
                    existing["warnings"] = warnings;
                }
                else
                {
                    var entry = new Dictionary<string, object?>
                    {
                        ["name"] = error.Name,
                        ["type"] = error.Type,
                        ["warnings"] = new List<string> { line }
                    };
                    features.Add(entry);
                    // A feature with a blank name is never indexed, so each blank-named finding
                    // gets its own row instead of being merged.
                    if (!string.IsNullOrWhiteSpace(error.Name))
                    {
                        byName[error.Name] = entry;
                    }
                }
            }
            return features;
        }
    }

    /// <summary>
    /// Blank input gives an empty dictionary. Text that is not a JSON object is kept under "raw"
    /// instead of being lost.
    /// </summary>
    private static Dictionary<string, object?> ParseJsonObject(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new Dictionary<string, object?>();
        }

        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, object?>>(json) ?? new Dictionary<string, object?>();
        }
        catch
        {
            return new Dictionary<string, object?> { ["raw"] = json };
        }
    }

    private ExternalReferenceReadout ReadExternalReferences(IModelDoc2 doc)
    {
        var references = new List<Dictionary<string, object?>>();
        var extension = doc.Extension;
        // A missing Extension or a thrown query returns Unknown, which CheckExternalRefs reports
        // as status unknown rather than as no references.
        if (extension is null)
        {
            return ExternalReferenceReadout.Unknown;
        }

        object paths, componentPaths, features, dataTypes, statuses, entities, owners;
        int configOption;
        string configName;
        try
        {
            extension.ListExternalFileReferences(
                out paths, out componentPaths, out features, out dataTypes,
                out statuses, out entities, out owners, out configOption, out configName);
        }
        catch (Exception ex)
        {
            Logger.Info("[Probe] check_external_refs: ListExternalFileReferences threw: " + ex.Message);
            return ExternalReferenceReadout.Unknown;
        }

        // When the query answers without a paths array, the result is determinate with an empty
        // list, unlike the Unknown cases above.
        if (paths is not Array pathArray)
        {
            return new ExternalReferenceReadout(false, references, configOption, configName ?? "");
        }

        // The other outputs are parallel arrays indexed like paths. A missing array or a shorter
        // one yields empty cells through ArrayItem.
        var componentPathArray = componentPaths as Array;
        var featureArray = features as Array;
        var dataTypeArray = dataTypes as Array;
        var statusArray = statuses as Array;
        var entityArray = entities as Array;
        var ownerArray = owners as Array;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < pathArray.Length; i++)
        {
            var path = ArrayText(pathArray, i);
            if (string.IsNullOrWhiteSpace(path))
            {
                continue;
            }

            var feature = ArrayText(featureArray, i);
            var componentPath = ArrayText(componentPathArray, i);
            var owner = ArrayText(ownerArray, i);
            var dataType = ArrayText(dataTypeArray, i);
            var entity = ArrayItem(entityArray, i);
            var entityText = entity as string ?? "";
            // A pid is looked up only for a referenced entity that is a COM object. A null entity
            // or a text entity gets no pid.
            var entityPid = entity is null or string
                ? null
                : ComInteropHelpers.TryGetPersistentReferenceId(doc, entity);

            // The same reference can be listed more than once; keep the first.
            var key = $"{path}|{feature}|{owner}|{entityText}|{entityPid}";
            // The first occurrence of each path, feature, owner and entity combination is kept,
            // compared without regard to case.
            if (!seen.Add(key))
            {
                continue;
            }

            var row = new Dictionary<string, object?> { ["path"] = path };
            AddWhenPresent(row, "feature", feature);
            AddWhenPresent(row, "componentPath", componentPath);
            AddWhenPresent(row, "owningComponent", owner);
            AddWhenPresent(row, "referenceDataType", dataType);
            AddWhenPresent(row, "referencedEntity", entityText);
            AddWhenPresent(row, "referencedEntityPid", entityPid);
            // A missing or unreadable status leaves out all the status keys, so such a row has
            // neither statusName nor isBroken.
            var status = ArrayInt(statusArray, i);
            if (status.HasValue)
            {
                row["status"] = status.Value;
                row["statusName"] = MapExternalReferenceStatusName(status.Value);
                // Only statuses 0 and 5, mapped to Broken and Dangling, set isBroken. Other rows
                // leave the key out rather than writing false.
                if (status.Value == 0 || status.Value == 5)
                {
                    row["isBroken"] = true;
                }
            }
            references.Add(row);
        }

        return new ExternalReferenceReadout(false, references, configOption, configName ?? "");
    }

    /// <summary>
    /// The bounds check lets a short parallel array act as if it held nulls past its end.
    /// </summary>
    private static object? ArrayItem(Array? source, int index)
    {
        if (source is null || index >= source.Length)
        {
            return null;
        }
        return source.GetValue(index);
    }

    private static string ArrayText(Array? source, int index) => ArrayItem(source, index)?.ToString() ?? "";

    /// <summary>
    /// Null when the cell is missing or ReadCount cannot read it, so the caller can omit the status
    /// entirely.
    /// </summary>
    private static int? ArrayInt(Array? source, int index)
    {
        var value = ArrayItem(source, index);
        if (value is null)
        {
            return null;
        }
        try { return NumberTokens.ReadCount(value); } catch { return null; }
    }

    /// <summary>
    /// A null or whitespace-only value leaves the key out of the row.
    /// </summary>
    private static void AddWhenPresent(Dictionary<string, object?> entry, string key, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            entry[key] = value;
        }
    }

    /// <summary>
    /// Codes outside the named set keep their number in the name, so 2 becomes "status_2".
    /// </summary>
    private static string MapExternalReferenceStatusName(int status) => status switch
    {
        0 => "Broken",
        1 => "Locked",
        3 => "InContext",
        4 => "OutOfContext",
        5 => "Dangling",
        _ => $"status_{status}"
    };

    /// <summary>
    /// Only an assembly can own components, so any other document type, or a blank pid, yields null
    /// and the caller falls back to the name.
    /// </summary>
    private string? ResolveComponentNameByPid(IModelDoc2 doc, string? componentPid)
    {
        if (string.IsNullOrWhiteSpace(componentPid))
        {
            return null;
        }
        if (doc is not IAssemblyDoc)
        {
            return null;
        }
        return LiveDocumentResolver.ResolveComponent(doc, componentPid, null, true)?.Name;
    }

    /// <summary>
    /// Separates a query that could not run (Indeterminate) from one that ran and returned a list,
    /// possibly empty.
    /// </summary>
    private readonly record struct ExternalReferenceReadout(
        bool Indeterminate,
        List<Dictionary<string, object?>> References,
        int ConfigOption,
        string ConfigName)
    {
        /// <summary>
        /// Shared instance for the cases where the query could not run, with an empty list, option
        /// 0 and an empty configuration name.
        /// </summary>
        public static ExternalReferenceReadout Unknown { get; } =
            new(true, new List<Dictionary<string, object?>>(), 0, "");
    }
}
