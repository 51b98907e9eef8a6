using System;
using Vellafen.AddIn.Utils;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;
using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// Best-effort SolidWorks model evidence for a drawing: the model's context summary, read on
/// SolidWorks's thread, or null when SolidWorks, the extractor or the model cannot be reached.
/// </summary>
public sealed class DrawingModelEvidence
{
    private readonly ISolidWorksThreadDispatcher _solidWorksThread;
    private readonly Func<SldWorks?> _swApp;
    private readonly Func<FeatureTreeExtractor?> _extractor;

    public DrawingModelEvidence(
        ISolidWorksThreadDispatcher solidWorksThread, Func<SldWorks?> swApp, Func<FeatureTreeExtractor?> extractor)
    {
        _solidWorksThread = solidWorksThread;
        _swApp = swApp;
        _extractor = extractor;
    }

    /// <summary>The whole model's summary.</summary>
    public ModelContextSummary? Read(string modelPath) => Read(modelPath, null);

    /// <summary>The summary of the configuration the plan draws, or of the whole model when it names none.</summary>
    public ModelContextSummary? Read(string? modelPath, DrawingPlan? plan)
    {
        if (string.IsNullOrWhiteSpace(modelPath)) return null;
        var swApp = _swApp();
        var extractor = _extractor();
        if (swApp is null || extractor is null) return null;

        try
        {
            var read = new ModelContextProjector(extractor)
                .ReadModel(_solidWorksThread, swApp, modelPath!, plan?.Meta?.ModelConfiguration);
            if (read.Summary is null)
                Logger.Debug($"[Drawings] no model evidence for '{System.IO.Path.GetFileName(modelPath)}'.");
            return read.Summary;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.Debug($"[Drawings] reading model evidence failed (ignored): {ex.Message}");
            return null;
        }
    }
}
