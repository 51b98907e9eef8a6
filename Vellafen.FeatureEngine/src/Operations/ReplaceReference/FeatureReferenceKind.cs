using System.Collections.Generic;
using System.Linq;

namespace Vellafen.FeatureEngine.Operations.ReplaceReference;

/// <summary>
/// The kind of reference a feature carries. Chosen by the caller, never inferred from which
/// fields were supplied — two kinds share the same source and the same anchor fields, so the
/// fields do not disambiguate them.
/// </summary>
public enum FeatureReferenceKind
{
    /// <summary>Sketch profile plane, or the sketch plane a feature was built on.</summary>
    SketchPlane,

    /// <summary>
    /// The face an up_to_surface extrude grows to — or the face an extrude carrying
    /// offset_from_surface is measured FROM. The end condition distinguishes them.
    /// </summary>
    ExtrudeEndFace,

    /// <summary>Every edge a fillet smooths.</summary>
    FilletEdges,
}

/// <summary>The sources a kind can take, in the order they are named to the caller.</summary>
public static class FeatureReferenceKinds
{
    public const string SketchPlaneToken = "sketch_plane";
    public const string ExtrudeEndFaceToken = "extrude_end_face";
    public const string FilletEdgesToken = "fillet_edges";

    public static readonly IReadOnlyList<string> Tokens =
        new[] { SketchPlaneToken, ExtrudeEndFaceToken, FilletEdgesToken };

    /// <summary>
    /// Every kind not named above maps to the fillet token, so a new enum member must be added
    /// here.
    /// </summary>
    public static string TokenOf(FeatureReferenceKind kind) => kind switch
    {
        FeatureReferenceKind.SketchPlane => SketchPlaneToken,
        FeatureReferenceKind.ExtrudeEndFace => ExtrudeEndFaceToken,
        _ => FilletEdgesToken,
    };

    /// <summary>Case-insensitive, tolerant of the spellings a model naturally reaches for.</summary>
    public static bool TryParse(string? raw, out FeatureReferenceKind kind)
    {
        // The out value is set even on failure; callers must use the return value, not the kind.
        kind = FeatureReferenceKind.SketchPlane;
        if (string.IsNullOrWhiteSpace(raw)) return false;

        // Example: " End-Face " becomes "end_face", which maps to ExtrudeEndFace.
        switch (raw.Trim().Replace(" ", "_").Replace("-", "_").ToLowerInvariant())
        {
            case SketchPlaneToken:
            case "sketchplane":
            case "plane":
            case "sketch":
                kind = FeatureReferenceKind.SketchPlane;
                return true;
            case ExtrudeEndFaceToken:
            case "extrudeendface":
            case "end_face":
            case "endface":
            case "up_to_face":
            case "up_to_surface":
                kind = FeatureReferenceKind.ExtrudeEndFace;
                return true;
            case FilletEdgesToken:
            case "filletedges":
            case "fillet_edge":
            case "edges":
            case "edge":
                kind = FeatureReferenceKind.FilletEdges;
                return true;
        }
        return false;
    }

    /// <summary>The sources a kind accepts — one for a face or an edge set, two for a plane.</summary>
    public static IReadOnlyList<ReferenceSource> SourcesFor(FeatureReferenceKind kind) => kind switch
    {
        FeatureReferenceKind.SketchPlane => new[] { ReferenceSource.Plane, ReferenceSource.Face },
        FeatureReferenceKind.ExtrudeEndFace => new[] { ReferenceSource.Face },
        _ => new[] { ReferenceSource.Edges },
    };

    /// <summary>
    /// The anchor fields a kind's sources are supplied by — the ONLY fields that kind accepts.
    /// Rendered with <c>or</c> because the tool accepts either encoding.
    /// </summary>
    public static string FieldsFor(FeatureReferenceKind kind)
        => string.Join(" or ", SourcesFor(kind).Select(FieldsFor));

    /// <summary>
    /// Face and edge sources each accept two encodings, shown with a slash.
    /// </summary>
    public static string FieldsFor(ReferenceSource source) => source switch
    {
        ReferenceSource.Plane => "planeName",
        ReferenceSource.Face => "facePid/faceSelector",
        _ => "edgePids/edgeSelector",
    };

    /// <summary>
    /// The sources a spec actually supplies, for checking those against what a kind accepts.
    /// </summary>
    public static IReadOnlyList<ReferenceSource> Supplied(ReplaceReferenceSpec spec)
    {
        // More than one source can be supplied at once; the caller checks each against the kind.
        var supplied = new List<ReferenceSource>(3);
        if (!string.IsNullOrWhiteSpace(spec.PlaneName)) supplied.Add(ReferenceSource.Plane);
        if (!string.IsNullOrWhiteSpace(spec.FacePid) || !string.IsNullOrWhiteSpace(spec.FaceSelector))
            supplied.Add(ReferenceSource.Face);
        // A list of only blank PIDs counts as no edges.
        if (spec.EdgePids.Any(p => !string.IsNullOrWhiteSpace(p)) || !string.IsNullOrWhiteSpace(spec.EdgeSelector))
            supplied.Add(ReferenceSource.Edges);
        return supplied;
    }

    public static bool Serves(ReferenceSource source, FeatureReferenceKind kind)
        => SourcesFor(kind).Contains(source);
}
