namespace Vellafen.Drawings.Execution;

/// <summary>
/// The record one authored view leaves behind: the view's planned id and the
/// verified SolidWorks view it actually landed on, in one formatted string.
/// </summary>
public static class CreatedViewEntry
{
    /// <summary>
    /// Separates the planned id from the verified view it landed on.
    /// </summary>
    public const string Separator = " → ";

    /// <summary>
    /// Pairs a view's planned id with the verified SolidWorks view it actually
    /// landed on, in the one formatted string module diagnostics carry.
    /// </summary>
    /// <param name="plannedView">The requested view's planned id.</param>
    /// <param name="placedView">The verified SolidWorks view name it landed on.</param>
    public static string Of(string plannedView, string placedView) => plannedView + Separator + placedView;
}
