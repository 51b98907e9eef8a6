/*
 * Defines the JSON contract for a batch of 3D-sketch entities and a small record of created
 * segments. Sketch3DCreateSpec holds the ordered entity list and a RequireClosed flag. Each
 * Sketch3DEntitySpec carries the fields of every kind at once, and Kind decides which ones the
 * drawer reads; fields a record leaves out keep their defaults. CapturedSegment3D pairs a created
 * sketch segment with the start and end coordinates it was drawn with. The drawer builds a list of
 * these as entities are drawn, and Fillet and Chamfer records later use that list to find the two
 * curves meeting at a vertex.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Vellafen.FeatureEngine.Operations.SketchCreate;

namespace Vellafen.FeatureEngine.Operations.Sketch3DCreate
{
    // One 2D sketch-geometry record (line, arc, circle, …) or 3D sketch-geometry record
    // (SketchPoint) plus the two 3D Fillet/Chamfer sub-kinds. Field set is the union of the
    // per-kind parameters; the drawer picks what it needs based on Kind.
    public sealed class Sketch3DEntitySpec
    {
        /// <summary>
        /// Kind selects the fields that are read. For example, Circle reads only X1, Y1, Z1 and
        /// Radius, while Fillet and Chamfer read the Vertex and distance fields.
        /// </summary>
        [JsonPropertyName("kind")]                  public SketchEntityKind Kind { get; init; }

        /// <summary>
        /// The meaning of each numbered point depends on Kind. Line uses points 1 and 2 as its
        /// ends, Midline treats point 1 as the midpoint, and CenterArc treats point 1 as the centre
        /// with points 2 and 3 as the arc ends. Parabola and Conic pass all four points.
        /// Coordinates missing from the JSON stay 0.
        /// </summary>
        [JsonPropertyName("x1")] public double X1 { get; init; }
        [JsonPropertyName("y1")] public double Y1 { get; init; }
        [JsonPropertyName("z1")] public double Z1 { get; init; }
        [JsonPropertyName("x2")] public double X2 { get; init; }
        [JsonPropertyName("y2")] public double Y2 { get; init; }
        [JsonPropertyName("z2")] public double Z2 { get; init; }
        [JsonPropertyName("x3")] public double X3 { get; init; }
        [JsonPropertyName("y3")] public double Y3 { get; init; }
        [JsonPropertyName("z3")] public double Z3 { get; init; }
        [JsonPropertyName("x4")] public double X4 { get; init; }
        [JsonPropertyName("y4")] public double Y4 { get; init; }
        [JsonPropertyName("z4")] public double Z4 { get; init; }

        [JsonPropertyName("radius")]                   public double Radius { get; init; }
        [JsonPropertyName("width")]                    public double Width { get; init; }
        /// <summary>
        /// Side count for Polygon, passed unchanged to CreatePolygon.
        /// </summary>
        [JsonPropertyName("numSides")]                 public int NumSides { get; init; }
        /// <summary>
        /// Defaults to 1 when absent. It goes to CreateTangentArc as an int, to CreateArc cast to
        /// short, and to the centerpoint arc slot helper.
        /// </summary>
        [JsonPropertyName("direction")]                public int Direction { get; init; } = 1;
        /// <summary>
        /// Polygon flag, passed unchanged to CreatePolygon, and true when absent.
        /// </summary>
        [JsonPropertyName("inscribed")]                public bool Inscribed { get; init; } = true;
        [JsonPropertyName("constructionGeometry")]     public bool ConstructionGeometry { get; init; }

        [JsonPropertyName("rho")]                      public double Rho { get; init; }
        /// <summary>
        /// The PartialEllipse start and end angles in degrees, used both to draw the arc and to
        /// compute the endpoints that are captured.
        /// </summary>
        [JsonPropertyName("startAngleDeg")]            public double StartAngleDeg { get; init; }
        [JsonPropertyName("endAngleDeg")]              public double EndAngleDeg { get; init; }

        /// <summary>
        /// EquationDrivenCurve inputs. A null expression becomes an empty string, and a null range
        /// falls back to "0" and "1" in the drawer.
        /// </summary>
        [JsonPropertyName("xExpression")]              public string? XExpression { get; init; }
        [JsonPropertyName("yExpression")]              public string? YExpression { get; init; }
        [JsonPropertyName("zExpression")]              public string? ZExpression { get; init; }
        [JsonPropertyName("rangeStart")]               public string? RangeStart { get; init; }
        [JsonPropertyName("rangeEnd")]                 public string? RangeEnd { get; init; }
        [JsonPropertyName("isAngleRange")]             public bool IsAngleRange { get; init; }
        /// <summary>
        /// Given in degrees and converted to radians before it reaches CreateEquationSpline2.
        /// </summary>
        [JsonPropertyName("rotationAngleDeg")]         public double RotationAngleDeg { get; init; }
        [JsonPropertyName("xOffset")]                  public double XOffset { get; init; }
        [JsonPropertyName("yOffset")]                  public double YOffset { get; init; }
        [JsonPropertyName("lockStart")]                public bool LockStart { get; init; } = true;
        [JsonPropertyName("lockEnd")]                  public bool LockEnd { get; init; } = true;

        [JsonPropertyName("text")]                     public string? Text { get; init; }
        /// <summary>
        /// Applied only when greater than 0; otherwise the text keeps the height InsertSketchText
        /// gives it.
        /// </summary>
        [JsonPropertyName("charHeight")]               public double CharHeight { get; init; }
        [JsonPropertyName("alignment")]                public int Alignment { get; init; }
        /// <summary>
        /// Width factor and character spacing are integers passed straight to InsertSketchText, and
        /// both default to 100.
        /// </summary>
        [JsonPropertyName("widthFactor")]              public int WidthFactor { get; init; } = 100;
        [JsonPropertyName("spaceBetweenChars")]        public int SpaceBetweenChars { get; init; } = 100;

        // (x, y, z) per entry.
        [JsonPropertyName("points")]                   public IReadOnlyList<double[]>? Points { get; init; }
        /// <summary>
        /// Passed to CreateSpline2 along with the Points list. A point given as only x and y gets z
        /// = 0 in the drawer.
        /// </summary>
        [JsonPropertyName("simulateNaturalEnds")]      public bool SimulateNaturalEnds { get; init; } = true;

        /// <summary>
        /// Fillet uses FilletRadius. Chamfer uses the distance and angle form when ChamferAngleDeg
        /// is greater than 0, and the two-distance form otherwise.
        /// </summary>
        [JsonPropertyName("filletRadius")]             public double FilletRadius { get; init; }
        [JsonPropertyName("chamferDistance")]          public double ChamferDistance { get; init; }
        [JsonPropertyName("chamferDistance2")]         public double ChamferDistance2 { get; init; }
        [JsonPropertyName("chamferAngleDeg")]          public double ChamferAngleDeg { get; init; }
        /// <summary>
        /// The corner that a Fillet or Chamfer targets. It matches a captured segment end lying
        /// within 0.002 of this point.
        /// </summary>
        [JsonPropertyName("vertexX")]                  public double VertexX { get; init; }
        [JsonPropertyName("vertexY")]                  public double VertexY { get; init; }
        [JsonPropertyName("vertexZ")]                  public double VertexZ { get; init; }

        // When true, the drawer uses SketchManager::CreateTangentArc instead of
        // CreateArc. The arc inherits C1 continuity with the previous curve from the
        // client. Applies only to CenterArc and ThreePointArc entities.
        [JsonPropertyName("tangentToPrevious")]        public bool TangentToPrevious { get; init; }
    }

    // Top-level command: a batch of 3D-sketch entities.
    public sealed class Sketch3DCreateSpec
    {
        /// <summary>
        /// Defaults to an empty list when the JSON omits "entities", so a missing array yields an
        /// empty batch rather than null.
        /// </summary>
        [JsonPropertyName("entities")]
        public IReadOnlyList<Sketch3DEntitySpec> Entities { get; init; } = new List<Sketch3DEntitySpec>();

        /// <summary>
        /// Flag carried with the batch; nothing in the drawer reads it.
        /// </summary>
        [JsonPropertyName("requireClosed")] public bool RequireClosed { get; init; }
    }

    /// <summary>
    /// An immutable pairing of a segment with the endpoints passed to its create call. The
    /// endpoints are not read back from the sketch, so vertex matching relies on the input
    /// coordinates.
    /// </summary>
    internal readonly struct CapturedSegment3D
    {
        public readonly SolidWorks.Interop.sldworks.ISketchSegment Segment;
        /// <summary>
        /// Start point (Sx, Sy, Sz) and end point (Ex, Ey, Ez) of the segment.
        /// </summary>
        public readonly double Sx, Sy, Sz, Ex, Ey, Ez;
        public CapturedSegment3D(SolidWorks.Interop.sldworks.ISketchSegment seg, double sx, double sy, double sz, double ex, double ey, double ez)
        {
            Segment = seg; Sx = sx; Sy = sy; Sz = sz; Ex = ex; Ey = ey; Ez = ez;
        }
    }
}
