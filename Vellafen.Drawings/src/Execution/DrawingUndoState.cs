using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Vellafen.FeatureEngine;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// A cheap read of what is on the drawing: counts of notes, dimensions, views, tables and sheets,
/// plus a fingerprint of their text and placement, so a change can be seen even when no count moved.
/// </summary>
internal readonly record struct DrawingUndoState(
    int NoteCount,
    int DimensionCount,
    int ViewCount,
    int TableCount,
    int SheetCount,
    string Fingerprint)
{
    /// <summary>
    /// Reads every category fresh, so two reads taken around an edit can be compared field by
    /// field. A category that fails to read adds fewer entries rather than throwing.
    /// </summary>
    public static DrawingUndoState Read(IDrawingDoc drawing)
    {
        List<string> notes = DrawingDocumentProbe.EnumerateNotes(drawing)
            .Select(note => Join(note.Name, note.Text, FormatPosition(note.Pos)))
            .ToList();
        List<string> dimensions = DimensionFingerprints(drawing);
        List<string> views = ViewFingerprints(drawing);
        List<string> tables = TableFingerprints(drawing);
        // A null sheet list counts as zero sheets instead of throwing.
        List<string> sheets = (DrawingSheetEditOps.SheetNames(drawing) ?? Array.Empty<string>())
            .Select(name => Join("sheet", name)).ToList();

        var fingerprint = new StringBuilder();
        // Entries are sorted ordinally before joining, so the fingerprint depends only on what is
        // on the drawing and not on the order SolidWorks enumerates it in.
        foreach (string entry in notes.Concat(dimensions).Concat(views).Concat(tables).Concat(sheets).OrderBy(entry => entry, StringComparer.Ordinal))
            AppendField(fingerprint, entry);
        return new DrawingUndoState(notes.Count, dimensions.Count, views.Count, tables.Count, sheets.Count, fingerprint.ToString());
    }

    /// <summary>
    /// Table annotations on the current sheet's views, so an edit that only added or moved a table
    /// shows in the counts.
    /// </summary>
    private static List<string> TableFingerprints(IDrawingDoc drawing)
    {
        var fingerprints = new List<string>();
        foreach (IView view in DrawingViewWalk.ViewsOnCurrentSheet(drawing))
        {
            object? tablesObj;
            try { tablesObj = view.GetTableAnnotations(); }
            catch { continue; /* @ref Execution.DrawingUndoState.NoteCount: a view whose tables will not answer is skipped. */ }
            if (tablesObj is not object[] tables) continue;
            foreach (object tableObj in tables)
            {
                if (tableObj is not ITableAnnotation table) continue;
                string type;
                // A table whose type cannot be read still adds an entry, so the table count holds
                // even when its details fail.
                try { type = table.Type.ToString(CultureInfo.InvariantCulture); }
                catch (Exception e) { type = "unread:" + e.GetType().Name; }
                double[]? pos;
                try { pos = table.GetAnnotation() is IAnnotation annotation ? annotation.GetPosition() as double[] : null; }
                catch (Exception) { pos = null; /* @ref Execution.DrawingUndoState.NoteCount: a failed read leaves the position blank. */ }
                fingerprints.Add(Join("table", type, FormatPosition(pos)));
            }
        }
        return fingerprints;
    }

    /// <summary>
    /// Each displayed dimension adds one entry of view name, annotation name, displayed text and
    /// position. Any of these may be blank when its read fails.
    /// </summary>
    private static List<string> DimensionFingerprints(IDrawingDoc drawing)
    {
        var fingerprints = new List<string>();
        foreach (IView view in DrawingViewWalk.ViewsOnCurrentSheet(drawing))
        {
            string? viewName = null;
            try { viewName = view.GetName2(); } catch { /* @ref Execution.DrawingUndoState.NoteCount: a SolidWorks refusal leaves the field blank. */ }
            try
            {
                foreach (ViewDimension dim in ViewDimensions.Of(view))
                {
                    IAnnotation? annotation = dim.Annotation;
                    string? name = null, point = null, text = null;
                    try { name = annotation?.GetName(); } catch { /* @ref Execution.DrawingUndoState.NoteCount: a SolidWorks refusal leaves the field blank. */ }
                    try { point = (annotation?.GetPosition() as double[]) is { } position ? FormatPosition(position) : null; } catch { /* @ref Execution.DrawingUndoState.NoteCount: a SolidWorks refusal leaves the field blank. */ }
                    try { text = dim.Display.GetText(0); } catch { /* @ref Execution.DrawingUndoState.NoteCount: a SolidWorks refusal leaves the field blank. */ }
                    fingerprints.Add(Join(viewName, name, text, point));
                }
            }
            catch { /* @ref Execution.DrawingUndoState.NoteCount: a view whose dimensions will not answer adds nothing more. */ }
        }
        return fingerprints;
    }

    private static List<string> ViewFingerprints(IDrawingDoc drawing)
    {
        var fingerprints = new List<string>();
        foreach (IView view in DrawingViewWalk.ViewsOnCurrentSheet(drawing))
        {
            string? viewName = null;
            try { viewName = view.GetName2(); } catch { /* @ref Execution.DrawingUndoState.NoteCount: a SolidWorks refusal leaves the field blank. */ }
            double[]? pos = null;
            try { pos = view.Position as double[]; } catch { /* @ref Execution.DrawingUndoState.NoteCount: a SolidWorks refusal leaves the field blank. */ }
            fingerprints.Add(Join(viewName, FormatPosition(pos)));
        }
        return fingerprints;
    }

    public static string Describe(DrawingUndoState state) =>
        $"{state.NoteCount} note(s), {state.DimensionCount} dimension(s), {state.ViewCount} view(s), " +
        $"{state.TableCount} table(s), {state.SheetCount} sheet(s)";

    /// <summary>
    /// Lists only the counts that moved. When none did, the result says the counts held, which a
    /// caller should show only after the fingerprints differ.
    /// </summary>
    public static string DescribeChange(DrawingUndoState before, DrawingUndoState after)
    {
        var parts = new List<string>();
        if (after.NoteCount != before.NoteCount) parts.Add($"notes {before.NoteCount} → {after.NoteCount}");
        if (after.DimensionCount != before.DimensionCount) parts.Add($"dimensions {before.DimensionCount} → {after.DimensionCount}");
        if (after.ViewCount != before.ViewCount) parts.Add($"views {before.ViewCount} → {after.ViewCount}");
        if (after.TableCount != before.TableCount) parts.Add($"tables {before.TableCount} → {after.TableCount}");
        if (after.SheetCount != before.SheetCount) parts.Add($"sheets {before.SheetCount} → {after.SheetCount}");
        if (parts.Count == 0) parts.Add("counts held at " + Describe(after) + " while annotation text or placement changed");
        return string.Join(", ", parts);
    }

    private static string Join(params string?[] fields)
    {
        var builder = new StringBuilder();
        foreach (string? field in fields) AppendField(builder, field);
        return builder.ToString();
    }

    private static void AppendField(StringBuilder builder, string? field)
    {
        string text = field ?? "";
        // Each field is written as its length, a colon, then the text, so "ab"+"c" and "a"+"bc"
        // give different strings (2:ab1:c versus 1:a2:bc). A null field is written as "0:".
        builder.Append(text.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(text);
    }

    private const string FingerprintLengthMarker = ":";
    private const string FingerprintPositionFormat = "0.######";

    /// <summary>
    /// Only X and Y go in, each with up to six decimals in invariant culture, so a shift smaller
    /// than 0.0000005 does not change the fingerprint. A null array or one with fewer than two
    /// entries gives an empty field.
    /// </summary>
    private static string FormatPosition(double[]? position) =>
        position is not { Length: >= 2 }
            ? ""
            : Join(
                position[0].ToString(FingerprintPositionFormat, CultureInfo.InvariantCulture),
                position[1].ToString(FingerprintPositionFormat, CultureInfo.InvariantCulture));
}
