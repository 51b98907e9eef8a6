using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Model;

/// <summary>
/// Where a detail view is taken at, and which part of the model it is magnified from.
/// </summary>
/// <param name="CenterMm">Centre of the magnified region, in model millimetres.</param>
/// <param name="RadiusMm">Radius of the magnified region — the detail circle's own radius, not the detail view's size.</param>
/// <param name="Scale">Magnification of the detail view.</param>
/// <param name="Reason">Why this region is the one that gets magnified.</param>
public sealed record DetailViewTarget(PointMm CenterMm, double RadiusMm, double Scale, string Reason);
