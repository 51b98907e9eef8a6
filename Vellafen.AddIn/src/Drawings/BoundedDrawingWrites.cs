/*
 * Runs the start of a drawing edit and a drawing save through DrawingHostCall.RunWithin on the
 * SolidWorks thread dispatcher, each under a time budget. Ordinary failures come back as
 * NotStarted or NotAttempted results carrying a logged message, while SolidWorksStopException
 * always propagates.
 */
using Vellafen.AddIn.Core.Drawings.Agent;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Execution;
using SolidWorks.Interop.sldworks;
using System;
using System.IO;

namespace Vellafen.AddIn.Core.Drawings;

internal static class BoundedDrawingWrites
{
    /// <summary>How long one save of one drawing may hold the one SolidWorks thread.</summary>
    public static readonly TimeSpan SaveBudget = TimeSpan.FromMinutes(1);

    public static DrawingEditStart StartEdit(ISolidWorksThreadDispatcher thread, DrawingWriter writer,
        Func<ISldWorks> swApp, string drawingPath)
    {
        string what = "starting the edit of '" + Path.GetFileName(drawingPath) + "'";
        try
        {
            // Starting an edit is bounded by the whole-document tool budget, not by SaveBudget.
            return DrawingHostCall.RunWithin(thread, what, Vellafen.Drawings.Execution.Toolbox.ToolBudgets.WholeDocument,
                () => writer.StartEdit(swApp(), drawingPath));
        }
        catch (SolidWorksUnansweredException ex)
        {
            // An unanswered SolidWorks call is rethrown, not turned into NotStarted; ex.After
            // attaches UnfinishedChange.OfCopy for this drawing.
            throw ex.After(UnfinishedChange.OfCopy(drawingPath));
        }
        catch (Exception ex) when (ex is not FeatureEngine.Context.SolidWorksStopException)
        {
            return new DrawingEditStart.NotStarted(Failed(what, ex));
        }
    }

    public static DrawingSaveResult Save(ISolidWorksThreadDispatcher thread, DrawingWriter writer,
        Func<ISldWorks> swApp, string drawingPath)
    {
        string what = "saving '" + Path.GetFileName(drawingPath) + "'";
        try
        {
            return DrawingHostCall.RunWithin(thread, what, SaveBudget,
                () => writer.Save(swApp(), drawingPath));
        }
        catch (Exception ex) when (ex is not FeatureEngine.Context.SolidWorksStopException)
        {
            // Here an unanswered call is not special-cased and falls into this catch like any
            // other failure.
            return DrawingSaveResult.NotAttempted(Failed(what, ex));
        }
    }

    private static string Failed(string what, Exception ex)
    {
        // For example: "saving 'A.SLDDRW' failed: IOException: <message>".
        string detail = $"{what} failed: {ex.GetType().Name}: {ex.Message}";
        Logger.Warn("[Drawings] " + detail);
        return detail;
    }
}
