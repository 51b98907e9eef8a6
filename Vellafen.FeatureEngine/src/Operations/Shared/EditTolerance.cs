using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.Shared
{
    /// <summary>
    /// The single home of the tolerances dimension verbs compare against.
    /// </summary>
    public static class EditTolerance
    {
        /// <summary>Linear tolerance, ±0.02 mm.</summary>
        public const double LinearMm = 0.02;
        /// <summary>Angular tolerance, ±0.05 degrees.</summary>
        public const double AngularDeg = 0.05;
        /// <summary>Linear tolerance for lengths read back from a tessellated build.</summary>
        public const double TessellatedLinearMm = 0.15;

        /// <summary>The tolerance for a quantity's unit ("deg" vs linear).</summary>
        public static double For(string? unit) => unit == "deg" ? AngularDeg : LinearMm;
    }

    /// <summary>
    /// The SolidWorks extrude depth convention. End conditions whose depth comes from geometry (through
    /// all, up to a vertex / surface / body / next) do not take the requested depth as D1, so the helper
    /// maps a requested end condition + depth to (a) the D1 to PASS and (b) whether the end condition is
    /// depth-fixed.
    /// </summary>
    public static class ExtrudeDepthConvention
    {
        /// <summary>The D1 to pass for the given end condition. Geometry-driven end conditions pass 0; blind,
        /// mid-plane and every other end condition use the request.</summary>
        public static double D1Meters(int endCondition, double requestedDepthMeters)
        {
            // The int is cast without a range check; values outside the enum fall through to
            // default.
            switch ((swEndConditions_e)endCondition)
            {
                case swEndConditions_e.swEndCondThroughAll:
                case swEndConditions_e.swEndCondThroughAllBoth:
                case swEndConditions_e.swEndCondThroughNext:
                case swEndConditions_e.swEndCondUpToSurface:
                case swEndConditions_e.swEndCondUpToNext:
                case swEndConditions_e.swEndCondUpToBody:
                case swEndConditions_e.swEndCondUpToVertex:
                    // Geometry fixes the depth here, so any requested depth is ignored and 0 is
                    // passed.
                    return 0.0;
                case swEndConditions_e.swEndCondBlind:
                // For mid-plane the request is passed as given; IsMidPlane lets callers halve the
                // readback check.
                case swEndConditions_e.swEndCondMidPlane:
                    return requestedDepthMeters;
                default:
                    // Unlisted end conditions are treated like blind and take the request.
                    return requestedDepthMeters;
            }
        }

        /// <summary>Mid-plane: D1 is half the total depth, so the |readback| check halves too.</summary>
        public static bool IsMidPlane(int endCondition) =>
            (swEndConditions_e)endCondition == swEndConditions_e.swEndCondMidPlane;

        /// <summary>Depth-fixed end conditions — the depth comes from geometry, so depth-based nudges and
        /// blind-depth guards never apply.</summary>
        public static bool IsDepthless(int endCondition) =>
            (swEndConditions_e)endCondition is
                swEndConditions_e.swEndCondThroughAll or
                swEndConditions_e.swEndCondThroughAllBoth or
                swEndConditions_e.swEndCondThroughNext or
                swEndConditions_e.swEndCondUpToSurface or
                swEndConditions_e.swEndCondUpToNext or
                swEndConditions_e.swEndCondUpToBody or
                swEndConditions_e.swEndCondUpToVertex;
    }
}
