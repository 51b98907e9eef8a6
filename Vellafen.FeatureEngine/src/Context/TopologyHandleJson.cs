using System.Text.Json;
using System.Text.Json.Serialization;
using Vellafen.Shared;

namespace Vellafen.FeatureEngine.Context {
	/// <summary>
	/// Renders a topology handle as a kind-prefixed URN on the wire
	/// (Vellafen.Shared.TopologyHandles): the kind is fixed per converter
	/// subclass; reading takes the string as it stands.
	/// </summary>
	public abstract class TopologyHandleJson : JsonConverter<string>
	{
		/// <summary>URN kind tag ('f' | 'e' | 'v') - fixed per converter subclass.</summary>
		protected abstract char Kind { get; }

		/// <summary>
		/// Read does not strip the kind prefix. A value written by Write comes back as the full
		/// issued handle, not the bare Pid.
		/// </summary>
		public override string Read(
			ref Utf8JsonReader reader,
			Type type,
			JsonSerializerOptions options)
			=> reader.GetString();

		public override void Write(
			Utf8JsonWriter writer,
			string value,
			JsonSerializerOptions options) {
			// Null and "" both serialize as JSON null. A face, edge or vertex whose Pid is still
			// the default "" is written as null.
			if (string.IsNullOrEmpty(value)) {
				writer.WriteNullValue();
				return;
			}

			// The kind comes from the subclass, so one base class serves face, edge and vertex
			// handles.
			writer.WriteStringValue(TopologyHandles.Issue(Kind, value));
		}
	}

	/// <summary>Kind-tagged wire rendering for a face handle.</summary>
	public sealed class FaceHandleJson : TopologyHandleJson
	{
		/// <summary>
		/// 'f' must match the kind that CreatedFacesForResult passes to TopologyHandles.Issue.
		/// </summary>
		protected override char Kind => 'f';
	}

	/// <summary>Kind-tagged wire rendering for an edge handle.</summary>
	public sealed class EdgeHandleJson : TopologyHandleJson
	{
		/// <summary>
		/// 'e' must match the kind that EdgeHandleArrayJson and CreatedEdgesForResult use for
		/// edges.
		/// </summary>
		protected override char Kind => 'e';
	}

	/// <summary>Kind-tagged wire rendering for a vertex handle.</summary>
	public sealed class VertexHandleJson : TopologyHandleJson
	{
		protected override char Kind => 'v';
	}

	/// <summary>
	/// Kind-tagged wire rendering for a string-array of edge handles: each
	/// element keeps its 'e' URN, the array itself stays a plain JSON array.
	/// </summary>
	public sealed class EdgeHandleArrayJson : JsonConverter<string[]>
	{
		/// <summary>
		/// Elements are read as plain strings, with no prefix handling, just like the single-handle
		/// converter.
		/// </summary>
		public override string[] Read(
			ref Utf8JsonReader reader,
			Type type,
			JsonSerializerOptions options)
			=> JsonSerializer.Deserialize<string[]>(ref reader, options);

		public override void Write(
			Utf8JsonWriter writer,
			string[] value,
			JsonSerializerOptions options) {
			// Only a null array becomes JSON null. Null or empty elements are not filtered and go
			// straight to Issue.
			if (value == null) {
				writer.WriteNullValue();
				return;
			}

			writer.WriteStartArray();
			foreach (string handle in value) {
				// The kind is fixed at 'e', so this converter only suits edge-handle arrays.
				writer.WriteStringValue(TopologyHandles.Issue('e', handle));
			}

			writer.WriteEndArray();
		}
	}

	/// <summary>
	/// Describes a single face of a body in a part document. The Pid is an
	/// ephemeral index, meaningful only within a single session.
	/// </summary>
	public sealed class FaceTopologyInfo
	{
		/// <summary>
		/// The Pid is stored bare and gets its 'f' kind only when serialized.
		/// </summary>
		[JsonConverter(typeof(FaceHandleJson))]
		public string Pid { get; init; } = "";
		public int BodyIndex { get; init; }
		public string BodyName { get; init; }
		public bool IsSheetBody { get; init; }

		/// <summary>
		/// COM face handle - never serialized. JSON-ignored.
		/// </summary>
		[JsonIgnore]
		public object Entity { get; init; }

		/// <summary>
		/// Face type classification. One of: "plane", "cylinder", "cone", "sphere",
		/// "torus", "fillet", "spline". "fillet" is a narrow cylindrical or
		/// toroidal patch; "spline" is a non-analytic freeform surface.
		/// </summary>
		public string Type { get; init; } = "";
		/// <summary>
		/// No default, so Normal can serialize as null when it is never set.
		/// </summary>
		public double[] Normal { get; init; }
		public double[] PointOnFaceMm { get; init; }
		public double? AreaMm2 { get; init; }

		// === Optional analytic fields (populated depending on Type) ===

		/// <summary>
		/// Cylinder/sphere/torus radius in mm. For torus: the ring radius (distance
		/// from the central axis to the tube center). MinorRadiusMm carries the
		/// tube's cross-section radius separately.
		/// </summary>
		public double? RadiusMm { get; init; }

		/// <summary>
		/// Torus only: the tube's cross-section radius (distance from the ring
		/// center to the tube's outer surface). Null for other surface types.
		/// </summary>
		public double? MinorRadiusMm { get; init; }

		// === Cylinder/cone concavity (populated for CanBeBored types) ===

		/// <summary>
		/// Unit axis of a cylinder or cone face. Null for every other
		/// surface type.
		/// </summary>
		public double[] AxisNormal { get; init; }
		/// <summary>
		/// Whether a cylinder/cone normal points at its OWN axis - a HOLE's
		/// wall. Null when the type cannot be bored at all
		/// (<see cref="CylinderConcavity.CanBeBored"/>) or when the concavity
		/// could not be determined.
		/// </summary>
		public bool? IsBore { get; init; }

		// === Cylinder/cone AXIS GEOMETRY (populated for CanBeBored types) ===
		// The axis as a LINE, not just its direction: a pattern's center or a
		// diameter dimension's endpoint sits on the axis, not wherever the
		// face's one sampled point happens to be.
		/// <summary>
		/// A world-space point ON the face's axis, in mm - the cone's apex,
		/// for a cone. Null for every other surface type.
		/// </summary>
		public double[] AxisOriginMm { get; init; }
		/// <summary>
		/// A cone's reference-radius center in mm (origin + AxisNormal *
		/// RadiusMm / Tan(half angle)), not the apex. Null for cylinders and
		/// every other surface type.
		/// </summary>
		public double[] CenterMm { get; init; }
		/// <summary>
		/// A cone's half angle, in degrees. Null for cylinders and every
		/// other surface type.
		/// </summary>
		public double? HalfAngleDeg { get; init; }

		// === UV + curvature signals (populated for planes, cylinders, cones) ===

		/// <summary>
		/// UV bounds [u.min, u.max, v.min, v.max].
		/// </summary>
		public double[] UvBounds { get; init; }

		/// <summary>
		/// Angular spread (degrees) across sampled face-interior normals.
		/// Near 0 = planar, near 90 = orthogonal scatter (cylinder / cone),
		/// in-between = conical / mixed / saddle.
		/// </summary>
		public double? NormalSpreadDeg { get; init; }

		// === Feature provenance (top body face set only) ===
		// Absent from every other face set.

		/// <summary>
		/// Name of the feature that materialised this face - the
		/// FeatureManager key a later session re-selects the feature by.
		/// </summary>
		public string OwningFeatureName { get; init; }
		/// <summary>
		/// Component name for an assembly face. Null for part faces.
		/// </summary>
		public string OwningComponentName { get; init; }

		// === Bounding box / centroid sanity signals ===

		/// <summary>
		/// Axis-aligned bounding box [xmin, ymin, zmin, xmax, ymax, zmax] in mm.
		/// Null when the bounding box was unavailable.
		/// </summary>
		public double[] BoxMm { get; init; }
		/// <summary>
		/// Defaults to an empty array, so CreatedFacesForResult passes an empty array rather than
		/// null when it is unset.
		/// </summary>
		public double[] BoxCenterMm { get; init; } = Array.Empty<double>();

		/// <summary>
		/// True when <see cref="BoxMm"/> is an upper bound rather than an
		/// exact extent. Null when the box is exact or absent.
		/// </summary>
		public bool? BoxMmIsUpperBound { get; init; }

		// === Adjacency / loops ===

		/// <summary>Edge Pids of the outer loop boundary.</summary>
		[JsonConverter(typeof(EdgeHandleArrayJson))]
		public string[] EdgePids { get; internal set; }

		/// <summary>
		/// All loops on the face - outer loop plus inner loops (holes). Flattened
		/// into a single list for callers that want to iterate all boundary edges.
		/// </summary>
		public List<FaceLoopInfo> Loops { get; init; }
	}

	/// <summary>
	/// One loop on a face. Loops[0] is the outer boundary when
	/// IsOuter == true; downstream consumers can flatten across loops or filter
	/// to just the outer.
	/// </summary>
	public sealed class FaceLoopInfo
	{
		/// <summary>
		/// Nullable: null means the outer or inner status is unknown, which is different from
		/// false.
		/// </summary>
		public bool? IsOuter { get; init; }
		public int EdgeCount { get; init; }
		/// <summary>
		/// Signed planar-projection area in mm². Null when the loop's
		/// vertices are unavailable or the loop is non-planar.
		/// </summary>
		public double? AreaMm2 { get; init; }
		/// <summary>
		/// Circular-loop radius in MM - one edge's circle, converted at this
		/// boundary.
		/// </summary>
		public double? RadiusMm { get; init; }
		/// <summary>
		/// Circular-loop center in MM, paired with <c>RadiusMm</c> - the loop's
		/// identity for a concentric bore/boss stack.
		/// </summary>
		public double[] CenterMm { get; init; }
	}

	/// <summary>
	/// Describes a single edge of a body. Pids are ephemeral per-session indexes.
	/// Midpoint is the world-space point on the underlying curve at the parameter
	/// midpoint - useful for picking, sanity-checking, and connecting edges to
	/// seeds, but NOT necessarily the geometric chord midpoint of the edge.
	/// </summary>
	public sealed class EdgeTopologyInfo
	{
		/// <summary>
		/// The Pid is stored bare and serialized with the 'e' kind.
		/// </summary>
		[JsonConverter(typeof(EdgeHandleJson))]
		public string Pid { get; init; } = "";
		/// <summary>
		/// COM edge handle - never serialized
		/// (see <see cref="FaceTopologyInfo.Entity"/>). JSON-ignored.
		/// </summary>
		[JsonIgnore]
		public object Entity { get; init; }
		public int BodyIndex { get; init; }
		public string BodyName { get; init; }
		/// <summary>
		/// Edge type classification:
		///   "circular"   = edge traces a full circle (closed) - radius + center populated
		///   "line"       = underlying curve is a line
		///   "arc"        = open curve that isn't a line (arc, NURBS, etc.)
		///   "composite"  = multiple segments stitched into a single edge
		///   "unknown"    = geometry unavailable
		/// </summary>
		public string Type { get; init; } = "";
		/// <summary>
		/// Defaults to empty rather than null. An unset midpoint serializes as [].
		/// </summary>
		public double[] MidpointMm { get; init; } = Array.Empty<double>();

		// === Circular-edge fields (populated when IsClosedCurve == true) ===

		/// <summary>
		/// Circle radius in mm for circular edges. Null for non-closed edges so a
		/// caller can gate on "res.RadiusMm != null && closed" and trust that
		/// center is also populated.
		/// </summary>
		public double? RadiusMm { get; init; }
		/// <summary>World-space circle center in mm. Populated alongside RadiusMm for circular edges.</summary>
		public double[] CenterMm { get; init; }
		/// <summary>
		/// Unit axis normal for circular edges - from the circle the edge
		/// lies ON, not from either owning face. Null for every other edge type.
		/// </summary>
		public double[] AxisNormal { get; init; }

		// === Straight-edge fields (populated when Type == "line") ===

		/// <summary>
		/// Unit direction of a straight edge. Null for every other edge type.
		/// </summary>
		public double[] DirectionUnit { get; init; }
		/// <summary>
		/// No default. Null means no length was recorded.
		/// </summary>
		public double? LengthMm { get; init; }

		// === Outward-cast fields (populated after face tessellation) ===

		/// <summary>
		/// PID of face A adjacent to this edge. Face A is the lower-PID face when a
		/// pair exists; callers that want a specific face must check this PID, not
		/// rely on ordering coincidence. Null for non-manifold or unattached edges.
		/// </summary>
		[JsonConverter(typeof(FaceHandleJson))]
		public string FaceAPid { get; internal set; }
		/// <summary>Same as FaceAPid but for the upper-PID face when a pair exists.</summary>
		[JsonConverter(typeof(FaceHandleJson))]
		public string FaceBPid { get; internal set; }
		/// <summary>Angle in degrees between the two adjacent faces' normals. 0 = flat, 90 = perpendicular.</summary>
		public double? NormalDeviationDeg { get; init; }
		/// <summary>
		/// Sharp/blended/unknown classification of the edge.
		/// </summary>
		[JsonIgnore]
		public EdgeSharpness Sharpness { get; init; }

		/// <summary>
		/// True ONLY for an observed sharp edge (Sharpness == Sharp) - a
		/// blended edge OR an unknown classification never counts.
		/// </summary>
		public bool IsSharp => Sharpness == EdgeSharpness.Sharp;

		/// <summary>True when the sharpness could not be classified.</summary>
		public bool SharpnessUnknown => Sharpness == EdgeSharpness.Unknown;

		/// <summary>
		/// True when the edge has exactly two adjacent faces each classified as a
		/// narrow cylinder or torus (toroidal patch). Usually the smooth seam bounding a
		/// fillet; refining passes may still reject suspicious cases.
		/// </summary>
		public bool IsFilletBoundary { get; init; }
	}

	/// <summary>
	/// Full topology snapshot for a single body - every face and edge that could
	/// be enumerated. Lists can be large (hundreds for a detailed part); callers
	/// should run targeted queries AFTER obtaining the snapshot.
	/// </summary>
	public sealed class BodyTopologySnapshot
	{
		/// <summary>
		/// Get-only lists: callers fill them in place and cannot replace them.
		/// </summary>
		public List<FaceTopologyInfo> Faces { get; } = new();
		public List<EdgeTopologyInfo> Edges { get; } = new();
		public List<VertexTopologyInfo> Vertices { get; } = new();
		/// <summary>
		/// Set internally when the walk stops early. TruncationNote is only built when this is
		/// true.
		/// </summary>
		public bool Truncated { get; internal set; }

		/// <summary>
		/// Cap-kind labels for an incomplete walk.
		/// </summary>
		internal List<string> TruncatedKinds { get; } = [];
		/// <summary>
		/// Solid bodies the walk actually enumerated, which an aborted
		/// collection leaves short. Read <see cref="BodyCountIsExact"/> to
		/// tell a proven zero from an unwalked body.
		/// </summary>
		public int SolidBodyCount { get; internal set; }
		/// <summary>Sheet-body twin of <see cref="SolidBodyCount"/>.</summary>
		public int SheetBodyCount { get; internal set; }

		/// <summary>
		/// Bodies whose walk stopped partway.
		/// </summary>
		public List<string> PartiallyWalkedBodies { get; } = [];
		/// <summary>
		/// Components the walk skipped.
		/// </summary>
		public List<string> SkippedComponents { get; } = [];
		/// <summary>
		/// Face Pids admitted by this walk.
		/// </summary>
		internal HashSet<string> FacePidSet { get; } = [];
		/// <summary>Edge-side twin of <see cref="FacePidSet"/>.</summary>
		internal HashSet<string> EdgePidSet { get; } = [];
		/// <summary>Vertex-side twin of <see cref="FacePidSet"/>.</summary>
		internal HashSet<string> VertexPidSet { get; } = [];
		/// <summary>
		/// Public, unlike the internal Pid sets above, so it is serialized with the snapshot.
		/// </summary>
		public List<string> WalkedComponents { get; } = [];


		/// <summary>
		/// True when the body totals are trustworthy
		/// - the walk enumerated every body the document holds, so 0 means a
		/// proven 0. False names the one case where 0 means absence:
		/// an interrupted walk, whose aborted phase left its bodies unwalked.
		/// </summary>
		public bool BodyCountIsExact =>
			!TruncatedKinds.Contains("components")
			&& !TruncatedKinds.Contains("bodies")
			&& !TruncatedKinds.Contains("the walk itself (it threw partway through)");

		/// <summary>
		/// Null when the walk was not truncated. When it was, the note is built from the cap kinds
		/// and the partially walked bodies.
		/// </summary>
		public string TruncationNote => Truncated
			? TopologyCapPolicy.TruncationNote(
				TruncatedKinds, PartiallyWalkedBodies)
			: null;
	}

	/// <summary>
	/// A vertex on a body, with its world-space position in mm.
	/// </summary>
	public sealed class VertexTopologyInfo
	{
		[JsonConverter(typeof(VertexHandleJson))]
		public string Pid { get; init; } = "";
		/// <summary>
		/// Defaults to empty, so a vertex with no position serializes as [] rather than null.
		/// </summary>
		public double[] PositionMm { get; init; } = Array.Empty<double>();
	}

	/// <summary>
	/// Combined result of a native topology extraction: faces, edges and
	/// vertices.
	/// </summary>
	public sealed class NewTopologyResult
	{
		public List<FaceTopologyInfo> Faces { get; } = new();
		public List<EdgeTopologyInfo> Edges { get; } = new();
		public List<VertexTopologyInfo> Vertices { get; } = new();
		/// <summary>
		/// Settable and not tied to Faces.Count, so it can report more faces than the list holds.
		/// </summary>
		public int TotalFaces { get; set; }
		public int TotalEdges { get; set; }
		/// <summary>
		/// True if any one of the three lists has entries. The Total counters are not consulted.
		/// </summary>
		public bool HasAny => Faces.Count > 0 || Edges.Count > 0 || Vertices.Count > 0;

		/// <summary>
		/// The result records for the created faces - projected from
		/// <see cref="Faces"/>.
		/// </summary>
		public List<CreatedFace> CreatedFacesForResult =>
			Faces.ConvertAll(f => new CreatedFace(
				TopologyHandles.Issue('f', f.Pid),
				f.Type,
				f.AreaMm2,
				f.RadiusMm,
				f.BoxCenterMm,
				f.PointOnFaceMm,
				f.AxisNormal,
				// Bore-ness only means something for types that can be
				// bored; every other type reports null, not false.
				CylinderConcavity.CanBeBored(f.Type) ? f.IsBore : null,
				f.NormalSpreadDeg));

		/// <summary>
		/// Projection of <see cref="Edges"/> for the result - sibling of
		/// <see cref="CreatedFacesForResult"/>.
		/// </summary>
		public List<CreatedEdge> CreatedEdgesForResult =>
			Edges.ConvertAll(e => new CreatedEdge(
				TopologyHandles.Issue('e', e.Pid),
				e.Type,
				e.LengthMm,
				e.RadiusMm,
				e.CenterMm,
				e.MidpointMm,
				e.NormalDeviationDeg,
				e.IsSharp,
				e.IsFilletBoundary ? true : null));
	}

	/// <summary>
	/// One created face as the result reports it.
	/// </summary>
	public sealed record CreatedFace(
		string Pid,
		string Type,
		double? AreaMm2,
		double? RadiusMm,
		double[] BoxCenterMm,
		double[] PointOnFaceMm,
		double[] AxisNormal,
		bool? IsBore,
		double? NormalSpreadDeg);
}
