using Vellafen.FeatureEngine.Context;
using Microsoft.Extensions.Logging;
using SolidWorks.Interop.sldworks;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities.Screenshots;

/// <summary>
///     Puts a model in a known orientation before it is photographed.
/// </summary>
/// <remarks>
///     Every capture step needs the same two things: the view angle made reproducible, and the COM objects acquired along
///     the way made certain of their release. Both live here rather than being repeated per capture method.
/// </remarks>
internal sealed class OrientedViewSetup(ILogger logger) {
    private const int ShadedWithEdgesDisplayMode = 5;

    /// <summary>
    ///     Orients <paramref name="modelDoc" /> at the requested standard view and shades it with edges.
    /// </summary>
    /// <param name="requestedView">The view name, as passed in.</param>
    /// <param name="canonicalName">The canonical name the view was resolved to, for callers to log.</param>
    internal bool TryApply(IModelDoc2 modelDoc, string requestedView, out string canonicalName) {
        // canonicalName is assigned before the first return, so the out parameter is defined on
        // every path. It stays empty only when the view name does not resolve.
        canonicalName = string.Empty;
        if (!StandardViewOrientation.TryResolve(requestedView, out var spec)) return false;

        canonicalName = spec.Canonical;
        try {
            // The active view is registered with ComReleaseScope so it is released whichever way
            // this method exits. With no active view there is nothing to shade, so setup fails
            // before the orientation is touched.
            if (ComReleaseScope.Own(modelDoc.ActiveView) is not IModelView modelView) {
                logger?.LogWarning("Could not get active model view");
                return false;
            }

            // Orientation goes first so that the shading and the redraw act on the final angle.
            StandardViewOrientation.Apply(modelDoc, spec, true);

            // Display-mode and redraw failures are only logged at debug level. The orientation has
            // already been applied, so the capture can still go ahead.
            ApplyShadedWithEdges(modelView);
            ForceRedraw(modelDoc);
            return true;
        }
        catch (Exception ex) {
            // Any failure is reported as false instead of being thrown, so a caller skips this
            // view rather than aborting the whole request.
            logger?.LogError(ex, "Error setting up {View} view orientation", spec.Canonical);
            return false;
        }
    }

    /// <summary>
    ///     Redraws the graphics so the image is saved from the freshly oriented view.
    /// </summary>
    private void ForceRedraw(IModelDoc2 modelDoc) {
        try {
            modelDoc.GraphicsRedraw2();
        }
        catch (Exception ex) {
            logger?.LogDebug(ex, "GraphicsRedraw2 failed before capture");
        }
    }

    /// <summary>
    ///     Shows surface shading with the feature edges drawn over it.
    /// </summary>
    private void ApplyShadedWithEdges(IModelView modelView) {
        try {
            modelView.DisplayMode = ShadedWithEdgesDisplayMode;
        }
        catch (Exception ex) {
            logger?.LogDebug(ex, "Failed to set display mode");
        }
    }
}
