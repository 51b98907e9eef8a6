/*
 * Inserts centre marks and centrelines into one drawing view, then trims what the view ends up
 * holding. Apply counts the view's existing marks and lines first. It asks SolidWorks to
 * auto-insert marks, then selects the view by name to insert centrelines. Next it finds the view
 * again, reads its outline, and hands each annotation's extent to CenterGeometryPruner, which
 * picks the list indices to delete. Insertion failures become entries in warnings rather than
 * exceptions. The returned counts are the net growth of each chain, clamped at zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution
{
    /// <summary>
    /// Inserts a view's centre marks and centrelines using SolidWorks' own
    /// criteria. It then reads back what was made and deletes whatever lies
    /// outside the view or goes over the readability cap.
    /// </summary>
    public static class CenterGeometryWriter
    {
        /// <summary>
        /// The centre mark size and gap, in metres, handed to SolidWorks when it
        /// inserts centre marks.
        /// </summary>
        public const double CenterMarkSizeMetres = 0.0025;
        public const double CenterMarkGapMetres = 0.001;

        /// <summary>The most annotations read from one view's chain.</summary>
        private const int MaxWalkLength = 4096;

        /// <summary>
        /// Returns a zero Result when any of the three SolidWorks objects is null. The warnings
        /// list is added to without a null check, so callers must supply one.
        /// </summary>
        public static Result Apply(IModelDoc2 drawingModelDoc, IDrawingDoc drawing, IView view, string viewId, List<string> warnings,
            bool circularPattern = false, bool insertCenterMarks = true, bool insertCenterLines = true)
        {
            if (drawingModelDoc is null || drawing is null || view is null) return default;

            // These counts are taken before insertion, so the Result reports growth and not the
            // view's totals.
            var marksBefore = ReadCenterMarkCount(view);
            var linesBefore = ReadCenterLineCount(view);
            var patternOption = circularPattern ? 2 : 0;

            if (insertCenterMarks)
            {
                try
                {
                    const int holesFilletsAndSlots = 7;
                    view.AutoInsertCenterMarks2(holesFilletsAndSlots, patternOption, true, true, false,
                        CenterMarkSizeMetres, CenterMarkGapMetres, false, false, 0);
                }
                catch (Exception ex)
                {
                    warnings.Add($"{viewId}: centre marks could not be inserted ({ex.GetType().Name}: {ex.Message})");
                }
            }

            if (insertCenterLines)
            {
                try
                {
                    var name = DrawingViewNames.OrPlaceholder(view);
                    // The view is activated, and the selection is cleared, so SelectByID2 with
                    // append false leaves only this view selected. InsertCenterLine2 runs only
                    // when that selection succeeded.
                    drawing.ActivateView(name);
                    drawingModelDoc.ClearSelection2(true);
                    if (drawingModelDoc.Extension.SelectByID2(name, "DRAWINGVIEW", 0, 0, 0, false, 0, null, 0))
                        drawing.InsertCenterLine2();
                }
                catch (Exception ex)
                {
                    warnings.Add($"{viewId}: centrelines could not be inserted ({ex.GetType().Name}: {ex.Message})");
                }
                finally
                {
                    // This runs even when insertion threw, so the selection is emptied and the
                    // sheet is re-activated before later annotation work.
                    try { drawingModelDoc.ClearSelection2(true); } catch { }
                    ReturnToSheet(drawing, viewId, warnings);
                }
            }

            // The view is looked up again by name, and the original reference is kept when the
            // lookup finds nothing.
            view = DrawingDocumentProbe.FindView(drawing, DrawingViewNames.OrPlaceholder(view)) ?? view;
            var outline = ReadOutline(view);
            // Pruning walks every mark or line in the view, including ones that were there before
            // this call. Only the kinds inserted in this call are pruned, with caps of 12 marks
            // and 4 lines.
            var marksRemoved = insertCenterMarks ? Prune(drawingModelDoc, ReadCenterMarks(view), outline, limit: 12) : 0;
            var linesRemoved = insertCenterLines ? Prune(drawingModelDoc, ReadCenterLines(view), outline, limit: 4) : 0;

            if (marksRemoved > 0)
                warnings.Add($"{viewId}: removed {marksRemoved} centre mark(s) outside the view or over the readability cap");
            if (linesRemoved > 0)
                warnings.Add($"{viewId}: removed {linesRemoved} centreline(s) outside the view or over the readability cap");

            // Pruning can remove annotations that were already there, so the count can fall. For
            // example, 5 before, 3 inserted and 4 removed leaves 4, which is clamped to 0 rather
            // than reported as -1.
            var marksAdded = Math.Max(0, ReadCenterMarkCount(view) - marksBefore);
            var linesAdded = Math.Max(0, ReadCenterLineCount(view) - linesBefore);
            return new Result(marksAdded, linesAdded);
        }

        private static int Prune(IModelDoc2 document, IReadOnlyList<IAnnotation> annotations, double[]? outline, int limit)
        {
            // Each item is keyed by its position in annotations, so the indices the pruner returns
            // map straight back to this list.
            var removals = CenterGeometryPruner.SelectRemovals(
                annotations.Select((annotation, index) => new CenterGeometryPruner.Item(index, ReadExtent(annotation))).ToList(),
                outline, limit).ToHashSet();

            var removed = 0;
            for (var i = 0; i < annotations.Count; i++)
            {
                if (!removals.Contains(i)) continue;
                try
                {
                    // The selection is cleared before each item so DeleteSelection2 removes only
                    // that annotation. An item counts as removed only when both selecting and
                    // deleting report success, and a fault skips just that item.
                    document.ClearSelection2(true);
                    if (annotations[i].Select3(false, null)
                        && document.Extension.DeleteSelection2((int)swDeleteSelectionOptions_e.swDelete_Children))
                        removed++;
                }
                catch { }
            }

            try { document.ClearSelection2(true); } catch { }
            return removed;
        }

        public static List<IAnnotation> ReadCenterMarks(IView view) => Walk<ICenterMark>(
            () => view.GetFirstCenterMark(),
            mark => mark.GetNext(),
            mark => mark.GetAnnotation());

        public static List<IAnnotation> ReadCenterLines(IView view) => Walk<ICenterLine>(
            () => view.GetFirstCenterLine(),
            line => line.GetNext(),
            line => line.GetAnnotation());

        /// <summary>
        /// Follows a chain from first through next until next yields null, MaxWalkLength
        /// annotations are collected, or a call throws. In each case it returns what it has
        /// gathered so far. Items with no annotation are skipped and do not count toward the cap.
        /// </summary>
        private static List<IAnnotation> Walk<T>(Func<T?> first, Func<T, T?> next, Func<T, IAnnotation?> annotationOf) where T : class
        {
            var annotations = new List<IAnnotation>();
            try
            {
                for (var item = first(); item is not null; item = next(item))
                {
                    if (annotations.Count >= MaxWalkLength) break;
                    if (annotationOf(item) is { } annotation) annotations.Add(annotation);
                }
            }
            catch { }
            return annotations;
        }

        /// <summary>
        /// Returns a box as [minX, minY, maxX, maxY] built from the endpoints of the display lines.
        /// For example, lines (0,0)-(2,1) and (1,3)-(1,-1) give [0,-1,2,3]. Without usable lines it
        /// falls back to a zero-size box at the annotation's position, and it returns null when
        /// neither can be read.
        /// </summary>
        private static double[]? ReadExtent(IAnnotation annotation)
        {
            try
            {
                if (annotation.GetDisplayData() is IDisplayData data && data.GetLineCount() > 0)
                {
                    var points = new List<double[]>();
                    for (var i = 0; i < data.GetLineCount(); i++)
                    {
                        if (DisplayLine.Of(data.GetLineAtIndex3(i) as double[]) is { } line)
                        {
                            points.Add(line.Start);
                            points.Add(line.End);
                        }
                    }

                    if (points.Count > 0)
                        return new[]
                        {
                            points.Min(point => point[0]), points.Min(point => point[1]),
                            points.Max(point => point[0]), points.Max(point => point[1]),
                        };
                }
            }
            catch { }

            try
            {
                if (annotation.GetPosition() is double[] position && position.Length >= 2)
                    return new[] { position[0], position[1], position[0], position[1] };
            }
            catch { }

            return null;
        }

        /// <summary>
        /// A null outline is passed on to the pruner when the view's outline cannot be read.
        /// </summary>
        private static double[]? ReadOutline(IView view) =>
            RectGeometry.TryReadViewOutline(view, out var outline, out _) ? outline : null;

        private static void ReturnToSheet(IDrawingDoc drawing, string viewId, List<string> warnings)
        {
            try
            {
                // A warning is added only when a current sheet exists and re-activating it returns
                // false.
                if (drawing.GetCurrentSheet() is ISheet sheet && !drawing.ActivateSheet(sheet.GetName()))
                    warnings.Add(viewId + ": the sheet could not be re-activated after centre geometry — later annotations may land inside this view");
            }
            catch (Exception ex)
            {
                warnings.Add(viewId + ": the sheet could not be re-activated after centre geometry (" + ex.Message + ")");
            }
        }

        /// <summary>
        /// Each count walks the whole chain again instead of using a cached value.
        /// </summary>
        public static int ReadCenterMarkCount(IView view) => ReadCenterMarks(view).Count;

        public static int ReadCenterLineCount(IView view) => ReadCenterLines(view).Count;

        public readonly record struct Result(int CenterMarksAdded, int CenterLinesAdded);
    }
}
