/*
 * Publishes the contract for sketch_rotate_entities. It covers guidance on choosing it over a
 * revolve, where segment PIDs come from, the input schema and the reply shape. The defaults its
 * text describes are the ones SketchRotateInputNormalizer fills in when a field is absent: centre
 * at the sketch origin, Z axis, one copy, and keepRelations false. The descriptions and the parser
 * therefore have to change together. The reply shape promises featureCountDelta 0, and
 * SketchRotateExecutor sets exactly that value on success.
 */
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.SketchRotate;

/// <summary>
/// Native "rotate sketch entities": rotates selected sketch segments in their own plane through
/// <c>ModelDocExtension.RotateOrCopy</c>, optionally leaving the originals and rotating copies.
/// </summary>
public static class SketchRotateContracts
{
    /// <summary>
    /// ErrorTypes reuses SketchEditContract's list, so this tool reports the same error codes as
    /// the other sketch-edit tools, and any change to that shared list changes this contract too.
    /// The schema lists only in-plane fields. The normalizer also accepts centerZMm and
    /// axisXMm/axisYMm/axisZMm, and these pass unchanged to RotateOrCopy. angleDegrees follows the
    /// counter-clockwise-positive sense in the sketch plane. With axisZMm negative, the executor's
    /// readback reverses that sense.
    /// </summary>
    public static readonly NativeToolContract SketchRotate = new NativeToolContract
    {
        UseWhen =
            "Rotate sketch entities about a center point and axis. Use for in-sketch rotation " +
            "(not 3D revolve features).",
        DocType = null,
        RequiresSelection = false,
        PrimaryEntityField = "segmentPids",
        EntityIdentityFields = ["segmentPids"],
        EntityResolutionHint =
            "get_sketch_introspection → segmentPids; centerXMm/centerYMm = rotation center (default origin).",
        StaticPreconditions = new[]
        {
            "segmentPids[] and angleDegrees required.",
            "centerXMm/centerYMm = rotation center; axis defaults to Z (0,0,1) for 2D sketches.",
            "IModelDocExtension.RotateOrCopy after PID selection; angle in degrees converted to radians.",
        },
        Guarantees = ["Rotates selected entities about the specified center and axis."],
        RoutingHints =
            ["Revolving a profile into a 3D solid → create_revolve_boss; this rotates sketch geometry in its own plane."],
        OutputShape =
            "{ success, featureName (the edited sketch), featureCountDelta: 0 (edits geometry in the "
            + "sketch, adds no feature), userFacingMessage, durationMs }",
        ErrorTypes = SketchEditContract.ErrorTypes,
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                sketchName = new
                {
                    type = "string",
                    description =
                        "Name of the sketch holding the entities, from list_features or get_sketch_introspection. " +
                        "Either sketchName or sketchPid identifies it.",
                },
                segmentPids = new
                {
                    type = "array",
                    items = new { type = "string" },
                },
                angleDegrees = new
                {
                    type = "number",
                    description = "Rotation in degrees about the centre point, counter-clockwise positive in the sketch plane.",
                },
                centerXMm = new
                {
                    type = "number",
                    description = "X of the rotation centre in sketch-plane millimetres; default the sketch origin.",
                },
                centerYMm = new
                {
                    type = "number",
                    description = "Y of the rotation centre in sketch-plane millimetres; default the sketch origin.",
                },
                copy = new
                {
                    type = "boolean",
                    description =
                        "True leaves the originals in place and transforms copies; false moves the originals.",
                },
                numCopies = new
                {
                    type = "integer",
                    description = "How many copies to make when copy is true; default 1.",
                },
                keepRelations = new
                {
                    type = "boolean",
                    description =
                        "Default false. True keeps the sketch relations on the entities that are not moving; false detaches them first.",
                },
            },
            required = new[] { "sketchName", "segmentPids", "angleDegrees" },
        },
    };
}
