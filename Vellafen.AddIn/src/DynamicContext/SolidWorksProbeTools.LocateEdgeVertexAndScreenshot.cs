/*
 * Implements the agent's edge and vertex locate probes, its on-demand model screenshots and its
 * acceptance of freehand VBA macros, with each handler returning a JSON string for the agent. The
 * locate handlers first try a persistent id remembered for the same document, revision and
 * arguments. Otherwise they search the live geometry, select the winner, remember its pid, capture
 * any requested views and describe the result in millimetres. Screenshot requests pass through the
 * view normalisers before CaptureRequestedModelViewsOnUi writes images under a per-document,
 * per-timestamp folder. The macro handler keeps rejected VBA in the loop context so a resubmit
 * with blank vba can reuse it.
 */
using Vellafen.AddIn.Core.SolidWorksAutomation;
using Vellafen.AddIn.Core.Usage;
using Vellafen.AddIn.Core.WebSearch;
using Vellafen.AddIn.Utils;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Evidence;
using Vellafen.ContextPipeline.SolidWorksContextPipelineService.Utilities;
using Vellafen.Shared;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.AddIn.Core.DynamicContext
{
    public sealed partial class SolidWorksProbeTools : IAgentToolExecutor
    {
        /// <summary>
        /// Resolves a direction phrase such as 'top' to one edge of the active part or assembly,
        /// selects it and returns its handle, shape, midpoint and radius in millimetres, plus any
        /// screenshots. Replay uses the memo; otherwise the part or assembly search in
        /// GeometryEdgeLocator is used.
        /// </summary>
        private string HandleLocateEdge(
            IModelDoc2 doc,
            IReadOnlyDictionary<string, object> input,
            LocateScope scope)
        {
            // The key is built from the tool name and the whole input, so any change to an
            // argument gives a different memo entry.
            var argKey = ProbeArgumentKey.For("locate_edge", input);

            // The lookup also takes the document revision, so an entry is only recalled against
            // the revision it was stored under.
            var replayed = _locateMemo.Recall(scope.Document, scope.DocumentRevision, argKey);
            var direction  = (GetString(input, "direction")  ?? "top").ToLowerInvariant().Trim();
            var edgeType   = (GetString(input, "edgeType")   ?? "any").ToLowerInvariant().Trim();
            // A null componentPath is passed through to the assembly search unchanged.
            var compPath   = GetString(input, "componentPath");  // nullable → no filter

            // EDGE-SELECTABILITY FILTER — same positional predicate as vertices.
            var filter = ApproximatePositionFilter.From(input);

            // Defaults to true when the caller omits preferSharpEdges.
            var preferSharp = GetBool(input, "preferSharpEdges", true);

            // The parsed direction points in pts drive both searches; a bad direction returns
            // before any geometry is touched.
            if (!GeometryEdgeLocator.TryParseDirection(direction, out var pts, out var ptsErr))
                return JsonSerializer.Serialize(new { success = false, error = ptsErr });

            // This GetType is the SolidWorks document-type call returning an int, not
            // object.GetType.
            var isAsm = doc.GetType() == (int)swDocumentTypes_e.swDocASSEMBLY;

            // A remembered pid for the same request is tried first; if it no longer
            // resolves on the live body, the normal search below runs.
            var memoEdge = replayed is { Pid: { } } _hit ? _hit.Pid : null;
            // With no remembered pid, memoEdge is null and the search below decides the edge.
            var edge = GeometryEdgeLocator.FindByPid(doc, memoEdge);
            var hit  = edge;
            // Stays 0 when the replayed edge is used, because no search runs and nothing is
            // walked.
            var walked = 0;
            string? assemblyExplain = null;

            // Documents that are neither assemblies nor parts are refused here, before any search
            // or selection.
            if (!isAsm && doc is not IPartDoc)
                return JsonSerializer.Serialize(new { success = false, error = "locate_edge supports Part and Assembly documents only." });

            if (edge == null)
            {
                // Parts are searched directly on the IPartDoc; assemblies may narrow to
                // componentPath and can return their own explanation in assemblyExplain.
                hit = isAsm
                    ? GeometryEdgeLocator.FindBestEdgeInAssembly(doc, compPath, pts, edgeType, filter, out walked, out assemblyExplain, preferSharp)
                    : GeometryEdgeLocator.FindBestEdge((IPartDoc)doc, pts, edgeType, filter, out walked, null, preferSharp);
            }

            if (hit == null)
            {
                // The advice depends on whether any edges were scanned: zero points at the body or
                // component, a positive count points at an over-strict filter.
                string explain;
                if (walked > 0)
                {
                    explain = !isAsm
                        ? $"{walked} edges were walked but none matched your filter. Relax it: increase toleranceMm, drop the position filter, or set edgeType='any'. get_body_topology lists the real edges."
                        : assemblyExplain ?? $"{walked} edges were walked but none matched. Try componentPath from list_components(), or increase toleranceMm.";
                }
                else
                {
                    explain = !isAsm
                        ? "No edges were walked at all — the body may be empty, suppressed, or a surface body. Call get_body_topology to see what exists."
                        : assemblyExplain ?? "No edges were walked at all — the component may be suppressed/lightweight, or componentPath is wrong. Call list_components().";
                }
                // For a part with walked = 12 the error reads "No matching edge found among 12
                // scanned." followed by the part advice about relaxing the filter.
                var msg = walked == 0
                    ? $"No edges found to search. {explain}"
                    : $"No matching edge found among {walked} scanned. {explain}";
                return JsonSerializer.Serialize(new { success = false, edgesScanned = walked, error = msg });
            }

            string? clientPid = null;
            var selected = false;
            // A fresh hit names its own component; on replay the component name stored with the
            // memo entry is reused when the hit has none.
            var componentName = hit.Component?.Name2 ?? (edge != null && replayed.HasValue ? replayed.Value.ComponentName : null);

            try
            {
                // Clears the current selection so the located edge is the only thing highlighted
                // for the screenshot.
                doc.ClearSelection2(true);
                if (isAsm && hit.Component != null)
                {
                    // In an assembly the part-level edge is mapped into the component's assembly
                    // context, so the pid taken from it is valid on the assembly document; if the
                    // mapping fails nothing is selected and clientPid stays null.
                    var asmEdge = GeometryEdgeLocator.TryGetAssemblyCorresponding(hit.Component, hit.PartEdgeRaw);
                    if (asmEdge != null)
                    {
                        selected = TrySelectEntity(asmEdge);
                        clientPid = TryGetPid(doc, asmEdge);
                    }
                }
                else
                {
                    // Part path: the pid is read first so selection can go through it, with direct
                    // entity selection as the fallback and a second pid read if the first came
                    // back blank.
                    clientPid = TryGetPid(doc, hit.PartEdgeRaw);
                    if (!string.IsNullOrWhiteSpace(clientPid))
                        selected = EdgePidSelector.TrySelectEdge(doc, clientPid!, false, 0);
                    if (!selected)
                        selected = TrySelectEntity(hit.PartEdgeRaw);
                    if (string.IsNullOrWhiteSpace(clientPid))
                        clientPid = TryGetPid(doc, hit.PartEdgeRaw);
                }
            }
            catch (Exception ex)
            {
                // A failed selection only logs; the handler still returns the edge metadata, with
                // selected reporting false.
                Logger.Warn("[Probe] locate_edge: edge selection failed (metadata still returned): " + ex.Message);
            }

            // Remember the resolution for a repeat of the same request.
            _locateMemo.Remember(scope.Document, scope.DocumentRevision, argKey, clientPid, componentName);

            // Capture is called directly here, not through the dispatcher that
            // HandleCaptureModelScreenshot uses.
            var requestedViews = NormalizeRequestedScreenshotViews(input);
            var capture = CaptureRequestedModelViewsOnUi(requestedViews);
            // Counts as captured only when no error was reported and at least one view path came
            // back.
            var screenshotCaptured = string.IsNullOrEmpty(capture.Error) && capture.CapturedViewPaths.Count > 0;

            // The checks run in order, so an edge flagged both closed and arc is reported as a
            // circle, and a sharp edge as a line.
            var locCurve = hit.IsClosedLoop ? "circle (closed-loop)" : hit.IsSharp ? "line (sharp)" : hit.IsArc ? "arc (fillet boundary — avoid for new fillets)" : "open";
            var asmHint = isAsm ? " Assembly-context edgePid — pass directly to create_fillet/create_chamfer on the assembly." : "";
            var fillHint = hit.IsArc
                ? " This edge is an arc (likely an existing fillet boundary). Re-call with edgeType='line' to exclude arcs, or read get_body_topology's edges[] and pick one where isSharp=true."
                : "";

            // The handle is issued from clientPid, which is null when selection or pid lookup
            // failed.
            var edgeHandle = TopologyHandles.Issue('e', clientPid);

            var edgeSharp = hit.IsSharp;
            var edgeCurve = hit.IsArc ? "arc" : null;
            // Only the arc flag feeds the fillet-boundary rule here; the second argument is passed
            // as null.
            var filletBoundary = EdgeSharpnessRule.IsFilletBoundary(edgeCurve, null);

            var compName = componentName;
            // Lengths are stored in metres and converted to millimetres; the note multiplies by
            // 1000 with one decimal, so a MidX of 0.0254 prints as 25.4.
            return JsonSerializer.Serialize(new
            {
                success         = true,
                edgeHandle,
                selected,
                curve            = locCurve,
                isSharp          = edgeSharp,
                isFilletBoundary = filletBoundary,
                componentName    = compName,
                midPoint         = hit.IsClosedLoop ? "centre of the circle" : "midpoint of the edge",
                midPointX        = MeasurementPrecision.LengthMmFromMeters(hit.MidX),
                midPointY        = MeasurementPrecision.LengthMmFromMeters(hit.MidY),
                midPointZ        = MeasurementPrecision.LengthMmFromMeters(hit.MidZ),
                radius           = hit.RadiusM.HasValue ? MeasurementPrecision.LengthMmFromMeters(hit.RadiusM.Value) : (double?)null,
                diameter         = hit.RadiusM.HasValue ? MeasurementPrecision.LengthMmFromMeters(hit.RadiusM.Value * 2.0) : (double?)null,
                note             =
                    $"Resolved '{direction}' (edgeType={edgeType}) to the highlighted edge at " +
                    $"({hit.MidX * 1000:F1}, {hit.MidY * 1000:F1}, {hit.MidZ * 1000:F1}) mm." +
                    (compName is not null ? $" Component: {compName}." : "") +
                    " Pass this edgePid to create_fillet or create_chamfer in THIS round, before any other feature lands: it names one edge of the body as it stands now, and the first fillet, chamfer or cut that rebuilds the body retires it. If a feature has landed since, do not resend it — call create_fillet with edgeSelector instead." +
                    asmHint + fillHint,
                screenshotStatus = screenshotCaptured
                    ? "Screenshot attached — the highlighted edge is the resolved one. Confirm it is the intended edge."
                    : "No screenshot could be captured — do NOT claim visual confirmation; rely on the coordinates/metadata above.",
                capturedViewPaths    = capture.CapturedViewPaths.Keys.ToList(),
                localPaths           = capture.CapturedViewPaths
            });
        }

        // Replay check for locate_vertex: resolves a remembered pid on the live model and
        // returns the vertex together with its current point (meters).
        private static bool TryReplayVertex(
            IModelDoc2 doc,
            string? pid,
            out object? vertex,
            out double[] positionMeters)
        {
            // Both out values are set before any return, so a false result leaves the caller with
            // null and an empty array.
            vertex = null;
            positionMeters = Array.Empty<double>();
            if (string.IsNullOrWhiteSpace(pid))
                return false;

            // Succeeds only when the pid resolves and the resolved entity is a vertex; any other
            // entity type counts as a miss.
            if (!PersistentReferenceResolver.TryResolve(doc, pid!, out var liveEntity, out _)
                || liveEntity is not IVertex liveVertex)
                return false;

            // GetPoint returns meters.
            if (liveVertex.GetPoint() is not double[] pt || pt.Length < 3)
                return false;

            // The replayed point is at least three long, so later indexing of bestPoint[0..2] is
            // in range.
            vertex = liveEntity;
            positionMeters = pt;
            return true;
        }

        /// <summary>
        /// Picks the vertex of the active part's solid bodies that lies farthest along the combined
        /// requested directions, selects it and returns its handle, coordinates in millimetres and
        /// any screenshots. Assemblies are refused with a hint to use get_selection.
        /// </summary>
        private string HandleLocateVertex(IModelDoc2 doc, IReadOnlyDictionary<string, object> input, LocateScope scope)
        {
            var argKey = ProbeArgumentKey.For("locate_vertex", input);

            if (doc is not IPartDoc partDoc)
                return JsonSerializer.Serialize(new { success = false, error = ProbeErrors.RequiresDocumentType(
                    "locate_vertex", ComInteropHelpers.SwDocumentType(doc), swDocumentTypes_e.swDocPART),
                    hint = "In an Assembly, select the vertex in the UI and use get_selection." });

            var direction = (GetString(input, "direction") ?? "top").ToLowerInvariant().Trim();

            // VERTEX-SELECTABILITY FILTER.
            var filter = ApproximatePositionFilter.From(input);

            // Tokens are split on spaces with empty entries dropped; any unrecognised token aborts
            // the whole call with a list of valid words.
            var parts = direction.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var dirVectors = new List<double[]>();
            foreach (var p in parts)
            {
                if (TryParseSingleDirection(p, out var vec))
                    dirVectors.Add(vec);
                else
                    return JsonSerializer.Serialize(new { success = false, error = $"Unknown direction '{p}'. Valid: top, bottom, front, back, left, right (combine with space, e.g. 'top front right')." });
            }
            // Reached when direction was given but was only spaces, since a missing direction
            // already defaulted to 'top'.
            if (dirVectors.Count == 0)
                return JsonSerializer.Serialize(new { success = false, error = "direction is required." });

            var solidList = partDoc.GetBodies2((int)swBodyType_e.swSolidBody, false) as object[];
            if (solidList == null || solidList.Length == 0)
                return JsonSerializer.Serialize(new { success = false, error = "No solid bodies found." });

            object? bestVertex = null;
            double[] bestPoint = Array.Empty<double>();
            // Starting at double.MinValue means the first vertex that passes the filter always
            // becomes the best so far.
            double bestScore = double.MinValue;
            var scanned = 0;

            // Replay a remembered vertex for the same request when its pid still resolves;
            // otherwise search the bodies.
            var replayed = _locateMemo.Recall(scope.Document, scope.DocumentRevision, argKey);
            // A resolved replay fills bestVertex, which turns the body loop below into a loop over
            // an empty array.
            if (TryReplayVertex(doc, replayed is { Pid: { } } _diff ? _diff.Pid : null, out var oldV, out var oldD))
            {
                bestVertex = oldV;
                bestPoint  = oldD;
            }

            // On replay nothing is scanned, so scanned stays 0.
            foreach (var body in (bestVertex == null) ? solidList : Array.Empty<object>())
            {
                if (body is not IBody2 b2) continue;
                try
                {
                    // GetVertices and GetPoint are called late-bound through InvokeMember; any
                    // exception from one body is caught so the scan moves on to the next body.
                    var getVerticesMethod = b2.GetType().InvokeMember("GetVertices",
                        BindingFlags.InvokeMethod, null, b2, null) as object[];
                    if (getVerticesMethod == null) continue;

                    foreach (var vtx in getVerticesMethod)
                    {
                        scanned++;
                        double[]? pt = vtx.GetType().InvokeMember("GetPoint",
                            BindingFlags.InvokeMethod, null, vtx, null) as double[];
                        if (pt == null || pt.Length < 3) continue;

                        var x = pt[0]; var y = pt[1]; var z = pt[2];
                        if (!filter.Accepts(x, y, z))
                            continue;

                        // The score sums the point's projection onto each requested direction
                        // vector; with hypothetical vectors (1,0,0) and (0,1,0), a point (2,3,0)
                        // scores 5.
                        double score = 0;
                        foreach (var dv in dirVectors)
                            score += x * dv[0] + y * dv[1] + z * dv[2];

                        // The comparison is strict, so on equal scores the vertex scanned first is
                        // kept.
                        if (score > bestScore)
                        {
                            bestScore   = score;
                            bestVertex  = vtx;
                            bestPoint   = new[] { x, y, z };
                        }
                    }
                }
                catch {}
            }

            // Reached when no body yielded a vertex that passed the position filter, or every
            // vertex lacked a usable point.
            if (bestVertex == null)
                return JsonSerializer.Serialize(new { success = false,
                    error = $"No vertex found (scanned {scanned} vertices). " +
                            "Try a different direction or increase toleranceMm." });

            string? pid = null;
            var selected = false;

            try
            {
                // Clears the selection so only the located vertex is highlighted in any
                // screenshot.
                doc.ClearSelection2(true);
                // Resolve the pid first and select through it; fall back to selecting the entity.
                pid = TryGetPid(doc, bestVertex);
                if (!string.IsNullOrWhiteSpace(pid))
                    selected = VertexPidSelector.TrySelectVertex(doc, pid!, false, 0);
                if (!selected)
                    selected = TrySelectEntity(bestVertex);
            }
            catch (Exception ex)
            {
                Logger.Warn("[Probe] locate_vertex: vertex selection failed: " + ex.Message);
            }

            // Remember the resolution for a repeat of the same request.
            _locateMemo.Remember(scope.Document, scope.DocumentRevision, argKey, pid, null);

            // bestPoint always has three entries here: either the replayed point of length three
            // or more, or the array built during the scan.
            double vx = MeasurementPrecision.LengthMmFromMeters(bestPoint[0]);
            double vy = MeasurementPrecision.LengthMmFromMeters(bestPoint[1]);
            double vz = MeasurementPrecision.LengthMmFromMeters(bestPoint[2]);

            var requestedViews = NormalizeRequestedScreenshotViews(input);
            var capture = CaptureRequestedModelViewsOnUi(requestedViews);
            var screenshotCaptured = string.IsNullOrEmpty(capture.Error) && capture.CapturedViewPaths.Count > 0;

            // The handle is issued from pid, which is null if the pid lookup failed.
            var vertexHandle = TopologyHandles.Issue('v', pid);
            return JsonSerializer.Serialize(new
            {
                success       = true,
                vertexHandle,
                selected,
                x             = vx,
                y             = vy,
                z             = vz,
                note          =
                    $"Resolved '{direction}' vertex at ({bestPoint[0]*1000:F1}, {bestPoint[1]*1000:F1}, {bestPoint[2]*1000:F1}) mm. " +
                    "Pass this vertexPid to create_chamfer(chamferType='vertex') in THIS round, before any other feature lands: it names one vertex of the body as it stands now, and the first feature that rebuilds the body retires it.",
                screenshotStatus    = screenshotCaptured
                    ? "Screenshot attached — the highlighted vertex is the resolved one. Confirm it is the intended vertex."
                    : "No screenshot could be captured — do NOT claim visual confirmation; rely on the coordinates/metadata above.",
                capturedViewPaths   = capture.CapturedViewPaths.Keys.ToList(),
                localPaths          = capture.CapturedViewPaths
            }, new JsonSerializerOptions { WriteIndented = false });
        }

        // capture_model_screenshot — live model inspection from the agent runtime.
        // Images come back as context attachments so the model can verify the geometry.
        private string HandleCaptureModelScreenshot(IReadOnlyDictionary<string, object> input)
        {
            // An empty result means every requested token was unknown, since a request with no
            // view at all defaults to isometric.
            var requestedViews = NormalizeRequestedScreenshotViews(input);
            if (requestedViews.Count == 0)
            {
                return JsonSerializer.Serialize(new
                {
                    error = "No supported views requested.",
                    supportedViews = ScreenshotViews.CanonicalTokens
                });
            }

            // The capture runs on the SolidWorks thread through the dispatcher.
            var capture = _solidWorksThread.Invoke(() => CaptureRequestedModelViewsOnUi(requestedViews));

            // A capture error is returned together with the normalised view list the caller asked
            // for.
            if (!string.IsNullOrWhiteSpace(capture.Error))
            {
                return JsonSerializer.Serialize(new
                {
                    error = capture.Error,
                    requestedViews = requestedViews
                });
            }

            if (capture.CapturedViewPaths.Count == 0)
            {
                return JsonSerializer.Serialize(new
                {
                    error = "No screenshots were captured.",
                    requestedViews = requestedViews
                });
            }

            return JsonSerializer.Serialize(new
            {
                docId = capture.DocId,
                requestedViews,
                capturedViews = capture.CapturedViewPaths.Keys.ToList(),
                summary = "Screenshots captured and attached below as images — inspect them directly to verify the geometry.",
                localPaths = capture.CapturedViewPaths
            });
        }

        /// <summary>
        /// Captures the currently active document, which is looked up again here rather than taken
        /// from a caller. Returns a failed capture when there is none or when the screenshot
        /// service throws.
        /// </summary>
        private AgentScreenshotCapture CaptureRequestedModelViewsOnUi(IReadOnlyList<string> requestedViews)
        {
            var activeDoc = _swApp.ActiveDoc as IModelDoc2;
            if (activeDoc == null)
                return AgentScreenshotCapture.Failed("No active document", "");

            // The first non-null candidate wins: the computed document id, then the title, then
            // the file name without extension, then a fixed name.
            string docId = DocumentIdUtility.ComputeDocumentId(activeDoc, _logger)
                        ?? activeDoc.GetTitle()
                        ?? Path.GetFileNameWithoutExtension(activeDoc.GetPathName() ?? "")
                        ?? "active-document";

            try
            {
                // Keep the user's selection while screenshotting; restored if it changed.
                using var preserve = SelectionPreserver.Capture(activeDoc, SelectionRestorePolicy.IfChanged);

                // Each capture goes under Root, then the sanitised document id, then a UTC
                // timestamp to the millisecond, so captures of the same document land in separate
                // folders.
                var outputDir = Path.Combine(
                    AgentScreenshotStore.Root,
                    SanitizePathSegment(docId),
                    DateTime.UtcNow.ToString("yyyyMMdd_HHmmssfff", System.Globalization.CultureInfo.InvariantCulture));

                Logger.Info($"[Probe] capture_model_screenshot: docId='{docId}', views={string.Join(",", requestedViews)}");
                var captured = _screenshotService.CaptureViews(activeDoc, requestedViews, outputDir);

                return new AgentScreenshotCapture
                {
                    DocId = docId,
                    CapturedViewPaths = captured     // insertion order preserved (Dictionary)
                };
            }
            catch (Exception ex)
            {
                // The failure keeps the resolved docId so the caller can still say which document
                // was involved.
                Logger.Error("[Probe] capture_model_screenshot capture failed: " + ex.Message, ex);
                return AgentScreenshotCapture.Failed(ex.Message, docId);
            }
        }

        // Coerces the model's 'view' hint to the set the agent may request on demand.
        // Unknown views are dropped rather than fatal so a typo is handled gracefully.
        private static List<string> NormalizeRequestedScreenshotViews(IReadOnlyDictionary<string, object> input)
        {
            // Values from 'views' and the single 'view' are merged into one list, with 'view'
            // appended last.
            var tokens = GetStringList(input, "views");
            var v = GetString(input, "view");
            if (!string.IsNullOrWhiteSpace(v)) tokens.Add(v!);

            // Options: front, back, left, right, top, bottom, isometric. Default = isometric
            if (tokens.Count == 0)
                tokens.Add("isometric");

            var normalized = new List<string>();
            foreach (var token in tokens)
            {
                var view = NormalizeScreenshotViewName(token);
                // Tokens that normalise to anything other than the listed names fall through the
                // switch and are dropped without error.
                switch (view)
                {
                    case "all_standard":
                        // One 'all' token expands to the seven standard views in this order.
                        normalized.AddRange(new[] { "front", "back", "right", "left", "top", "bottom", "isometric" });
                        break;
                    case "front":
                    case "right":
                    case "back":
                    case "left":
                    case "top":
                    case "bottom":
                    case "isometric":
                        normalized.Add(view);
                        break;
                }
            }

            // Duplicates are removed case-insensitively, keeping first occurrences, so ["all",
            // "front"] yields the seven standard views with the second front dropped.
            return normalized.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static string NormalizeScreenshotViewName(string view)
        {
            // Hyphens and spaces become underscores before matching, so "Top View" becomes
            // "top_view" and maps to "top"; an unmapped form such as "iso_view" is returned as is
            // and later dropped.
            var normalized = (view ?? "").Trim().ToLowerInvariant().Replace("-", "_").Replace(" ", "_");
            return normalized switch
            {
                "all" or "all_views" or "all_standard_views" or "standard" => "all_standard",
                "iso" or "isometric_view" => "isometric",
                "front_view" => "front",
                "back_view" or "behind" => "back",
                "right_view" => "right",
                "left_view" => "left",
                "top_view" or "above" => "top",
                "below" or "bottom_view" => "bottom",
                _ => normalized
            };
        }

        // Sanitises a value so it is safe to use as a single directory-path segment.
        // Used to build per-doc capture subfolders.
        private static string SanitizePathSegment(string value)
        {
            // Blank input, or input that is blank after sanitising, falls back to "document" so
            // the path always has a non-empty segment.
            if (string.IsNullOrWhiteSpace(value)) return "document";
            var invalid = Path.GetInvalidFileNameChars();
            // Each character invalid in a file name becomes '_', so "a/b" becomes "a_b" before
            // trimming.
            var sanitized = new string(value.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim();
            return string.IsNullOrWhiteSpace(sanitized) ? "document" : sanitized;
        }

        // Part/Assembly-only guard for probe tools that walk the whole document:
        // returns a named structured error for other document types, null otherwise.
        internal static string? PartOrAssemblyRefusal(IModelDoc2 doc, string tool)
        {
            // Returns null for parts and assemblies, so callers can treat a non-null result as the
            // error payload to send back.
            if (!DocumentContext.IsPart(doc) && !DocumentContext.IsAssembly(doc))
                return ProbeErrors.RequiresDocumentType(tool, ComInteropHelpers.SwDocumentType(doc),
                    swDocumentTypes_e.swDocPART, swDocumentTypes_e.swDocASSEMBLY);
            return null;
        }

        // emit_solidworks_macro: validates the VBA source and its action target, then
        // hands the macro to the loop context for execution.
        private string HandleEmitSolidWorksMacro(IReadOnlyDictionary<string, object> input, IMacroEmitPort? ctx)
        {
            // Both the blocked-precondition check and the retained-source recall rely on the loop
            // context, so the handler cannot proceed without it.
            if (ctx == null)
                return JsonSerializer.Serialize(new { success = false, error = "Loop execution context is required." });
            if (ctx.PlanningBlockedOnUserPrecondition)
            {
                Logger.Warn("[Probe] emit_solidworks_macro rejected: planning blocked on user precondition (e.g. no selection).");
                return JsonSerializer.Serialize(new { success = false, error = "A precondition is not satisfied (e.g. no face selected). Do not emit a macro. Tell the user what to do and stop." });
            }

            // `vba` omitted on a resubmit recalls the macro source retained from a rejected
            // emit; a fresh non-blank vba always wins.
            var vba = GetString(input, "vba")?.Trim();
            // A blank or omitted vba falls back to the source retained from an earlier rejection,
            // so the flow is: rejected emit, then resubmit with vba:"" and corrected fields.
            if (string.IsNullOrWhiteSpace(vba))
            {
                vba = ctx.RetainedMacroVba;
                if (string.IsNullOrWhiteSpace(vba))
                    return JsonSerializer.Serialize(new { success = false, error = "vba is required (complete SolidWorks VBA source)." });
            }

            // When the macro duplicates a native C# tool, redirect to that tool instead.
            // The source is KEPT: re-submitting it unchanged then executes it.
            var redirect = ctx.RedirectMacroToNative(vba);
            // The redirect check also runs on recalled source; on a redirect the source is stored
            // back into the context before returning.
            if (redirect != null)
            {
                ctx.RetainedMacroVba = vba;
                Logger.Warn("[Probe] emit_solidworks_macro redirected: macro duplicates a native C# tool.");
                return JsonSerializer.Serialize(new { success = false, error = redirect + " Your VBA was KEPT: if the native tool genuinely cannot express this step, call emit_solidworks_macro again with vba:\"\" and it will run." });
            }

            // Blank optional identifiers become null through EmptyToNull, while the two summaries
            // are only trimmed and can remain empty strings.
            var target = new AgentActionTarget
            {
                TargetScope = AgentTargetScopes.Normalize(GetString(input, "targetScope")),
                ComponentPid = EmptyToNull(GetString(input, "componentPid")),
                ComponentName = EmptyToNull(GetString(input, "componentName")),
                ReferencedDocumentPath = EmptyToNull(GetString(input, "referencedDocumentPath")),
                ReferencedDocumentType = EmptyToNull(GetString(input, "referencedDocumentType")),
                ParentAssemblyDocId = EmptyToNull(GetString(input, "parentAssemblyDocId")),
                ExecutionSummary = GetString(input, "executionSummary")?.Trim(),
                FinalUserSummary = GetString(input, "finalUserSummary")?.Trim(),
                SketchFeatureName = EmptyToNull(GetString(input, "sketchFeatureName")),
                MateValidationSummary = EmptyToNull(GetString(input, "mateValidationSummary")),
                FetchedPatterns = ParseStringListForEmit(input, "fetchedPatterns"),
                FetchedRegistryTools = ParseStringListForEmit(input, "fetchedRegistryTools")
            };
            // A non-empty message from the contract check soft-rejects the emit: the source is
            // kept and the error names the fields to fix.
            var actionFieldError = AgentResponseParser.ValidateActionContract(target);
            if (!string.IsNullOrEmpty(actionFieldError))
            {
                // SOFT-REJECT: keep the source and name the missing field(s).
                ctx.RetainedMacroVba = vba;
                return JsonSerializer.Serialize(new { success = false,
                    error = actionFieldError + " Your VBA was KEPT. Call emit_solidworks_macro again with the corrected field(s) and vba:\"\" — do NOT resend the macro source." });
            }

            // The retained source is cleared before the capture so a later blank vba cannot replay
            // a macro that was already accepted.
            ctx.RetainedMacroVba = null;
            ctx.CaptureMacroEmit(new MacroEmitCapture
            {
                Vba = vba,
                Target = target
            });
            // A freehand VBA macro marks the run as improvised.
            AgentTraceContext.Current?.MarkImprovised();
            // Logs only the source length and scope, not the VBA text itself.
            Logger.Info($"[Probe] emit_solidworks_macro: accepted vbaLen={vba.Length} scope={target.TargetScope}");

            return JsonSerializer.Serialize(new { success = true, vbaLength = vba.Length });
        }

        private static string? EmptyToNull(string? s)
        {
            // Whitespace-only input becomes null; non-blank input is returned untrimmed.
            return string.IsNullOrWhiteSpace(s) ? null : s;
        }

        // Builds the payload returned when web search is unavailable.
        internal static string BuildWebSearchUnavailableResult(WebResearchFailure failure)
        {
            return KnowledgeResult.Unavailable(failure);
        }

    }
}
