/*
 * Declares the contract the dispatcher exposes for creating a new 3D sketch in a part. It states
 * when to use the tool, that no plane or face selection is needed, the preconditions, guarantees,
 * error types and output shape, and how the result feeds sweeps and lofts. The input schema is
 * built with the statically imported Schema helpers. It describes each entity by a type plus up to
 * four x, y, z points whose roles depend on that type.
 */
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.swconst;
using static Vellafen.FeatureEngine.Dispatch.Schema;

namespace Vellafen.FeatureEngine.Operations.Sketch3DCreate;

/// <summary>
/// Holds the contract in a static read-only field, so one shared instance serves every lookup. It
/// only describes the tool and runs nothing.
/// </summary>
public static class Sketch3DCreateContracts
{
    /// <summary>
    /// Only entities is required at the top level, and only type inside each entity, so any
    /// coordinate may be omitted. The descriptions say an omitted z is 0, which matches the spline
    /// endpoint reader above. The x1 to z4 descriptions must stay in step with how those readers
    /// use each slot. For example, a centre arc keeps its start in slot 2 and its end in slot 3,
    /// and a midline keeps its midpoint in slot 1. Otherwise callers would place points where the
    /// validator does not look.
    /// </summary>
    public static readonly NativeToolContract Create3DSketch = new NativeToolContract
    {
        HonoursUnitHint = true,
        UseWhen =
            "Author geometry in a NEW 3D sketch in global model space — sweep paths, loft guides, " +
            "weldment layouts, 3D splines wrapping solids. create_sketch is 2D-only and cannot " +
            "express these.",
        DocType = swDocumentTypes_e.swDocPART,
        RequiresSelection = false,
        PrimaryEntityField = null,
        EntityResolutionHint = "No plane or face selection — 3D sketches open in global coordinates.",
        StaticPreconditions = new[]
        {
            "No sketch may already be open in edit mode.",
            "At least one entity in the entities array."
        },
        Guarantees = new[]
        {
            "A new 3DSketch feature appears in the Part tree; the tool exits sketch edit mode.",
            "featureName is the 3D sketch name (e.g. 3DSketch1).",
            "EditRebuild3 runs automatically after creation."
        },
        OutputShape =
            "{ success: bool, featureName: string, featureCountDelta: int, userFacingMessage: string, " +
            "warnings: string[], durationMs: int, is3DSketch: true, closed: bool }",
        ErrorTypes = new[]
        {
            new ErrorTypeSpec("PRECONDITION_FAILED",
                "Not a Part; sketch already open; open path when requireClosed=true",
                "Correct input and retry once."),
            new ErrorTypeSpec("SILENT_FAILURE", "3D sketch opened but no feature appeared in the tree",
                "Retry or report to user."),
            new ErrorTypeSpec("ERROR",
                "Insert3DSketch or geometry API threw",
                "Read userFacingMessage, fix the coordinates or point count, and retry once."),
        },
        Composition =
            "create_3d_sketch (path) → create_sweep / create_loft, using featureName as the path.\n" +
            "For holes on faces, use create_hole_wizard or create_sketch(faceSelector) + create_cut_extrude.",
        InputSchema = Object(new (string, object)[]
        {
            ("units", Str("Units of every entity coordinate: " +
                          LinearUnits.SupportedHints +
                          " ('mm' default). Any OTHER value is REJECTED — omit rather than guess.")),
            ("closed", Bool("Default false. Set true only if the 3D path must close.")),
            ("entities", Arr(Obj(new (string, object)[]
                {
                    ("type", Str("Which entity this is. The roles of x1..z4 below are read from it.",
                        SketchEntityKindMap.Vocabulary)),
                    ("x1", Num("Start X / centre X (circle, centerArc, polygon, ellipse) / focus X (parabola) / " +
                               "cap-centre X (straightSlot) / arc start X (centerpointArcSlot) / " +
                               "perimeter pt1 X (perimeterCircle) / corner X (rectangle, 3-pt rectangles) / " +
                               "conic start X / midline midpoint X")),
                    ("y1", Num("Start Y — same role as x1")),
                    ("z1", Num("Start Z — same role as x1. Omitted z is 0, which places the point on the XY " +
                               "plane rather than in the position you may have meant.")),
                    ("x2", Num("End X / arc start X / 3-pt mid X / opp-corner X / apex X (parabola) / " +
                               "cap-centre X 2 (straightSlot) / one-cap-centre X (centerpointStraightSlot) / " +
                               "edge-mid X (3pointCenterRectangle) / centre X (centerpointArcSlot) / " +
                               "vertex X (polygon) / major-axis endpoint X (ellipse, partialEllipse) / " +
                               "conic end X / midline endpoint X")),
                    ("y2", Num("End Y — same role as x2")),
                    ("z2", Num("End Z — same role as x2")),
                    ("x3", Num("Arc end X / 3-pt arc end X / curve start X (parabola) / apex (virtual vertex) X " +
                               "(conic) / minor-axis endpoint X (ellipse, partialEllipse) / perimeter pt3 X / " +
                               "3rd corner X (3-pt rectangles) / arc-end X (centerpointArcSlot, 3pointArcSlot)")),
                    ("y3", Num("Arc end Y — same role as x3")),
                    ("z3", Num("Arc end Z — same role as x3")),
                    ("x4", Num("Curve end X (parabola) / conic shoulder X / 4th defining point X where the " +
                               "entity takes one")),
                    ("y4", Num("Curve end Y — same role as x4")),
                    ("z4", Num("Curve end Z — same role as x4")),
                    ("radius", Num("circle/arc radius (or pass diameter)")),
                    ("width", Num("Slot overall width (slot height, i.e. cap-circle diameter)")),
                    ("numSides", Int("polygon: number of sides (3-40)")),
                    ("points", Arr(Arr(PrimitiveType.Number), "spline: [[x,y,z],…] (≥2 points)")),
                    ("constructionGeometry", Bool("true marks the entity as reference/construction (dashed)."))
                },
                required: new[] { "type" }),
                "Ordered 3D entities. Every point carries x,y,z; an omitted z is 0."))
        },
        required: new[] { "entities" })
    };
}
