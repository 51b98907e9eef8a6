namespace Vellafen.Drawings.Planning;

/// <summary>How far a sheet carries a projected view from its neighbours: <c>Side</c> for views
/// side by side, <c>Plan</c> otherwise. <c>Standard</c> is zero for both.</summary>
public readonly record struct ViewSpacing(double Side, double Plan)
{
    public double Beside(bool sideBySide) => sideBySide ? Side : Plan;

    public static readonly ViewSpacing Standard = new(0, 0);
}
