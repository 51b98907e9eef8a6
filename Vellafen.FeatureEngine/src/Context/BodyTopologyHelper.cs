/*
 * Walks the bodies of a SolidWorks part or assembly and records their faces, edges and vertices by
 * persistent ID, with each entity classified, converted to millimetres and mapped through its
 * owning component's transform. The public Capture variants pass the internal walk to
 * MarkedSelectionSnapshot.Around, while BuildIndex calls the walk directly with an adjacency list
 * and hands the result to CadModelIndex. CollectBodySources gathers the bodies, putting assembly
 * bodies in a keyed order so the caps cut them the same way on each capture. CaptureInternal then
 * enforces global and per-body budgets from TopologyCapPolicy, drops duplicate PIDs and sorts the
 * lists for reading. Diff captures again and keeps only entities whose PIDs were absent from an
 * earlier snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.FeatureEngine.Base;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Context
{
    /// <summary>
    /// Per-body face/edge/vertex enumeration keyed by persistent ID, used for token annotation,
    /// model indexing and the fillet/chamfer snapshot diff that reports which entities
    /// "appeared" after a rebuild.
    /// </summary>
    public static class BodyTopologyHelper
    {
        // Reporting caps applied by TrimToReportable on the diff result only.
        internal const int ReportableNewFaces = 12;
        internal const int ReportableNewEdges = 12;

        /// <summary>
        /// Unscoped capture: delegates to the scoped overload with BodyTopologyScope.Everything.
        /// </summary>
        public static BodyTopologySnapshot Capture(IModelDoc2 doc)
        {
            return Capture(doc, BodyTopologyScope.Everything);
        }

        /// <summary>
        /// Enumerate faces, edges and vertices across every body in
        /// <paramref name="doc"/> — for a part document its own bodies, for an assembly document
        /// every component's bodies (component transforms are folded into the reported
        /// geometry). Pass a narrowed <paramref name="scope"/> to enumerate only a slice.
        /// Entities with no PID are skipped; nothing is faked.
        /// </summary>
        public static BodyTopologySnapshot Capture(IModelDoc2 doc, BodyTopologyScope scope)
        {
            // The walk is handed to MarkedSelectionSnapshot.Around as a delegate, with
            // SelectionFault.Log as the fault callback, and the snapshot that call returns is
            // passed straight back.
            return MarkedSelectionSnapshot.Around(
                doc,
                () => CaptureInternal(doc, null, scope),
                SelectionFault.Log);
        }

        /// <summary>
        /// Face-only capture — no <c>GetEdges</c>/<c>GetVertices</c> calls at all.
        /// </summary>
        public static BodyTopologySnapshot CaptureFaces(IModelDoc2 doc)
        {
            // With facesOnly set, the loop continues past each body's face walk, so nothing is
            // ever added to Edges, Vertices or their PID sets.
            return MarkedSelectionSnapshot.Around(
                doc,
                () => CaptureInternal(doc, null, BodyTopologyScope.Everything, facesOnly: true),
                SelectionFault.Log);
        }

        /// <summary>
        /// Capture with the rich face projection (on-face point and parametric loops) over
        /// every body.
        /// </summary>
        public static BodyTopologySnapshot CaptureRich(IModelDoc2 doc)
        {
            // forceRichProjection makes ClassifyFace read the on-face point and the parametric
            // loops even though no adjacency list is passed; Diff relies on this capture.
            return MarkedSelectionSnapshot.Around(
                doc,
                () => CaptureInternal(doc, null, BodyTopologyScope.Everything, forceRichProjection: true),
                SelectionFault.Log);
        }

        /// <summary>
        /// Build a queryable model index for the document: the topology walk supplies faces,
        /// edges and vertices, the face adjacency is collected alongside it, and the index
        /// projection joins the two together through PID.
        /// </summary>
        public static CadModelIndex BuildIndex(IModelDoc2 doc)
        {
            // The snapshot produced alongside the index is discarded here.
            return BuildIndex(doc, BodyTopologyScope.Everything, out _);
        }

        public static CadModelIndex BuildIndex(IModelDoc2 doc, out BodyTopologySnapshot snapshot)
        {
            return BuildIndex(doc, BodyTopologyScope.Everything, out snapshot);
        }

        /// <summary>
        /// Scoped variant — <paramref name="scope"/> limits the walk to the selected components,
        /// bodies and entity types.
        /// </summary>
        public static CadModelIndex BuildIndex(
            IModelDoc2 doc,
            BodyTopologyScope scope,
            out BodyTopologySnapshot snapshot)
        {
            // A non-null adjacency list makes CaptureInternal do two extra things: switch every
            // face to the rich projection and collect adjacency for every walked edge.
            var adjacency = new List<CadModelIndex.FaceAdjacency>();
            // Unlike the Capture overloads, this walk is not wrapped in
            // MarkedSelectionSnapshot.Around.
            snapshot = CaptureInternal(doc, adjacency, scope);
            // Only faces, edges and adjacency reach the index; the snapshot's vertices are not
            // passed to Build.
            var index = CadModelIndex.Build(snapshot.Faces, snapshot.Edges, adjacency);
            index.ProjectGraphOntoTopology();
            return index;
        }

        /// <summary>
        /// The adjacency argument does double duty: when non-null it turns on the rich face
        /// projection and receives adjacency for every edge the walk reaches. facesOnly and
        /// forceRichProjection are used only by the CaptureFaces and CaptureRich entry points.
        /// </summary>
        private static BodyTopologySnapshot CaptureInternal(IModelDoc2 doc, List<CadModelIndex.FaceAdjacency>? adjacency, BodyTopologyScope scope, bool facesOnly = false, bool forceRichProjection = false)
        {
            // Every traversal carries a cap; hitting it is marked on the snapshot rather than
            // silently leaving a partial graph.
            var snap = new BodyTopologySnapshot();
            try
            {
                // The local MarkTruncated is passed in so that CollectBodySources marks this same
                // snapshot.
                var bodySources = CollectBodySources(doc, MarkTruncated, snap, scope);
                var selectedSources = new List<BodySource>(bodySources.Count);
                // Body selection uses each source's position in the ordered list, and that
                // position is written back as Index, so BodyIndex on every entity refers to the
                // full ordered list rather than to the filtered one.
                for (int scopedIndex = 0; scopedIndex < bodySources.Count; scopedIndex++)
                    if (scope.IncludesBodyIndex(scopedIndex)) selectedSources.Add(bodySources[scopedIndex] with { Index = scopedIndex });
                // An empty selection returns the snapshot with zero body counts and empty lists.
                if (selectedSources.Count == 0) return snap;
                foreach (var source in selectedSources)
                {
                    // Counts cover every selected source, including any that later fail the IBody2
                    // check and are skipped.
                    if (source.IsSheet) snap.SheetBodyCount++; else snap.SolidBodyCount++;
                }
                int faceTotal = 0, edgeTotal = 0, vertexTotal = 0;
                // Each entity kind has a global cap and a per-body budget. The budget comes from
                // the global cap, the number of selected bodies and a per-body minimum, and both
                // limits are checked on every entity.
                int faceBodyBudget = TopologyCapPolicy.PerBodyBudget(TopologyCapPolicy.MaxFaces, selectedSources.Count, TopologyCapPolicy.MinFacesPerBody);
                int edgeBodyBudget = TopologyCapPolicy.PerBodyBudget(TopologyCapPolicy.MaxEdges, selectedSources.Count, TopologyCapPolicy.MinEdgesPerBody);
                int vertexBodyBudget = TopologyCapPolicy.PerBodyBudget(TopologyCapPolicy.MaxVertices, selectedSources.Count, TopologyCapPolicy.MinVerticesPerBody);

                // The deconstruction follows the BodySource positional order: Body, IsSheet,
                // Owner, OwnerName, ComponentXf, Index.
                foreach (var (bodyObj, isSheet, owner, ownerName, componentXf, bodyIndex) in selectedSources)
                {
                    // Component bodies are read in the part's own space; map each entity to its
                    // counterpart in the assembly context.
                    object? ToAssemblyEntity(object partEntity) =>
                        owner != null ? ComponentTransform.TryGetCorrespondingEntity(owner, partEntity) : partEntity;

                    // A source that is not an IBody2 is skipped but has already been counted as a
                    // sheet or solid body.
                    if (bodyObj is not IBody2 body) continue;

                    // The log name is only used for unwalked marks. For a component it becomes,
                    // for example, "Bracket-1/Boss1", or "Bracket-1/Body" when the body name
                    // cannot be read; for a part it is the body name or null.
                    string? bodyNameForLog = null;
                    try { bodyNameForLog = body.Name; } catch { }
                    if (ownerName != null) bodyNameForLog = ownerName + "/" + (bodyNameForLog ?? "Body");
                    int bodyFacesDone = 0, bodyEdgesDone = 0, bodyVerticesDone = 0;

                    // --- Faces ---
                    object? faces = null;
                    // Once the global cap is reached, GetFaces is not called at all, yet the body
                    // is still marked as unwalked for faces.
                    if (faceTotal >= TopologyCapPolicy.MaxFaces)
                        TopologyCapPolicy.MarkBodyUnwalked(snap, bodyNameForLog, "faces");
                    else faces = body.GetFaces();
                    if (faces is object[] faceArr)
                    {
                        foreach (var faceObj in faceArr)
                        {
                            // Both counters rise before the PID, duplicate and type checks. Faces
                            // with no PID, repeated PIDs and faces filtered out by type therefore
                            // still use up budget: with a budget of 3, three PID-less faces end
                            // the body's walk.
                            if (faceTotal >= TopologyCapPolicy.MaxFaces || bodyFacesDone >= faceBodyBudget)
                            {
                                TopologyCapPolicy.MarkBodyUnwalked(snap, bodyNameForLog, "faces");
                                break;
                            }
                            faceTotal++;
                            bodyFacesDone++;

                            // For part documents the owner is null and the face passes through
                            // unchanged. For a component the counterpart may not be found; the
                            // face is then skipped, but its budget is already spent.
                            var assemblableFace = ToAssemblyEntity(faceObj) as IFace2;
                            if (assemblableFace == null) continue;
                            string pid = TryGetEntityPid(doc, assemblableFace);
                            // The PID joins FacePidSet before classification, so a face that fails
                            // to classify or is filtered by type still counts as present when Diff
                            // compares against this snapshot.
                            if (string.IsNullOrEmpty(pid) || snap.FacePidSet.Contains(pid)) continue;
                            snap.FacePidSet.Add(pid);

                            var classified = ClassifyFace(doc, assemblableFace, pid, componentXf, bodyIndex, bodyNameForLog, isSheet,
                                richProjection: (adjacency != null) || forceRichProjection, componentName: ownerName);
                            // The face-type scope is applied after classification because the type
                            // is only known once ClassifyFace has read the surface.
                            if (classified == null || !scope.IncludesFaceType(classified.Type)) continue;
                            snap.Faces.Add(classified);
                        }
                    }

                    // The face-only capture skips the edge and vertex walks.
                    if (facesOnly) continue;

                    // --- Edges ---
                    object? edges = null;
                    // Same cap handling as faces: GetEdges is skipped once the global edge cap is
                    // reached.
                    if (edgeTotal >= TopologyCapPolicy.MaxEdges)
                        TopologyCapPolicy.MarkBodyUnwalked(snap, bodyNameForLog, "edges");
                    else edges = body.GetEdges();
                    if (edges is object[] edgeArr)
                    {
                        foreach (var edgeObj in edgeArr)
                        {
                            // As with faces, every edge counts against the budgets before its PID
                            // is checked.
                            if (edgeTotal >= TopologyCapPolicy.MaxEdges || bodyEdgesDone >= edgeBodyBudget)
                            {
                                TopologyCapPolicy.MarkBodyUnwalked(snap, bodyNameForLog, "edges");
                                break;
                            }
                            edgeTotal++;
                            bodyEdgesDone++;

                            var assemblableEdge = ToAssemblyEntity(edgeObj) as IEdge;
                            if (assemblableEdge == null) continue;
                            string pid = TryGetEntityPid(doc, assemblableEdge);
                            // Unlike faces and vertices, a repeated edge PID is not skipped
                            // outright. The edge is classified only on the first occurrence, but
                            // adjacency below is collected on every occurrence.
                            if (string.IsNullOrEmpty(pid)) continue;

                            if (!snap.EdgePidSet.Contains(pid))
                            {
                                snap.EdgePidSet.Add(pid);
                                var classified = ClassifyEdge(assemblableEdge, pid, componentXf, bodyIndex, bodyNameForLog);
                                if (classified != null) snap.Edges.Add(classified);
                            }

                            // Adjacency is collected only for BuildIndex, and only for edges that
                            // have a PID.
                            if (adjacency != null)
                                EdgeAdjacencyCollector.Collect(doc, assemblableEdge, pid, adjacency);
                        }
                    }

                    // --- Vertices ---
                    try
                    {
                        // The whole vertex walk sits in its own try. A throw here drops the rest
                        // of this body's vertices without any truncation mark, and the loop moves
                        // on to the next body.
                        object? vertices = null;
                        if (vertexTotal >= TopologyCapPolicy.MaxVertices)
                            TopologyCapPolicy.MarkBodyUnwalked(snap, bodyNameForLog, "vertices");
                        else vertices = body.GetVertices();
                        if (vertices is object[] vertArr)
                        {
                            foreach (var vertObj in vertArr)
                            {
                                if (vertexTotal >= TopologyCapPolicy.MaxVertices || bodyVerticesDone >= vertexBodyBudget)
                                {
                                    TopologyCapPolicy.MarkBodyUnwalked(snap, bodyNameForLog, "vertices");
                                    break;
                                }
                                vertexTotal++;
                                bodyVerticesDone++;
                                // Vertices are not type-checked before the PID read;
                                // ClassifyVertex does the IVertex check and returns null
                                // otherwise, but the PID has already entered VertexPidSet by then.
                                object? assemblableVert = ToAssemblyEntity(vertObj);
                                if (assemblableVert == null) continue;
                                string pid = TryGetEntityPid(doc, assemblableVert);
                                if (string.IsNullOrEmpty(pid) || snap.VertexPidSet.Contains(pid)) continue;
                                snap.VertexPidSet.Add(pid);
                                var classified = ClassifyVertex(assemblableVert, pid, componentXf);
                                if (classified != null) snap.Vertices.Add(classified);
                            }
                        }
                    }
                    catch { }
                }
            }
            catch
            {
                // Whatever was gathered before the throw is kept, and it is still sorted and
                // returned.
                MarkTruncated("the walk itself (it threw partway through)");
            }

            SortForReading(snap.Faces, snap.Edges, snap.Vertices);
            return snap;

            // The local function captures snap, so every truncation mark, including those from
            // CollectBodySources, lands on this snapshot.
            void MarkTruncated(string kind) => TopologyCapPolicy.MarkTruncated(snap, kind);
        }

        /// <summary>
        /// Order for reading, not by discovery: faces by area (largest first), edges and
        /// vertices by height (highest first).
        /// </summary>
        internal static void SortForReading(List<FaceTopologyInfo> faces, List<EdgeTopologyInfo> edges, List<VertexTopologyInfo> vertices)
        {
            // A null area sorts as zero, after every measured face, because areas are only stored
            // when positive. Areas 50, null and 200 come out as 200, 50, null. List.Sort is not
            // stable, so the order among equal keys is not fixed.
            faces.Sort(static (a, b) => (b.AreaMm2 ?? 0).CompareTo(a.AreaMm2 ?? 0));
            edges.Sort(static (a, b) => HeightOf(b.MidpointMm).CompareTo(HeightOf(a.MidpointMm)));
            vertices.Sort(static (a, b) => HeightOf(b.PositionMm).CompareTo(HeightOf(a.PositionMm)));
        }

        /// <summary>
        /// Height is the Y coordinate. A null point, or one with fewer than two values, sorts as
        /// height 0.
        /// </summary>
        private static double HeightOf(double[]? point) => point is { Length: >= 2 } ? point[1] : 0;

        /// <summary>
        /// Diff: build a fresh snapshot and return entities whose PIDs are not in <paramref name="before"/>.
        /// Bounded — see <see cref="ReportableNewFaces"/> — with the true counts carried on the result.
        /// </summary>
        public static NewTopologyResult Diff(IModelDoc2 doc, BodyTopologySnapshot before)
        {
            // The result is returned even if the capture throws partway, with whatever entities
            // were added. TotalFaces and TotalEdges are only assigned once TrimToReportable is
            // reached.
            var result = new NewTopologyResult();
            try
            {
                // The fresh capture always covers every body with scope Everything. If the before
                // snapshot came from a narrower scope or a faces-only capture, entities outside it
                // will show up as new.
                var after = CaptureRich(doc);

                foreach (var face in after.Faces)
                    if (!before.FacePidSet.Contains(face.Pid)) result.Faces.Add(face);

                foreach (var edge in after.Edges)
                    if (!before.EdgePidSet.Contains(edge.Pid)) result.Edges.Add(edge);

                foreach (var v in after.Vertices)
                    if (!before.VertexPidSet.Contains(v.Pid)) result.Vertices.Add(v);

                SortForReading(result.Faces, result.Edges, result.Vertices);
                // Sorting first means the kept entries are the largest new faces and the highest
                // new edges; vertices are sorted but never trimmed.
                TrimToReportable(result);
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Carry the true face and edge counts on the result and bound those two lists. Only
        /// <see cref="Diff"/> trims; the captures themselves keep every entity.
        /// </summary>
        internal static void TrimToReportable(NewTopologyResult result)
        {
            // Totals are taken before trimming. With 20 new faces, TotalFaces is 20 and Faces
            // keeps the first 12.
            result.TotalFaces = result.Faces.Count;
            result.TotalEdges = result.Edges.Count;
            if (result.Faces.Count > ReportableNewFaces) result.Faces.RemoveRange(ReportableNewFaces, result.Faces.Count - ReportableNewFaces);
            if (result.Edges.Count > ReportableNewEdges) result.Edges.RemoveRange(ReportableNewEdges, result.Edges.Count - ReportableNewEdges);
        }

        /// <summary>
        /// Collect every body to walk. A part document contributes its own solid and sheet bodies.
        /// An assembly document is walked component by component over all components
        /// (<c>GetComponents(false)</c>); each loaded part component contributes its bodies together
        /// with its placement transform. Suppressed, unloaded and untransformable components are
        /// recorded as skipped.
        /// </summary>
        private static List<BodySource> CollectBodySources(IModelDoc2 doc, Action<string> markTruncated,
            BodyTopologySnapshot snap, BodyTopologyScope scope)
        {
            var sources = new List<BodySource>();

            // A part's bodies are returned in GetBodies2 order, solids before sheets, and do not
            // go through InAStableOrder.
            if (doc is IPartDoc partDoc)
            {
                foreach (var (bodyObj, isSheet) in GetAllBodies(partDoc, markTruncated))
                    sources.Add(new BodySource(bodyObj, isSheet, null, null, null, sources.Count));
                return sources;
            }

            // Any document that is neither a part nor an assembly yields an empty list without a
            // truncation mark.
            if (doc is not IAssemblyDoc asm) return sources;
            object[]? components = null;
            try { components = asm.GetComponents(false) as object[]; } catch { }
            // A component list that cannot be read marks components as truncated and yields no
            // bodies.
            if (components == null) { markTruncated("components"); return sources; }

            foreach (var compObj in components)
            {
                if (compObj is not IComponent2 comp) continue;
                string? compName = null;
                try { compName = comp.Name2; } catch { }
                // The label is used only in walked and skipped lists; the raw, possibly null name
                // is what goes to the scope check and onto the sources.
                string label = string.IsNullOrWhiteSpace(compName) ? "(unnamed component)" : compName!;

                // Out-of-scope components are dropped before any suppression or load bookkeeping.
                if (!scope.IncludesComponent(compName)) continue;

                bool suppressed = false;
                try { suppressed = comp.IsSuppressed(); } catch { }
                if (suppressed) { snap.SkippedComponents.Add($"{label} (suppressed)"); continue; }

                object? childObj = null;
                try { childObj = comp.GetModelDoc2(); } catch { }
                if (childObj is not IPartDoc childPart)
                {
                    // A sub-assembly's parts are listed as components of their own; anything else
                    // is a resolution failure.
                    if (childObj is not IAssemblyDoc)
                    {
                        markTruncated("components");
                        snap.SkippedComponents.Add($"{label} (document not loaded)");
                    }
                    continue;
                }

                // Bodies are read in part space, so without a placement transform their geometry
                // could not be mapped into the assembly; such a component is skipped.
                var xf = ComponentTransform.TryGetTransformArray(comp);
                if (xf == null)
                {
                    markTruncated("components");
                    snap.SkippedComponents.Add($"{label} (transform unreadable)");
                    continue;
                }

                // The component is listed as walked before its bodies are read, so a component
                // whose body list fails appears in both WalkedComponents and SkippedComponents.
                snap.WalkedComponents.Add(label);
                bool bodyReadFailed = false;
                // The callback only records a failure, so each component is marked at most once
                // however many body reads fail, and any bodies that were read are still added.
                foreach (var (bodyObj, isSheet) in GetAllBodies(childPart, _ => bodyReadFailed = true))
                    sources.Add(new BodySource(bodyObj, isSheet, comp, compName, xf, sources.Count));
                if (bodyReadFailed) { markTruncated("bodies"); snap.SkippedComponents.Add($"{label} (body list unreadable)"); }
            }
            // GetComponents order is not a contract, while cap membership has to be reproducible
            // across captures of the same document, so the sources are put in a keyed order.
            return InAStableOrder(sources);
        }

        /// <summary>
        /// Keyed, ordinal (culture-independent) and stable: owner component name first, then the
        /// body name; each source's Index is reassigned to its sorted position.
        /// </summary>
        private static List<BodySource> InAStableOrder(List<BodySource> sources) =>
            sources.OrderBy(static source => source.OwnerName ?? "", StringComparer.Ordinal)
                .ThenBy(source => NameOfBody(source), StringComparer.Ordinal)
                .Select((source, position) => source with { Index = position })
                .ToList();

        private static string NameOfBody(BodySource source)
        {
            // An unreadable or missing body name sorts as the empty string.
            try { return (source.Body as IBody2)?.Name ?? ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Solid and sheet bodies are read in separate try blocks, so a failure in one still keeps
        /// the other. The false argument asks for hidden bodies as well as visible ones.
        /// </summary>
        private static List<(object body, bool isSheet)> GetAllBodies(IPartDoc partDoc, Action<string> markTruncated)
        {
            var results = new List<(object body, bool isSheet)>();
            try
            {
                if (partDoc.GetBodies2((int)swBodyType_e.swSolidBody, false) is object[] solids)
                    foreach (var b in solids) results.Add((b, false));
            }
            catch { markTruncated("bodies"); }
            try
            {
                if (partDoc.GetBodies2((int)swBodyType_e.swSheetBody, false) is object[] sheets)
                    foreach (var b in sheets) results.Add((b, true));
            }
            catch { markTruncated("bodies"); }
            return results;
        }

        /// <summary>Classify a single face with the rich projection.</summary>
        public static FaceTopologyInfo? DescribeFace(IModelDoc2 doc, IFace2 face, string pid, double[]? componentXf = null, string? componentName = null)
            => ClassifyFace(doc, face, pid, componentXf, richProjection: true, componentName: componentName);

        /// <summary>
        /// Single-edge entry: BodyIndex is 0 and BodyName null.
        /// </summary>
        public static EdgeTopologyInfo? DescribeEdge(IEdge edge, string pid, double[]? componentXf = null)
            => ClassifyEdge(edge, pid, componentXf);

        private static FaceTopologyInfo? ClassifyFace(IModelDoc2 doc, IFace2 face, string pid, double[]? componentXf, int bodyIndex = 0, string? bodyName = null, bool isSheet = false, bool richProjection = false, string? componentName = null)
        {
            try
            {
                double[]? boxRaw = face.GetBox() as double[];        // [x1,y1,z1,x2,y2,z2] meters
                // Surface classification (type, normal, radii, axis, UV bounds) from the shared reader.
                var read = SurfaceClassificationReader.Read(face, boxRaw, richProjection);
                // The box center is averaged in metres, converted to millimetres and then mapped
                // through the component transform. When there is no box, the center is an empty
                // array rather than null.
                double[] typedCenter = boxRaw != null && boxRaw.Length >= 6
                    ? ComponentTransform.PointMm(componentXf, [
                        UnitConvert.MetersToMm((boxRaw[0] + boxRaw[3]) / 2.0),
                        UnitConvert.MetersToMm((boxRaw[1] + boxRaw[4]) / 2.0),
                        UnitConvert.MetersToMm((boxRaw[2] + boxRaw[5]) / 2.0)])
                    : [];

                // The bounding-box center projected onto the face; carried only when the
                // projection succeeds.
                double[]? pointOnFace = null;
                try
                {
                    // The projection works in the part's metre coordinates; only a successful
                    // result is converted and mapped into assembly millimetres.
                    if (richProjection && boxRaw != null && boxRaw.Length >= 6
                        && FacePlaneHelper.TryProjectPointOntoFace(face, 0.5 * (boxRaw[0] + boxRaw[3]), 0.5 * (boxRaw[1] + boxRaw[4]), 0.5 * (boxRaw[2] + boxRaw[5]), out double uvX, out double uvY, out double uvZ))
                        pointOnFace = ComponentTransform.PointMm(componentXf, [UnitConvert.MetersToMm(uvX), UnitConvert.MetersToMm(uvY), UnitConvert.MetersToMm(uvZ)]);
                }
                catch { }

                var wholeBodyBox = ComponentTransform.BoxMmFromMeters(componentXf, boxRaw);
                // The flag is true only when a box exists and the transform rotates geometry. In
                // every other case it is null, never false.
                bool? boxIsUpperBound = wholeBodyBox != null && ComponentTransform.RotatesGeometry(componentXf) ? true : null;

                string? owningFeatureName = null;
                try
                {
                    if (face.GetFeature() is IFeature owningFeature)
                        owningFeatureName = owningFeature.Name;
                }
                catch { }

                // Area measured by SolidWorks; null when unreadable or not positive.
                double? areaMm2 = null;
                try
                {
                    // The area is converted from square metres. A zero or negative result leaves
                    // AreaMm2 null, and those faces sort last.
                    double squareMeters = face.GetArea();
                    double mm2 = MeasurementPrecision.AreaMm2FromSquareMeters(squareMeters);
                    if (mm2 > 0.0) areaMm2 = mm2;
                }
                catch { areaMm2 = null; }

                var type = read.Type;
                double[]? normal = read.Normal;
                var radiusMm = read.RadiusMm;
                var minorRadiusMm = read.MinorRadiusMm;
                var axisNormal = read.AxisNormal;
                var axisOriginMm = read.AxisOriginMm;
                var centerMm = read.CenterMm;
                var halfAngleDeg = read.HalfAngleDeg;
                var uvBounds = read.UvBounds;
                var normalSpreadDeg = read.NormalSpreadDeg;

                // Directions are mapped with DirectionOrNull and locations with PointMmOrNull, so
                // the normal and axis are transformed as directions and the axis origin and center
                // as points.
                normal = ComponentTransform.DirectionOrNull(componentXf, normal);
                axisNormal = ComponentTransform.DirectionOrNull(componentXf, axisNormal);
                axisOriginMm = ComponentTransform.PointMmOrNull(componentXf, axisOriginMm);
                centerMm = ComponentTransform.PointMmOrNull(componentXf, centerMm);

                string? owningComponentName = componentName;

                var isBore = CylinderConcavity.TryReadIsBore(face);

                return new FaceTopologyInfo
                {
                    Pid = pid, Entity = face, BodyIndex = bodyIndex, BodyName = bodyName, IsSheetBody = isSheet, Type = type, Normal = normal, BoxCenterMm = typedCenter,
                    PointOnFaceMm = pointOnFace, AreaMm2 = areaMm2,
                    RadiusMm = radiusMm, MinorRadiusMm = minorRadiusMm, AxisNormal = axisNormal, IsBore = isBore,
                    AxisOriginMm = axisOriginMm, CenterMm = centerMm, HalfAngleDeg = halfAngleDeg, UvBounds = uvBounds, NormalSpreadDeg = normalSpreadDeg,
                    OwningFeatureName = owningFeatureName, OwningComponentName = owningComponentName,
                    BoxMm = wholeBodyBox, BoxMmIsUpperBound = boxIsUpperBound,
                    // Parametric loops only for the rich projection.
                    Loops = richProjection ? FaceLoopReader.Collect(doc, face, componentXf) : null
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// Thin wrapper so the straight-edge test can be called locally.
        /// </summary>
        private static bool IsStraightEdge(IEdge edge) => TopologyCurveReader.IsStraightEdge(edge);

        /// <summary>Normalise a sampled chord to a unit vector.</summary>
        private static double[]? NormalizeChord(double[] sp, double[] ep)
        {
            // Example: from (0,0,0) to (3,4,0) gives a length of 5 and a unit vector of
            // (0.6,0.8,0). A zero-length chord returns null.
            double dx = ep[0] - sp[0], dy = ep[1] - sp[1], dz = ep[2] - sp[2];
            double len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            if (len <= 0) return null;
            return MeasurementPrecision.Direction(dx / len, dy / len, dz / len);
        }

        private static EdgeTopologyInfo? ClassifyEdge(IEdge edge, string pid, double[]? componentXf, int bodyIndex = 0, string? bodyName = null)
        {
            try
            {
                bool isCircle = edge.GetStartVertex() == null; // closed loops have null verts
                double mx, my, mz;
                string type = isCircle ? "circle" : "line";
                double? radiusMm = null;
                double[]? circleCenter = null;
                double[]? circleAxis = null;
                double[]? circleUDir = null;
                double? arcLengthMm = null;
                double centerX = 0.0, centerY = 0.0, centerZ = 0.0;

                if (isCircle)
                {
                    // For a closed edge, both the midpoint and the point used to measure face
                    // normals come from the curve midpoint. The edge is dropped when that midpoint
                    // cannot be read.
                    var mp = TopologyCurveReader.TryGetEdgeCurveMidpoint(edge);
                    if (mp == null) return null;
                    (mx, my, mz) = mp.Value;
                    (centerX, centerY, centerZ) = mp.Value;
                    TopologyCurveReader.TryGetCircleParams(edge, ref radiusMm, ref circleCenter, ref circleAxis);
                    // A closed edge's length is its full circumference: a 5 mm radius gives about
                    // 31.416 mm. The length stays null when no positive radius is read.
                    if (radiusMm is > 0) arcLengthMm = MeasurementPrecision.LengthMm(2 * Math.PI * radiusMm.Value);
                }
                else
                {
                    // An open edge needs both end vertices with at least three coordinates, or it
                    // is dropped.
                    if (edge.GetStartVertex() is not IVertex sv || edge.GetEndVertex() is not IVertex ev) return null;
                    if (sv.GetPoint() is not double[] sp || ev.GetPoint() is not double[] e3 || sp.Length < 3 || e3.Length < 3) return null;
                    mx = (sp[0] + e3[0]) / 2.0;
                    my = (sp[1] + e3[1]) / 2.0;
                    mz = (sp[2] + e3[2]) / 2.0;
                    centerX = mx;
                    centerY = my;
                    centerZ = mz;
                    // The chord is measured in metres and converted. From (0,0,0) to (0.03,0.04,0)
                    // it is 0.05 m, which gives 50 mm; for a straight edge this is its true
                    // length.
                    double lenM = Math.Sqrt(Math.Pow(sp[0] - e3[0], 2) + Math.Pow(sp[1] - e3[1], 2) + Math.Pow(sp[2] - e3[2], 2));
                    arcLengthMm = MeasurementPrecision.LengthMmFromMeters(lenM);
                    // A direction is set only for straight edges; a curved non-circular edge keeps
                    // the line type with no direction.
                    if (IsStraightEdge(edge)) circleUDir = NormalizeChord(sp, e3);
                    TopologyCurveReader.TryGetCircleParams(edge, ref radiusMm, ref circleCenter, ref circleAxis);
                    // When a radius is found on an open edge, it becomes an arc and its direction
                    // is cleared. If the curve midpoint is readable it replaces the chord
                    // midpoint. Otherwise the chord midpoint stays, and normals are measured at
                    // the start point instead.
                    if (radiusMm != null)
                    {
                        type = "arc";
                        circleUDir = null;
                        if (TopologyCurveReader.TryGetEdgeCurveMidpoint(edge) is var (amx, amy, amz))
                        {
                            (mx, my, mz) = (amx, amy, amz);
                            (centerX, centerY, centerZ) = (amx, amy, amz);
                        }
                        else
                        {
                            (centerX, centerY, centerZ) = (sp[0], sp[1], sp[2]);
                        }
                        // The arc length replaces the chord length only when it can be read;
                        // otherwise the chord length remains.
                        if (TopologyCurveReader.TryGetArcLengthMeters(edge, sp, e3) is { } arcLengthMeters)
                            arcLengthMm = MeasurementPrecision.LengthMmFromMeters(arcLengthMeters);
                    }
                }
                // Normal deviation across the edge's adjacent faces; when it cannot be measured,
                // whether the edge touches a curved face feeds the sharpness rule instead.
                double? dihedralNormalDeviationDeg = EdgeAdjacencyCollector.TryMeasureNormalDeviationDeg(edge, centerX, centerY, centerZ);
                bool? touchesCurvedSurface = dihedralNormalDeviationDeg == null
                    ? EdgeAdjacencyCollector.EdgeTouchesCurvedFace(edge)
                    : null;
                // Sharpness combines the deviation, length, type and curved-face flag. The
                // fillet-boundary test below uses only the type and the deviation.
                var sharpness = EdgeSharpnessRule.Classify(new EdgeSharpnessInputs(dihedralNormalDeviationDeg, arcLengthMm, type, touchesCurvedSurface));

                return new EdgeTopologyInfo
                {
                    Pid = pid, Entity = edge, BodyIndex = bodyIndex, BodyName = bodyName,
                    Type = type,
                    MidpointMm = ComponentTransform.PointMm(componentXf, [UnitConvert.MetersToMm(mx), UnitConvert.MetersToMm(my), UnitConvert.MetersToMm(mz)]),
                    LengthMm = arcLengthMm,
                    RadiusMm = radiusMm,
                    CenterMm = ComponentTransform.PointMmOrNull(componentXf, circleCenter),
                    AxisNormal = ComponentTransform.DirectionOrNull(componentXf, circleAxis),
                    DirectionUnit = ComponentTransform.DirectionOrNull(componentXf, circleUDir),
                    NormalDeviationDeg = dihedralNormalDeviationDeg,
                    Sharpness = sharpness,
                    IsFilletBoundary = EdgeSharpnessRule.IsFilletBoundary(type, dihedralNormalDeviationDeg)
                };
            }
            catch { return null; }
        }

        private static VertexTopologyInfo? ClassifyVertex(object vertObj, string pid, double[]? componentXf)
        {
            try
            {
                if (vertObj is not IVertex v) return null;
                // A vertex without a readable three-coordinate point is dropped.
                if (v.GetPoint() is not double[] xyz || xyz.Length < 3) return null;
                return new VertexTopologyInfo { Pid = pid, PositionMm = ComponentTransform.PointMm(componentXf, [UnitConvert.MetersToMm(xyz[0]), UnitConvert.MetersToMm(xyz[1]), UnitConvert.MetersToMm(xyz[2])]) };
            }
            catch { return null; }
        }

        /// <summary>
        /// Kept as a local alias so the walk and its callers read PIDs through one place.
        /// </summary>
        internal static string TryGetEntityPid(IModelDoc2 doc, object entity) => EntityPidReader.TryGetEntityPid(doc, entity);

        /// <summary>
        /// Index is the body's position in the ordered source list and becomes BodyIndex on faces
        /// and edges.
        /// </summary>
        private readonly record struct BodySource(object Body, bool IsSheet, IComponent2? Owner, string? OwnerName, double[]? ComponentXf, int Index);
    }
}
