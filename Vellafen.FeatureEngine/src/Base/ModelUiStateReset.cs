using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Base;

/// <summary>
/// Returns a model to a neutral UI state: no active sketch and no selection.
/// Failures are ignored, so a COM refusal never becomes a model fault.
/// </summary>
public static class ModelUiStateReset
{
    /// <summary>
    /// Closes an open sketch and clears the selection; a null document does nothing.
    /// </summary>
    public static void ToNeutral(IModelDoc2? doc)
    {
        if (doc is null) return;
        try
        {
            var sketch = doc.SketchManager;
            // InsertSketch(true) with an active sketch closes it; with none it is not called, so
            // no new sketch opens.
            if (sketch?.ActiveSketch is not null) sketch.InsertSketch(true);
        }
        catch
        {
            // A sketch that will not close is left as it is.
        }

        // Clearing the selection runs even when closing the sketch failed.
        try { doc.ClearSelection2(true); } catch { }
    }
}
