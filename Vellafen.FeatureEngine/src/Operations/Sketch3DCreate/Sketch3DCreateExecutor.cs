/*
 * Builds a 3D sketch in a Part document from a list of entity specs and reports whether the result
 * forms a closed path. It checks the document state and each entity's required fields, then opens
 * a 3D sketch and draws in two passes. Plain geometry is drawn at exact coordinates first, then
 * corners and chamfers are applied through the solver to the segments already drawn. Any drawing
 * failure closes the sketch and returns an error. After exiting, it resolves the new sketch's
 * name, runs contour validation, and either deletes the sketch when a required closed path is open
 * or reports success with contour details.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Operations.SketchCreate;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.Sketch3DCreate
{
    public sealed class Sketch3DCreateExecutor : FeatureOperatorBase<Sketch3DCreateSpec>
    {
        /// <summary>
        /// Fails with a part-required error for any non-Part document, and otherwise returns the
        /// no-active-sketch check result unchanged.
        /// </summary>
        protected override PreconditionResult CheckPreconditions(IModelDoc2 doc, Sketch3DCreateSpec spec)
        {
            if (!DocumentContext.IsPart(doc))
                return PreconditionResult.Fail(
                    FeatureEngineErrors.RequiresPart("create_3d_sketch"),
                    "Open or activate a Part document, then retry.");

            return DocumentContext.RequireNoActiveSketch(doc, "create_3d_sketch");
        }

        /// <summary>
        /// Returns the first rule an entity breaks, numbered from 1 (index 2 is reported as "Entity
        /// #3"), or null once every entity passes.
        /// </summary>
        protected override IOperationResult ValidateSpec(Sketch3DCreateSpec spec)
        {
            if (spec.Entities == null || spec.Entities.Count == 0)
                return OperationResult.ValidationFailed(
                    "create_3d_sketch requires at least one entity.");

            for (var i = 0; i < spec.Entities.Count; i++)
            {
                var entity = spec.Entities[i];

                if (entity.Kind == SketchEntityKind.Fillet && entity.FilletRadius <= 0)
                    return OperationResult.ValidationFailed(
                        $"Entity #{i + 1} (fillet) requires filletRadius > 0.");

                if (entity.Kind == SketchEntityKind.Chamfer)
                {
                    if (entity.ChamferDistance <= 0)
                        return OperationResult.ValidationFailed(
                            $"Entity #{i + 1} (chamfer) requires chamferDistance > 0.");
                    // A chamfer needs a first distance and then either an angle or a second
                    // distance; distance 2 with angle 0 and distance2 0 is rejected.
                    if (entity.ChamferAngleDeg <= 0 && entity.ChamferDistance2 <= 0)
                        return OperationResult.ValidationFailed(
                            $"Entity #{i + 1} (chamfer) requires chamferAngleDeg or chamferDistance2.");
                }

                if ((entity.Kind is SketchEntityKind.Ellipse or SketchEntityKind.EllipseArc
                    or SketchEntityKind.PartialEllipse or SketchEntityKind.CenterEllipse) && entity.Width <= 0)
                    return OperationResult.ValidationFailed(
                        $"Entity #{i + 1} ({entity.Kind}) requires width > 0.");

                if (entity.Kind == SketchEntityKind.Polygon)
                {
                    // Bounds are inclusive: 3 and 40 sides pass, 2 and 41 fail.
                    if (entity.NumSides < 3 || entity.NumSides > 40)
                        return OperationResult.ValidationFailed(
                            $"Entity #{i + 1} (polygon) numSides must be 3–40.");
                }

                if (entity.Kind == SketchEntityKind.Spline)
                {
                    if (entity.Points == null || entity.Points.Count < 2)
                        return OperationResult.ValidationFailed(
                            $"Entity #{i + 1} (spline) requires at least 2 points.");
                }

                if (entity.Kind == SketchEntityKind.PartialEllipse)
                {
                    // Angles closer than 0.01 degree count as equal, so 90 and 90.005 are
                    // rejected.
                    if (Math.Abs(entity.StartAngleDeg - entity.EndAngleDeg) < 0.01)
                        return OperationResult.ValidationFailed(
                            $"Entity #{i + 1} (partialEllipse) startAngleDeg and endAngleDeg must differ.");
                }

                if (entity.Kind == SketchEntityKind.EquationDrivenCurve)
                {
                    if (string.IsNullOrWhiteSpace(entity.YExpression)
                        && string.IsNullOrWhiteSpace(entity.XExpression))
                        return OperationResult.ValidationFailed(
                            $"Entity #{i + 1} (equationCurve) requires yExpression or parametric x/y expressions.");
                    // Range bounds are only checked for presence here, not parsed.
                    if (string.IsNullOrWhiteSpace(entity.RangeStart)
                        || string.IsNullOrWhiteSpace(entity.RangeEnd))
                        return OperationResult.ValidationFailed(
                            $"Entity #{i + 1} (equationCurve) requires rangeStart and rangeEnd strings.");
                }

                if (entity.Kind == SketchEntityKind.SketchText && string.IsNullOrWhiteSpace(entity.Text))
                    return OperationResult.ValidationFailed(
                        $"Entity #{i + 1} (sketchText) requires text.");
            }

            return null;
        }

        protected override IOperationResult ExecuteCore(IModelDoc2 doc, Sketch3DCreateSpec spec)
        {
            var sketchMgr = doc.SketchManager;
            if (sketchMgr == null)
                return OperationResult.Error("SketchManager is unavailable on the active document.");

            // Clear selection before opening the 3D sketch
            doc.ClearSelection2(true);

            // Open a 3D sketch
            try
            {
                // The same call toggles the 3D sketch, so it opens one here and closes it again
                // after drawing or on abort.
                sketchMgr.Insert3DSketch(true);
            }
            catch (Exception ex)
            {
                return OperationResult.Error($"Could not open a 3D sketch: {ex.Message}");
            }

            // A toggle that raised no exception but left no active sketch is reported as a
            // precondition failure, not an error.
            if (sketchMgr.ActiveSketch == null)
                return OperationResult.PreconditionFailed(
                    "Insert3DSketch did not open a 3D sketch.",
                    "Ensure no other sketch is active, then retry.");

            string sketchName = null;
            // The name is read while the sketch is still active; failures are ignored because
            // fallbacks run after the sketch closes.
            try
            {
                if (sketchMgr.ActiveSketch is IFeature ff)
                    sketchName = ff.Name;
            }
            catch { }

            // Created after the sketch opens, so its delta and added-feature check measure the
            // feature tree from this point on.
            var guard  = new FeatureCountGuard(doc);
            // Both passes and the final contour check use this preprocessed list, so entity
            // numbers in later messages refer to its positions.
            var entities = Sketch3DContourValidator.PreprocessEntities(spec.Entities);
            var drawn    = new List<CapturedSegment3D>();
            var drawnCount = 0;

            using (var capture = SketchDbCapture.AtExactCoordinates(
                SwApplicationContext.Current, sketchMgr))
            {
                for (var i = 0; i < entities.Count; i++)
                {
                    var entity = entities[i];
                    // Corners and chamfers change where existing segments meet, so this pass skips
                    // them and the second pass applies them once all segments exist.
                    if (entity.Kind is SketchEntityKind.Corner or SketchEntityKind.Chamfer)
                        continue;

                    try
                    {
                        // Draw may append several segments to drawn; when it does, the
                        // construction flag goes on each new one, otherwise on the single returned
                        // segment.
                        var segmentsBefore = drawn.Count;
                        var seg = Sketch3DGeometryDrawer.Draw(doc, sketchMgr, entity, drawn);
                        if (drawn.Count > segmentsBefore)
                        {
                            for (var s = segmentsBefore; s < drawn.Count; s++)
                                SketchConstructionGeometryHelper.Apply(
                                    drawn[s].Segment, entity.Kind, entity.ConstructionGeometry);
                        }
                        else
                        {
                            SketchConstructionGeometryHelper.Apply(
                                seg, entity.Kind, entity.ConstructionGeometry);
                        }
                        // Counts entities, not segments, so an entity that appends several
                        // segments adds one.
                        drawnCount++;
                    }
                    catch (Exception ex)
                    {
                        // Closes the open sketch before returning so the document is not left in
                        // sketch edit mode.
                        AbortSketch(doc, sketchMgr);
                        return OperationResult.Error(
                            $"Failed to draw entity #{i + 1} ({entity.Kind}): {ex.Message}");
                    }
                }
            }

            // Second pass: corners/chamfers after all lines exist (no snap — corners are not on line endpoints)
            using (var cornerCapture = SketchDbCapture.ThroughTheSolverWithoutSnapping(
                SwApplicationContext.Current, sketchMgr))
            {
                for (var i = 0; i < entities.Count; i++)
                {
                    var entity = entities[i];
                    // Handles only the corners and chamfers skipped in the first pass, in their
                    // list order.
                    if (entity.Kind is not (SketchEntityKind.Corner or SketchEntityKind.Chamfer))
                        continue;

                    try
                    {
                        // A false result means no pair of drawn segments met near the entity's
                        // vertex; the vertex is shown in millimetres with up to two decimals.
                        if (!Sketch3DGeometryDrawer.ApplyCornerModifier(
                            doc, sketchMgr, entity, drawn))
                        {
                            AbortSketch(doc, sketchMgr);
                            return OperationResult.PreconditionFailed(
                                $"Entity #{i + 1} ({entity.Kind}): could not find two segments meeting near " +
                                $"vertex ({UnitConvert.MetersToMm(entity.VertexX):0.##}, " +
                                $"{UnitConvert.MetersToMm(entity.VertexY):0.##}, " +
                                $"{UnitConvert.MetersToMm(entity.VertexZ):0.##}) mm.",
                                "Set vertexX/Y/Z to the corner where two segments meet, then retry.");
                        }

                        drawnCount++;
                    }
                    catch (Exception ex)
                    {
                        AbortSketch(doc, sketchMgr);
                        return OperationResult.Error(
                            $"Failed to apply entity #{i + 1} ({entity.Kind}): {ex.Message}");
                    }
                }
            }

            // Exit the sketch
            try
            {
                // Selection is cleared before the closing toggle, as it was before opening.
                doc.ClearSelection2(true);
                sketchMgr.Insert3DSketch(true); // toggle = close
            }
            catch (Exception ex)
            {
                return OperationResult.Error($"Failed to exit the 3D sketch: {ex.Message}");
            }

            // Fallback scans the feature tree for the last 3D sketch feature when the active
            // sketch gave no name.
            if (string.IsNullOrWhiteSpace(sketchName))
                sketchName = FindLast3DSketch(doc);

            // Without a new feature and without a name there is nothing to report or delete, so
            // this is returned as a silent failure.
            if (!guard.FeatureWasAdded && string.IsNullOrWhiteSpace(sketchName))
                return OperationResult.SilentFailure(
                    "The 3D sketch was opened but no 3D sketch feature appeared in the tree.");

            // Resolve sketchName if still empty
            if (string.IsNullOrWhiteSpace(sketchName))
                sketchName = guard.FindNewFeatureName() ?? string.Empty;

            // Closure is judged from the entity specs, not from the geometry the solver produced.
            var validation = Sketch3DContourValidator.Validate(entities);

            if (spec.RequireClosed && !validation.Closed)
            {
                // The sketch is removed by name; with an empty name the selection fails and the
                // note tells the user to delete it manually.
                var partialRemoved = TryDeleteSketch(doc, sketchName);
                var deleteNote = partialRemoved
                    ? "The partial 3D sketch was removed — fix coordinates and retry."
                    : "Could not auto-remove the partial sketch; delete it manually before retrying.";

                return new OperationResult
                {
                    Success = false,
                    ErrorType = "PRECONDITION_FAILED",
                    UserFacingMessage =
                        $"3D sketch path is not closed. {validation.Summary} {deleteNote}",
                    Resolution =
                        "Adjust endpoint coordinates so the chain closes, or pass requireClosed=false.",
                    Errors = new[] { validation.Summary },
                    Details = BuildContourDetails(validation, drawnCount, partialRemoved)
                };
            }

            var closedNote = validation.Closed
                ? "Path is closed."
                : "Path is OPEN (requireClosed=false).";

            // Only the success path records the sketch; the removed open sketch is never recorded.
            ToolBatchScope.RecordCreatedSketch(sketchName);

            var result = new OperationResult
            {
                Success          = true,
                FeatureName      = sketchName,
                FeatureCountDelta = guard.Delta,
                UserFacingMessage = $"3D sketch **{sketchName}** created with {drawnCount} " +
                                    $"{(drawnCount == 1 ? "entity" : "entities")}. {closedNote} " +
                                    "Coordinates are global model space (metres internally)."
            };
            // No partial sketch was removed on success, so the removal flag stays out of the
            // details.
            result.Details = BuildContourDetails(validation, drawnCount, partialRemoved: false);

            return result;
        }

        /// <summary>
        /// Builds the details map shared by the open-path failure and the success result; gaps are
        /// listed only when the validator found any.
        /// </summary>
        private static Dictionary<string, object> BuildContourDetails(
            Sketch3DContourValidationResult validation,
            int drawnEntities,
            bool partialRemoved)
        {
            var details = new Dictionary<string, object>
            {
                ["is3DSketch"] = true,
                ["closed"] = validation.Closed,
                ["drawnEntities"] = drawnEntities,
                ["pathEntities"] = validation.PathEntityCount,
                ["closedShapes"] = validation.ClosedShapeCount
            };

            // The key is present only when removal succeeded, never set to false.
            if (partialRemoved)
                details["partialSketchRemoved"] = true;

            if (validation.Gaps.Count > 0)
            {
                details["gaps"] = validation.Gaps.Select(g => new Dictionary<string, object>
                {
                    ["kind"] = g.Kind,
                    ["atXmm"] = g.AtXmm,
                    ["atYmm"] = g.AtYmm,
                    ["atZmm"] = g.AtZmm,
                    ["distanceMm"] = g.DistanceMm,
                    ["afterEntity"] = g.AfterEntityIndex + 1
                }).ToList();
            }

            return details;
        }

        // ── Helpers ────────────────────────────────────────────────────────────

        private static void AbortSketch(IModelDoc2 doc, ISketchManager sketchMgr)
        {
            // Errors are swallowed because this runs on paths already returning an error.
            try
            {
                doc.ClearSelection2(true);
                sketchMgr.Insert3DSketch(true);
            }
            catch { }
        }

        private static bool TryDeleteSketch(IModelDoc2 doc, string sketchName)
        {
            try
            {
                doc.ClearSelection2(true);
                // Selects the sketch feature by name and deletes it with its children; any
                // failure, including an exception, yields false.
                var selOk = doc.Extension.SelectByID2(sketchName, "SKETCH", 0, 0, 0, false, 0, null, 0);
                return selOk && doc.Extension.DeleteSelection2((int)swDeleteSelectionOptions_e.swDelete_Children);
            }
            catch { return false; }
        }

        private static string FindLast3DSketch(IModelDoc2 doc)
        {
            try
            {
                // Walks the whole feature tree in order, so the name kept is the last matching
                // feature, compared case-insensitively against both type names.
                var feat = doc.FirstFeature() as IFeature;
                string last = null;
                while (feat != null)
                {
                    var tn = feat.GetTypeName2() ?? "";
                    if (tn.Equals("3DSketch", StringComparison.OrdinalIgnoreCase)
                        || tn.Equals("3DProfileFeature", StringComparison.OrdinalIgnoreCase))
                        last = feat.Name;
                    feat = feat.GetNextFeature() as IFeature;
                }
                return last;
            }
            catch { return null; }
        }
    }
}
