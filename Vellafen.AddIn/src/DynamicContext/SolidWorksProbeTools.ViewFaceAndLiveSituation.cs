using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using XCadSolidWorks = Xarial.XCad.SolidWorks;
using Vellafen.AddIn.Utils;
using Logger = Vellafen.AddIn.Utils.Logger;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Operations.BoltCircle;
using Vellafen.AddIn.Core.SolidWorksAutomation;

namespace Vellafen.AddIn.Core.DynamicContext
{
    /// <summary>
    /// Probe tools that only read information from the active SolidWorks part or
    /// assembly. They change nothing, and they are the agent's eyes.
    /// </summary>
    public sealed partial class SolidWorksProbeTools : IAgentToolExecutor
    {
        #region View and face geometry

        /// <summary>
        /// Turns the active view to a standard orientation and reports whether the view
        /// actually moved. An unknown orientation word is rejected before the view is touched.
        /// </summary>
        private string HandleSetViewOrientation(SolidWorks.Interop.sldworks.IModelDoc2 doc, IReadOnlyDictionary<string, object> input)
        {
            try
            {
                var asked = GetString(input, "orientation")?.Trim();

                // Validate before anything touches the view, so a mistyped vocabulary word
                // rejects even on a document with no view.
                if (!StandardViewOrientation.TryResolve(asked, out var spec))
                {
                    // An unknown word returns here, before the view transform is read or Apply
                    // runs, so a rejected request never changes the view.
                    return RejectUnknownOrientation(asked);
                }

                // The view's rotation before the change, so the result can say whether it
                // actually moved. Comparing the transform needs no new decision about what
                // "looking" means — it is the orientation, whatever rotation produced it.
                var before = TryReadViewTransform(doc);

                // Change the one thing this tool exists to set. Nothing else in the document
                // is touched — no feature, no selection, no dimension.
                StandardViewOrientation.Apply(doc, spec, zoomToFit: true);

                // Verify intent: a view that did not move means the chosen plane did not take,
                // and the agent must be TOLD that rather than believe it looked.
                var after = TryReadViewTransform(doc);
                // An unreadable transform on either side counts as moved. The message then claims
                // a change instead of falsely saying nothing happened when the comparison could
                // not be made.
                var moved = before == null || after == null
                    || !before.AsSpan().SequenceEqual(after.AsSpan());

                return JsonSerializer.Serialize(new
                {
                    success = true,
                    orientation = spec.Canonical,
                    changed = moved,
                    message = moved
                        ? $"View set to {spec.Canonical}."
                        : $"View was already {spec.Canonical}; nothing moved.",
                });
            }
            catch (Exception ex)
            {
                return Vellafen.FeatureEngine.Contracts.OperationResult.Error(ex.Message).ToJson();
            }
        }

        /// <summary>
        /// The document's CURRENT 4×4 view rotation (the <c>ArrayData</c> the comparison is made
        /// of), or null when it cannot be read — a document with no view has none, and that is
        /// not an error here: the change has still been made. Read once before and once after so
        /// the result can say whether the request actually moved the model.
        /// </summary>
        private static double[] TryReadViewTransform(SolidWorks.Interop.sldworks.IModelDoc2 doc)
        {
            try
            {
                // Any document without an active model view, or with a transform that is not a
                // double array, comes back as null instead of throwing.
                return (doc.ActiveView as SolidWorks.Interop.sldworks.IModelView)
                    ?.Transform?.ArrayData as double[];
            }
            catch
            {
                return null;
            }
        }

        // The component the selection at this index was picked from, or null for an
        // object that was not picked inside a component. The geometry tool reads this
        // one index, so the component a face's numbers are measured in and the
        // component whose transform they are expressed through can never be two
        // different objects.
        private static IComponent2 TrySelectedComponent(ISelectionMgr selMgr, int selectionIndex)
        {
            // The -1 mark matches the one used in GetSelectedObject6 below, so the component and
            // the object are read from the same slot.
            try { return selMgr.GetSelectedObjectsComponent4(selectionIndex, -1) as IComponent2; }
            catch { return null; }
        }

        private static double[] TransformBoxMeters(double[] xf, double[] boxMeters)
        {
            // A missing or short box goes back unchanged; the caller checks the length again
            // before reading six values.
            if (boxMeters == null || boxMeters.Length < 6) { return boxMeters; }
            // No transform means the face is measured in the document's own frame, so the box is
            // already in the frame being reported.
            if (xf == null) { return boxMeters; }
            // When the transform helper yields null, the component-local box is kept rather than
            // lost.
            return ComponentTransform.BoxMetersFromMeters(xf, boxMeters) ?? boxMeters;
        }

        /// <summary>
        /// Extracts geometry from the currently selected face: surface type,
        /// bounding box, and ranges in mm. Fail-fast if nothing is selected.
        /// </summary>
        private string HandleGetFaceGeometry(SolidWorks.Interop.sldworks.IModelDoc2 doc, IReadOnlyDictionary<string, object> input)
        {
            try
            {
                var selMgr = doc.SelectionManager as SolidWorks.Interop.sldworks.ISelectionMgr;
                if (selMgr == null)
                {
                    return JsonSerializer.Serialize(new { error = "No selection manager" });
                }

                // Resolving a face by pid or selector changes the selection. Disposing the capture
                // when the method returns restores the user's selection if it changed.
                using var capturedSelection = SelectionPreserver.Capture(doc, SelectionRestorePolicy.IfChanged);
                var facePid = GetString(input, "facePid");
                var faceSelectorText = GetString(input, "faceSelector");
                var selectionIndex = GetPositiveInt(input, "selectionIndex", 1);
                if (!string.IsNullOrWhiteSpace(facePid) || !string.IsNullOrWhiteSpace(faceSelectorText))
                {
                    if (!AutoFaceResolver.TryResolveFace(doc, facePid, faceSelectorText, out var chosen, out var reason)
                        || chosen is not SolidWorks.Interop.sldworks.IEntity entity)
                    {
                        return JsonSerializer.Serialize(new
                        {
                            error = $"Could not resolve that face: {reason}",
                            hint = "facePid comes from locate_face, get_body_topology or get_selection; faceSelector takes the same vocabulary the mutating tools accept."
                        });
                    }

                    // The resolved face becomes the only selection, so index 1 refers to it no
                    // matter which index was asked for.
                    doc.ClearSelection2(true);
                    entity.Select4(false, null);
                    // Index 1 replaces any selectionIndex the caller passed, because after the
                    // line above there is only one slot.
                    selectionIndex = 1;
                }

                var selectedObj = selMgr.GetSelectedObject6(selectionIndex, -1);
                if (selectedObj == null)
                {
                    // Empty slots are common; the agent should call get_selection first to
                    // learn how many slots are actually populated and to verify which type
                    // of entity is selected.
                    return JsonSerializer.Serialize(new
                    {
                        error = $"No selected object at index {selectionIndex}",
                        hint = "Call get_selection first to verify something is selected, then call get_face_geometry."
                    });
                }

                SolidWorks.Interop.sldworks.IFace2 face = null;

                // Try as IFace2 directly
                if (selectedObj is SolidWorks.Interop.sldworks.IFace2 directFace)
                {
                    face = directFace;
                }
                // Try via IEdge.GetTwoAdjacentFaces2
                else if (selectedObj is SolidWorks.Interop.sldworks.IEdge edge)
                {
                    // For an edge, the first adjacent face stands in for it. Which of the two
                    // faces comes first is up to the API.
                    var faces = edge.GetTwoAdjacentFaces2() as object[];
                    face = (faces != null && faces.Length > 0) ? faces[0] as SolidWorks.Interop.sldworks.IFace2 : null;
                }
                // Some methods return IFeature instead of IFace2
                else if (selectedObj is SolidWorks.Interop.sldworks.IFeature feature)
                {
                    return JsonSerializer.Serialize(new
                    {
                        error = "Selected object is a feature, not a face. Select a cylindrical face on the body surface.",
                        selectedFeatureName = feature.Name,
                        hint = "In SolidWorks, click directly on the curved surface of the cylinder body (not the feature in the tree) before running the macro."
                    });
                }

                if (face == null)
                {
                    return JsonSerializer.Serialize(new { error = "Could not resolve selection to a face. Select a face on the body." });
                }

                var surface = face.GetSurface() as SolidWorks.Interop.sldworks.ISurface;
                if (surface == null)
                {
                    return JsonSerializer.Serialize(new { error = "Could not get surface from face." });
                }

                int surfType = -1;
                try
                {
                    // The codes 4001 to 4005 used below and in the fallback are the ones this
                    // method tests for plane, cylinder, cone, sphere and torus. Any other Identity
                    // value still reaches the result, but gets no type-specific block.
                    surfType = surface.Identity();
                }
                catch
                {
                    // Identity() late-bound dispatch sometimes fails; fall back to boolean methods
                    try { if (surface.IsPlane()) surfType = 4001; } catch { }
                    // Each check after the first runs only while no type has matched yet, so the
                    // first test that succeeds sets the type.
                    try { if (surfType < 0 && surface.IsCylinder()) surfType = 4002; } catch { }
                    try { if (surfType < 0 && surface.IsCone()) surfType = 4003; } catch { }
                    try { if (surfType < 0 && surface.IsSphere()) surfType = 4004; } catch { }
                    try { if (surfType < 0 && surface.IsTorus()) surfType = 4005; } catch { }
                }

                var surfaceTypeName = SurfaceTypeNames.Describe(surfType);

                // Everything below is measured in the face's own part or component; the
                // transform carries it into assembly space, where a component is placed for
                // assembly-space editing.
                var component = TrySelectedComponent(selMgr, selectionIndex);
                // Read from the same selection index as the face, so the face and its transform
                // cannot come from two different components.
                var faceTransform = component == null ? null : ComponentTransform.TryGetTransformArray(component);
                // A face inside a component with an unreadable transform fails the whole call. A
                // face with no component goes on in document space.
                if (component != null && faceTransform == null)
                {
                    // An unreadable transform is reported as such — every coordinate this
                    // tool gives back would be built from it.
                    return JsonSerializer.Serialize(new
                    {
                        error = $"The placement transform of component '{SafeComponentName(component)}' could not be read, so this face's coordinates cannot be expressed in assembly space. Reporting component-local numbers as if they were assembly-space would misplace anything built from them.",
                        hint = "Open the component part and read the face there, or resolve the face through get_body_topology, which reports assembly-space coordinates per component."
                    });
                }

                var result = new Dictionary<string, object>
                {
                    ["surfaceType"] = surfType,
                    ["surfaceTypeName"] = surfaceTypeName,
                    ["holeWizardSupported"] = surfType == 4001 || surfType == 4002,
                    // Which frame the numbers below are in, and which to build from. A part has
                    // exactly one frame and omitting it would be a plausible wrong answer.
                    ["frame"] = faceTransform == null
                        ? MeasurementFrame.ForDocument(doc)
                        : MeasurementFrame.ForComponent(SafeComponentName(component))
                };

                // The box is put into assembly space before the min and max are taken apart, so
                // the centre and spans below are in that frame too.
                var box = TransformBoxMeters(faceTransform, face.GetBox() as double[]);
                if (box != null && box.Length >= 6)
                {
                    var minX = box[0]; var minY = box[1]; var minZ = box[2];
                    var maxX = box[3]; var maxY = box[4]; var maxZ = box[5];

                    var bbox = new Dictionary<string, object>
                    {
                        ["minXMeters"] = minX,
                        ["minYMeters"] = minY,
                        ["minZMeters"] = minZ,
                        ["maxXMeters"] = maxX,
                        ["maxYMeters"] = maxY,
                        ["maxZMeters"] = maxZ,
                        ["minXMm"] = MeasurementPrecision.LengthMmFromMeters(minX),
                        ["minYMm"] = MeasurementPrecision.LengthMmFromMeters(minY),
                        ["minZMm"] = MeasurementPrecision.LengthMmFromMeters(minZ),
                        ["maxXMm"] = MeasurementPrecision.LengthMmFromMeters(maxX),
                        ["maxYMm"] = MeasurementPrecision.LengthMmFromMeters(maxY),
                        ["maxZMm"] = MeasurementPrecision.LengthMmFromMeters(maxZ)
                    };

                    if (ComponentTransform.RotatesGeometry(faceTransform))
                    {
                        // A bound on the outline, not the outline: the box does not turn with the
                        // part, so building from a rotated face's numbers would cut its corners off.
                        bbox["boxIsUpperBound"] = true;
                    }

                    result["boundingBox"] = bbox;
                    // The centre of the box, not of the face. For example, a box from (0,0,0) to
                    // (0.02,0.04,0) m has its centre at (0.01,0.02,0) m, wherever the face's
                    // material actually lies.
                    result["faceCenterMeters"] = new[]
                    {
                        (minX + maxX) / 2.0,
                        (minY + maxY) / 2.0,
                        (minZ + maxZ) / 2.0
                    };
                    result["faceCenterMm"] = MeasurementPrecision.LengthMmFromMeters((minX + maxX) / 2.0, (minY + maxY) / 2.0, (minZ + maxZ) / 2.0);

                    // Span across the two largest dimensions, so a cross pattern
                    // sized to the top face is discovered, not assumed.
                    var spanX = Math.Abs(box[3] - box[0]);
                    var spanY = Math.Abs(box[4] - box[1]);
                    var spanZ = Math.Abs(box[5] - box[2]);
                    var suggestedPcdMeters = BoltCircleExecutor.ComputeDefaultPcdFromBox(spanX, spanY, spanZ);
                    result["suggestedBoltCirclePcdMm"] = MeasurementPrecision.LengthMmFromMeters(suggestedPcdMeters);
                    result["boltCircleNote"] = "AABB may exceed the actual face outline on irregular faces. For vague bolt-circle prompts, omit pcdRadiusMm on create_bolt_circle — the executor auto-computes a safe PCD.";
                }

                if (surfType == 4002)
                {
                    // Cylindrical face — ISurface.CylinderParams is read through
                    // SafeInvokeObject. Returns double[] with the axis point,
                    // the axis direction and the radius.
                    var cylinderParamsArr = ComInteropHelpers.SafeInvokeObject(surface, "CylinderParams") as double[];
                    // When the parameters cannot be read, the cylinder block is left out and a
                    // warning is added in its place; the bounding box above is still reported.
                    if (CylinderGeometry.FromParams(cylinderParamsArr, out var axis, out var point, out var radius))
                    {
                        // To assembly space before reporting. Points move with the
                        // transform, the unit direction turns with its rotation.
                        var axisAsm = ComponentTransform.TransformDirection(faceTransform, axis);
                        var pointAsm = ComponentTransform.TransformPointMeters(faceTransform, point);
                        // Unit vector (direction cosines are dimensionless) and raw SI point
                        // both carry millimetre-rounded values beside them, so the coordinates
                        // the agent builds hole positions from are exactly these numbers.
                        result["cylinder"] = new Dictionary<string, object>
                        {
                            ["axisX"] = MeasurementPrecision.Direction(axisAsm.X),
                            ["axisY"] = MeasurementPrecision.Direction(axisAsm.Y),
                            ["axisZ"] = MeasurementPrecision.Direction(axisAsm.Z),
                            ["pointOnAxisXMeters"] = pointAsm.X,
                            ["pointOnAxisYMeters"] = pointAsm.Y,
                            ["pointOnAxisZMeters"] = pointAsm.Z,
                            ["pointOnAxisXMm"] = MeasurementPrecision.LengthMmFromMeters(pointAsm.X),
                            ["pointOnAxisYMm"] = MeasurementPrecision.LengthMmFromMeters(pointAsm.Y),
                            ["pointOnAxisZMm"] = MeasurementPrecision.LengthMmFromMeters(pointAsm.Z),
                            ["radiusMeters"] = radius,
                            ["radiusMm"] = MeasurementPrecision.LengthMmFromMeters(radius)
                        };
                        result["tip"] = "Use axisX/Y/Z as the revolve centerline direction (unit vector, dimensionless). Place the centerline through pointOnAxis*Mm — feed those millimetre coordinates to mm-input tools; the *Meters variants are raw SI. radiusMm is the cylinder radius in millimetres. For a revolve-cut sketch, use a plane that contains the axis vector and draw the profile offset from the axis by radiusMm.";
                    }
                    else
                    {
                        result["warning"] = "CylinderParams returned no data; falling back to bounding box estimate.";
                    }
                }
                else if (surfType == 4001)
                {
                    var planeArr = ComInteropHelpers.SafeInvokeObject(surface, "PlaneParams") as double[];
                    var normal = ComInteropHelpers.SafeInvokeObject(face, "Normal") as double[];
                    // PlaneParams needs at least six values, because the root point is read from
                    // indices 3 to 5; the normal comes from the face, not from PlaneParams.
                    if (planeArr != null && planeArr.Length >= 6 && normal != null && normal.Length >= 3)
                    {
                        // The X,Y,Z components are a unit vector — dimensionless, not a
                        // length. It is the ORIENTATION of the plane an edit is built from;
                        // the point beside it is the surface plane's root point (the last
                        // three numbers of PlaneParams).
                        var normalAsm = ComponentTransform.TransformDirection(faceTransform, new Vec3(normal[0], normal[1], normal[2]));
                        var originAsm = ComponentTransform.TransformPointMeters(faceTransform, new Vec3(planeArr[3], planeArr[4], planeArr[5]));
                        result["plane"] = new Dictionary<string, object>
                        {
                            ["normalX"] = MeasurementPrecision.Direction(normalAsm.X),
                            ["normalY"] = MeasurementPrecision.Direction(normalAsm.Y),
                            ["normalZ"] = MeasurementPrecision.Direction(normalAsm.Z),
                            ["pointXMeters"] = originAsm.X,
                            ["pointYMeters"] = originAsm.Y,
                            ["pointZMeters"] = originAsm.Z,
                            ["pointXMm"] = MeasurementPrecision.LengthMmFromMeters(originAsm.X),
                            ["pointYMm"] = MeasurementPrecision.LengthMmFromMeters(originAsm.Y),
                            ["pointZMm"] = MeasurementPrecision.LengthMmFromMeters(originAsm.Z),
                            ["holeDrillNote"] = "Face normal direction does NOT affect hole creation. Holes and cuts always drill into the solid from the selected face — do NOT refuse to drill on 'bottom', 'downward', or 'outward-facing' faces."
                        };
                    }
                }
                else if (surfType == 4003)
                {
                    var coneParamsArr = ComInteropHelpers.SafeInvokeObject(surface, "ConeParams2") as double[];
                    // If the cone parameters cannot be read, no cone block and no warning are
                    // added. This differs from the cylinder case.
                    if (ConeGeometry.FromParams(coneParamsArr, out var coneAxis, out var conePoint, out var coneRadius, out var coneHalfAngle))
                    {
                        var axisAsm = ComponentTransform.TransformDirection(faceTransform, coneAxis);
                        var pointAsm = ComponentTransform.TransformPointMeters(faceTransform, conePoint);
                        result["cone"] = new Dictionary<string, object>
                        {
                            ["axisX"] = MeasurementPrecision.Direction(axisAsm.X),
                            ["axisY"] = MeasurementPrecision.Direction(axisAsm.Y),
                            ["axisZ"] = MeasurementPrecision.Direction(axisAsm.Z),
                            ["pointOnAxisXMeters"] = pointAsm.X,
                            ["pointOnAxisYMeters"] = pointAsm.Y,
                            ["pointOnAxisZMeters"] = pointAsm.Z,
                            ["pointOnAxisXMm"] = MeasurementPrecision.LengthMmFromMeters(pointAsm.X),
                            ["pointOnAxisYMm"] = MeasurementPrecision.LengthMmFromMeters(pointAsm.Y),
                            ["pointOnAxisZMm"] = MeasurementPrecision.LengthMmFromMeters(pointAsm.Z),
                            ["radiusMeters"] = coneRadius,
                            ["radiusMm"] = MeasurementPrecision.LengthMmFromMeters(coneRadius),
                            ["halfAngleRadians"] = coneHalfAngle,
                            ["halfAngleDegrees"] = MeasurementPrecision.AngleDegFromRadians(coneHalfAngle)
                        };
                        result["tip"] = "axisX/Y/Z is the cone centreline (unit vector, dimensionless). It passes through pointOnAxis*Mm, where the cone radius is radiusMm. halfAngleDegrees is the half-angle from the axis to the surface — a countersink's included angle is TWICE it.";
                    }
                }

                Logger.Info($"[Probe] get_face_geometry: surfType={surfType}, result keys=[{string.Join(",", result.Keys)}]");

                return JsonSerializer.Serialize(result);
            }
            catch (Exception ex)
            {
                Logger.Error($"[Probe] get_face_geometry failed: {ex.Message}", ex);
                // A failure anywhere above ends up as a plain error object. The selection is still
                // restored when the using scope ends.
                return JsonSerializer.Serialize(new { error = ex.Message });
            }
        }
        #endregion

        #region Sketch Introspection

        /// <summary>
        /// Returns geometric state of a single sketch: segments with type +
        /// coordinates + infinity/unbounded flag + construction flag, and the
        /// list of solved relations with their entity references. Needed to
        /// distinguish "sketch has 4 lines forming a closed rectangle" from
        /// "sketch has 4 infinite construction lines" (both report
        /// GetSketchContourCount=1, neither works for extrusion).
        /// </summary>
        private string HandleGetSketchIntrospection(SolidWorks.Interop.sldworks.IModelDoc2 doc, IReadOnlyDictionary<string, object> input)
        {
            var sketchName = GetString(input, "sketchName");
            var sketchPid = GetString(input, "sketchPid");
            if (string.IsNullOrWhiteSpace(sketchName) && string.IsNullOrWhiteSpace(sketchPid))
            {
                return JsonSerializer.Serialize(new { error = "Provide sketchName or sketchPid" });
            }

            // A component is a second window onto its part (and onto anything that sketch
            // contains), so an explicit component is honoured the way the other read tools
            // honour one rather than being ignored.
            if ((!string.IsNullOrWhiteSpace(GetString(input, "componentName")) || !string.IsNullOrWhiteSpace(GetString(input, "componentPid"))) && doc is SolidWorks.Interop.sldworks.IAssemblyDoc)
            {
                var scope = _componentScope.Resolve(doc, input);
                if (scope.ErrorJson != null)
                {
                    return scope.ErrorJson;
                }

                // A scope that resolved is always released, even if reading the sketch throws.
                try
                {
                    return BuildSketchIntrospectionJson(scope.Document, sketchName, sketchPid, input);
                }
                finally
                {
                    _componentScope.Release(scope);
                }
            }

            return BuildSketchIntrospectionJson(doc, sketchName, sketchPid, input);
        }

        private static string BuildSketchIntrospectionJson(
            SolidWorks.Interop.sldworks.IModelDoc2 doc,
            string sketchName,
            string sketchPid,
            IReadOnlyDictionary<string, object> input)
        {
            // Resolution, segment/constraint read-back and measured zone centroid live
            // in SketchIntrospectionProbe.
            return SketchIntrospectionProbe.BuildJson(doc, sketchName, sketchPid, input);
        }
        #endregion

        /// <summary>
        /// Reads the live working state once a turn, at the moment the request is delivered,
        /// so the agent can pick one tool instead of orienting through several.
        ///
        /// Every failure mode is normalized into the same three-way shape clients of this type
        /// must handle — NoDocument, Captured, or
        /// Uncaptured — so the feature's one rule does not have to be re-derived at each caller.
        /// </summary>
        /// <param name="docRevision">
        ///   The active document's settled change revision, for the map to memoize against; -1
        ///   when it cannot be read (an unsaved new part, an open assembly), which is the same as
        ///   taking no revision.
        /// </param>
        public Dictionary<string, object> CaptureLiveSituation(long docRevision = -1)
        {
            LiveSituationCapture capture;
            try
            {
                // The UI-thread marshall is bounded: on a user-input cycle the dispatch does not
                // interleave calls, so an unbounded invoke would hold the request below until
                // the read returned, and the read cannot return until that cycle does. A late
                // answer is discarded, not awaited.
                if (!TryInvokeBounded(_uiInvokeTarget, CaptureLiveSituationOnUi, LiveSituationMarshalTimeoutMs, out var marshalled))
                {
                    return UncapturedSituation($"the SolidWorks UI thread did not run the capture within {LiveSituationMarshalTimeoutMs} ms " +
                                               "(rebuild or modal dialog in progress)");
                }
                // New-state outcomes (a closed Part, an open Assembly) resolve HERE, before the
                // memo logic sees anything: neither has a settled
                // state to memoize against, and a closed Part must not be answered from the map
                // remembered while that Part was open.
                var resolved = Interpret(marshalled);
                if (resolved != null)
                {
                    return resolved;
                }
                // A true marshal result with a null value, from a work throw, ends up here and is
                // reported as a failed COM read.
                capture = marshalled as LiveSituationCapture;
                if (capture == null)
                {
                    return UncapturedSituation("the capture returned nothing (a COM read on the SolidWorks UI thread failed)");
                }
                // A reused map skips the second marshal completely. The rest of the situation was
                // still read live this turn.
                if (TryReuseModelDigest(capture.Situation, docRevision))
                {
                    return capture.Situation;
                }
                AttachModelDigest(_uiInvokeTarget, capture.Situation,
                    () => TryBuildModelDigestOnUi(docRevision, capture.Features, capture.FeatureTotal));
                // Remembered only when a map was actually attached; a timed-out digest leaves the
                // earlier memo as it is.
                RememberModelDigest(capture.Situation, docRevision);
                return capture.Situation;
            }
            catch (Exception ex)
            {
                Logger.Warn("[Situation] CaptureLiveSituation failed: " + ex.Message);
                return UncapturedSituation("the capture threw (" + ex.Message + ")");
            }
        }

        /// <summary>
        /// The block's reader half, shared with <c>TurnContextBuilder.FromMarshaled</c> so a
        /// normalized new-state outcome is recognised by its one producer and rides the cheap
        /// path instead of being dragged back through <see cref="UncapturedSituation"/>.
        /// </summary>
        internal static Dictionary<string, object> Interpret(object marshalled)
        {
            if (marshalled is Dictionary<string, object> block
                && block.TryGetValue(HasActiveDocumentKey, out var noDoc)
                && noDoc is bool hasActive && !hasActive)
            {
                return NoDocumentSituation();
            }
            return null;
        }

        /// <summary>
        /// The block a turn carries when no part is open (the three-way shape's
        /// NoDocument). <c>captured: true</c> means "the read ran" — consulting it cannot stall
        /// the turn. The selection says there is nothing selected BECAUSE there is nothing to
        /// select; it must not share a source with "the capture was abandoned".
        /// </summary>
        internal static Dictionary<string, object> NoDocumentSituation() => new()
        {
            ["captured"] = true,
            [HasActiveDocumentKey] = false,
            ["selection"] = new Dictionary<string, object>
            {
                ["source"] = "no document",
                ["note"] = "SolidWorks has no document open. This is a read of the live session, not a failed read: " +
                           "there is nothing selected because there is nothing to select. Start the work by creating " +
                           "the document the request needs — create_new_document(type='Part') for a single part, " +
                           "create_new_document(type='Assembly') for anything made of several parts — or open_document for a file the user named.",
            },
        };

        /// <summary>
        /// The block a turn carries when the UI-thread capture was abandoned. Explicit rather
        /// than absent: absence reads as "cannot consult".
        /// </summary>
        internal static Dictionary<string, object> UncapturedSituation(string reason) => new()
        {
            ["captured"] = false,
            ["reason"] = reason,
            ["selection"] = new Dictionary<string, object>
            {
                ["source"] = "uncaptured",
                ["note"] = "The live situation block is ABSENT this turn, which is not the same as an empty selection — " +
                           "nothing was read, so what the user has selected is UNKNOWN. Call get_selection now: the rule " +
                           "that forbids it applies only while this block carries the selection. Never substitute a " +
                           "default face or the model origin for a request that pointed at a pick.",
            },
        };

        /// <summary>
        /// The map's memo key, from what it would digest:
        /// the document's path, its name, and the settled revision. Null when nothing settled
        /// (no revision, or no path and no name — memoizing those would hand one unsaved part's
        /// map to the next), so such a turn takes a fresh digest every time rather than a stale one.
        /// </summary>
        internal static string ModelDigestMemoKey(object situationObject, long docRevision)
        {
            // A revision of -1 never gives a key, so unsaved or unreadable documents are digested
            // again on every turn.
            if (docRevision == -1 || situationObject is not Dictionary<string, object> block
                || !block.TryGetValue("activeDocument", out var doc) || doc is not Dictionary<string, object> active)
            {
                return null;
            }
            // ActiveDocument marshals as a Dictionary, not a JSON string.
            string path = active.TryGetValue("path", out var p) ? p as string : null;
            string name = active.TryGetValue(NewDocumentNameKey, out var n)
                ? n as string
                : null;
            // Either a path or a name is enough for a key. Two unsaved parts with the same name
            // and revision would share one key.
            if (string.IsNullOrEmpty(path) && string.IsNullOrEmpty(name))
            {
                return null;
            }
            // The invariant culture keeps the revision's text stable whatever the thread culture
            // is, so keys built from the same state always match.
            return path + "|" + name + "|" + docRevision.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Places the remembered map into this turn's situation when the settled state it was
        /// digested from still holds — no UI-thread
        /// marshall, no COM reads — and reports whether it did.
        /// </summary>
        private bool TryReuseModelDigest(object situationObject, long docRevision)
        {
            var key = ModelDigestMemoKey(situationObject, docRevision);
            // Ordinal comparison: a key counts as the same only if it matches character for
            // character.
            if (key == null || _modelDigest == null || !string.Equals(_modelDigestKey, key, StringComparison.Ordinal) || situationObject is not Dictionary<string, object> block)
            {
                return false;
            }
            // The same dictionary instance is put into every turn that reuses it, so anything that
            // changes the block changes the memo as well.
            block[SituationModelKey] = _modelDigest;
            Logger.Info($"[Situation] model digest reused at docRevision={docRevision} — the feature map, custom " +
                        "properties and mass properties were not re-read.");
            return true;
        }

        /// <summary>
        /// Remembers a freshly attached map under the key it was digested from, so the next
        /// turn against the same settled document reuses it. No-op when there is no map:
        /// nothing was digested, and the next turn will try again.
        /// </summary>
        private void RememberModelDigest(object situationObject, long docRevision)
        {
            var key = ModelDigestMemoKey(situationObject, docRevision);
            if (key == null
                || situationObject is not Dictionary<string, object> block
                || block.GetValueOrDefault(SituationModelKey) is not Dictionary<string, object> map)
            {
                return;
            }
            _modelDigestKey = key;
            _modelDigest = map;
        }

        /// <summary>
        /// Attaches the per-turn model map to a situation capture:
        /// the map is BUILT ON THE UI THREAD — the one thread that may touch SolidWorks —
        /// and HANDED BACK WITHIN THE BUDGET, or not attached at all. Applied only to a
        /// live-document capture, only to a genuinely built map, and never at the cost of the
        /// request path: a late answer is discarded when it arrives (the abandoned-capture
        /// pattern of <see cref="TryInvokeBounded"/>). Under <see cref="ModelDigestEnabled"/> off
        /// this is one no-op before any marshalling. Static so the stall-survival property owns
        /// its tests: target null and throwing jobs too.
        /// </summary>
        internal static void AttachModelDigest(System.ComponentModel.ISynchronizeInvoke target, object situationObject, Func<object> buildDigest)
        {
            if (!ModelDigestEnabled)
            {
                return; // the inert design: nothing marshalled, no key, no field
            }
            // Only an explicit true for the active-document flag lets the digest run; anything
            // else returns before any marshalling.
            if (situationObject is not Dictionary<string, object> block
                || !block.TryGetValue(HasActiveDocumentKey, out var hasActive) || hasActive is not bool hasDoc || !hasDoc)
            {
                return; // no active document — nothing to model, and nothing on the UI thread to ask for it
            }
            // ONE marshalled call: the model block is
            // assembled by the digest itself on the UI thread, then committed to the situation
            // here, on the reader's side of the marshaled form.
            var fields = new Dictionary<string, object>();
            if (TryInvokeBounded(target, buildDigest, ModelDigestMarshalTimeoutMs, out var built)
                && built is Dictionary<string, object> b)
            {
                // Copied into a fresh dictionary, so the bounding below works on this copy and not
                // on whatever object the digest returned.
                foreach (var kv in b)
                {
                    fields[kv.Key] = kv.Value;
                }
            }
            // An empty digest and a failed or timed-out marshal are handled the same way: no model
            // key is added.
            if (fields.Count == 0)
            {
                return; // nothing read: the turn stands without the map, which it did before this feature
            }
            // Bounded so the map never outgrows the serialized surface it is carried in.
            var map = BoundModelDigest(fields, MaxDigestChars);
            // Bounding may drop every field; an empty result is left out instead of being attached
            // as an empty map.
            if (map.Count > 0)
            {
                block[SituationModelKey] = map;
            }
        }

        /// <summary>
        /// Asks whether SolidWorks' UI thread is answering.
        /// </summary>
        public UiThreadVerdict UiThreadResponds(int timeoutMs) => UiThreadHealthProbe.Ask(_uiInvokeTarget, timeoutMs);

        /// <summary>
        /// Runs <paramref name="work"/> on the target's owning SolidWorks STA thread, waiting at
        /// most <paramref name="timeoutMs"/> — the one bounded marshall every per-turn read goes
        /// through. Returns true with the value, false on timeout or null target. A throw inside
        /// the work is logged and yields a null value. Work that reaches the UI thread after its
        /// budget expired is skipped rather than run late.
        /// </summary>
        internal static bool TryInvokeBounded(System.ComponentModel.ISynchronizeInvoke target, Func<object> work, int timeoutMs, out object result)
        {
            result = null;
            // A null target or null work counts as "did not run" (false), the same as a timeout,
            // so callers need only one branch for both.
            if (target == null || work == null)
            {
                return false;
            }

            var abandoned = false;
            // The timeout limits how long this caller waits. It does not cancel a job that has
            // already started on the UI thread.
            var attempt = SolidWorksThreadDispatcher.For(target).TryInvoke<object>(() =>
            {
                // The flag is read here, on the UI thread, and set by the caller only after a
                // timeout; a job that starts after that point returns null without running, so a
                // stalled capture cannot run late and delay the next UI-thread call.
                if (System.Threading.Volatile.Read(ref abandoned))
                {
                    Logger.Warn("[Situation] abandoned capture reached the SolidWorks UI thread after its budget expired — skipping it so it cannot delay the first tool call of the turn.");
                    return null;
                }
                try
                {
                    // A throw inside the work becomes a null value with a true return, so callers
                    // have to treat null as "ran but read nothing", which is different from the
                    // false of a timeout.
                    return work();
                }
                catch (Exception ex)
                {
                    Logger.Warn("[Situation] bounded UI-thread work failed: " + ex.Message);
                    return null;
                }
            }, TimeSpan.FromMilliseconds(timeoutMs));

            if (attempt.TimedOut)
            {
                // Written only on the timeout path. Between the timeout and this write the job can
                // still start and run in full; its result is then dropped, because this method has
                // already chosen to return false.
                System.Threading.Volatile.Write(ref abandoned, true);
                Logger.Warn($"[Situation] SolidWorks UI thread did not run the capture within {timeoutMs}ms " +
                            "(rebuild or modal dialog?) — continuing without it; the agent falls back to probe tools.");
                return false;
            }

            result = attempt.Value;
            return true;
        }
    }
}
