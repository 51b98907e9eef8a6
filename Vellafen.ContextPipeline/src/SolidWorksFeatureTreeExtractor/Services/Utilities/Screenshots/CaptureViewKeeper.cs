using Vellafen.FeatureEngine.Context;
using Microsoft.Extensions.Logging;
using SolidWorks.Interop.sldworks;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities.Screenshots;

/// <summary>
/// The tools a screenshot borrows mid-capture, put back the way the capture found them.
/// </summary>
/// <remarks>
/// The put-backs live in <see cref="ModelViewFrame"/>; a setting that could not be put back is logged as a
/// warning rather than failing the capture.
/// </remarks>
internal static class CaptureViewKeeper
{
    /// <summary>
    /// The capture's result passes straight through; a put-back fault is only logged, and nothing
    /// is logged at all when no logger is given.
    /// </summary>
    internal static T Around<T>(IModelDoc2 doc, ILogger? logger, Func<T> capture)
        => ModelViewFrame.Around(doc, capture, fault => logger?.LogWarning(
            "Screenshot: the capture's {Setting} was not put back ({Stage}: {Detail})",
            fault.Setting, fault.Stage, fault.Detail));
}
