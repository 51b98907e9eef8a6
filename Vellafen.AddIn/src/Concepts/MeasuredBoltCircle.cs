namespace Vellafen.AddIn.Core.Concepts;

/// <summary>
/// A bolt circle as measured: how many holes and the diameter of the circle they lie on.
/// </summary>
public sealed record MeasuredBoltCircle(int HoleCount, double PitchDiameterMm);
