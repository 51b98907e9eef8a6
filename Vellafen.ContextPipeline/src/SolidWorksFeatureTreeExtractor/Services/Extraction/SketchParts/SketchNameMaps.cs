/*
 * Turns SolidWorks integer codes for relation status, dimension type, constraint type, constraint
 * status and sketch segment type into readable labels. Each method is a single switch expression
 * over a fixed table, so it has no state and no call order. A code outside a table still gets a
 * label, made by putting the raw number into a fallback string. Callers can therefore put the
 * result into output without a null check.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction.SketchParts
{
    /// <summary>
    /// Every method returns a string for any int, including negative or unlisted values.
    /// </summary>
    internal static class SketchNameMaps
    {
        /// <summary>
        /// Only 0 to 4 are named. Any other value, for example 7, becomes "Unknown(7)", so the raw
        /// number stays visible.
        /// </summary>
        public static string GetRelationStatusName(int status) => status switch
        {
            0 => "Satisfied",
            1 => "NotSatisfied",
            2 => "Suppressed",
            3 => "Broken",
            4 => "Dangling",
            _ => $"Unknown({status})"
        };

        /// <summary>
        /// The fallback uses a different format from the other maps. For example, 20 becomes
        /// "Type_20", while the listed code 0 gives the plain label "Unknown".
        /// </summary>
        public static string GetDimensionTypeName(int type) => type switch
        {
            0 => "Unknown",
            1 => "Ordinate",
            2 => "Linear",
            3 => "Angular",
            4 => "Arc Length",
            5 => "Radial",
            6 => "Diameter",
            7 => "Horizontal Ordinate",
            8 => "Vertical Ordinate",
            9 => "Z Axis",
            10 => "Chamfer",
            11 => "Horizontal Linear",
            12 => "Vertical Linear",
            13 => "Scalar",
            _ => $"Type_{type}"
        };

        /// <summary>
        /// SketchRelationIndex uses this map to build each relation's "typeName". A type above 85,
        /// for example 86, becomes "Unknown(86)". Adding a row only needs a new arm, because a
        /// repeated constant in a switch expression does not compile.
        /// </summary>
        public static string GetConstraintTypeName(int type) => type switch
        {
            0 => "InvalidCType",
            1 => "Distance",
            2 => "Angle",
            3 => "Radius",
            4 => "Horizontal",
            5 => "Vertical",
            6 => "Tangent",
            7 => "Parallel",
            8 => "Perpendicular",
            9 => "Coincident",
            10 => "Concentric",
            11 => "Symmetric",
            12 => "At Middle",
            13 => "At Intersection",
            14 => "Equal/Same Length",
            15 => "Diameter",
            16 => "Offset Edge",
            17 => "Fixed",
            18 => "Arc Angle 90",
            19 => "Arc Angle 180",
            20 => "Arc Angle 270",
            21 => "Arc Angle Top",
            22 => "Arc Angle Bottom",
            23 => "Arc Angle Left",
            24 => "Arc Angle Right",
            25 => "Horizontal Points",
            26 => "Vertical Points",
            27 => "Collinear",
            28 => "Coradial",
            29 => "Snap Grid",
            30 => "Snap Length",
            31 => "Snap Angle",
            32 => "Use Edge",
            33 => "Ellipse Angle 90",
            34 => "Ellipse Angle 180",
            35 => "Ellipse Angle 270",
            36 => "Ellipse Angle Top",
            37 => "Ellipse Angle Bottom",
            38 => "Ellipse Angle Left",
            39 => "Ellipse Angle Right",
            40 => "At Pierce",
            41 => "Double Distance",
            42 => "Merge Points",
            43 => "Angle 3P",
            44 => "Arc Length",
            45 => "Normal",
            46 => "Normal Points",
            47 => "Sketch Offset",
            48 => "Along X",
            49 => "Along Y",
            50 => "Along Z",
            51 => "Along X Points",
            52 => "Along Y Points",
            53 => "Along Z Points",
            54 => "Parallel YZ",
            55 => "Parallel ZX",
            56 => "Intersection",
            57 => "Patterned",
            58 => "ISO by Point",
            59 => "Same Iso Param",
            60 => "Fit Spline",
            61 => "Equal Curvature",
            62 => "Equal Tangent",
            63 => "Tangent Face",
            64 => "Along X 3D",
            65 => "Along Y 3D",
            66 => "Along X Points 3D",
            67 => "Along Y Points 3D",
            68 => "Traction",
            69 => "Belt Traction",
            70 => "Block Fixed Lock",
            71 => "Block Normal Lock",
            72 => "Block Rotate Lock",
            73 => "Fake Slot Constraint",
            74 => "Fixed Slot",
            75 => "Same Slots",
            76 => "Linear Pattern Count",
            77 => "Circular Pattern Count",
            78 => "Radial Offset",
            79 => "Planar Offset",
            80 => "Equal Curvature 3D Align",
            81 => "Flange Face Distance",
            82 => "Conic Rho",
            83 => "C3 Touch",
            84 => "Double Angle",
            85 => "Same Curve Length",
            _ => $"Unknown({type})"
        };

        /// <summary>
        /// The table starts at 1, so 0 is not listed and falls through to "Unknown(0)". Note that
        /// listed code 1 returns the plain label "Unknown".
        /// </summary>
        public static string GetConstraintStatusName(int status) => status switch
        {
            1 => "Unknown",
            2 => "UnderConstrained",
            3 => "FullyConstrained",
            4 => "OverConstrained",
            5 => "NoSolution",
            6 => "InvalidSolution",
            7 => "AutosolveOff",
            _ => $"Unknown({status})"
        };

        /// <summary>
        /// The cases are cast from swSketchSegments_e members, so the labels follow the interop
        /// enum's values and not literal numbers. Any other segment kind becomes "SegmentType_"
        /// followed by its number.
        /// </summary>
        public static string SketchSegmentTypeToName(int segmentType) => segmentType switch
        {
            (int)swSketchSegments_e.swSketchLINE => "Line",
            (int)swSketchSegments_e.swSketchARC => "Arc",
            (int)swSketchSegments_e.swSketchELLIPSE => "Ellipse",
            (int)swSketchSegments_e.swSketchSPLINE => "Spline",
            (int)swSketchSegments_e.swSketchTEXT => "Text",
            _ => $"SegmentType_{segmentType}"
        };
    }
}
