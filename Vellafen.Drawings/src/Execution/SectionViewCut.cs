using System;
using System.Collections.Generic;
using Vellafen.Drawings.Contracts;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Sketches a section's cut line and cuts on it. When no section comes of the cut, the sketched line is removed
/// again.
/// </summary>
internal static class SectionViewCutter
{
    // The layout a section line is sketched under: one segment from the start point to the end.
    private const int StartX = 0;
    /// <summary>
    /// Indices into the four-value sketch line: start X, start Y, end X, end Y.
    /// </summary>
    private const int StartY = 1;
    private const int EndX = 2;
    private const int EndY = 3;
    // The line is drawn in the sheet's plane.
    private const double InThePlane = 0.0;

    // The section is cut without depth.
    private const double NoSectionDepth = 0.0;
    /// <summary>
    /// Passed to ClearSelection2.
    /// </summary>
    private const bool ClearAll = true;
    /// <summary>
    /// Not used by Select, which passes false directly for the same append flag.
    /// </summary>
    private const bool ReplaceSelection = false;

    /// <returns>
    /// The new section and whether its cut line was sketched — what a caller needs to name the failure, because a
    /// null <c>view</c> alone reads the same whichever of the two steps broke.
    /// </returns>
    internal static SectionViewCut Cut(
        ISldWorks swApp,
        IModelDoc2 doc,
        IDrawingDoc drawing,
        double[] sketchLine,
        double[] at,
        string label,
        int options,
        string subject,
        List<string> warnings)
    {
        // CreateSectionViewAt5 cuts on the current selection, so the selection has to be empty first.
        doc.ClearSelection2(ClearAll);

        // The line is sketched at its exact coordinates.
        ISketchSegment? line;
        // The capture scope ends before the line is selected and cut, so only the CreateLine call
        // runs under it.
        using (SketchDbCapture.AtExactCoordinates(swApp, doc.SketchManager))
            line = doc.SketchManager.CreateLine(sketchLine[StartX], sketchLine[StartY], InThePlane,
                sketchLine[EndX], sketchLine[EndY], InThePlane);
        // No line means nothing to remove and nothing to cut on, so the cut is not attempted.
        if (line is null) return new SectionViewCut(null, Sketched: false);
        // A failed selection does not stop the cut; CreateSectionViewAt5 is still tried and its
        // null result cleans up.
        Select(line, subject, warnings);

        IView? view = null;
        try
        {
            // Depth 0 with the null argument gives a plain section at the requested point on the
            // sheet.
            view = drawing.CreateSectionViewAt5(at[0], at[1], InThePlane,
                label, options, null, NoSectionDepth);
            // Sketched is true only when a view came back; on an exception the finally block still
            // removes the line.
            return new SectionViewCut(view, Sketched: true);
        }
        finally
        {
            // A rejected cut must not leave its line on the sheet.
            if (view is null) DrawingViewStage.RemoveOrphanSketch(doc, line, subject, warnings);
        }
    }

    /// <summary>
    /// Selects the cut line for the cut; a failed selection is only reported as a warning.
    /// </summary>
    private static void Select(ISketchSegment line, string subject, List<string> warnings)
    {
        try { line.Select4(false, null); }
        catch (Exception ex) { warnings.Add($"{subject}: the cut line could not be selected ({ex.GetType().Name}: {ex.Message}) — CreateSectionViewAt5 may not find it"); }
    }
}

/// <summary>A cut's outcome: its view, and whether the sketch that drew its line was kept.</summary>
internal readonly record struct SectionViewCut(IView? Section, bool Sketched)
{
    /// What a caller says about a cut that produced no view.
    public string Failure => Sketched
        ? "CreateSectionViewAt5 made no section on the cut line, so the line was removed"
        : "the cut line could not be sketched";
}
