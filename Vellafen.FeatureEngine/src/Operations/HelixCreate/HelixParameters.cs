using System;
using Vellafen.FeatureEngine.Base;

namespace Vellafen.FeatureEngine.Operations.HelixCreate;

/// <summary>
/// The helix dimensions in the units SolidWorks keeps internally (metres, radians) —
/// never degrees, never millimetres. Converting once at the edge is what lets a
/// re-create check compare intent instead of tolerating a unit mix-up.
///
/// An immutable value: a mutable shape invites "I changed the pitch but not the taper"
/// bugs; this one states every field every time.
///
/// Taper is expressed as an angle from the axis (radians), whose direction is given by
/// <see cref="TaperOutward"/>.
/// </summary>
public readonly record struct HelixParameters(
    HelixDefinition DefinedBy,
    double HeightMeters,
    double PitchMeters,
    double Revolutions,
    double StartAngleRadians,
    bool Clockwise,
    bool ReverseDirection,
    bool Tapered,
    double TaperAngleRadians,
    bool TaperOutward)
{
    /// <summary>Resolves a spec into parameters, deriving whichever of the three
    /// core dimensions the definition says is driven rather than authored.</summary>
    public static HelixParameters FromSpec(HelixCreateSpec spec)
    {
        // Each dimension is derived from the raw spec values, never from each other, so the order
        // of these three arguments does not matter.
        return new HelixParameters(
            DefinedBy: spec.DefinedBy,
            HeightMeters: DeriveHeightMeters(spec.DefinedBy, spec.HeightMeters, spec.PitchMeters,
                spec.Revolutions),
            PitchMeters: DerivePitchMeters(spec.DefinedBy, spec.HeightMeters, spec.PitchMeters,
                spec.Revolutions),
            Revolutions: DeriveRevolutions(spec.DefinedBy, spec.HeightMeters, spec.PitchMeters,
                spec.Revolutions),
            StartAngleRadians: UnitConvert.DegreesToRadians(spec.StartAngleDegrees),
            Clockwise: spec.Clockwise,
            ReverseDirection: spec.ReverseDirection,
            Tapered: spec.IsTapered,
            TaperAngleRadians: UnitConvert.DegreesToRadians(spec.TaperAngleDegrees),
            TaperOutward: spec.TaperOutward);
    }

    /// <summary>
    /// Height is only meaningful when height is the authored dimension. For the other two
    /// definitions it is *derived* (pitch × revolutions for Pitch-and-revolution, exactly
    /// 0 for Spiral), so it must be reproduced here.
    /// </summary>
    private static double DeriveHeightMeters(HelixDefinition definedBy, double height, double pitch,
        double revolutions)
    {
        return definedBy switch
        {
            // A spiral's height is 0 — so reproduce it.
            HelixDefinition.Spiral => 0.0,
            // Derived, never authored: height IS pitch × revolutions, so reproduce that
            // rather than whatever height the stub happens to store.
            HelixDefinition.PitchAndRevolution => pitch * revolutions,
            _ => height,
        };
    }

    /// <summary>
    /// Pitch is only meaningful when pitch is authored. In Height-and-revolution it is
    /// derived (height ÷ revolutions); keeping the stub's stored pitch there would make
    /// every re-create check compare against a number nobody asked for.
    /// </summary>
    private static double DerivePitchMeters(HelixDefinition definedBy, double height, double pitch,
        double revolutions)
    {
        // A zero or negative revolution count falls back to the stored pitch instead of dividing
        // by zero; for example, 30 mm over 6 revolutions gives a pitch of 5 mm.
        return definedBy == HelixDefinition.HeightAndRevolution && revolutions > 0.0
            ? height / revolutions
            : pitch;
    }

    /// <summary>
    /// Revolutions are only meaningful when they are authored. In Height-and-pitch they
    /// are derived (height ÷ pitch) — the same rule as pitch in the other direction.
    /// </summary>
    private static double DeriveRevolutions(HelixDefinition definedBy, double height, double pitch,
        double revolutions)
    {
        // A zero or negative pitch keeps the stored revolutions, so there is no division by zero;
        // for example, 30 mm at a 5 mm pitch gives 6 revolutions.
        return definedBy == HelixDefinition.HeightAndPitch && pitch > 0.0
            ? height / pitch
            : revolutions;
    }

    /// <summary>
    /// The end radius the taper produces, with its direction given by <see cref="TaperOutward"/>.
    /// Untapered helices and spirals keep the start radius.
    /// </summary>
    public double EndRadiusMeters(double startRadiusMeters)
    {
        // A spiral has zero height, so the taper has nothing to act on even when the Tapered flag
        // is set.
        if (!Tapered || DefinedBy == HelixDefinition.Spiral)
        {
            return startRadiusMeters;
        }

        // This is the radial change over the full height. A 40 mm height at 5° gives about 40 ×
        // 0.0875 = 3.5 mm.
        double taperDelta = HeightMeters * Math.Tan(TaperAngleRadians);
        // An inward taper steep enough to exceed the start radius returns a zero or negative
        // radius; this method does not clamp it.
        return TaperOutward ? startRadiusMeters + taperDelta : startRadiusMeters - taperDelta;
    }

    /// <summary>
    /// The end radius of a <em>spiral</em>: computed as <c>start + Pitch × Revolutions</c>
    /// outward. Any other definition falls back to <see cref="EndRadiusMeters"/>.
    /// </summary>
    public double SpiralEndRadiusMeters(double startRadiusMeters)
    {
        // Each revolution moves a spiral out by one pitch. A 10 mm start radius, 2 mm pitch and 3
        // revolutions gives 16 mm.
        return DefinedBy == HelixDefinition.Spiral
            ? startRadiusMeters + (PitchMeters * Revolutions)
            : EndRadiusMeters(startRadiusMeters);
    }
}
