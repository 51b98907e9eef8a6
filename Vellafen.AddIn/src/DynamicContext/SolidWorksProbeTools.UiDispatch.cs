/*
 * Routes agent tool calls by name and returns every answer as a JSON string. ExecuteOnUi first
 * serves the three registry tools and the session tools that need no document. It then reads
 * SolidWorks' active document and refuses with a precondition message if there is none. Otherwise
 * it dispatches to a handler and stamps the result with the identity of that document. The other
 * methods are handlers and helpers: a preliminary design proposal, registry and VBA pattern
 * lookups, feature details and edit-target resolution (both restore the selection), and static row
 * filters used when searching dimensions by value, role or driving state. Handlers catch their own
 * exceptions, log them and return an error JSON instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using Vellafen.AddIn.Core;
using Vellafen.AddIn.Core.Registry;
using Vellafen.AddIn.Core.SolidWorksAutomation;
using Vellafen.AddIn.Utils;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Vellafen.Drawings;
using Vellafen.Drawings.Model;
using Vellafen.ContextPipeline;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Operations.Shared;
using Microsoft.Extensions.Logging;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// SolidWorks read tools. Everything they return is keyed by the document it measured.
/// </summary>
public sealed partial class SolidWorksProbeTools : IAgentToolExecutor
{
    /// <summary>
    /// The order of the three stages matters. Registry tools come first, then tools that run
    /// without a document, and only then the active-document guard, so the first two kinds keep
    /// working when nothing is open. None of their results is stamped with a document identity.
    /// </summary>
    private string ExecuteOnUi(string toolName, IReadOnlyDictionary<string, object?> input, AgentSession epochSession, LocateScope locateScope, TurnSaveRule rule)
    {
        if (toolName is "get_registry_tool_info" or "list_registry_tools" or "get_vba_pattern")
        {
            try
            {
                // The default arm only completes the switch; the check above lets in just the
                // three registry names.
                return toolName switch
                {
                    "get_registry_tool_info" => HandleGetRegistryToolInfo(input),
                    "list_registry_tools"    => HandleListRegistryTools(input),
                    "get_vba_pattern"        => HandleGetVbaPattern(input),
                    _                        => JsonSerializer.Serialize(new { error = "Unknown registry tool: " + toolName }),
                };
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "SolidWorksProbeTools.{Tool} failed", toolName);
                // Registry tool failures return a bare error object, not the OperationResult shape
                // that the document tools below use.
                return JsonSerializer.Serialize(new { error = ex.Message });
            }
        }

        // Session/conversation tools — no SolidWorks document involved. Run before
        // the document guard so they still work when nothing is open.
        if (AgentToolRegistry.RunsWithoutAnActiveDocument(toolName))
            return ExecuteWithoutAnActiveDocument(toolName, input);

        // The active document is read fresh on each call. The 'as' cast yields null when nothing
        // is open, and NoteActiveDocument is called with that null before the guard below.
        var doc = _swApp.ActiveDoc as IModelDoc2;
        NoteActiveDocument(doc);
        // The refusal carries ok=false, an errorType and a resolution naming the tools that create
        // or open a document, so the caller can recover rather than treat it as a fault.
        if (doc is null)
            return JsonSerializer.Serialize(new
            {
                ok = false,
                errorType = "PRECONDITION_FAILED",
                error = toolName + " needs an open document and SolidWorks has none. " +
                        "Nothing failed and nothing is wrong with the session — this is where a fresh request starts.",
                resolution = "Create the document the request needs first: create_new_document(type='Part') for a single part, " +
                             "create_new_document(type='Assembly') for anything made of several parts, or open_document for a file the user named.",
            });

        try
        {
            // Several names share a handler; for example, list_features and list_features_ui_order
            // both go to HandleListFeatures. The probe cache is reached through '?.', so a null
            // session gives a null cache. _componentScope.Read supplies a document scoped from the
            // input to the handlers for get_dependencies, check_references, check_external_refs
            // and get_equations. Names not listed fall through to ProbeErrors.UnknownTool, and
            // that result is stamped too.
            var result = toolName switch
            {
                "get_doc_meta" => _documentReads.GetDocMeta(doc),
                "get_document_display_material" => _documentReads.GetDocumentDisplayMaterial(doc),
                "list_features" => HandleListFeatures(doc, input, epochSession?.ProbeCache),
                "list_features_ui_order" => HandleListFeatures(doc, input, epochSession?.ProbeCache),
                "search_features" => HandleSearchFeatures(doc, input, epochSession?.ProbeCache),
                "get_feature_details" => HandleGetFeatureDetails(doc, input),
                "resolve_edit_target" => HandleResolveEditTarget(doc, input),
                "get_feature_dimensions" => HandleGetFeatureDimensions(doc, input),
                "list_components" => HandleListComponents(doc, input),
                "get_component_details" => HandleGetComponentDetails(doc, input),
                "list_component_features" => HandleListComponentFeatures(doc, input),
                "search_component_features" => HandleSearchComponentFeatures(doc, input),
                "get_component_feature_details" => HandleGetComponentFeatureDetails(doc, input),
                "list_mates" => _diagnostics.ListMates(doc, input),
                "get_mate_details" => _diagnostics.GetMateDetails(doc, input),
                "validate_mates" => _diagnostics.ValidateMates(doc, input),
                "find_mates_for_component" => _diagnostics.FindMatesForComponent(doc, input),
                "rebuild_and_collect_diagnostics" => _diagnostics.RebuildAndCollectDiagnostics(doc, input),
                "get_whats_wrong" => _diagnostics.GetWhatsWrong(doc, input),
                "get_dependencies" => _componentScope.Read(doc, input, scoped => _diagnostics.GetDependencies(scoped, input)),
                "trace_feature_impact" => _diagnostics.TraceFeatureImpact(doc, input),
                "check_references" => _componentScope.Read(doc, input, scoped => _diagnostics.CheckReferences(scoped, input)),
                "check_external_refs" => _componentScope.Read(doc, input, scoped => _diagnostics.CheckExternalRefs(scoped, input)),
                "list_configurations" => HandleListConfigurations(doc),
                "get_config_details" => HandleGetConfigDetails(doc, input),
                "switch_configuration" => HandleSwitchConfiguration(doc, input),
                "get_selection" => HandleGetSelection(doc),
                "set_selection" => HandleSetSelection(doc, input),
                "clear_selection" => HandleClearSelection(doc),
                "select_entity_by_geometry" => HandleSelectEntityByGeometry(doc, input),
                "open_component_part" => RebindAfter(() => HandleOpenComponentPart(doc, input)),
                // Rebinds after the call, because closing a document can change which
                // document SolidWorks reports as active.
                "close_document" => RebindAfter(() => DocumentClose.Run(_swApp, doc, input, _inPlaceSave, rule)),
                "zoom_to_fit" => HandleZoomToFit(doc, input),
                "set_view_orientation" => HandleSetViewOrientation(doc, input),
                "get_face_geometry" => HandleGetFaceGeometry(doc, input),
                "locate_face" => HandleLocateFace(doc, input, locateScope),
                "locate_edge" => HandleLocateEdge(doc, input, locateScope),
                "locate_vertex" => HandleLocateVertex(doc, input, locateScope),
                "get_sketch_introspection" => HandleGetSketchIntrospection(doc, input),
                "get_mass_properties" => _documentReads.GetMassProperties(doc),
                "get_bounding_box" => _documentReads.GetBoundingBox(doc),
                "get_custom_properties" => _documentReads.GetCustomProperties(doc),
                "get_equations" => _componentScope.Read(doc, input, _documentReads.GetEquations),
                "list_bodies" => _documentReads.ListBodies(doc),
                "get_assembly_status" => _documentReads.GetAssemblyStatus(doc, input),
                "get_bom" => HandleGetBom(doc, input),
                "get_body_topology" => HandleGetBodyTopology(doc, input),
                "get_shape_signature" => HandleGetShapeSignature(doc),
                // One dispatcher for all five analysis tools.
                "dfm_shop_fit" or "estimate_cost" or "list_document_graph" or "dfm_review" or "model_qa_audit"
                    => PaidAnalysisTools.Run(toolName, doc, input, _swApp, _documentReads, _inPlaceSave, _logger),
                "propagate_document_property" => new ProbeDocumentGraph(_swApp, _inPlaceSave, _logger).Propagate(doc, input, rule.Before),
                "get_model_digest" => HandleGetModelDigest(doc),
                "capture_model_snapshot" => HandleCaptureModelSnapshot(doc, epochSession?.ConversationId),
                "diff_model_snapshot" => HandleDiffModelSnapshot(doc, epochSession?.ConversationId, input),
                "find_holes" => HandleFindHoles(doc, input),
                "find_dimensions" => HandleFindDimensions(doc, input),
                "measure_distance" => HandleMeasureDistance(doc, input),
                "check_interference" => HandleCheckInterference(doc, input),
                _ => ProbeErrors.UnknownTool(toolName),
            };
            // The stamp uses the document captured before dispatch and does not re-read ActiveDoc.
            // After close_document or open_component_part, the result is therefore still keyed to
            // the document the call started on.
            return ProbeDocumentIdentity.Stamp(toolName, result, doc);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "SolidWorksProbeTools.{Tool} failed", toolName);
            // Dispatch exceptions become an OperationResult error prefixed with the tool name,
            // e.g. "get_bom threw: <message>".
            return OperationResult.Error($"{toolName} threw: {ex.Message}").ToJson();
        }
    }

    /// <summary>
    /// Produces a preliminary sizing proposal from a free-text brief. The concept-phase check runs
    /// before any input is read, so while a proposal is live even a valid brief is refused.
    /// </summary>
    private string HandleProposePreliminaryDesign(IReadOnlyDictionary<string, object?> input, LoopExecutionContext? ctx)
    {
        // While a concept proposal is live, sizing waits for the user's pick.
        if (ConceptPhase.ProposalIsLive(ctx))
            return JsonSerializer.Serialize(new
            {
                error = "This request is still at the concept stage. Call propose_design_concepts to offer the user concepts first; preliminary sizing grounds the concept they pick, not the choice."
            });

        // The brief is accepted under four aliases, tried in this order. The final "" means a
        // missing brief reaches the blank check below as empty, not null.
        var requirement = GetString(input, "requirement")
                          ?? GetString(input, "request")
                          ?? GetString(input, "brief")
                          ?? GetString(input, "text") ?? "";
        // Material is optional; null is passed through to Propose unchanged.
        var requestedMaterial = GetString(input, "material");

        if (string.IsNullOrWhiteSpace(requirement))
            return JsonSerializer.Serialize(new
            {
                error = "propose_preliminary_design requires 'requirement' — the natural-language design brief " +
                        "(e.g. 'a 6th axis that grips 50 kg, reach 400 mm, 6061 aluminum')."
            });

        // Propose returns both a classification (IsDesignBrief, Confidence) and the proposal
        // itself; all fields below are read from this one result.
        var result = Vellafen.FeatureEngine.DesignReasoning.DesignReasoningFacade.Propose(requirement, requestedMaterial);

        // Confidence is rounded to two places, e.g. 0.8567 becomes 0.86. Each component is cut
        // down to Name, Role and Sizing.
        return JsonSerializer.Serialize(new
        {
            isDesignBrief = result.IsDesignBrief,
            confidence    = Math.Round(result.Confidence, 2),
            grounded      = result.Proposal.IsGrounded,
            material      = result.Proposal.Material.Name,
            components    = result.Proposal.Components.Select(c => new { c.Name, c.Role, c.Sizing }).ToList(),
            assumptions   = result.Proposal.Assumptions,
            openQuestions = result.Proposal.OpenQuestions,
            message       = result.Markdown,
        });
    }

    /// <summary>
    /// Returns the detailed registry reference for one tool id at the configured API target year.
    /// The id is accepted as tool_id, toolId or toolName.
    /// </summary>
    private string HandleGetRegistryToolInfo(IReadOnlyDictionary<string, object?> input)
    {
        // Without a knowledge base, the tool answers with an error instead of throwing, so the
        // dispatcher's catch is not involved.
        if (_registryKnowledgeBase == null)
        {
            return JsonSerializer.Serialize(new { error = "Registry knowledge base not available" });
        }

        var toolName = FirstNonBlank(input, "tool_id", "toolId", "toolName");
        if (string.IsNullOrWhiteSpace(toolName))
        {
            return JsonSerializer.Serialize(new { error = "tool_id is required" });
        }

        try
        {
            Logger.Info($"[Probe] get_registry_tool_info: tool_id='{toolName}' apiTargetYear={_apiTargetYear}");
            // The id is trimmed for the lookup, but the responses below echo the id as the caller
            // sent it.
            var detailed = _registryKnowledgeBase.GenerateDetailedReference(toolName.Trim(), _apiTargetYear);
            // A missing id is detected only by this text prefix on the returned reference. It is
            // answered with found=false and every registered id in sorted order, so the caller can
            // pick a valid one.
            if (detailed.StartsWith("Tool not found:"))
            {
                // Not a failure: the registry covers sketch primitives, and non-sketch
                // features have native tools.
                return JsonSerializer.Serialize(new
                {
                    toolId = toolName,
                    found = false,
                    availableToolIds = Vellafen.AddIn.Core.Registry.RegistryToolIds.All.OrderBy(id => id).ToList(),
                    note = "This registry serves SKETCH primitives only. Every non-sketch feature has a " +
                           "native tool — load the one for what you want to do. For an API signature it " +
                           "does not cover, web_search the official help."
                });
            }
            // A found reference is returned whole, together with the year it was generated for.
            return JsonSerializer.Serialize(new { toolId = toolName, apiTargetYear = _apiTargetYear, reference = detailed });
        }
        catch (Exception ex)
        {
            Logger.Error("[Probe] get_registry_tool_info failed: " + ex.Message, ex);
            return JsonSerializer.Serialize(new { error = ex.Message });
        }
    }

    /// <summary>
    /// Returns the compact list of registry tools. When the knowledge base is missing, the error
    /// still carries an empty tools list; an exception returns only the error.
    /// </summary>
    private string HandleListRegistryTools(IReadOnlyDictionary<string, object?> input)
    {
        if (_registryKnowledgeBase == null)
        {
            return JsonSerializer.Serialize(new { error = "Registry knowledge base not available", tools = new List<object>() });
        }

        try
        {
            // The compact list is serialized as the knowledge base produces it, with no filtering
            // here.
            var compactList = _registryKnowledgeBase.GenerateCompactToolList();
            return JsonSerializer.Serialize(new { tools = compactList });
        }
        catch (Exception ex)
        {
            Logger.Error("[Probe] list_registry_tools failed: " + ex.Message, ex);
            return JsonSerializer.Serialize(new { error = ex.Message });
        }
    }

    /// <summary>
    /// Structured refusal for an unknown pattern key. Validation, not an error: nothing failed, the
    /// caller supplied a key that is not registered — so it returns the valid keys and writes nothing.
    /// </summary>
    internal static string RejectPatternRequest(string? requestedPattern)
        => OperationResult.ValidationFailed(
                string.IsNullOrWhiteSpace(requestedPattern)
                    ? $"pattern_name is required. Valid keys: {VbaApiReference.PatternNameList}."
                    : $"Unknown pattern '{requestedPattern}'. Valid keys: {VbaApiReference.PatternNameList}.")
            .WithDetail("available_patterns", VbaApiReference.PatternNames)
            .ToJson();

    /// <summary>
    /// Resolves a pattern key in this order: a blank key is rejected; the in-memory API reference
    /// key is served directly; any other key must be in VbaPatternFiles; and its file is read from
    /// disk relative to the executing assembly.
    /// </summary>
    private string HandleGetVbaPattern(IReadOnlyDictionary<string, object?> input)
    {
        // pattern_name and patternName are both accepted; the first non-blank value wins.
        var patternName = FirstNonBlank(input, "pattern_name", "patternName");
        if (string.IsNullOrWhiteSpace(patternName))
            return RejectPatternRequest(patternName);

        try
        {
            // The raw key is logged; later steps compare it trimmed.
            Logger.Info($"[Probe] get_vba_pattern: pattern_name='{patternName}'");

            // The API reference is served from memory rather than from a pattern file.
            if (string.Equals(patternName.Trim(), "solidworks_api_reference", StringComparison.OrdinalIgnoreCase))
            {
                // This key is matched case-insensitively after trimming, so "
                // SolidWorks_API_Reference " also returns the in-memory text.
                return JsonSerializer.Serialize(new
                {
                    found = true,
                    patternName = "solidworks_api_reference",
                    code = VbaApiReference.Text,
                });
            }

            // The lookup uses the trimmed key; a key not in the map gets the same validation
            // refusal as a blank one, listing the valid keys.
            if (!VbaPatternFiles.TryGetValue(patternName.Trim(), out var relativePath))
                return RejectPatternRequest(patternName);

            // Path.GetDirectoryName can return null; the "" fallback then makes the patterns
            // directory a relative path, which resolves against the process working directory.
            var assemblyDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            var patternsDir = Path.Combine(assemblyDir ?? "", "Core", "Registry", "Templates", "Patterns");
            // Year-specific files live under '<base>/<YYYY>/<relative>'.
            var filePath = Path.Combine(patternsDir, relativePath.Replace('/', Path.DirectorySeparatorChar));

            // Only target year 2020 has an override folder, and it wins only if its file exists.
            // For a relative path "a/b.bas" that is patternsDir/2020/a/b.bas; otherwise the base
            // patternsDir/a/b.bas is used.
            if (_apiTargetYear == 2020)
            {
                // Forward slashes in the mapped path are converted to the platform separator
                // before combining.
                var yearSpecificPath = Path.Combine(patternsDir, "2020", relativePath.Replace('/', Path.DirectorySeparatorChar));
                if (File.Exists(yearSpecificPath))
                    filePath = yearSpecificPath;
            }

            // A registered key whose file is absent is reported as an error, not a validation
            // failure, and still lists the available patterns.
            if (!File.Exists(filePath))
            {
                // The key IS registered, so this is not an unknown pattern — the file it names
                // has not been installed with this build. Say that, not "Unknown pattern".
                Logger.Error($"[Probe] get_vba_pattern: '{patternName}' maps to '{relativePath}', which is not installed at {patternsDir}.", null);
                return OperationResult.Error(
                        $"Pattern '{patternName}' is registered but its file '{relativePath}' is not installed with " +
                        "this build, so there is no pattern to return. Write the VBA from the SolidWorks API " +
                        "directly, or use the native tool for this operation.")
                    .WithDetail("available_patterns", VbaApiReference.PatternNames)
                    .ToJson();
            }

            // The whole file is returned as code; the echoed patternName is the untrimmed input.
            var code = File.ReadAllText(filePath);
            return JsonSerializer.Serialize(new
            {
                patternName,
                apiTargetYear = _apiTargetYear,
                code
            });
        }
        catch (Exception ex)
        {
            // File read or path errors end here and return an OperationResult error with the
            // exception message.
            Logger.Error("[Probe] get_vba_pattern failed: " + ex.Message, ex);
            return OperationResult.Error(ex.Message).ToJson();
        }
    }

    /// <summary>
    /// Builds a details projection for one feature found by persistent id or name. Either is
    /// enough; when both are given, ResolveFeatureByNameOrPid decides which to use.
    /// </summary>
    private string HandleGetFeatureDetails(IModelDoc2 doc, IReadOnlyDictionary<string, object?> input)
    {
        var featurePid = FirstNonBlank(input, "featurePid", "pid");
        var featureName = FirstNonBlank(input, "featureName", "name");
        if (string.IsNullOrWhiteSpace(featureName) && string.IsNullOrWhiteSpace(featurePid))
            return JsonSerializer.Serialize(new { error = "name or pid is required" });

        // Only the length of the pid is logged, not its contents.
        Logger.Info($"[Probe] get_feature_details input: pid={(string.IsNullOrEmpty(featurePid) ? "(empty)" : featurePid.Length + " chars")}, name='{featureName}'");

        // Only if this query moved something: details is read-only, and the common case
        // (arriving from the list) already holds exactly that highlight.
        using var _selection = SelectionPreserver.Capture(doc, SelectionRestorePolicy.IfChanged);
        // The selection preserver is disposed when the method returns, on every path, including
        // the not-found return.
        var fm = ResolveFeatureByNameOrPid(doc, featureName, featurePid, "get_feature_details", out var resolvedPid, out var resolvedVia);
        // The input pid is replaced by the resolved one, so the node and the result carry the id
        // of the feature actually found. On a miss, the error message shows this resolved value.
        featurePid = resolvedPid;

        if (fm == null)
        {
            Logger.Warn($"[Probe] get_feature_details: Feature not found. Name='{featureName}', Pid provided={!string.IsNullOrEmpty(featurePid)}");
            return JsonSerializer.Serialize(new { error = $"Feature not found. Provide a valid pid or name. Name='{featureName}', Pid='{featurePid}'" });
        }

        var typeName = fm.GetTypeName2() ?? "Unknown";
        Logger.Info($"[Probe] get_feature_details: feature found via {resolvedVia}, typeName='{typeName}'");

        // The node starts with only identity fields; Path is the bare feature name, not a tree
        // path.
        var node = new FeatureTreeNode
        {
            Name = fm.Name ?? "",
            TypeName = typeName,
            PersistentReferenceId = featurePid ?? "",
            Path = fm.Name ?? ""
        };

        // A failure to extract parameters is logged and swallowed, so the response is still built
        // from whatever the node holds at that point.
        try
        {
            var paramExtractor = new FeatureParameterExtractor(_logger);
            paramExtractor.PopulateFeatureParameters(fm, node, doc);
        }
        catch (Exception ex)
        {
            Logger.Error("[Probe] get_feature_details: PopulateFeatureParameters threw: " + ex.Message, ex);
        }

        // Suppression in this configuration, falling back to IsSuppressed().
        // null = not determinable: the key is omitted rather than reported false.
        var isSuppressed = ComInteropHelpers.TryFeatureIsSuppressedThisConfiguration(fm);
        if (isSuppressed == null)
        {
            // The fallback runs only when the per-configuration read returned null. If it also
            // throws, isSuppressed stays null.
            try { isSuppressed = fm.IsSuppressed(); }
            catch (Exception ex) { Logger.Warn("[Probe] get_feature_details: suppression unreadable (" + ex.Message + "); omitted rather than reported false."); }
        }

        // Build receives the possibly null suppression flag and the resolved pid, defaulting to ""
        // when the pid is null.
        var result = FeatureDetailsProjection.Build(node, featurePid ?? "", typeName, isSuppressed);
        Logger.Info("[Probe] get_feature_details: result keys=[" + string.Join(",", result.Keys) + "]");
        return JsonSerializer.Serialize(result);
    }

    /// <summary>
    /// Captures a revalidatable reference to a named feature, optionally inside the component at
    /// componentPath. The featureName alias is 'name'.
    /// </summary>
    private string HandleResolveEditTarget(IModelDoc2 doc, IReadOnlyDictionary<string, object?> input)
    {
        var featureName = GetString(input, "featureName") ?? GetString(input, "name");
        var componentPath = GetString(input, "componentPath");
        if (string.IsNullOrWhiteSpace(featureName))
            return JsonSerializer.Serialize(new { ok = false, error = "featureName is required." });

        using var _selection = SelectionPreserver.Capture(doc, SelectionRestorePolicy.IfChanged);
        if (!CadTargetResolver.TryCaptureEditTarget(doc, featureName, componentPath, out var target, out var failure))
        {
            // The candidate list rides along when present (AMBIGUOUS_TARGET), so the model can disambiguate.
            object? candidates = null;
            // Candidates are copied only when the failure details hold a "candidates" entry.
            if (failure?.Details is { } details && details.TryGetValue("candidates", out var list))
                candidates = list;
            // There are two separate branches so that the candidates key is absent, not null, when
            // there is nothing to disambiguate. Every field falls back to a default when failure
            // is null.
            if (candidates == null)
                return JsonSerializer.Serialize(new
                {
                    ok = false,
                    errorType = failure?.ErrorType ?? "TARGET_RESOLVE_FAILED",
                    error = failure?.UserFacingMessage ?? "Could not resolve the edit target.",
                    resolution = failure?.Resolution ?? "",
                });
            return JsonSerializer.Serialize(new
            {
                ok = false,
                errorType = failure?.ErrorType ?? "TARGET_RESOLVE_FAILED",
                error = failure?.UserFacingMessage ?? "Could not resolve the edit target.",
                resolution = failure?.Resolution ?? "",
                candidates
            });
        }

        // On success, the captured target is returned as targetRef for a later mutating call.
        return JsonSerializer.Serialize(new
        {
            ok = true,
            targetRef = target,
            note = "Pass targetRef on the next mutating tool call so execution revalidates this exact target."
        });
    }

    /// <summary>
    /// How a dimension's owner uses it, inferred from the dimension kind and the owner's
    /// feature type name. Returns null when the type name gives no hint.
    /// </summary>
    internal static string? InferDimensionRole(string? ownerTypeName, DimensionKind kind)
    {
        // Dimension kind is checked before the type name, so an angle dimension on a fillet owner
        // still gives "angle", and a count dimension gives "count".
        if (kind == DimensionKind.Angle) return "angle";
        if (kind == DimensionKind.Count) return "count";
        // A feature classified as the chamfer family gives "length". The substring test below
        // returns "distance" only for type names containing "chamfer" that this classifier does
        // not place in that family.
        if (FeatureParameterExtractor.ClassifyFeatureFamily(ownerTypeName) == FeatureParameterExtractor.FeatureFamily.Chamfer)
            return "length";

        // Substring tests run on the lower-cased name, in order, and the first hit wins. For
        // example, "HoleWzd" gives "depth", "Shell" gives "thickness", and any name containing
        // "cut" gives "depth".
        var type = (ownerTypeName ?? "").ToLowerInvariant();
        if (type.Length == 0) return null;
        if (type.Contains("fillet")) return "radius";
        if (type.Contains("chamfer")) return "distance";
        if (type.Contains("shell") || type.Contains("rib")) return "thickness";
        if (type.Contains("hole") || type.Contains("wzd")) return "depth";
        if (type.Contains("cut")) return "depth";
        if (type.Contains("extrus") || type.Contains("boss") || type.Contains("base") || type.Contains("pad"))
            return "depth";
        return null;
    }

    /// <summary>
    /// A stated dimension must be matched against <c>valueMm</c> / <c>valueDeg</c> — the
    /// converted reading a plan targets with <c>new_value</c> — not against the raw SolidWorks
    /// value, whose units vary by type.
    /// </summary>
    internal static bool MatchesSearchedValue(
        IReadOnlyDictionary<string, object?> row,
        double? searchedMm, double toleranceMm,
        double? searchedDeg, double toleranceDeg)
    {
        // With neither a length nor an angle searched, every row passes.
        if (!searchedMm.HasValue && !searchedDeg.HasValue) return true;

        // The length is checked first, and a match on either unit is enough. The tolerance is
        // inclusive: searching 10 mm with tolerance 0.05 matches a row of 10.04. Only a boxed
        // double counts; an int or string valueMm never matches.
        if (searchedMm.HasValue
            && row.TryGetValue("valueMm", out var mm) && mm is double mmVal
            && Math.Abs(mmVal - searchedMm.Value) <= toleranceMm)
        {
            return true;
        }

        // The angle test runs only when the length test did not match, using its own tolerance.
        if (searchedDeg.HasValue
            && row.TryGetValue("valueDeg", out var deg) && deg is double degVal
            && Math.Abs(degVal - searchedDeg.Value) <= toleranceDeg)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Exact role match (case-insensitive) when a role filter is given; rows with no role
    /// classification are excluded when filtering by role. No filter → all rows pass through.
    /// </summary>
    internal static bool MatchesSearchedRole(IReadOnlyDictionary<string, object?> row, string? role)
    {
        // Only the filter is trimmed; the row's role string is compared as stored.
        if (string.IsNullOrWhiteSpace(role)) return true;
        return row.TryGetValue("role", out var r)
               && r is string rs
               && rs.Equals(role.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A dimension recorded with <c>driven=true</c> cannot satisfy a later edit
    /// (<c>SetParameterValue1</c> returns false and warns that it is a reference dimension).
    /// Rows without a readable flag count as driving.
    /// </summary>
    internal static bool IsDrivingDimension(IReadOnlyDictionary<string, object?> row)
    {
        // A missing key or a non-bool value falls through to true, so such rows count as driving.
        if (row.TryGetValue("driven", out var value) && value is bool driven)
            return !driven;
        return true;
    }
}
