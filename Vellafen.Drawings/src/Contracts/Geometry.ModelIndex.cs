// Contracts/Geometry.ModelIndex.cs
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// Dimension record as carried in the JSON index, with property names fixed by JsonPropertyName so
/// renaming the C# members does not change the wire format.
/// </summary>
public sealed class IndexedDimension
{
    [JsonPropertyName("valueMm")] public double ValueMm { get; set; }
    [JsonPropertyName("markedForDrawing")] public bool MarkedForDrawing { get; set; }
    [JsonPropertyName("toleranceType")] public string ToleranceType { get; set; }
    /// <summary>
    /// Both tolerance bounds are nullable, so a missing bound stays null rather than being read as
    /// zero.
    /// </summary>
    [JsonPropertyName("toleranceMinMm")] public double? ToleranceMinMm { get; set; }
    [JsonPropertyName("toleranceMaxMm")] public double? ToleranceMaxMm { get; set; }
    [JsonPropertyName("driven")] public bool Driven { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; } = "";
}

/// <summary>
/// Solid or sheet body entry; Name defaults to an empty string so a body without a name still
/// serialises as "" rather than null.
/// </summary>
public sealed class IndexedBody
{
    [JsonPropertyName("isSheet")] public bool IsSheet { get; set; }
    [JsonPropertyName("extents")] public ExtentsMm Extents { get; set; }
    [JsonPropertyName("faceCount")] public int FaceCount { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; } = "";
}

public sealed class IndexedHole
{
    [JsonPropertyName("featureName")] public string FeatureName { get; set; }
    [JsonPropertyName("componentName")] public string ComponentName { get; set; }
    [JsonPropertyName("diameterMm")] public double DiameterMm { get; set; }
    /// <summary>
    /// Null depth is distinct from zero, which leaves room for holes whose depth is not given, such
    /// as through holes flagged by IsThrough.
    /// </summary>
    [JsonPropertyName("depthMm")] public double? DepthMm { get; set; }
    [JsonPropertyName("isThrough")] public bool IsThrough { get; set; }
    [JsonPropertyName("threaded")] public bool Threaded { get; set; }
    [JsonPropertyName("fastenerSize")] public string FastenerSize { get; set; }
    [JsonPropertyName("counterboreDiameterMm")] public double? CounterboreDiameterMm { get; set; }
    [JsonPropertyName("countersinkDiameterMm")] public double? CountersinkDiameterMm { get; set; }
    [JsonPropertyName("position")] public PointMm Position { get; set; }
    [JsonPropertyName("axis")] public DirectionXyz Axis { get; set; }
    /// <summary>
    /// Kind falls back to "unknown" when the JSON omits it, so readers always get a non-null
    /// string.
    /// </summary>
    [JsonPropertyName("kind")] public string Kind { get; set; } = "unknown";
}

public sealed class IndexedCylinder
{
    [JsonPropertyName("radiusMm")] public double RadiusMm { get; set; }
    /// <summary>
    /// Nullable so that "not determined" can be told apart from an explicit false.
    /// </summary>
    [JsonPropertyName("isBore")] public bool? IsBore { get; set; }
    [JsonPropertyName("axis")] public DirectionXyz Axis { get; set; }
    [JsonPropertyName("center")] public PointMm Center { get; set; }
    [JsonPropertyName("extents")] public ExtentsMm Extents { get; set; }
    [JsonPropertyName("owningFeature")] public string OwningFeature { get; set; }
    /// <summary>
    /// Defaults to true when the JSON has no wallGoesRound property, so only an explicit false
    /// turns it off.
    /// </summary>
    [JsonPropertyName("wallGoesRound")] public bool WallGoesRound { get; set; } = true;
}

public sealed class IndexedPlane
{
    [JsonPropertyName("normal")] public DirectionXyz Normal { get; set; }
    [JsonPropertyName("center")] public PointMm Center { get; set; }
    [JsonPropertyName("areaMm2")] public double AreaMm2 { get; set; }
    [JsonPropertyName("extents")] public ExtentsMm Extents { get; set; }
    [JsonPropertyName("owningFeature")] public string OwningFeature { get; set; }
}

public sealed class IndexedComponent
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("path")] public string Path { get; set; }
    [JsonPropertyName("configuration")] public string Configuration { get; set; }
    /// <summary>
    /// A component read without instanceCount counts as one instance, not zero.
    /// </summary>
    [JsonPropertyName("instanceCount")] public int InstanceCount { get; set; } = 1;
    [JsonPropertyName("position")] public PointMm Position { get; set; }
    [JsonPropertyName("extents")] public ExtentsMm Extents { get; set; }
    [JsonPropertyName("suppressed")] public bool Suppressed { get; set; }
    [JsonPropertyName("isSubAssembly")] public bool IsSubAssembly { get; set; }
    /// <summary>
    /// TopLevel and ExcludedFromBom are left out of the output when null, so they appear in the
    /// JSON only once they have been set.
    /// </summary>
    [JsonPropertyName("topLevel")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? TopLevel { get; set; }
    [JsonPropertyName("excludedFromBom")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? ExcludedFromBom { get; set; }
    [JsonPropertyName("description")]
    public string Description { get; set; }
    [JsonPropertyName("partType")]
    public string PartType { get; set; }
}

public sealed class SymmetryFacts
{
    [JsonPropertyName("mirrorPlanes")]
    public List<string> MirrorPlanes { get; set; } = new List<string>();

    [JsonPropertyName("rotationalAxis")]
    public string RotationalAxis { get; set; }

    [JsonPropertyName("basis")]
    public string Basis { get; set; }

    /// <summary>
    /// Builds the prefix that a mirror-plane string starts with when that plane is normal to the
    /// axis: the plane name from GeometryAxis.PlaneNormalTo followed by " at ".
    /// IsMirroredAcrossThePlaneNormalTo matches entries against this prefix ordinally, so
    /// MirrorPlanes entries must keep exactly this form to be found.
    /// </summary>
    public static string MirrorPlaneNormalTo(int axis) { return GeometryAxis.PlaneNormalTo(axis) + " at "; }

    // whether any mirror plane is normal to the axis
    public bool IsMirroredAcrossThePlaneNormalTo(int axis) { return MirrorPlanes.Exists(plane => plane.StartsWith(MirrorPlaneNormalTo(axis), StringComparison.Ordinal)); }
}

public sealed class MassFacts
{
    [JsonPropertyName("volumeMm3")]
    public double? VolumeMm3 { get; set; }

    [JsonPropertyName("surfaceAreaMm2")]
    public double? SurfaceAreaMm2 { get; set; }

    [JsonPropertyName("massKg")]
    public double? MassKg { get; set; }

    [JsonPropertyName("centerOfMass")]
    public PointMm CenterOfMass { get; set; }

    /// <summary>
    /// Starts as an empty list, so code that reads it sees no axes rather than null when none were
    /// recorded.
    /// </summary>
    [JsonPropertyName("principalAxes")]
    public List<PrincipalAxis> PrincipalAxes { get; set; } = new List<PrincipalAxis>();
}

public sealed class PrincipalAxis
{
    [JsonPropertyName("direction")]
    public DirectionXyz Direction { get; set; } = new DirectionXyz();

    [JsonPropertyName("momentKgMm2")]
    public double MomentKgMm2 { get; set; }
}

// Puts every list of the index into one stable order.
public static class ModelGeometryOrder
{
    /// <summary>
    /// Sorts each list and writes it back onto the same index object, then returns that same
    /// instance, so the caller's index is changed in place. Sort keys use ordinal comparison and
    /// fixed-format positions, which gives the same order regardless of the current culture or the
    /// input order.
    /// </summary>
    public static ModelGeometryIndex Canonicalise(ModelGeometryIndex index)
    {
        ArgumentNullException.ThrowIfNull(index);

        // Features go by type name, then name, then component name, with a null component treated
        // as "" so those sort first.
        index.Features = index.Features
            .OrderBy(feature => feature.TypeName, StringComparer.Ordinal)
            .ThenBy(feature => feature.Name, StringComparer.Ordinal)
            .ThenBy(feature => feature.ComponentName ?? "", StringComparer.Ordinal)
            .ToList();

        // Holes with the same feature, component and diameter are separated by their formatted
        // position.
        index.Holes = index.Holes
            .OrderBy(hole => hole.FeatureName ?? "", StringComparer.Ordinal)
            .ThenBy(hole => hole.ComponentName ?? "", StringComparer.Ordinal)
            .ThenBy(hole => hole.DiameterMm)
            .ThenBy(hole => Where(hole.Position), StringComparer.Ordinal)
            .ToList();

        // Cylinders follow the same pattern as holes, keyed by owning feature, radius, then
        // centre.
        index.Cylinders = index.Cylinders
            .OrderBy(cylinder => cylinder.OwningFeature ?? "", StringComparer.Ordinal)
            .ThenBy(cylinder => cylinder.RadiusMm)
            .ThenBy(cylinder => Where(cylinder.Center), StringComparer.Ordinal)
            .ToList();

        // Within an owning feature, the largest faces come first, because area is sorted
        // descending.
        index.AngledFaces = index.AngledFaces
            .OrderBy(plane => plane.OwningFeature ?? "", StringComparer.Ordinal)
            .ThenByDescending(plane => plane.AreaMm2)
            .ThenBy(plane => Where(plane.Center), StringComparer.Ordinal)
            .ToList();

        // Components are ordered by name only, and LINQ's OrderBy is stable, so components with
        // equal names keep their incoming relative order.
        index.Components = index.Components
            .OrderBy(component => component.Name, StringComparer.Ordinal)
            .ToList();

        return index;
    }

    /// <summary>
    /// Turns a point into an invariant-culture sort key with at most three decimals, e.g. (1.23456,
    /// -2, 0) gives "1.235,-2,0". A null point gives "", which sorts before any coordinate. The key
    /// is compared as a string, not as numbers, so "10,0,0" sorts before "2,0,0".
    /// </summary>
    static string Where(PointMm point)
    {
        return point != null ? FormattableString.Invariant($"{point.X:0.###},{point.Y:0.###},{point.Z:0.###}") : "";
    }
}
