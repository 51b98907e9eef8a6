namespace Vellafen.Drawings.Contracts;

/// <summary>
/// Which three world axes a standard view's printed axes show: two across
/// the view (x then y), one point toward or from the eye (z), each 1, 0, or -1.
/// </summary>
public readonly record struct ShownAxes(int Across, int Up, int Depth);
