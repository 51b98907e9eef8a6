using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Exits a sketch SolidWorks has open for editing in a model.
/// </summary>
public static class OpenSketchGuard
{
    /// <summary>
    /// Exits any sketch that is open in <paramref name="doc"/> and reports whether one was open and is
    /// now closed.
    /// </summary>
    /// <remarks>
    /// <c>InsertSketch2(true)</c> toggles: when a sketch is open it closes it. A sketch that will
    /// not close that way is still open afterwards, so it is checked once more rather than
    /// assumed.
    ///
    /// Probing the active sketch first keeps the toggle from opening one on a document that has
    /// none.
    /// </remarks>
    public static bool CloseAny(IModelDoc2 doc)
    {
        if (doc is null)
        {
            return false;
        }

        try
        {
            // Reading the active sketch first matters because InsertSketch2 toggles and would open
            // a new sketch when none is open.
            if (doc.SketchManager?.ActiveSketch is null)
            {
                return false;
            }
        }
        catch
        {
            // No readable sketch state counts as none open.
            return false;
        }

        try
        {
            // With a sketch open, this toggle exits it.
            doc.InsertSketch2(true);
        }
        catch
        {
            // A sketch that cannot be exited counts as not closed.
            return false;
        }

        try
        {
            // The state is read again because a sketch that refused to close would still be open
            // here.
            return doc.SketchManager?.ActiveSketch is null;
        }
        catch
        {
            return false;
        }
    }
}
