using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// The parts whose unsaved work a drawing in view is keeping off the screen, shown so that closing it keeps it.
/// </summary>
internal sealed class HiddenUnsavedModels
{
    private readonly IReadOnlyList<IModelDoc2> _shown;

    private HiddenUnsavedModels(IReadOnlyList<IModelDoc2> shown, string? stuck)
    {
        _shown = shown;
        Stuck = stuck;
    }

    /// <summary>A part whose work SolidWorks would not show, so that closing the drawing would lose it anyway.</summary>
    public string? Stuck { get; }

    public static HiddenUnsavedModels ShownBeside(ISldWorks swApp, IModelDoc2 drawing)
    {
        var shown = new List<IModelDoc2>();
        string? stuck = null;

        // Evaluated to a list, because a closure around it reads the document list afresh when it is invoked.
        foreach (var model in OpenDocument.All(swApp)
                     .Where(model => !ReferenceEquals(model, drawing)
                         && model is not IDrawingDoc
                         && model.Visible is not true
                         && WorkNotOnDisk.In(model))
                     .ToList())
        {
            // Each model is tried on its own, so one that cannot be shown does not stop the others
            // from being kept.
            var failure = ShownOnItsOwnWindow(model);
            if (failure is null)
            {
                shown.Add(model);
                continue;
            }

            // Kept rather than reported as it is found: a part this machine cannot put on a window of its own is one
            // the drawing's executor must reopen anyway, and says so in its own words.
            stuck ??= failure;
        }

        return new HiddenUnsavedModels(shown, stuck);
    }

    /// <summary>The parts that could not be hidden again, as the user is told once the drawing has closed.</summary>
    public IReadOnlyList<string> Hidden()
    {
        var survived = new List<string>();
        // Every model that was shown is hidden again, so a failure on one still lets the rest be
        // put back.
        foreach (var model in _shown)
        {
            try
            {
                model.Visible = false;
            }
            catch (Exception ex) when (ex is not SolidWorksStopException)
            {
                // The drawing has closed already, so the window is the one it opened: it stays open, with the work in
                // it, and says so rather than being dismissed.
                survived.Add($"{Label(model)} was opened in its own window to keep its unsaved changes while the drawing closed, " +
                             $"and stays open there ({ex.GetType().Name}: {ex.Message})");
            }
        }

        return survived;
    }

    /// <returns>Null when the work is on a window of its own; otherwise why it is not.</returns>
    private static string? ShownOnItsOwnWindow(IModelDoc2 model)
    {
        try
        {
            // Setting the flag gives no result of its own, so the value read back afterwards is
            // taken as the answer.
            model.Visible = true;

            // The call answers nothing, so what it changed is what it is read for.
            return model.Visible
                ? null
                : $"{Label(model)} has unsaved changes and no window of its own, and SolidWorks did not give it one, " +
                  "so closing the drawing would lose them";
        }
        catch (Exception ex) when (ex is not SolidWorksStopException)
        {
            return $"{Label(model)} has unsaved changes and no window of its own, and could not be given one " +
                   $"({ex.GetType().Name}: {ex.Message}), so closing the drawing would lose them";
        }
    }

    private static string Label(IModelDoc2 model) => "'" + WorkNotOnDisk.LabelOf(model.GetTitle(), model.GetPathName()) + "'";
}
