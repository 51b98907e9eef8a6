using System.Collections.Generic;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.FeatureEngine.Operations.SketchCreate;

/// <summary>
/// The parameter aliases <c>feature_sketch_create</c> reads, gathered in one place.
/// </summary>
internal static class SketchCreateAliases
{
    /// <summary>
    /// All alias sets compare case-insensitively, so camel and lower-case spellings overlap and
    /// both are harmless to list.
    /// </summary>
    internal static readonly HashSet<string> PlaneKeys = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "plane", "sketchPlane", "sketch_plane", "onPlane", "on_plane",
    };

    internal static readonly HashSet<string> RefPlaneNameKeys = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "refPlaneName", "ref_plane_name", "referencePlaneName", "reference_plane_name",
    };

    internal static readonly HashSet<string> UseSelectedFaceKeys = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "useSelectedFace", "use_selected_face", "useselectedface",
        "onSelectedFace", "on_selected_face",
        "useFace", "use_face", "onFace",
    };

    /// <summary>
    /// Face-selector, entities and require-closed spellings are shared with InputAliases rather
    /// than kept here.
    /// </summary>
    internal static readonly IReadOnlySet<string> FaceSelectorKeys = InputAliases.FaceSelector;

    /// <summary>Spellings of a face id naming the face the sketch is to be placed on.</summary>
    internal static readonly HashSet<string> FacePidKeys = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "facePid", "face_pid", "facepid",
        "targetFacePid", "target_face_pid", "targetfacepid",
        "openFacePid", "open_face_pid", "openfacepid",
        "sketchFacePid", "sketch_face_pid", "sketchfacepid",
    };

    internal static readonly HashSet<string> AnchorXKeys = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "anchorX", "anchor_x", "anchorx",
    };

    internal static readonly HashSet<string> AnchorYKeys = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "anchorY", "anchor_y", "anchory",
    };

    internal static readonly IReadOnlySet<string> EntitiesKeys = InputAliases.SketchEntities;

    internal static readonly IReadOnlySet<string> RequireClosedKeys = InputAliases.RequireClosed;

    /// <summary>
    /// <c>fullyDefine</c> — the operator's ask: dimension the newly drawn entities so the
    /// sketch is FULLY DEFINED.
    /// </summary>
    /// <remarks>
    /// Accepted as <c>fullyDefine</c>, <c>autoConstrain</c> and <c>fullyDefined</c>, each in camel,
    /// snake and lower case.
    /// </remarks>
    internal static readonly HashSet<string> FullyDefineKeys = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "fullyDefine", "fully_define", "fullydefine",
        "autoConstrain", "auto_constrain", "autoconstrain",
        "fullyDefined", "fully_defined", "fullydefined",
    };

    /// <summary>
    /// Spellings that name a target plane or face: the plane, reference-plane-name and face-id keys together.
    /// </summary>
    internal static readonly IReadOnlyCollection<string> NamedTargetKeys = new HashSet<string>(
        [.. PlaneKeys, .. RefPlaneNameKeys, .. FacePidKeys], System.StringComparer.OrdinalIgnoreCase);
}
