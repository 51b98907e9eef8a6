using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Model;
using Vellafen.Drawings.Qa;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// The evidence both routing passes are given, read once. The narration's own
/// reader is intent-specific — it answers a model question or reads a sheet —
/// but the router needs every fact an intent might be classified against, so
/// it takes the same facts a sheet read uses regardless of what was asked.
/// </summary>
internal sealed class DrawingRoutingEvidenceReader
{
    private readonly Func<string, ModelContextSummary?> _readModel;
    private readonly IDrawingSubsystem? _drawings;

    public DrawingRoutingEvidenceReader(Func<string, ModelContextSummary?> readModel, IDrawingSubsystem? drawings)
    {
        _readModel = readModel ?? throw new ArgumentNullException(nameof(readModel));
        _drawings = drawings;
    }

    public async Task<DrawingRoutingEvidence> ReadAsync(DocumentsInFront inFront, CancellationToken ct = default)
    {
        if (inFront is null) throw new ArgumentNullException(nameof(inFront));

        // The model is read first because the sheet facts are built against it; a failed read
        // passes null on and the sheet facts are built without it.
        var model = ReadModel(inFront.Chat.ModelPath);
        var modelFacts = ModelAnswerFacts.Render(model);
        var drawingFacts = await ReadDrawingFactsAsync(inFront.Chat.Target, model, ct).ConfigureAwait(false);
        var picture = await CaptureModelPictureAsync(inFront, ct).ConfigureAwait(false);

        // An empty render becomes null so the router sees "no facts" rather than an empty block.
        return new DrawingRoutingEvidence(
            modelFacts.Length > 0 ? modelFacts : null,
            drawingFacts,
            picture);
    }

    /// <summary>Best-effort, as every other read is: a missing model must not sink the pass.</summary>
    private ModelContextSummary? ReadModel(string? modelPath)
    {
        if (string.IsNullOrWhiteSpace(modelPath)) return null;
        try { return _readModel(modelPath); }
        catch (Exception ex)
        {
            Logger.Warn($"[DrawingFacts] model read failed: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Only an open drawing with a path is read; a model target or an unsaved drawing yields no
    /// sheet facts rather than an error.
    /// </summary>
    private async Task<string?> ReadDrawingFactsAsync(DrawingTarget drawing, ModelContextSummary? model, CancellationToken ct)
    {
        if (_drawings is null || drawing.Kind != DrawingTargetKind.Drawing || string.IsNullOrWhiteSpace(drawing.Path))
            return null;
        try
        {
            var layout = await _drawings.ReadOpenLayoutAsync(drawing.Path, ct).ConfigureAwait(false);
            // The third argument is passed as null, so the facts carry the layout and model only.
            return layout is null ? null : DrawingReviewFacts.Build(drawing.Path, layout, null, model).ToJson();
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            Logger.Warn($"[DrawingFacts] sheet read failed: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    private async Task<byte[]?> CaptureModelPictureAsync(DocumentsInFront inFront, CancellationToken ct)
    {
        // The picture is only taken when the active document is a model and the chat has a model
        // path; a drawing in front gives no picture even if its model is known.
        if (_drawings is null || !VellafenDocTypes.IsModelDocument(inFront.Active.Kind)
            || string.IsNullOrEmpty(inFront.Chat.ModelPath))
            return null;
        try { return await _drawings.CaptureModelPngAsync(inFront.Chat.ModelPath!, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            Logger.Warn($"[DrawingFacts] model picture skipped: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }
}
