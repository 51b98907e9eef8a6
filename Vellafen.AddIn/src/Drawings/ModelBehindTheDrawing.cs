using Vellafen.AddIn.Core.Bridge;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// What generating a drawing against a model means, read on the SolidWorks thread: a model that is drawn, or the
/// reason the user must open it first - a drawing in front instead of its model, a model that is no longer on disk,
/// or another file of its name holding the name SolidWorks would open it by.
/// </summary>
internal static class ModelBehindTheDrawing
{
    public static GenerationModel For(ISldWorks? swApp, string? modelPath, bool attached)
    {
        // No model at all: there is nothing to check, and the caller says so in its own words.
        if (string.IsNullOrWhiteSpace(modelPath)) return new GenerationModel.Draw(null);

        // A drawing is never what is drawn; its model is.
        if (DrawingDocumentKind.FromFileExtension(modelPath!) == "drawing")
            return new GenerationModel.OpenIt(DrawingTargetReplies.OpenTheModelNotTheDrawing(null));

        // A model SolidWorks holds but never saved is drawn from the open document.
        if (DrawingModelPathResolver.IsDraftPath(modelPath)) return new GenerationModel.Draw(modelPath);

        if (!File.Exists(modelPath)) return new GenerationModel.OpenIt(DrawingSteps.ModelGone(modelPath!));

        // An attached file is opened for the drawing; another open file of its name keeps SolidWorks from opening it.
        if (attached && swApp is not null && OpenDocument.At(swApp, modelPath!) is null
            && OpenNamesake.HoldingTheNameOf(swApp, modelPath!) is { } namesake)
            return new GenerationModel.OpenIt(DrawingSteps.HeldOpen(namesake));

        return new GenerationModel.Draw(modelPath);
    }
}
