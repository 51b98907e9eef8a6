using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Writes a drawing view's own <i>presentation</i> — how the view shows its model, nothing about the geometry it lays
/// out. Two settings, two SolidWorks calls:
/// <list type="bullet">
/// <item><description>the <b>display mode</b> — <c>IView.SetDisplayMode3</c>;</description></item>
/// <item><description>the <b>tangent edges</b> — <c>IView::SetDisplayTangentEdges2</c>, SolidWorks' per-view
/// tangent-edge setting.</description></item>
/// </list>
/// Each write is read back before it is reported as done.
/// </summary>
public static class DrawingViewPresentationOps
{
    /// <summary>
    /// Applies <paramref name="displayMode"/> and <paramref name="tangentEdges"/> to a view — either, or both, at once.
    /// Both arguments are nullable because omitting one means <i>leave it as it is</i>, not <i>set it to its default</i>;
    /// the call is refused outright when both are absent.
    /// </summary>
    /// <returns>A success with one line naming everything that was written, or the refusal or failure that stopped it.</returns>
    public static DrawingEditResult SetPresentation(IView view, string viewName, string? displayMode, string? tangentEdges)
    {
        // Leaving both out would write nothing and still report a success, so the call is refused
        // instead.
        if (displayMode is null && tangentEdges is null)
        {
            return DrawingEditResult.Refuse("set_view_display_mode: give a displayMode, a tangentEdges mode, or both");
        }

        // An unknown tangent-edge mode is refused before anything is written, so the view is never
        // left half-changed.
        var tangentMode = DrawingTangentEdgeModes.ToSolidWorks(tangentEdges);
        if (tangentEdges is not null && tangentMode is null)
        {
            return DrawingEditResult.Refuse(
                $"set_view_display_mode: '{tangentEdges}' is not a tangent-edge mode — " +
                $"use one of {string.Join(", ", DrawingTangentEdgeModes.All)}");
        }

        // Collects one phrase for each write that read back correctly, so the success message
        // names only what really took effect.
        var done = new List<string>();
        if (displayMode is not null)
        {
            // An unknown display mode is refused before any tangent-edge write, so a bad argument
            // never leaves the view half-changed.
            if (!ViewDisplayModes.TryResolve(displayMode, out var mode, out var edgesInShaded))
            {
                return DrawingEditResult.Refuse("set_view_display_mode: " + ViewDisplayModes.Unknown(displayMode));
            }

            // A failed display mode stops here, before the tangent edges are touched.
            var modeFailure = SetDisplayMode(view, mode, edgesInShaded);
            if (modeFailure is not null)
            {
                return DrawingEditResult.Fail($"set_view_display_mode: {modeFailure} on '{viewName}'");
            }

            // The message repeats the caller's wording, not the resolved SolidWorks value.
            done.Add("display mode " + displayMode);
        }

        if (tangentMode is { } tangentValue)
        {
            if (!TrySetTangentEdges(view, tangentValue, out var tangentFailure))
            {
                return DrawingEditResult.Fail($"set_view_display_mode: {tangentFailure} on '{viewName}'");
            }

            done.Add("tangent edges " + tangentEdges);
        }

        // With both written, the message reads "set display mode X and tangent edges Y on 'V'".
        return DrawingEditResult.Ok($"set {string.Join(" and ", done)} on '{viewName}'");
    }

    /// <summary>
    /// Sets <paramref name="view"/>'s display mode and reads it back. Returns <c>null</c> when the view really took the
    /// mode, or a phrase naming what did not happen. <c>SetDisplayMode3</c> is <c>false, mode, false,
    /// <paramref name="edgesInShaded"/></c>: keep the view's current orientation, and show the model's edges in shaded
    /// mode <i>only when the mode asks for them</i>.
    /// </summary>
    public static string? SetDisplayMode(IView view, string displayMode)
    {
        // The string overload resolves the name first, so an unknown mode never reaches
        // SolidWorks.
        if (!ViewDisplayModes.TryResolve(displayMode, out var mode, out var edgesInShaded))
        {
            return ViewDisplayModes.Unknown(displayMode);
        }

        return SetDisplayMode(view, mode, edgesInShaded);
    }

    /// <inheritdoc cref="SetDisplayMode(IView, string)"/>
    public static string? SetDisplayMode(IView view, int mode, bool edgesInShaded)
    {
        try
        {
            // A false result is reported as a refusal without reading anything back.
            if (!view.SetDisplayMode3(false, mode, false, edgesInShaded))
            {
                return "SolidWorks refused the display mode";
            }
        }
        catch (System.Exception ex)
        {
            return $"the display mode was refused ({ex.GetType().Name}: {ex.Message})";
        }

        // SetDisplayMode3 can return true while SolidWorks keeps the previous mode, so the result is read back rather
        // than taken on trust, and the envelope reports the mode the view was left in.
        try
        {
            var actual = view.GetDisplayMode2();
            if (actual != mode)
            {
                return $"the display mode reads back as {actual} after writing {mode}";
            }

            // The shaded-edges setting is checked only when the mode is 3; for any other mode it
            // is not read back.
            if (mode == 3)
            {
                var edges = view.GetDisplayEdgesInShadedMode();
                // The mode can match while the edges setting differs, which is still reported as a
                // failure.
                if (edges != edgesInShaded)
                {
                    return "its edges in shaded mode read back "
                        + (edges ? "shown" : "hidden")
                        + " after writing them " + (edgesInShaded ? "shown" : "hidden");
                }
            }

            return null;
        }
        catch (System.Exception ex)
        {
            return $"the display mode was written but could not be read back ({ex.GetType().Name}: {ex.Message})";
        }
    }

    /// <summary>
    /// Sets <paramref name="view"/>'s tangent-edge display and reads it back, for the same reason
    /// <see cref="SetDisplayMode(IView, int, bool)"/> reads its display mode back. Returns <c>true</c> when the view
    /// really took <paramref name="mode"/>; otherwise writes why into <paramref name="failure"/>.
    /// </summary>
    static bool TrySetTangentEdges(IView view, int mode, out string failure)
    {
        // The out value must be assigned on every path, so it is set empty first; it is meaningful
        // only when the method returns false.
        failure = "";
        try
        {
            // The write returns nothing to check, so only the read-back shows whether it took
            // effect.
            view.SetDisplayTangentEdges2(mode);
        }
        catch (System.Exception ex)
        {
            failure = $"the tangent-edge mode was refused ({ex.GetType().Name}: {ex.Message})";
            return false;
        }

        try
        {
            if (view.GetDisplayTangentEdges2() == mode)
            {
                return true;
            }

            // Reads the value a second time for the message, so the number shown can differ from
            // the one just compared.
            failure = $"the tangent-edge mode reads back as {view.GetDisplayTangentEdges2()} after writing {mode}";
            return false;
        }
        catch (System.Exception ex)
        {
            failure = $"the tangent-edge mode was written but could not be read back ({ex.GetType().Name}: {ex.Message})";
            return false;
        }
    }
}
