namespace Vellafen.Drawings.Contracts;

/// <summary>Vocabulary for the <c>curve_kind</c> of a drawing curve.</summary>
public static class DrawingCurveKinds
{
    /// <summary>Straight segment.</summary>
    public const string Line = "line";

    /// <summary>Circular arc.</summary>
    public const string Circle = "circle";

    /// <summary>Elliptical arc.</summary>
    public const string Ellipse = "ellipse";

    /// <summary>Bezier.</summary>
    public const string Bcurve = "bcurve";

    /// <summary>Other curve.</summary>
    public const string Other = "other";
}
