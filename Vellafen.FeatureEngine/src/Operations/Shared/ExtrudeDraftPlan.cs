using Vellafen.FeatureEngine.Base;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// The set of draft writes an extrude definition needs, WITH the reasons it needs them — so a caller
/// asks "what are the facts" instead of writing "did the angle parse", and so the two CANNOT drift.
/// </summary>
/// <remarks>
/// A draft side's angle and its on/off state are two distinct facts, and SolidWorks owns both
/// independently. There is exactly one source of the draft decision, and everything that writes or
/// verifies a draft reads it.
/// </remarks>
public readonly record struct ExtrudeDraftPlan(
    bool Direction1,
    double Angle1Radians,
    bool Direction2,
    double Angle2Radians,
    bool Outward
)
{
    /// <summary>
    /// What a draft angle in degrees requires: a positive angle switches side 1 ON, and side 2 too
    /// only for a two-direction extrude. Zero or negative switches both sides off with no angle.
    /// </summary>
    public static ExtrudeDraftPlan From(double draftAngleDeg, bool draftInward, bool twoDirection)
    {
        // Only a strictly positive angle drafts; zero and negative both mean no draft, and the
        // angle is then forced to 0 rather than converted.
        var drafted = draftAngleDeg > 0.0;
        var angleRad = drafted ? UnitConvert.DegreesToRadians(draftAngleDeg) : 0.0;
        // Side 2 is never drafted on a single-direction extrude, even for a positive angle, and it
        // reuses side 1's angle when it is.
        var side2 = drafted && twoDirection;
        return new ExtrudeDraftPlan(
            Direction1: drafted,
            Angle1Radians: angleRad,
            Direction2: side2,
            Angle2Radians: side2 ? angleRad : 0.0,
            Outward: !draftInward
        );
    }
}
