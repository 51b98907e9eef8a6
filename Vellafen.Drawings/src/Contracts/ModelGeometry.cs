namespace Vellafen.Drawings.Contracts;

/// <summary>
/// Counts of dimension and annotation candidates found in the model. A missing member deserializes
/// as 0, not as unknown.
/// </summary>
public sealed class DimensionCandidates
{
    [System.Text.Json.Serialization.JsonPropertyName("modelDimensionCount")]
    public int ModelDimensionCount { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("markedForDrawingCount")]
    public int MarkedForDrawingCount { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("holeCalloutCandidateCount")]
    public int HoleCalloutCandidateCount { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("tolerancedDimensionCount")]
    public int TolerancedDimensionCount { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("geometricToleranceCount")]
    public int GeometricToleranceCount { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("datumCount")]
    public int DatumCount { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("surfaceFinishSymbolCount")]
    public int SurfaceFinishSymbolCount { get; set; }
}

// ── What the model is, geometrically ─────────────────────────────────
//
//  Model composition architecture makes its decisions from the model, and the model is
//  known only through extents, feature names, and paths — never through its geometry.
//  This is that missing side: measured, in the same millimetres and the same
//  axis-aligned frame the views frame from.
//
//  Every field is optional. A model that yields none of them reads exactly as it does to
//  a constraint that asks the unknown question — withheld, never contradicted.
//
//  Dictionaries and flags ride outside the geometry state hash, like custom properties
//  do: they inform composition, not the drawing.

/// <summary>An axis-aligned box, millimetres, in the model's own space.</summary>
public sealed class ExtentsMm
{
    [System.Text.Json.Serialization.JsonPropertyName("minX")]
    public double MinX { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("minY")]
    public double MinY { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("minZ")]
    public double MinZ { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("maxX")]
    public double MaxX { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("maxY")]
    public double MaxY { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("maxZ")]
    public double MaxZ { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public double LengthX => MaxX - MinX;

    [System.Text.Json.Serialization.JsonIgnore]
    public double LengthY => MaxY - MinY;

    [System.Text.Json.Serialization.JsonIgnore]
    public double LengthZ => MaxZ - MinZ;

    [System.Text.Json.Serialization.JsonIgnore]
    public double CenterX => (MinX + MaxX) / 2;

    [System.Text.Json.Serialization.JsonIgnore]
    public double CenterY => (MinY + MaxY) / 2;

    [System.Text.Json.Serialization.JsonIgnore]
    public double CenterZ => (MinZ + MaxZ) / 2;

    /// <summary>
    /// Spans are max minus min. A box with min greater than max gives negative lengths, and these
    /// picks take them at face value.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public double LargestSpan => Math.Max(LengthX, Math.Max(LengthY, LengthZ));

    [System.Text.Json.Serialization.JsonIgnore]
    public double SmallestSpan => Math.Min(LengthX, Math.Min(LengthY, LengthZ));

    /// <summary>
    /// Axis index 0 is X, 1 is Y and 2 is Z. Any other value throws rather than clamping.
    /// </summary>
    public double Along(int axis) => axis switch
    {
        0 => LengthX,
        1 => LengthY,
        2 => LengthZ,
        _ => throw new ArgumentOutOfRangeException(nameof(axis)),
    };

    public double MinAlong(int axis) => axis switch
    {
        0 => MinX,
        1 => MinY,
        2 => MinZ,
        _ => throw new ArgumentOutOfRangeException(nameof(axis)),
    };

    public double MaxAlong(int axis) => axis switch
    {
        0 => MaxX,
        1 => MaxY,
        2 => MaxZ,
        _ => throw new ArgumentOutOfRangeException(nameof(axis)),
    };

    /// <summary>
    /// Equal to CenterX, CenterY or CenterZ for axes 0 to 2. Other axes throw through MinAlong.
    /// </summary>
    public double CenterAlong(int axis) => (MinAlong(axis) + MaxAlong(axis)) / 2;

    /// <summary>
    /// True when <paramref name="point"/> lies inside this box, shrunk by
    /// <paramref name="marginMm"/> on every side.
    /// </summary>
    public bool Contains(PointMm point, double marginMm) =>
        point.X >= MinX + marginMm && point.X <= MaxX - marginMm &&
        point.Y >= MinY + marginMm && point.Y <= MaxY - marginMm &&
        point.Z >= MinZ + marginMm && point.Z <= MaxZ - marginMm;

    /// <summary>True when <paramref name="other"/> lies wholly inside this box, each
    /// side shrunk by <paramref name="marginMm"/> — so with a positive margin a feature
    /// lying <i>on</i> the envelope hull does not count as internal.</summary>
    public bool Encloses(ExtentsMm other, double marginMm) =>
        other.MinX >= MinX + marginMm && other.MaxX <= MaxX - marginMm &&
        other.MinY >= MinY + marginMm && other.MaxY <= MaxY - marginMm &&
        other.MinZ >= MinZ + marginMm && other.MaxZ <= MaxZ - marginMm;

    /// <summary>The <c>[minX, minY, minZ, maxX, maxY, maxZ]</c> shape the application
    /// moves and measures boxes in — so a measured box can stand wherever a
    /// manufacturer's moved one has until now.</summary>
    public static ExtentsMm? FromBoxArray(double[]? box) => box is { Length: >= 6 }
        ? new ExtentsMm { MinX = box[0], MinY = box[1], MinZ = box[2], MaxX = box[3], MaxY = box[4], MaxZ = box[5] }
        : null;

    /// <summary>
    /// The smallest box holding both. Neither input is modified. Example: [0,0,0..10,10,10] with
    /// [5,-2,5..20,5,8] gives [0,-2,0..20,10,10].
    /// </summary>
    public static ExtentsMm Union(ExtentsMm a, ExtentsMm b) => new()
    {
        MinX = Math.Min(a.MinX, b.MinX), MinY = Math.Min(a.MinY, b.MinY), MinZ = Math.Min(a.MinZ, b.MinZ),
        MaxX = Math.Max(a.MaxX, b.MaxX), MaxY = Math.Max(a.MaxY, b.MaxY), MaxZ = Math.Max(a.MaxZ, b.MaxZ),
    };
}

/// <summary>A unit direction in the model's own space.</summary>
public sealed class DirectionXyz
{
    /// <summary>The least share of the components' absolute sum that the dominant component
    /// must carry for the direction to count as axis-aligned.</summary>
    private const double AxisAlignedDominance = 0.99;

    [System.Text.Json.Serialization.JsonPropertyName("x")]
    public double X { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("y")]
    public double Y { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("z")]
    public double Z { get; set; }

    public double Along(int axis) => axis switch
    {
        0 => X,
        1 => Y,
        2 => Z,
        _ => throw new ArgumentOutOfRangeException(nameof(axis)),
    };

    /// <summary>The axis this direction runs most nearly along.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int DominantAxis =>
        Math.Abs(X) >= Math.Abs(Y) && Math.Abs(X) >= Math.Abs(Z) ? 0
        : Math.Abs(Y) >= Math.Abs(Z) ? 1
        : 2;

    /// <summary>
    /// True when this direction is axis-aligned to reading precision — what the views
    /// frame from.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsAxisAligned
    {
        get
        {
            // Uses the L1 share, not the angle. (1, 0.005, 0.005) gives 1/1.01 ≈ 0.990, which is
            // aligned. (1, 0.02, 0) gives 1/1.02 ≈ 0.980, which is not. The ratio does not depend
            // on scale, so unnormalized values work too.
            var along = Math.Abs(Along(DominantAxis));
            var total = Math.Abs(X) + Math.Abs(Y) + Math.Abs(Z);
            // A zero vector has no share at all and is never axis-aligned, instead of dividing by
            // zero.
            return total > 0 && along / total >= AxisAlignedDominance;
        }
    }

    /// <summary>Normalizes; null when the array does not determine a direction.</summary>
    public static DirectionXyz? FromArray(double[]? direction)
    {
        // Fewer than three components gives null. Extra components are ignored, both in the length
        // and in the result.
        if (direction == null || direction.Length < 3)
        {
            return null;
        }

        var length = Math.Sqrt((direction[0] * direction[0]) + (direction[1] * direction[1]) + (direction[2] * direction[2]));
        // A zero-length vector gives null, so a returned direction always has unit length.
        return length <= 0
            ? null
            : new DirectionXyz
            {
                X = direction[0] / length,
                Y = direction[1] / length,
                Z = direction[2] / length,
            };
    }
}

/// <summary>A feature of the model, as measured.</summary>
public sealed class IndexedFeature
{
    [System.Text.Json.Serialization.JsonPropertyName("name")]
    public string Name { get; set; } = "";

    /// <summary>"Extent1", "HoleWzd", ... — kept alongside the <see cref="Kind"/> the
    /// matrix is resolved from, because a diagnostic that lets the machine decide what
    /// a feature was is no diagnostic at all.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("typeName")]
    public string TypeName { get; set; } = "";

    /// <summary>
    /// Defaults to "other", so a feature with no resolved kind still carries a kind string.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("kind")]
    public string Kind { get; set; } = "other";

    /// <summary>
    /// The feature's position in the model's feature order, as measured. It is not re-sorted here.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("order")]
    public int Order { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("suppressed")]
    public bool Suppressed { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("extents")]
    public ExtentsMm? Extents { get; set; }

    /// <summary>Centroid over the feature's faces — with no such reading there is
    /// none.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("centroid")]
    public PointMm? Centroid { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("faceCount")]
    public int FaceCount { get; set; }

    /// <summary>
    /// Set when measured. It is not recomputed from Extents here, so it can go stale if Extents is
    /// edited.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("insideEnvelope")]
    public bool InsideEnvelope { get; set; }

    /// <summary>The body this feature was measured within — the body's own name — or
    /// null where the index supplied no frame.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("bodyName")]
    public string? BodyName { get; set; }

    /// <summary>The component this feature was measured within — its transform applied
    /// — or null under the same conditions as <see cref="BodyName"/>.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("componentName")]
    public string? ComponentName { get; set; }

    /// <summary>True when the measurements were returned in the component's own frame,
    /// rather than transformed into the model frame.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("measuredAsItsComponent")]
    public bool MeasuredAsItsComponent { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("dimensions")]
    public List<IndexedDimension> Dimensions { get; set; } = new();
}

/// <summary>The geometric index itself.</summary>
public sealed class ModelGeometryIndex
{
    /// <summary>
    /// Null when the envelope could not be measured. Callers must not treat it as an empty box.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("envelope")]
    public ExtentsMm? Envelope { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("hasExplodedView")]
    public bool? HasExplodedView { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("mass")]
    public MassFacts? Mass { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("faceCount")]
    public int FaceCount { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("edgeCount")]
    public int EdgeCount { get; set; }

    /// <summary>
    /// When true, the lists below are incomplete, and their counts are lower bounds.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("truncated")]
    public bool Truncated { get; set; }

    /// <summary>True when nothing was indexed: no features, no bodies, no holes.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsEmpty => Features.Count == 0 && Bodies.Count == 0 && Holes.Count == 0;

    [System.Text.Json.Serialization.JsonPropertyName("bodies")]
    public List<IndexedBody> Bodies { get; set; } = new();

    [System.Text.Json.Serialization.JsonPropertyName("features")]
    public List<IndexedFeature> Features { get; set; } = new();

    [System.Text.Json.Serialization.JsonPropertyName("holes")]
    public List<IndexedHole> Holes { get; set; } = new();

    [System.Text.Json.Serialization.JsonPropertyName("cylinders")]
    public List<IndexedCylinder> Cylinders { get; set; } = new();

    [System.Text.Json.Serialization.JsonPropertyName("angledFaces")]
    public List<IndexedPlane> AngledFaces { get; set; } = new();

    [System.Text.Json.Serialization.JsonPropertyName("components")]
    public List<IndexedComponent> Components { get; set; } = new();

    /// <summary>
    /// Never null by default, so callers can read Symmetry without a null check unless JSON sets it
    /// to null.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("symmetry")]
    public SymmetryFacts Symmetry { get; set; } = new();

    [System.Text.Json.Serialization.JsonPropertyName("diagnostics")]
    public List<string> Diagnostics { get; set; } = new();
}
