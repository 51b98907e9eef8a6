using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// How SolidWorks names a drawing view, kept in one place.
/// </summary>
internal static class DrawingViewNames
{
    /// <summary>The selection type SolidWorks reports for a selected drawing view — what
    /// <c>IModelDocExtension.SelectByID2</c> selects one by name with.</summary>
    public const string SelectionType = "DRAWINGVIEW";

    /// <summary>
    /// Case-insensitive. Unlike <see cref="string.Equals(string)"/>, this never throws on <c>null</c>, which a
    /// SolidWorks name may be.
    /// </summary>
    public static bool Answers(string viewName, string wanted) =>
        string.Equals(viewName, wanted, System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The view's name for an envelope or a message, falling back to a visible placeholder rather than an empty string
    /// when SolidWorks will not give it up.
    /// </summary>
    public static string OrPlaceholder(IView view)
    {
        // The placeholder holds no name a view could carry by accident, so a message never reads
        // as though it named a real view.
        try { return view.GetName2(); }
        catch { return "(unnamed view)"; }
    }

    /// <summary>
    /// The view's name for comparing, with <c>string.Empty</c> when SolidWorks will not give it up — which
    /// <see cref="OrPlaceholder"/> is not.
    /// </summary>
    public static string OrEmpty(IView view)
    {
        // A null name and a failed read both come back as the empty string, so a comparison never
        // has to check for null.
        try { return view.GetName2() ?? ""; }
        catch { return ""; }
    }
}
