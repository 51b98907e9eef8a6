namespace Vellafen.FeatureEngine.Dispatch;

/// <summary>
/// Accepted spellings for each input concept, one named set per concept, compared case-insensitively.
/// </summary>
public static class InputAliases
{
    /// <summary>Spellings for one concept.</summary>
    public static IReadOnlySet<string> Of(params string[] spellings)
        => new HashSet<string>(spellings, StringComparer.OrdinalIgnoreCase).ToReadOnlySet();

    /// <summary>The concepts' spellings as one concept's — for a handler that reads two concepts off one key.</summary>
    public static IReadOnlySet<string> Union(params IReadOnlySet<string>[] concepts)
    {
        // The comparer is set again here because the sets passed in may each carry their own; with
        // it, the merged set always ignores case.
        var union = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var concept in concepts)
            foreach (var spelling in concept)
                union.Add(spelling);
        // Overlapping spellings such as "type" in several concepts collapse to one entry, so any
        // key present in one of the inputs is present in the result.
        return union.ToReadOnlySet();
    }

    /// <summary>
    /// One concept plus this handler's own spellings.
    /// </summary>
    public static IReadOnlySet<string> Plus(this IReadOnlySet<string> concept, params string[] spellings)
        => Union(concept, Of(spellings));

    /// <summary>A flip of the direction.</summary>
    public static readonly IReadOnlySet<string> FlipDirection = Of(
        "flipDirection", "flip_direction", "flipdirection",
        "reverseDirection", "reverse_direction", "reversedirection",
        "flip", "reverse", "flipDir", "flip_dir", "reverseDir", "reverse_dir");

    /// <summary>
    /// A bare direction — `direction: 1`.
    /// </summary>
    public static readonly IReadOnlySet<string> BareDirection = Of("dir", "direction");

    /// <summary>An extrude's end condition.</summary>
    public static readonly IReadOnlySet<string> EndCondition = Of(
        "endCondition", "end_condition", "endcondition",
        "endType", "end_type", "endtype",
        "terminationType", "termination",
        "depthCondition", "depth_condition");

    /// <summary>`condition` and `type` said loosely.</summary>
    public static readonly IReadOnlySet<string> EndConditionSaidLoosely = Of("condition", "type");

    /// <summary>A draft angle in degrees.</summary>
    public static readonly IReadOnlySet<string> DraftAngleDeg = Of(
        "draftAngleDeg", "draft_angle_deg", "draftangledeg",
        "draftAngle", "draft_angle", "draftangle",
        "draft", "draftDeg", "draft_deg", "taperAngle", "taper_angle", "taper");

    /// <summary>`draftInward`'s direction flag, named loosely.</summary>
    public static readonly IReadOnlySet<string> DraftInward = Of(
        "draftInward", "draft_inward", "draftinward",
        "inward", "draftDirection", "draft_direction");

    /// <summary>Whether the feature is a thin feature.</summary>
    public static readonly IReadOnlySet<string> ThinFeature = Of(
        "thinFeature", "thin_feature", "thinfeature", "thin",
        "thinWall", "thin_wall", "isThin", "is_thin", "isThinBody", "hollow");

    /// <summary>Whether the result merges into the existing body.</summary>
    public static readonly IReadOnlySet<string> MergeResult = Of(
        "merge", "mergeResult", "merge_result", "mergeResults", "mergeBodies", "merge_bodies");

    /// <summary>Whether the result may stay a separate body.</summary>
    public static readonly IReadOnlySet<string> SeparateBody = Of(
        "allowSeparateBody", "allow_separate_body", "allowseparatebody",
        "separateBody", "separate_body",
        "allowDisconnected", "allow_disconnected",
        "newBody", "new_body", "noMerge", "no_merge");

    /// <summary>A thin wall's width, in millimetres.</summary>
    public static readonly IReadOnlySet<string> WallThicknessMm = Of(
        "wallThicknessMm", "wall_thickness_mm", "wallthicknessmm",
        "wallThickness", "wall_thickness",
        "thicknessMm", "thickness_mm", "thinWallThickness", "thin_wall_thickness",
        "wallWidth", "wall_width", "thk", "thk1", "thickness");

    /// <summary>The same width in metres.</summary>
    public static readonly IReadOnlySet<string> WallThicknessMeters = Of("wallThicknessMeters", "wall_thickness_meters", "wallThicknessM", "wall_thickness_m");

    /// <summary>A thickness in metres.</summary>
    public static readonly IReadOnlySet<string> ThicknessMeters = Of("thicknessMeters", "thickness_meters", "thicknessM", "thickness_m");

    /// <summary>The persistent reference of a face.</summary>
    public static readonly IReadOnlySet<string> FacePid = Of(
        "facePid", "face_pid", "facepid", "face",
        "faceRef", "faceReference", "face_reference",
        "faceId", "face_id", "faceid", "facePersistentRef", "face_persistent_ref");

    /// <summary>A selector naming a face.</summary>
    public static readonly IReadOnlySet<string> FaceSelector = Of(
        "faceSelector", "face_selector", "faceselector", "faceDirection", "face_direction",
        "onFaceSelector", "sketchFace", "sketch_face",
        "profileFaceSelector", "profile_face_selector", "profileFace", "profile_face");

    /// <summary>The persistent reference of a target face.</summary>
    public static readonly IReadOnlySet<string> TargetFacePid = Of(
        "targetFacePid", "target_face_pid", "targetfacepid", "targetFacePID", "target_face_PID",
        "targetPid", "target_pid", "endFacePid", "end_face_pid", "endFacePID",
        "terminationFace", "termination_face", "terminationFacePid", "termination_face_pid",
        "upToSurfacePid", "up_to_surface_pid", "surfacePid", "upToFacePid", "up_to_face_pid",
        "toFacePid", "to_face_pid");

    /// <summary>A selector naming a target face.</summary>
    public static readonly IReadOnlySet<string> TargetFaceSelector = Of(
        "targetFaceSelector", "target_face_selector", "targetfaceselector",
        "terminationFaceSelector", "termination_face_selector", "toFaceSelector", "to_face_selector");

    /// <summary>Persistent references of edges.</summary>
    public static readonly IReadOnlySet<string> EdgePids = Of("edgePids", "edge_pids", "edgePid", "edge_pid");

    /// <summary>A selector naming edges.</summary>
    public static readonly IReadOnlySet<string> EdgeSelector = Of(
        "edgeSelector", "edge_selector", "edgeselector", "edgeSelect",
        "edgeDirection", "edge_direction", "direction",
        "edgeType", "edge_type", "edgeFilter", "edge_filter");

    /// <summary>Whether a pattern copies geometry only.</summary>
    public static readonly IReadOnlySet<string> GeometryPattern = Of(
        "geometryPattern", "geometry_pattern", "geometryOnly", "geometry_only",
        "patternBodyOnly", "pattern_body_only");

    /// <summary>The number of instances of a pattern.</summary>
    public static readonly IReadOnlySet<string> InstanceCount = Of(
        "totalInstances", "total_instances", "totalinstances", "count", "instances",
        "numberOfInstances", "number_of_instances", "instanceCount", "instance_count", "n", "num");

    /// <summary>The name of a configuration.</summary>
    public static readonly IReadOnlySet<string> ConfigurationName = Of(
        "configuration", "configurationName", "configuration_name", "configurationname",
        "configName", "config_name", "configname", "config",
        "targetConfiguration", "target_configuration");

    /// <summary>Which configurations a change applies to.</summary>
    public static readonly IReadOnlySet<string> ConfigurationScope = Of(
        "configurationOption", "configuration_option", "configoption", "configOption",
        "config_option", "configScope", "config_scope", "scope");

    /// <summary>The name of a dimension.</summary>
    public static readonly IReadOnlySet<string> DimensionName = Of(
        "dimensionName", "dimension_name", "dimensionname", "dimName", "dim_name", "dim",
        "paramName", "param_name", "parameter", "param", "name",
        "featureDimension", "feature_dimension");

    /// <summary>The value of a dimension.</summary>
    public static readonly IReadOnlySet<string> DimensionValue = Of(
        "value", "val", "amount", "target", "newDimension", "newValue", "new_value",
        "targetValue", "target_value", "length", "width", "height");

    /// <summary>A value in metres.</summary>
    public static readonly IReadOnlySet<string> ValueMeters = Of(
        "valueMeters", "value_meters", "valuemeters", "valueM", "value_m", "lengthM");

    /// <summary>A radius in metres.</summary>
    public static readonly IReadOnlySet<string> RadiusMeters = Of(
        "radiusMeters", "radius_meters", "radiusM", "radius_m", "radMeters", "rad_meters");

    /// <summary>A filter on names.</summary>
    public static readonly IReadOnlySet<string> NameFilter = Of("nameFilter", "name_filter", "namefilter", "filter", "pattern");

    /// <summary>The persistent reference of a feature.</summary>
    public static readonly IReadOnlySet<string> FeaturePid = Of("featurePid", "feature_pid", "featurepid");

    /// <summary>The family of a hole.</summary>
    public static readonly IReadOnlySet<string> HoleFamily = Of(
        "holeFamily", "hole_family", "family", "holeType", "hole_type", "type");

    /// <summary>The size of a hole.</summary>
    public static readonly IReadOnlySet<string> HoleSize = Of(
        "size", "holeSize", "hole_size", "designation", "thread", "threadSize", "thread_size",
        "callout", "fastenerSize", "fastener_size");

    /// <summary>A distance in millimetres.</summary>
    public static readonly IReadOnlySet<string> DistanceMm = Of(
        "distance", "distanceMm", "distance_mm", "gap", "gapMm", "gap_mm", "offset", "offsetMm", "offset_mm");

    /// <summary>A second distance in millimetres.</summary>
    public static readonly IReadOnlySet<string> SecondDistanceMm = Of(
        "distance2Mm", "distance2_mm", "distance2mm", "d2Mm", "d2_mm", "d2",
        "width2Mm", "width2_mm", "width2mm", "otherDist", "otherDistMm",
        "otherDistance", "other_distance", "secondDistance", "second_distance",
        "secondDistanceMm", "second_distance_mm");

    /// <summary>An angle in degrees.</summary>
    public static readonly IReadOnlySet<string> AngleDeg = Of(
        "angle", "angleDeg", "angle_deg", "angledeg", "angleDegrees", "angle_degrees", "deg", "degrees", "a");

    /// <summary>An angle in radians.</summary>
    public static readonly IReadOnlySet<string> AngleRad = Of(
        "angleRad", "angle_rad", "anglerad", "angleRadians", "angle_radians", "rad", "radians");

    /// <summary>The entities of a sketch.</summary>
    public static readonly IReadOnlySet<string> SketchEntities = Of("entities", "geometry", "segments", "elements", "items");

    /// <summary>Whether a sketch must be closed.</summary>
    public static readonly IReadOnlySet<string> RequireClosed = Of("requireClosed", "require_closed", "closed");

    /// <summary>The type of an entity.</summary>
    public static readonly IReadOnlySet<string> EntityType = Of(
        "entityType", "entity_type", "entitytype", "type", "kind", "objectType", "object_type");
}
