using SolidWorks.Interop.sldworks;
using ComRead = Vellafen.Drawings.Contracts.ComRead;
namespace Vellafen.Drawings.Execution;

/// <summary>
///     Set a view to show its exploded state and read back whether it does.
/// </summary>
internal static class ExplodedViews
{
    /// <summary>Show a view exploded, and report the state SolidWorks then states for it.</summary>
    public static ExplodedView Show(IView view)
    {
        // The attempt wrapper turns a COM failure into an unmeasured result instead of an
        // exception.
        var assigned = ComRead.Attempt("IView.ShowExploded", () => view.ShowExploded(true));
        if (!assigned.IsMeasured)
        {
            return new ExplodedView(ExplodedShowing.Refused, assigned.Diagnostic);
        }

        // SolidWorks answered but declined to explode the view, so no diagnostic is attached.
        if (!assigned.Value)
        {
            return new ExplodedView(ExplodedShowing.Refused);
        }

        // Read back whether the view now shows exploded.
        var showing = ComRead.Attempt("IView.IsExploded", () => view.IsExploded());
        if (!showing.IsMeasured)
        {
            return new ExplodedView(ExplodedShowing.Unread, showing.Diagnostic);
        }

        // Settled means the call succeeded yet the view still does not report itself as exploded.
        return new ExplodedView(showing.Value ? ExplodedShowing.Exploded : ExplodedShowing.Settled);
    }
}

/// <summary>A view's exploded presentation, or the reason SolidWorks declined to state it.</summary>
internal readonly record struct ExplodedView(ExplodedShowing Showing, string? Fault = null);
