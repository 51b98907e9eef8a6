using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Vellafen.AddIn.Core.WebSearch;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Vellafen.AddIn.Utils;

namespace Vellafen.AddIn.Core.DynamicContext
{
    /// <summary>
    /// Local query tools the agent calls when cached context is not enough.
    /// </summary>
    public sealed partial class SolidWorksProbeTools : IAgentToolExecutor
    {
        private string HandleWebSearch(IReadOnlyDictionary<string, object?> input)
        {
            if (_webSearchClient == null || !_webSearchClient.IsConfigured)
            {
                return BuildWebSearchUnavailableResult(WebResearchFailure.NotConfigured(
                    "web_search is not configured. Sign in to VELLAFEN to enable hosted web search."));
            }

            // A whitespace-only query counts as missing, so a blank string is never
            // sent to the search endpoint.
            var query = GetString(input, "query");
            if (string.IsNullOrWhiteSpace(query))
            {
                return JsonSerializer.Serialize(new { error = "query is required" });
            }

            // A tool-use layer may send the number as a JSON string, and a bare `as`
            // cast would ignore "8".
            int maxResults = ProbeLimits.WebSearchDefaultResults;
            if (input != null && input.TryGetValue("maxResults", out var raw) && raw != null)
            {
                try
                {
                    maxResults = Convert.ToInt32(raw, System.Globalization.CultureInfo.InvariantCulture);
                }
                catch
                {
                    maxResults = ProbeLimits.WebSearchDefaultResults;
                }
            }

            // Clamp 1..10 before the network: a model-supplied 500 neither comes back nor
            // should cost more latency, and 0/negative would ask the API for nothing.
            maxResults = Math.Clamp(maxResults, ProbeLimits.WebSearchMinResults, ProbeLimits.WebSearchMaxResults);

            try
            {
                Logger.Info($"[Probe] web_search: query={TelemetryRedaction.RedactText(query)} maxResults={maxResults}");
                // The fetch runs off the host thread and is given a time limit, so a
                // wedged connection cannot hold the tool call forever.
                var outcome = OffHostThread.Await(
                    () => _webSearchClient.SearchAsync(query, maxResults),
                    ProbeLimits.WebSearchTimeout);
                if (outcome == null)
                {
                    return BuildWebSearchUnavailableResult(WebResearchFailure.TimedOut(
                        $"the search did not answer within {ProbeLimits.WebSearchTimeout.TotalSeconds:0} seconds"));
                }
                if (!outcome.Searched)
                {
                    return BuildWebSearchUnavailableResult(outcome.Failure);
                }

                if (outcome.Results.Count == 0 && outcome.Answer.Length == 0)
                {
                    return KnowledgeResult.Nothing(query,
                        "Web search returned NO results for this query. Do not fill the gap from memory — tell the user nothing was found and suggest a refined query.");
                }

                // Sanitize each field at the single producer, so every surface — grounding
                // summary and structured results alike — carries clean text.
                return KnowledgeResult.Found(query,
                    PromptSanitizer.SanitizeRetrievedText(outcome.Answer, ProbeLimits.WebSearchAnswerMaxChars),
                    outcome.Results.Select(r => new KnowledgeEntry(
                        PromptSanitizer.SanitizeField(r.Title, 512),
                        PromptSanitizer.SanitizeField(r.Url, 512),
                        PromptSanitizer.SanitizeSnippet(r.Snippet, 1200),
                        r.Date ?? r.LastUpdated)).ToList());
            }
            catch (Exception ex)
            {
                Logger.Error($"[Probe] web_search failed: {ex.Message}", ex);
                return BuildWebSearchUnavailableResult(WebResearchFailure.OfException(ex));
            }
        }

        /// <summary>The multi-body advisory speaks for what the tool just enumerated, so it
        /// is built once and put on every surface that reports the count. Internal only so a
        /// regression test can drive it without standing up a full tool session (and a live
        /// SolidWorks behind it).</summary>
        internal static string? BuildMultiBodyNote(int solidBodyCount, bool truncated, bool bodyCountIsExact, bool isAssembly = false)
        {
            if (solidBodyCount <= 1)
            {
                return null;
            }

            if (isAssembly)
            {
                return $"This assembly resolves to {solidBodyCount} solid bodies across its components. The "
                    + "faces/edges and the envelope below span ALL of them, so they describe a region across the assembly, not one component. That is what an assembly IS — it is not an error and not a disconnected part. Name the component (list_components) or the body (bodyIndex/bodyName above) for any edit or per-body reading."
                    + (!truncated
                        ? ""
                        : bodyCountIsExact
                            ? " (The face walk was truncated, but this body count was taken before the cap, so it is exact.)"
                            : BodyCountUnknownNote);
            }

            return $"This part has {solidBodyCount} separate solid bodies. The faces/edges and the envelope "
                + "below span ALL of them, so those describe a region across the bodies, not one body. Multiple solid bodies are INTENTIONAL for many parts — imported multi-body models, weldments, and parts built as separate bodies on purpose — so this is not itself an error. Name the body you mean (bodyIndex/bodyName above) for any edit or per-body reading. ONLY if you expected a single joined body does this indicate a problem (e.g. a feature built in the wrong direction): then compare the per-body extents from get_mass_properties before changing anything — do not delete a feature on a part that is multi-body by design."
                + (!truncated
                    ? ""
                    : bodyCountIsExact
                        ? " (The face walk was truncated, but this body count was taken before the cap, so it is exact.)"
                        : BodyCountUnknownNote);
        }

        /// <summary>The outline already in the walk: the box around every vertex the
        /// snapshot captured, so deriving it needs no COM read. Null when the walk
        /// captured no corners.</summary>
        private static double[]? EnvelopeOfWalkedVertices(BodyTopologySnapshot snapshot)
        {
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            int measured = 0;
            foreach (var v in snapshot.Vertices)
            {
                var p = v.PositionMm;
                if (p == null || p.Length < 3) continue;
                measured++;
                if (p[0] < minX) minX = p[0];
                if (p[1] < minY) minY = p[1];
                if (p[2] < minZ) minZ = p[2];
                if (p[0] > maxX) maxX = p[0];
                if (p[1] > maxY) maxY = p[1];
                if (p[2] > maxZ) maxZ = p[2];
            }
            return measured == 0 ? null : new[] { minX, minY, minZ, maxX, maxY, maxZ };
        }

        private string HandleGetBodyTopology(IModelDoc2 doc, IReadOnlyDictionary<string, object?> input)
        {
            try
            {
                var refusal = PartOrAssemblyRefusal(doc, "get_body_topology");
                if (refusal != null)
                {
                    return JsonSerializer.Serialize(new { error = refusal });
                }

                bool isAssembly = DocumentContext.IsAssembly(doc);
                var request = BodyTopologyRequest.From(input);
                var scope = request.Scope;
                var rankedFaceCount = request.RankedFaceCount;
                var wantsEveryEntity = request.WantsEveryEntity;

                CadModelIndex index = BodyTopologyHelper.BuildIndex(doc, scope, out BodyTopologySnapshot snapshot);
                TopologySortOrder.Apply(snapshot);

                // A component filter that contributed no geometry: the response has to say
                // what to correct rather than hand back a region that does not exist.
                if (scope.ScopesComponents && snapshot.WalkedComponents.Count == 0)
                {
                    return JsonSerializer.Serialize(new
                    {
                        error = "No component named '" + scope.ComponentName + "' contributed geometry to this walk. "
                            + "Call list_components() for the exact instance names, then retry.",
                        skippedComponents = snapshot.SkippedComponents
                    });
                }

                static double[]? ReadQuarantinedWholeModelEnvelopeMm(IModelDoc2 d)
                {
                    var box = ProbeDocumentReads.TryReadModelBoxMeters(d);
                    if (box == null || box.Length < 6) return null;
                    return new[]
                    {
                        UnitConvert.MetersToMm(box[0]),
                        UnitConvert.MetersToMm(box[1]),
                        UnitConvert.MetersToMm(box[2]),
                        UnitConvert.MetersToMm(box[3]),
                        UnitConvert.MetersToMm(box[4]),
                        UnitConvert.MetersToMm(box[5])
                    };
                }
                if ((scope.ScopesFaceTypes || scope.ScopesBodies) && snapshot.Faces.Count == 0)
                {
                    // The filter matched nothing: report what the unfiltered model offers.
                    var captured = BodyTopologyHelper.Capture(doc);
                    TopologySortOrder.Apply(captured);
                    return JsonSerializer.Serialize(new
                    {
                        correctedScope = true,
                        faceType = scope.FaceType,
                        bodyIndex = scope.BodyIndex,
                        availableFaceTypes = captured.Faces
                            .Select(f => f.Type)
                            .Where(t => !string.IsNullOrEmpty(t))
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .OrderBy(t => t, StringComparer.Ordinal)
                            .ToList(),
                        faceCount = captured.Faces.Count,
                        note = "The FILTER matched nothing — the model is NOT empty. "
                            + "Re-call with one of availableFaceTypes, a bodyIndex that "
                            + "exists, or no filter at all."
                    });
                }

                // A component or body filter reads the envelope of the walked vertices; an
                // unfiltered call reads the whole model box.
                double[]? unfilteredEnvelopeMm = scope.ScopesComponents || scope.ScopesBodies
                    ? EnvelopeOfWalkedVertices(snapshot)
                    : ReadQuarantinedWholeModelEnvelopeMm(doc);

                var faceTypeCounts = snapshot.Faces.GroupBy(f => f.Type)
                    .ToDictionary(g => g.Key, g => g.Count());
                var edgeTypeCounts = snapshot.Edges.GroupBy(e => e.Type)
                    .ToDictionary(g => g.Key, g => g.Count());

                var rankedFaces = BodyTopologyPayload.RankFaces(index, rankedFaceCount);

                int filletEdgeCount = snapshot.Edges.Count(e => EdgeSharpnessRule.IsFilletable(e.Sharpness, e.LengthMm, 0));

                // The largest feature regions first, by the volume of their boxes.
                var featureSummaries = FeatureSpatialIndex.Aggregate(snapshot.Faces)
                    .OrderByDescending(s => s.BoxMm.Length == 6
                        ? (s.BoxMm[3] - s.BoxMm[0]) * (s.BoxMm[4] - s.BoxMm[1]) * (s.BoxMm[5] - s.BoxMm[2])
                        : 0d)
                    .Take(24)
                    .Select(s => new
                    {
                        s.FeatureName,
                        s.ComponentName,
                        s.PosSource,
                        s.CentroidMm,
                        s.BoxMm,
                        s.BoxMmIsUpperBound,
                        s.BodyIndices,
                        s.FaceCount
                    })
                    .ToList();

                string? multiBodyNote = BuildMultiBodyNote(snapshot.SolidBodyCount, snapshot.Truncated, snapshot.BodyCountIsExact, isAssembly);

                string measurementFrame = MeasurementFrame.ForDocument(doc);

                // Sheet bodies alongside solids: a shell part reports 0 solid bodies,
                // so solidBodyCount alone read as a contradiction next to its faces.
                int bodyCount = snapshot.SolidBodyCount + snapshot.SheetBodyCount;
                int solidBodies = snapshot.SolidBodyCount;
                int? sheetBodies = snapshot.SheetBodyCount > 0 ? snapshot.SheetBodyCount : null;
                var bodyBreakdown = snapshot.Faces
                    .GroupBy(f => new { f.BodyIndex, f.BodyName, f.IsSheetBody })
                    .OrderBy(g => g.Key.BodyIndex)
                    .ToList()
                    .Select(g => new
                    {
                        g.Key.BodyIndex,
                        g.Key.BodyName,
                        kind = g.Key.IsSheetBody ? "sheet" : "solid",
                        faceCount = g.Count()
                    })
                    .ToList();
                string? bodyAdvisory = multiBodyNote;
                return JsonSerializer.Serialize(new
                {
                    measurementFrame,
                    bodyCount,
                    solidBodyCount = solidBodies,
                    sheetBodyCount = sheetBodies,
                    bodyBreakdown,
                    bodyAdvisory,
                    bodyStructure = BodyStructureReport.For(doc),
                    featuresByVolume = featureSummaries,
                    faceCount = snapshot.Faces.Count,
                    edgeCount = snapshot.Edges.Count,
                    vertexCount = snapshot.Vertices.Count,
                    bodiesTruncated = snapshot.Truncated ? true : (bool?)null,
                    topologyTruncationNote = snapshot.TruncationNote,
                    // Set only on a filtered call, so every unfiltered response is unchanged.
                    filter = scope.IsScoped ? new
                    {
                        component = scope.ComponentName,
                        bodyIndex = scope.BodyIndex,
                        faceType = scope.FaceType
                    } : null,
                    // Only on the Assembly branch: a part has no components to report.
                    assemblyComponents = isAssembly ? snapshot.WalkedComponents : null,
                    // Components that contributed nothing to the walk, when there are any.
                    skippedComponents = snapshot.SkippedComponents.Count > 0 ? snapshot.SkippedComponents : null,
                    filletableEdgeCount = filletEdgeCount,
                    faceTypeCounts,
                    edgeTypeCounts,
                    filletableEdgeNote = TopologyNote.Describe(
                        filletEdgeCount,
                        snapshot.Edges.Count(e => e.SharpnessUnknown),
                        snapshot.Edges.Count,
                        snapshot.Truncated),
                    spatial = index.ToModelMap(10, unfilteredEnvelopeMm, isAssembly),
                    surfaceContinuity = SurfaceContinuityReport.Build(snapshot.Edges),
                    rankedFaces,
                    faces = wantsEveryEntity ? snapshot.Faces : null,
                    edges = wantsEveryEntity ? snapshot.Edges : null,
                    vertices = wantsEveryEntity ? snapshot.Vertices : null,
                    familyOverflow = wantsEveryEntity ? null : BodyTopologyPayload.EntityListsWithheldNote
                }, new JsonSerializerOptions
                {
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
                    WriteIndented = false
                });
            }
            catch (Exception ex)
            {
                Logger.Error($"[Probe] get_body_topology failed: {ex.Message}", ex);
                return JsonSerializer.Serialize(new { error = ex.Message });
            }
        }

        // ----------------------------------------------- hole-inventory strategies

        /// <summary>Per-seed edit strategy for list_holes. A part classifies each owning
        /// feature once; an assembly classifies each seed of every unsuppressed component
        /// once per resolved model. A seed that cannot be classified gets no entry.</summary>
        private static Dictionary<string, string> BuildEditStrategies(
            IModelDoc2 doc, bool isAssembly, IReadOnlyList<Vellafen.FeatureEngine.Context.HoleFinding> holes)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!isAssembly)
                {
                    foreach (var h in holes)
                    {
                        var name = h.OwningFeatureName;
                        if (name == null || name.Length == 0 || LookupStrategy(map, false, null, name) != null)
                        {
                            continue;
                        }
                        RecordStrategy(map, false, null, name,
                            Vellafen.FeatureEngine.Context.HoleInventory.ClassifySeed(doc, name, h.DiameterMm)?.ToString());
                    }
                    return map;
                }

                // The classification is cached on the resolved model's PATH and the seed
                // name, so instances of one model are classified once.
                if (doc is not IAssemblyDoc asm)
                {
                    return map;
                }
                object[]? comps = null;
                try { comps = asm.GetComponents(false) as object[]; } catch { }
                if (comps == null)
                {
                    return map;
                }
                var resultByModel = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
                foreach (var co in comps)
                {
                    if (co is not IComponent2 c) continue;
                    try
                    {
                        if (c.IsSuppressed()) continue;
                    }
                    catch { continue; }
                    if (c.GetModelDoc2() is not IModelDoc2 compDoc) continue;
                    string? cname = null;
                    try { cname = c.Name2; } catch { }
                    if (cname == null || cname.Length == 0) continue;

                    string cnameKey = cname;
                    string modelPath = "";
                    try { modelPath = compDoc.GetPathName() ?? compDoc.GetTitle() ?? ""; } catch { }

                    foreach (var h in holes)
                    {
                        if (!string.Equals(h.ComponentName, cnameKey, StringComparison.OrdinalIgnoreCase)) continue;
                        var name = h.OwningFeatureName;
                        if (name == null || name.Length == 0 || LookupStrategy(map, true, cnameKey, name) != null) continue;
                        var key = modelPath + "|" + name;
                        string? s;
                        if (!resultByModel.TryGetValue(key, out s))
                        {
                            s = Vellafen.FeatureEngine.Context.HoleInventory.ClassifySeed(compDoc, name, h.DiameterMm)?.ToString();
                            resultByModel[key] = s;
                        }
                        RecordStrategy(map, true, cnameKey, name, s);
                    }
                }
            }
            catch
            {
                // probe-only, benign: keep whatever was classified before the failure.
            }
            return map;
        }

        // -------------------------------------------------------------- helpers

        /// <summary>The key of an edit strategy: the seed name for a part, the component
        /// name and seed name for an assembly.</summary>
        internal static string StrategyKey(bool isAssembly, string? componentName, string seedName)
            => isAssembly ? (componentName ?? "") + "|" + seedName : seedName;

        /// <summary>Record a resolved edit strategy. UNKNOWN IS NOT A STRATEGY:
        /// a null or empty verdict records nothing.</summary>
        internal static void RecordStrategy(
            Dictionary<string, string> sink, bool isAssembly,
            string? componentName, string seedName, string? strategy)
        {
            string? result = strategy;
            if (result == null || result.Length == 0)
            {
                return;
            }
            sink[StrategyKey(isAssembly, componentName, seedName)] = result;
        }

        /// <summary>The null-safe key lookup every list_holes reader uses, so a seed that
        /// was never classified reads as null instead of throwing.</summary>
        internal static string? LookupStrategy(
            IReadOnlyDictionary<string, string> map, bool isAssembly,
            string? componentName, string seedName)
            => map.TryGetValue(StrategyKey(isAssembly, componentName, seedName), out var s) ? s : null;
        }
}
