namespace Vellafen.Drawings.Execution;

/// <summary>
/// The tangent-edge modes a drawing view can be set to, and the values <c>IView.SetDisplayTangentEdges2</c> takes for
/// them.
/// </summary>
public static class DrawingTangentEdgeModes
{
    /// <summary>
    /// The values are lower case and without blanks, because ToSolidWorks trims and lower-cases its
    /// input before matching against them.
    /// </summary>
    public const string Hidden = "hidden";
    public const string Visible = "visible";
    /// <summary>
    /// The SolidWorks values do not follow the order of these names: phantom maps to 1 and visible
    /// to 2.
    /// </summary>
    public const string Phantom = "phantom";

    /// <summary>
    /// The SolidWorks value for <paramref name="mode"/>, compared without case or surrounding blanks, or <c>null</c>
    /// when it names no tangent-edge mode.
    /// </summary>
    public static int? ToSolidWorks(string? mode) =>
        (mode ?? "").Trim().ToLowerInvariant() switch
        {
            Hidden => 0,
            Visible => 2,
            Phantom => 1,
            _ => null,
        };

    /// <summary>Every mode <see cref="ToSolidWorks"/> accepts.</summary>
    public static readonly IReadOnlyList<string> All = new[] { Hidden, Visible, Phantom };
}
