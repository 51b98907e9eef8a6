/*
 * Handles three agent tools on an open SolidWorks document: setting the selection, clearing it,
 * and selecting a face or edge from a direction and an optional position. Each handler returns a
 * JSON string, and each wraps most of its work in a try block that turns an exception into an
 * error object. For set_selection, ReadSetSelectionRequest picks exactly one mode from the input,
 * and HandleSetSelection runs only that mode's path (sketch point, name plus type, model
 * coordinates, feature name or pid). Every path ends in TrySelectComObject or
 * ModelDocExtension.SelectByID2. For geometry selection, direction words become vectors and faces
 * are filtered by how closely their normal matches the first vector; edges go to
 * GeometryEdgeLocator and SelectEdgeByGeometry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.Shared;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Probe tools that expose raw SolidWorks API results to the AI agent.
/// Unlike the type-specific inquiry tools (body_inquiry, face_inquiry, etc.)
/// these return whatever COM reports — no VELLAFEN mapping, no filtering, no architectural gatekeeping.
/// </summary>
public sealed partial class SolidWorksProbeTools : IAgentToolExecutor
{
    // ---------------------------------------------------------------------------
    // set_selection
    // ---------------------------------------------------------------------------

    internal static SetSelectionRequest ReadSetSelectionRequest(IReadOnlyDictionary<string, object> input)
    {
        // A non-blank pid outranks every other field in the mode choice below, so any names or
        // coordinates sent with it are ignored.
        var pid        = GetString(input, "pid");
        var name       = GetString(input, NewDocumentNameKey);
        // The entity type is normalized here, before the mode is chosen, so later checks and
        // SelectByID2 see the canonical spelling.
        var entityType = NormalizeSelectByIdType(GetString(input, "entityType"));
        var sketchName = GetString(input, "sketchName");
        // The plain key wins over the "model" alias whenever both are present, because ?? only
        // falls back on null.
        var xMm        = GetNullableDouble(input, "xMm") ?? GetNullableDouble(input, "modelXMm");
        var yMm        = GetNullableDouble(input, "yMm") ?? GetNullableDouble(input, "modelYMm");
        var zMm        = GetNullableDouble(input, "zMm") ?? GetNullableDouble(input, "modelZMm");
        // Sketch coordinates are kept apart from model coordinates. They are matched against the
        // sketch's own X/Y, not against model space.
        var sketchX    = GetNullableDouble(input, "sketchXMm");
        var sketchY    = GetNullableDouble(input, "sketchYMm");
        // Modes are tested in priority order. Example: {name:"Boss-Extrude1", xMm:10} has no
        // entityType, so it becomes ModelCoordinates rather than FeatureName, and the name goes
        // unused. Likewise, sketchName with no sketchXMm or sketchYMm falls through to the later
        // modes.
        var mode = !string.IsNullOrWhiteSpace(pid) ? SetSelectionMode.Pid
            : !string.IsNullOrWhiteSpace(sketchName) && (sketchX.HasValue || sketchY.HasValue) ? SetSelectionMode.SketchPoint
            : !string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(entityType) ? SetSelectionMode.NameAndEntityType
            : (xMm.HasValue || yMm.HasValue || zMm.HasValue) ? SetSelectionMode.ModelCoordinates
            : !string.IsNullOrWhiteSpace(name) ? SetSelectionMode.FeatureName
            : SetSelectionMode.None;
        // The match tolerance falls back to ProbeLimits.SketchPointMatchToleranceMm, and append
        // defaults to false, which means a fresh selection.
        return new SetSelectionRequest(
            mode,
            pid,
            name,
            entityType,
            sketchName,
            sketchX,
            sketchY,
            xMm,
            yMm,
            zMm,
            GetNullableDouble(input, "toleranceMm") ?? ProbeLimits.SketchPointMatchToleranceMm,
            GetBool(input, "append", false));
    }

    /// <summary>
    /// Runs the single path chosen by the request's mode and reports the result as JSON with
    /// success, the SelectByID2/pid/sketchPoint method used, and an error or hint on failure.
    /// </summary>
    private string HandleSetSelection(IModelDoc2 doc, IReadOnlyDictionary<string, object> input)
    {
        // The request is unpacked into locals for the branches below; the pid is read straight
        // from the request in the final branch.
        var request = ReadSetSelectionRequest(input);
        var name = request.Name;
        var entityType = request.EntityType;
        var sketchName = request.SketchName;
        var sketchX = request.SketchXMm;
        var sketchY = request.SketchYMm;
        var xMm = request.XMm;
        var yMm = request.YMm;
        var zMm = request.ZMm;
        var toleranceMm = request.ToleranceMm;
        var append = request.Append;

        // No selector at all: never guess a target; never let a C# exception out.
        if (request.Mode == SetSelectionMode.None)
            return JsonSerializer.Serialize(new { error = SetSelectionNeedsATargetError });

        // Any COM or reflection exception past this point is returned as {error} instead of
        // propagating to the agent loop.
        try
        {
            // The old selection is cleared before any attempt when not appending, so a failed
            // attempt leaves nothing selected rather than the previous selection.
            if (!append)
                doc.ClearSelection2(true);

            // Every SelectByID2 call below goes through the document extension, so a null
            // extension stops all modes, even those that would not use it.
            var ext = doc.Extension;
            if (ext == null) return JsonSerializer.Serialize(new { error = "Extension is null" });

            if (request.Mode == SetSelectionMode.SketchPoint)
            {
                // A missing sketch coordinate defaults to 0. Example: sketchXMm=5 with no
                // sketchYMm looks for a point near (5, 0) in the sketch.
                var result = TrySelectSketchPointByCoords(
                    doc,
                    sketchName ?? "",
                    sketchX ?? 0,
                    sketchY ?? 0,
                    toleranceMm,
                    append);
                if (result != null) return result;
            }

            // The null checks repeat what the mode already guarantees; this branch always returns
            // once entered.
            if (request.Mode == SetSelectionMode.NameAndEntityType && name != null && entityType != null)
            {
                // Coordinates are optional here and default to the model origin. They are
                // converted from millimetres to the metres SelectByID2 works in.
                double mx = UnitConvert.MmToMeters(xMm ?? 0);
                double my = UnitConvert.MmToMeters(yMm ?? 0);
                double mz = UnitConvert.MmToMeters(zMm ?? 0);
                // The trailing arguments pass no mark, no callout and no selection option.
                bool ok = ext.SelectByID2(name.Trim(), entityType, mx, my, mz, append, 0, null, 0);
                return JsonSerializer.Serialize(new
                {
                    success = ok,
                    method = "SelectByID2",
                    name = name.Trim(),
                    entityType,
                    error = ok ? null
                        : UnselectableByNameAndType(name.Trim(), entityType),
                });
            }

            if (request.Mode == SetSelectionMode.ModelCoordinates)
            {
                double mx = UnitConvert.MmToMeters(xMm ?? 0);
                double my = UnitConvert.MmToMeters(yMm ?? 0);
                double mz = UnitConvert.MmToMeters(zMm ?? 0);
                // With an explicit type there is exactly one attempt. Otherwise the types are
                // tried in order, and the first that selects wins, so a sketch point under the
                // cursor beats a segment, and a vertex beats the face or edge around it.
                var typesToTry = !string.IsNullOrWhiteSpace(entityType)
                    ? new[] { entityType }
                    : new[] { "EXTSKETCHPOINT", "SKETCHPOINT", "EXTSKETCHSEGMENT", "SKETCHSEGMENT", "VERTEX", "FACE", "EDGE" };
                // SelectByID2's empty-name form is the exact SolidWorks screen pick: it selects
                // the entity under the point and returns false when there is none. There is no
                // nearest-entity fallback here.
                foreach (var typeStr in typesToTry)
                {
                    // A failed SelectByID2 selects nothing, so trying the next type does not stack
                    // stray selections.
                    if (ext.SelectByID2("", typeStr, mx, my, mz, append, 0, null, 0))
                        return JsonSerializer.Serialize(new
                    {
                        success = true,
                        method = "SelectByID2",
                        entityType = typeStr,
                        xMm = xMm ?? 0,
                        yMm = yMm ?? 0,
                        zMm = zMm ?? 0,
                    });
                }

                // Reached only after every type failed. The hint steers the agent away from
                // picking empty centres such as hole axes.
                return JsonSerializer.Serialize(new
                {
                    success = false,
                    error = $"No entity found at model coordinates ({xMm ?? 0}, {yMm ?? 0}, {zMm ?? 0}) mm. This is an "
                            + "EXACT pick — the point must lie ON a face, edge, or vertex, not near one and not inside a void.",
                    suggestion = "If you aimed at a CENTRE (a hole axis, a bore middle, a part's centroid), that point is empty space and nothing "
                                 + "can ever be selected there — pick a point on the surrounding CYLINDRICAL FACE instead (centre ± radius), or drop "
                                 + "the selection entirely: get_body_topology reports every hole's axis position and radius directly, so hole-to-hole "
                                 + "spacing is arithmetic on those numbers and needs no pick. Otherwise re-read the exact coordinate from "
                                 + "locate_face / get_body_topology / get_selection and pass a point that lies on real geometry.",
                });
            }

            if (request.Mode == SetSelectionMode.FeatureName && name != null)
            {
                // Trimming stops stray whitespace from an agent-built name from making an exact
                // feature-tree match fail.
                var featureName = name.Trim();
                // BODYFEATURE is swSelBODYFEATURES: ModelDocExtension::SelectByID2 rejects "FEATURE" with
                // “Error in the method call parameters!”. Use BODYFEATURE for feature tree items (cut, fillet, …).
                var ok = ext.SelectByID2(featureName, FeatureSelectByIdType, 0, 0, 0, append, 0, null, 0)
                         || ext.SelectByID2(featureName, LegacyFeatureSelectByIdType, 0, 0, 0, append, 0, null, 0);
                // The response reports FeatureSelectByIdType even when the legacy type made the
                // selection succeed.
                return JsonSerializer.Serialize(new
                {
                    success = ok,
                    method = "SelectByID2",
                    name = featureName,
                    entityType = FeatureSelectByIdType,
                    error = ok
                        ? null
                        : $"No feature named '{featureName}' could be selected as {FeatureSelectByIdType}/{LegacyFeatureSelectByIdType}. "
                          + "Confirm the name with list_features or search_features, or pass entityType when the target is not a feature (FACE, EDGE, VERTEX, EXTSKETCHPOINT, ...).",
                });
            }

            // Only the pid mode is expected to get this far, because each other branch above
            // returns. A null pid becomes "" so the resolver gets a string and reports its own
            // failure.
            var resolvedObj = ComInteropHelpers.TryResolvePersistentReference(doc, request.Pid ?? "", out var resolveStatus, out var resolveError);
            // The resolver's own error text takes precedence; the generic message appears only
            // when it gives none.
            if (resolvedObj == null)
                return JsonSerializer.Serialize(new
                {
                    success = false,
                    method = "pid",
                    error = resolveError ?? (
                        $"Could not resolve entity from pid (status={resolveStatus}) — it decoded, so the entity "
                        + "it named is gone or belongs to another document. Read it again with "
                        + "locate_face / locate_edge / get_selection."),
                });

            // A resolved entity can still be rejected by Select4, so selection goes through the
            // fallback chain in TrySelectResolvedEntity.
            var sel = TrySelectResolvedEntity(doc, resolvedObj, append);
            return JsonSerializer.Serialize(new
            {
                success = sel,
                method = "pid",
                error = sel
                    ? null
                    : "The pid resolved to an entity SolidWorks refused to select. Re-read a fresh pid from "
                      + "get_selection / locate_face / get_body_topology — a pid captured before a rebuild "
                      + "or in another document does not survive.",
            });
        }
        catch (Exception ex)
        {
            // Exceptions carry only the message and no success field, unlike the handled failures
            // above.
            return JsonSerializer.Serialize(new { error = ex.Message });
        }
    }


    /// <summary>
    /// A case-insensitive membership test separates two failures. With a mapped type such as FACE,
    /// the name was wrong. With an unmapped type such as "WIDGET", the message lists the mapped
    /// types and suggests dropping entityType.
    /// </summary>
    private static string UnselectableByNameAndType(string name, string entityType) =>
        KnownSelectByIdTypes.Contains(entityType, StringComparer.OrdinalIgnoreCase)
            ? $"SolidWorks found no {entityType} named '{name}'. Re-read the exact name from list_features, "
              + "get_sketch_introspection or get_selection before retrying."
            : $"entityType '{entityType}' is not one of the types this tool maps "
              + $"({string.Join(", ", KnownSelectByIdTypes)}) and SolidWorks selected nothing with it. "
              + "Use one of those, or drop entityType to select a feature by name.";
    /// <summary>
    /// Maps agent spellings onto SelectByID2 type strings; null or blank input yields null, so no
    /// entity type is set.
    /// </summary>
    private static string? NormalizeSelectByIdType(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Spaces and underscores are stripped only for matching. Example: "sketch_point" becomes
        // SKETCHPOINT and maps to EXTSKETCHPOINT, and "Sketch Arc" becomes SKETCHARC and maps to
        // EXTSKETCHSEGMENT.
        var u = raw.Trim().Replace(" ", "").Replace("_", "").ToUpperInvariant();
        // Unmatched values fall back to the trimmed, upper-cased raw text with spaces and
        // underscores kept, so "ref curve" is passed on as "REF CURVE".
        return u switch
        {
            "SKETCHPOINT" or "EXTSKETCHPOINT" => "EXTSKETCHPOINT",
            "SKETCHSEGMENT" or "EXTSKETCHSEGMENT" or "SKETCHLINE" or "SKETCHARC" => "EXTSKETCHSEGMENT",
            "FACE" => "FACE",
            "EDGE" => "EDGE",
            "VERTEX" => "VERTEX",
            // BODYFEATURE = swSelBODYFEATURES — what ModelDocExtension::SelectByID2 actually expects.
            FeatureSelectByIdType or LegacyFeatureSelectByIdType => FeatureSelectByIdType,
            "DATUMPLANE" or "PLANE" => "PLANE",
            "DATUMAXIS" or "AXIS" => "AXIS",
            "DATUMPOINT" or "POINT" => "DATUMPOINT",
            "COMPONENT" => "COMPONENT",
            "SKETCH" => "SKETCH",
            "DIMENSION" => "DIMENSION",
            _ => raw.Trim().ToUpperInvariant(),
        };
    }

    /// <summary>
    /// Every path returns a serialized JSON result, including failures, so a not-found sketch or
    /// point is reported to the agent rather than retried another way.
    /// </summary>
    private static string? TrySelectSketchPointByCoords(
        IModelDoc2 doc, string sketchName, double sketchXMm, double sketchYMm, double toleranceMm, bool append)
    {
        var feat = FindFeatureByName(doc, sketchName, true);
        if (feat == null)
            return JsonSerializer.Serialize(new { success = false, error = $"Sketch '{sketchName}' not found." });
        // GetSpecificFeature2 gives the ISketch only for sketch features; any other feature type
        // fails the cast and returns the "not a sketch" error.
        var sketch = feat.GetSpecificFeature2() as ISketch;
        if (sketch == null)
            return JsonSerializer.Serialize(
                new { success = false, error = $"'{sketchName}' is not a sketch feature." });
        object? sketchPts;
        // An exception while reading the points is treated as an empty sketch.
        try { sketchPts = sketch.GetSketchPoints2(); }
        catch { sketchPts = null; }
        if (sketchPts is not object[] pts || pts.Length == 0)
            return JsonSerializer.Serialize(
                new { success = false, error = $"No sketch points found in '{sketchName}'." });
        // The target stays in sketch-local coordinates, because ISketchPoint.X/Y are sketch-space
        // values in metres.
        double tX = UnitConvert.MmToMeters(sketchXMm);
        double tY = UnitConvert.MmToMeters(sketchYMm);
        // The tolerance is floored at 0.01 mm, so zero or negative input still matches within 1e-5
        // m.
        double tol = UnitConvert.MmToMeters(Math.Max(toleranceMm, 0.01));
        ISketchPoint? best = null;
        double bestDist = double.MaxValue;
        foreach (var o in pts)
        {
            if (o is not ISketchPoint sp) continue;
            // Only X and Y are compared; sketch points are planar in their sketch, so Z is
            // ignored.
            double dx = sp.X - tX, dy = sp.Y - tY;
            double d = Math.Sqrt(dx*dx + dy*dy);
            // A point must be within tolerance, and strictly closer than the best so far to
            // replace it, so the first of two equally distant points is kept.
            if (d <= tol && d < bestDist) { best = sp; bestDist = d; }
        }
        // The message shows the caller's tolerance, not the 0.01 mm floor that was actually
        // applied.
        if (best == null)
            return JsonSerializer.Serialize(new
            {
                success = false,
                error = $"No sketch point within {toleranceMm} mm of ({sketchXMm}, {sketchYMm}) in '{sketchName}'.",
            });
        // The pid and name are read even when selection fails, so the agent can retry with the
        // pid; success reflects only the selection call.
        bool ok = TrySelectComObject(best, append);
        var pid = ComInteropHelpers.TryGetPersistentReferenceId(doc, best) ?? "";
        // GetName is invoked by reflection through SafeInvokeObject, and a missing or non-string
        // result becomes "".
        var nm  = (ComInteropHelpers.SafeInvokeObject(best, "GetName") as string) ?? "";
        return JsonSerializer.Serialize(new
        {
            success  = ok,
            method   = "sketchPoint",
            sketchName,
            sketchXMm = UnitConvert.MetersToMm(best.X),
            sketchYMm = UnitConvert.MetersToMm(best.Y),
            entityName = nm,
            pid,
        });
    }

    /// <summary>
    /// Single resolution path for an object that came back from <see cref="ComInteropHelpers.TryResolvePersistentReference"/>.
    /// When Select4 refuses the managed object, the entity is selected by its pid through the
    /// edge, face and vertex pid selectors.
    /// </summary>
    private static bool TrySelectResolvedEntity(IModelDoc2 doc, object? resolved, bool append = false)
    {
        // Direct selection is tried first; the pid fallback runs only if it fails.
        if (TrySelectComObject(resolved, append)) return true;
        var pid = ComInteropHelpers.TryGetPersistentReferenceId(doc, resolved);
        // Without a pid for the object, no pid-based selector can be tried.
        if (string.IsNullOrWhiteSpace(pid)) return false;
        // The pid selectors are tried in edge, face, vertex order, stopping at the first success.
        return EdgePidSelector.TrySelectEdge(doc, pid, append, 0)
            || FacePidSelector.TrySelectFace(doc, pid, append, 0)
            || VertexPidSelector.TrySelectVertex(doc, pid, append, 0);
    }

    /// <summary>
    /// Selects a raw COM object from geometry enumeration. Many bodies/edges come back as
    /// <c>object</c> (late binding) where <c>body as IEntity</c> is null but Select4 still exists.
    /// </summary>
    private static bool TrySelectComObject(object? obj, bool append)
    {
        // Typed interfaces are tried first, then reflection for Select4(append, callout) and then
        // Select2(append, mark).
        try
        {
            if (obj is IEntity entity)
                return entity.Select4(append, null);
            if (obj is IFeature feature)
                return feature.Select2(append, 0);

            // A null obj yields no method here or below and ends in false.
            var mi4 = obj?.GetType().GetMethod("Select4");
            if (mi4 != null)
            {
                var r = mi4.Invoke(obj, new object?[] { append, null });
                // Only a boxed true counts as success; null or a non-bool return is treated as
                // failure.
                return r is true;
            }

            var mi2 = obj?.GetType().GetMethod("Select2");
            if (mi2 != null)
            {
                var r = mi2.Invoke(obj, new object?[] { append, 0 });
                return r is true;
            }
        }
        catch
        {
            // not selectable
        }

        // Reached when no select method exists or any call threw.
        return false;
    }

    // ---------------------------------------------------------------------------
    // clear_selection
    // ---------------------------------------------------------------------------

    private string HandleClearSelection(IModelDoc2 doc)
    {
        try
        {
            doc.ClearSelection2(true);
            // Any cached selection snapshot is dropped so later reads do not report the cleared
            // entities.
            _selectionSnapshotStore?.Invalidate();

            // ClearSelection2 reports no result, so the count is the only evidence the clear worked.
            // Null means "unreadable" and travels as such, never as zero.
            int? remaining = null;
            // Mark -1 counts selected objects across all marks.
            try { remaining = doc.SelectionManager.GetSelectedObjectCount2(-1); }
            catch (Exception rd)
            {
                Utils.Logger.Warn(
                    $"[Probe] clear_selection: selection count unreadable ({rd.Message}); "
                    + "selectedCount is null, not zero.");
            }
            // Success is true for both 0 and null. Example: an unreadable count gives success=true
            // with selectedCount=null and no warning, while 3 left over gives success=false and a
            // warning.
            return JsonSerializer.Serialize(new
            {
                success = remaining is not > 0,
                selectedCount = remaining,
                warning = remaining is > 0
                    ? $"ClearSelection2 left {remaining} entit(ies) selected."
                    : null,
            });
        }
        catch (Exception ex)
        {
            return JsonSerializer.Serialize(new { error = ex.Message });
        }
    }

    // ---------------------------------------------------------------------------
    // select_entity_by_geometry — select a face or edge from position + direction
    // alone, no pid required. Saves an agent the full pid round-trip every time
    // it needs to grab a face by location (cut a hole, add a boss, mate to a
    // surface) or an edge by location (fillet those four corner edges, chamfer
    // the one on the top plate).
    // ---------------------------------------------------------------------------

    /// <summary>
    /// For multi-body parts (welded assemblies, split
    /// bodies) the face enumeration spans every solid AND surface body.
    /// </summary>
    private string HandleSelectEntityByGeometry(IModelDoc2 doc, IReadOnlyDictionary<string, object> input)
    {
        // Defaults are face and top; planarOnly defaults to true only for faces, so edges are not
        // limited to planar ones unless asked.
        var entityType = (GetString(input, "entityType") ?? "face").ToLowerInvariant().Trim();
        var directionStr = (GetString(input, "direction") ?? "top").ToLowerInvariant().Trim();
        bool planarOnly = GetBool(input, "planarOnly", entityType == "face");
        var position = ApproximatePositionFilter.From(input);
        var edgeTypeFilter = (GetString(input, "edgeType") ?? "any").ToLowerInvariant().Trim();

        // Direction can be a single word ("top") or a combo ("top right", "back left bottom").
        var dirWords = directionStr.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Any unknown word rejects the whole request rather than being skipped.
        var targetVecs = new List<double[]>();
        foreach (var w in dirWords)
        {
            if (TryGetDirectionVector(w, out var v))
                targetVecs.Add(v);
            else
                return JsonSerializer.Serialize(new { error = $"Unknown direction word '{w}'. Valid values: top, bottom, front, back, left, right." });
        }
        // Reached when the direction is blank after trimming, since splitting leaves no words.
        if (targetVecs.Count == 0)
            return JsonSerializer.Serialize(new { error = "No valid direction specified." });

        // componentPath is used only by the assembly edge path.
        var componentPath = GetString(input, "componentPath");
        var isAssembly = doc.GetType() == 2; // swDocASSEMBLY

        try
        {
            // ===============================================================
            // EDGE MODE — works on parts AND assemblies
            // ===============================================================
            if (entityType == "edge")
            {
                // Assembly edges go to the component-aware locator; the part-only checks below do
                // not apply to them.
                if (isAssembly)
                    return SelectAssemblyEdgeByGeometry(doc, componentPath, targetVecs, position, edgeTypeFilter);

                // Drawings and other non-part documents are rejected; the message lists both
                // document types that edge mode accepts.
                if (doc is not IPartDoc partDoc)
                    return JsonSerializer.Serialize(new { error = ProbeErrors.RequiresDocumentType("select_entity_by_geometry", ComInteropHelpers.SwDocumentType(doc),
                        swDocumentTypes_e.swDocPART, swDocumentTypes_e.swDocASSEMBLY) });

                // Sheet bodies are included so edges on surface bodies can be found as well as
                // edges on solids.
                var edgeBodies = GetAllBodiesIncludingSheets(partDoc);
                if (edgeBodies.Length == 0)
                    return JsonSerializer.Serialize(new { error = "No solid or surface bodies found in this part." });

                return SelectEdgeByGeometry(doc, partDoc, edgeBodies, targetVecs, position, edgeTypeFilter);
            }

            // ===============================================================
            // FACE MODE — parts only (assemblies would need recursive COM
            //             traversal into component bodies)
            // ===============================================================
            if (doc is not IPartDoc pd)
                return JsonSerializer.Serialize(new { error = ProbeErrors.RequiresDocumentType("select_entity_by_geometry", ComInteropHelpers.SwDocumentType(doc),
                    swDocumentTypes_e.swDocPART) });

            // Face mode accepts only parts, so an assembly reaching here is rejected with only the
            // part type listed.
            var bodies = GetAllBodiesIncludingSheets(pd);
            if (bodies.Length == 0)
                return JsonSerializer.Serialize(new { error = "No solid or surface bodies found in this part." });

            return SelectFaceByGeometry(doc, bodies, targetVecs, planarOnly, position);
        }
        catch (Exception ex)
        {
            return JsonSerializer.Serialize(new { error = ex.Message });
        }
    }

    /// <summary>
    /// Assembly sub-path for select_entity_by_geometry entityType.edge.
    /// Always scans coordinates in ASSEMBLY space (what the caller supplies)
    /// and returns the assembly edge pid for create_fillet / create_chamfer.
    /// </summary>
    private static string SelectAssemblyEdgeByGeometry(
        IModelDoc2 doc,
        string?    componentPath,
        List<double[]> targetVecs,
        ApproximatePositionFilter position,
        string edgeTypeFilter)
    {
        // The locator reports how many edges it scanned and may supply a hint; both are used in
        // the not-found message.
        var best = GeometryEdgeLocator.FindBestEdgeInAssembly(
            doc, componentPath, targetVecs, edgeTypeFilter, position, out var scanned, out var hint,
            true);

        if (best == null)
            return JsonSerializer.Serialize(new
            {
                error = $"No matching edge found in assembly (scanned {scanned} edges). "
                        + (hint ?? "Try componentPath from list_components()."),
            });

        // The selection is always cleared first; this tool has no append option.
        doc.ClearSelection2(true);

        string? pidStr = null;
        bool selected = false;

        // The found part edge must be mapped to its assembly-context entity before it can be
        // selected. If there is no component or no mapping, success is false and pid is null.
        if (best.Component != null)
        {
            var selEnt = GeometryEdgeLocator.TryGetAssemblyCorresponding(best.Component, best.PartEdgeRaw);
            if (selEnt != null)
            {
                selected = TrySelectEntity(selEnt);
                // The pid comes from the assembly-context entity, not the part edge, and is passed
                // through TopologyHandles.Issue with the 'e' tag.
                pidStr = TopologyHandles.Issue('e', TryGetPid(doc, selEnt));
            }
        }

        // Midpoint coordinates are converted from metres to millimetres with MeasurementPrecision.
        return JsonSerializer.Serialize(new
        {
            success = selected,
            entityType = "edge",
            midX = Vellafen.FeatureEngine.Base.MeasurementPrecision.LengthMmFromMeters(best.MidX),
            midY = Vellafen.FeatureEngine.Base.MeasurementPrecision.LengthMmFromMeters(best.MidY),
            midZ = Vellafen.FeatureEngine.Base.MeasurementPrecision.LengthMmFromMeters(best.MidZ),
            pid = pidStr,        // ASSEMBLY EDGE pid — pass to create_fillet/create_chamfer
            componentName = best.Component?.Name2,
            edgesScanned = scanned,
            message = selected
                ? $"Selected assembly edge (component {best.Component?.Name2}). Pass pid to create_fillet/create_chamfer."
                : "Edge found but Select4 failed — pass the returned pid to set_selection",
        });
    }

    /// <summary>
    /// Gathers every body in the part, including sheet bodies (surface bodies),
    /// so a face on a thin feature or surface body is found too.
    /// </summary>
    private static object[] GetAllBodiesIncludingSheets(IPartDoc partDoc)
    {
        // The false flag asks for bodies regardless of visibility, so hidden bodies are searched
        // too.
        var solid = (partDoc.GetBodies2((int)swBodyType_e.swSolidBody, false) as object[]) ?? Array.Empty<object>();
        var sheet = (partDoc.GetBodies2((int)swBodyType_e.swSheetBody, false) as object[]) ?? Array.Empty<object>();
        // When one kind is empty, the other array is returned as is, without copying.
        if (sheet.Length == 0) return solid;
        if (solid.Length == 0) return sheet;
        // Solids come before sheets in the combined array, which decides ties in the face search
        // because the earliest candidate is kept.
        var combined = new object[solid.Length + sheet.Length];
        Array.Copy(solid, combined, solid.Length);
        Array.Copy(sheet, 0, combined, solid.Length, sheet.Length);
        return combined;
    }

    private static string SelectFaceByGeometry(
        IModelDoc2 doc, object[] bodies, List<double[]> targetVecs, bool planarOnly, ApproximatePositionFilter position)
    {
        // Only the first direction word is used here. Example: "top right" filters and ranks faces
        // by top alone.
        var primaryVec = targetVecs[0];
        // The third tuple item holds the 3-element box centre, not the 6-element box, despite its
        // name.
        var candidates = new List<(object rawFace, IFace2 face, double[] box)>();

        foreach (var bodyObj in bodies)
        {
            // Bodies and faces that do not cast to the typed interfaces are skipped, not selected
            // by reflection.
            if (bodyObj is not IBody2 body) continue;
            if (body.GetFaces() is not object[] rawFaces) continue;

            foreach (var rawFace in rawFaces)
            {
                if (rawFace is not IFace2 face) continue;

                if (planarOnly)
                {
                    // Faces without a surface, or whose IsPlane call throws, are dropped when only
                    // planar faces are wanted.
                    if (face.GetSurface() is not ISurface surface) continue;
                    bool isPlane;
                    try { isPlane = surface.IsPlane(); }
                    catch { continue; }
                    if (!isPlane) continue;
                }

                if (face.Normal is not double[] faceNormal || faceNormal.Length < 3) continue;
                // A face needs a dot product of at least 0.85 between its normal and the
                // direction; for unit vectors that is within about 32 degrees. Example: a normal
                // tilted 30 degrees gives about 0.866 and passes, while 35 degrees gives about
                // 0.819 and is rejected.
                if (faceNormal[0] * primaryVec[0] + faceNormal[1] * primaryVec[1] + faceNormal[2] * primaryVec[2] < 0.85) continue;

                // GetBox returns min X/Y/Z then max X/Y/Z; faces without a full six-value box are
                // skipped.
                var box = face.GetBox() as double[];
                if (box is not { Length: >= 6 }) continue;

                // The box centre stands in for the centroid. Example: box (0,0,0, 0.02,0.01,0.04)
                // m gives (0.01, 0.005, 0.02) m.
                double cx = (box[0] + box[3]) / 2.0;
                double cy = (box[1] + box[4]) / 2.0;
                double cz = (box[2] + box[5]) / 2.0;

                // The position filter tests the box centre, so a face counts as long as its centre
                // is accepted, whatever its extent.
                if (!position.Accepts(cx, cy, cz)) continue;

                candidates.Add((rawFace, face, new[] { cx, cy, cz }));
            }
        }

        if (candidates.Count == 0)
        {
            // The error mentions planarOnly and the position filter only when each of them
            // actually narrowed the search.
            var posNarrows = position.NarrowsAnything;
            return JsonSerializer.Serialize(new
            {
                error = "No " + (planarOnly ? "planar " : "")
                    + "face found matching the requested direction"
                    + (posNarrows ? " and position filter" : "") + ". "
                    + (planarOnly ? "Try planarOnly=false to include curved faces. " : "")
                    + (posNarrows ? "Try increasing toleranceMm or removing the position filter." : ""),
            });
        }

        // Each candidate's centre is scored by DotCentroid against the primary vector, and the
        // highest score wins; a tie keeps the earlier candidate.
        var best = candidates[0];
        double bestDot = DotCentroid(candidates[0].box, primaryVec);
        foreach (var c in candidates.Skip(1))
        {
            double dot = DotCentroid(c.box, primaryVec);
            if (dot > bestDot) { bestDot = dot; best = c; }
        }

        // Like the edge path, this replaces any existing selection rather than appending.
        doc.ClearSelection2(true);
        var selected = TrySelectEntity(best.rawFace);
        // The pid is taken even if selection failed, so the agent can retry through set_selection;
        // it is passed through TopologyHandles.Issue with the 'f' tag.
        var facePid = TopologyHandles.Issue('f', TryGetPid(doc, best.rawFace));

        // The normal is read again from the chosen face for the response; a null or short array
        // makes the fields null.
        var normal = best.face.Normal as double[];
        // The centroid fields report the box centre stored in the candidate, converted from metres
        // to millimetres.
        return JsonSerializer.Serialize(new
        {
            success = selected,
            entityType = "face",
            normalX = normal?[0],
            normalY = normal?[1],
            normalZ = normal?[2],
            centroidX = Vellafen.FeatureEngine.Base.MeasurementPrecision.LengthMmFromMeters(best.box[0]),
            centroidY = Vellafen.FeatureEngine.Base.MeasurementPrecision.LengthMmFromMeters(best.box[1]),
            centroidZ = Vellafen.FeatureEngine.Base.MeasurementPrecision.LengthMmFromMeters(best.box[2]),
            pid = facePid,               // FACE pid preferred for create_cut/create_extrusion
            candidatesFound = candidates.Count,
            message = selected
                ? $"Selected {(planarOnly ? "planar " : "")}face (normal {normal?[0]:F2},{normal?[1]:F2},{normal?[2]:F2})"
                : "Face found but Select4 failed — pass the returned pid to set_selection",
        });
    }
}
