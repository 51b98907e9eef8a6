namespace Vellafen.Drawings.Planning;

/// <summary>
/// The views' whole group translated to sit beside the pictorial view, with the pictorial
/// view's box in its corner.
/// </summary>
/// <param name="Dx">The horizontal translation.</param>
/// <param name="Dy">The vertical translation.</param>
/// <param name="Pictorial">The pictorial view's box, sitting in its corner.</param>
public sealed record SeatedBesideThePictorial(double Dx, double Dy, double[] Pictorial);
