using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Edits to how one drawing view relates to the others <i>around</i> it — which way a section's cut leads.
/// </summary>
internal static class DrawingViewRelationOps
{
    // Whether a view's alignment flags carry the "aligned" bit.
    internal static bool AlignedToParent(int alignment) => (alignment & 2) != 0;

    /// <summary>
    /// Flips which way a section view's cut leads: reads the current direction, writes the opposite
    /// (<c>SetReversedCutDirection(!dir)</c>), reads it back to confirm it changed, and rebuilds the drawing.
    /// </summary>
    public static DrawingEditResult FlipSectionDirection(IModelDoc2 doc, IView view, string viewName)
    {
        IDrSection section;
        try
        {
            // The null-forgiving operator only quiets the compiler; a view with no section still
            // yields null, which the next check catches.
            section = (view.GetSection() as IDrSection)!;
        }
        catch (System.Exception ex)
        {
            return DrawingEditResult.Fail($"flip_section_direction: '{viewName}' would not expose its section ({ex.GetType().Name}: {ex.Message})");
        }

        // A null section means the named view is not a section view, which usually happens when
        // the parent view, the one holding the cut line, is named instead.
        if (section is null)
        {
            return DrawingEditResult.Fail(
                $"flip_section_direction: '{viewName}' is not a section view — name the SECTION view, not the view carrying the cut line");
        }

        // The direction is read before the write so the flip is relative to the view's current
        // state, whatever it is.
        bool before;
        try
        {
            before = section.GetReversedCutDirection();
        }
        catch (System.Exception ex)
        {
            return DrawingEditResult.Fail($"flip_section_direction: the cut direction of '{viewName}' could not be read ({ex.GetType().Name}: {ex.Message})");
        }

        try
        {
            section.SetReversedCutDirection(!before);
        }
        catch (System.Exception ex)
        {
            return DrawingEditResult.Fail($"flip_section_direction: SetReversedCutDirection threw for '{viewName}': {ex.GetType().Name}: {ex.Message}");
        }

        bool after;
        try
        {
            after = section.GetReversedCutDirection();
        }
        catch (System.Exception ex)
        {
            // The write may already have taken effect, so this is reported as incomplete, not as a
            // failure.
            return DrawingEditResult.Incomplete($"flip_section_direction: the direction was written but could not be read back on '{viewName}' ({ex.GetType().Name})");
        }

        // An unchanged direction means the call had no effect, so it is treated as a failure even
        // though nothing threw.
        if (after == before)
        {
            return DrawingEditResult.Fail(
                $"flip_section_direction: SetReversedCutDirection ran but '{viewName}' still reads the same direction");
        }

        var warnings = new List<string>();
        // A failed rebuild only adds a warning; the flip has already been confirmed, so the result
        // still succeeds.
        DrawingRebuild.After(doc, "the flip", "the section may not redraw until the next rebuild", warnings);

        return new DrawingEditResult
        {
            Success = true,
            Message = $"flipped the cut direction of '{viewName}' — the section now looks the other way and its arrows follow",
            Warnings = warnings,
        };
    }
}
