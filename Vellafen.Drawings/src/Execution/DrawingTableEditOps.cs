using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Model;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using ApiPolicy = Vellafen.Drawings.Execution.DrawingEditPolicy;
using Cells = Vellafen.Drawings.Contracts.DrawingTableKinds;
using Placer = Vellafen.Drawings.Execution.AnnotationPositionWriter;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// The two table operations that do not add a table: moving one that is already on the sheet,
/// and deleting one. The table is found by its kind on the current sheet; when several tables of
/// that kind are there, nothing is guessed and the request is refused.
/// <para>
/// <i>Placing</i> moves the table's <b>annotation</b>. Everything else a table carries — its
/// columns, presentation, BOM structure and configuration — is untouched, and the receipt says so.
/// Deletion removes a table <i>and nothing else</i>.
/// </para>
/// </summary>
internal static class DrawingTableEditOps
{
    private const string MoveTool = "move_drawing_table";
    private const string DeleteTool = "delete_drawing_table";

    /// <summary>
    /// Move the one table that is already on the sheet by relocating its annotation boundary box to
    /// the requested sheet position (its bottom-left corner), leaving its structure, presentation and
    /// configuration untouched. A sheet-format anchor is released for the move and put back if the
    /// table would not move.
    /// </summary>
    public static DrawingEditResult Move(
        IDrawingDoc drawing, DrawingEditRequest request, double sheetW, double sheetH)
    {
        // Without a requested point there is nothing to clamp or move, so this is refused before
        // any table is looked up or touched.
        double[]? requested = Supplied.Point(request.Position);
        if (requested is null)
            return DrawingEditResult.Refuse(
                "move_drawing_table: no position was given, so there is nowhere to move it");

        // Trimmed and lower-cased so the kind matches the canonical vocabulary whatever casing or
        // padding the request used.
        string type = Canonical(request.TableType);
        if (!TryLocate(drawing, type, MoveTool, out var target, out var refusal))
            return refusal;

        var table = target.Table;
        var label = Label(target);
        IAnnotation? boundary;
        double[]? position;
        try
        {
            boundary = table.GetAnnotation();
            // A position that is not a double array is treated as unreadable rather than cast, so
            // the check below fails cleanly.
            position = boundary?.GetPosition() is double[] raw ? raw : null;
        }
        catch (Exception e)
        {
            return DrawingEditResult.Fail(
                $"{MoveTool}: {label} would not report its position ({e.GetType().Name}: {e.Message})");
        }

        // At least X and Y are needed, because the receipt's placement is measured against this
        // original position.
        if (boundary is null || position is null || position.Length < 2)
            return DrawingEditResult.Fail(
                $"{MoveTool}: {label} has no readable annotation position, so it cannot be moved safely");

        double width;
        double height;
        try
        {
            (width, height) = SheetTablePlacement.SizeOf(table);
        }
        catch (Exception e)
        {
            return DrawingEditResult.Fail(
                $"{MoveTool}: the size of {label} could not be measured ({e.GetType().Name}: {e.Message})");
        }

        // The control point is the corner of the boundary box the table is anchored on; without
        // the anchor the corner to move is unknowable, so nothing is moved rather than the wrong
        // corner being moved.
        if (AnchorTypeOf(table) is not { } anchor)
            return DrawingEditResult.Fail(
                $"{MoveTool}: the anchor corner of {label} could not be read, so a new position cannot " +
                "be computed without guessing which corner SolidWorks would move");

        // The drawing-relative sheet metres the request asked for, before the clamp: the receipt
        // says when the table had to come back rather than landing exactly there.
        double askedX, askedY;
        (askedX, askedY) = SheetGeometry.ToSheetMetres(requested, sheetW, sheetH);
        // The clamped bottom-left corner keeps the whole width-by-height box on the paper; it can
        // differ from the asked point only when the request would overhang an edge.
        var reconciled = SheetTablePlacement.CornerFor(requested, sheetW, sheetH, [width, height]);
        double x = reconciled[0], y = reconciled[1];

        // SolidWorks positions a table by its anchor corner, so the clamped bottom-left corner is
        // turned into that corner: for a top-left anchor on a 0.05 m high table at y = 0.1, the
        // control Y is 0.15.
        double[] control = SheetTablePlacement.AnchorOfBox(reconciled, width, height, anchor);

        var warnings = new List<string>();
        // A 1e-9 m tolerance keeps floating-point noise from the sheet conversion from raising a
        // pull-back warning when nothing was clamped.
        if (Math.Abs(x - askedX) > 1e-9 || Math.Abs(y - askedY) > 1e-9)
            warnings.Add($"{label} was pulled back onto the sheet — the requested corner would have put part of it off the paper");

        // Release the sheet-format anchor for the duration of the move and put the original state
        // back if the move fails. An anchored table is refused by SolidWorks when its position is
        // set, so without this release an anchored table could never be moved. A table that was
        // not anchored is never touched.
        bool released = false;
        try
        {
            // Recorded before release so RestoreAnchor only puts back an anchor the table really
            // had.
            released = table.Anchored;
            if (released)
            {
                // The policy may forbid releasing an anchor; the refusal returns before anything
                // has changed, so there is nothing to restore.
                if (ApiPolicy.RefuseAnchorRelease(request, label) is { } guard)
                    return DrawingEditResult.Refuse(guard);
                table.Anchored = false;
            }
        }
        catch (Exception e)
        {
            // A failed release is only warned about; the move is still tried, and an Unmoved
            // result below restores the anchor.
            warnings.Add($"{label}: its sheet-format anchor could not be released ({e.GetType().Name}) — SolidWorks may refuse the move");
        }

        // Only the annotation is relocated; the table's columns and structure are not written.
        var placed = Placer.To((IAnnotation)boundary, control[0], control[1]);
        if (placed.Outcome == Placer.Result.Unmoved)
        {
            // On a refused move the anchor goes back so the table is left as it was; on success it
            // stays released.
            RestoreAnchor(table, released, label, warnings);
            return DrawingEditResult.Refuse(
                $"{MoveTool}: {label} would not move — {placed.Detail}" +
                (warnings.Count > 0 ? $" ({string.Join("; ", warnings)})" : ""));
        }

        // A move that ran but did not land exactly is still a success, with the detail carried as
        // a warning.
        if (!placed.Landed)
            warnings.Add($"{label}: {placed.Detail}");

        // Collision is reported, never refused: a receipt that names the view spares the guess.
        // The check is over the post-move footprint.
        double[] footprint = [x, y, x + width, y + height];
        // The footprint is the clamped box, not the asked one, so collisions are judged where the
        // table really sits.
        var overlapping = ViewsUnder(drawing, footprint);
        if (overlapping.Count > 0)
            warnings.Add($"{label} now prints over {string.Join(", ", overlapping.Select(name => $"'{name}'"))} — it was left where you asked; drag it clear if that is not wanted");

        // The message reports the clamped corner in normalized sheet units, matching the
        // coordinates requests use.
        var normalized = SheetGeometry.ToNormalized(footprint[0], footprint[1], sheetW, sheetH);
        return new DrawingEditResult
        {
            Success = true,
            Changed = placed.Landed,
            Message =
                $"moved {label} so its bottom-left corner sits at [{normalized[0]:0.###}, {normalized[1]:0.###}]" +
                (overlapping.Count == 0 ? " — it overlaps no view" : "") +
                "; nothing else was relocated",
            TableFootprint = new TableFootprint(width, height),

            // Where the annotation actually ended up, against where it was.
            Placement = placed.Landed ? SheetPlacement.Between(position, control) : null,
            Warnings = warnings
        };
    }

    /// <summary>Put back a sheet-format anchor the move had to release, if it had one.</summary>
    private static void RestoreAnchor(
        ITableAnnotation table, bool wasAnchored, string label, List<string> warnings)
    {
        if (!wasAnchored)
            return;
        try
        {
            table.Anchored = true;
        }
        catch (Exception e)
        {
            warnings.Add($"{label}: its sheet-format anchor was released for the move and could not be restored ({e.GetType().Name})");
        }
    }

    /// <summary>
    /// The names of the model views on the current sheet whose outline lies under
    /// <paramref name="box"/> — the table's post-move footprint — for the receipt's collision
    /// warning. A view whose geometry will not read cannot be shown to overlap and is not named.
    /// </summary>
    private static List<string> ViewsUnder(IDrawingDoc drawing, double[] box)
    {
        var under = new List<string>();
        foreach (var view in DrawingViewWalk.ModelViewsOnCurrentSheet(drawing))
        {
            // Fewer than four outline values cannot form a box, so such a view is never named as
            // overlapping.
            if (RectGeometry.TryReadViewOutline(view, out var contour, out _)
                && contour is { Length: >= 4 } && SheetTablePlacement.IntersectsAny(box, [contour]))
                under.Add(DrawingViewNames.OrPlaceholder(view));
        }
        return under;
    }

    /// <summary>
    /// Remove the one table on the sheet of the requested type. <c>undo_drawing_edit</c> puts it
    /// back. Nothing else on the sheet is removed.
    /// </summary>
    public static DrawingEditResult Delete(
        IModelDoc2 doc, IDrawingDoc drawing, DrawingEditRequest request)
    {
        return Delete(doc, drawing, request, remembering: null);
    }

    /// <summary>
    /// What a failed <i>placement</i> needs done to the table it had already inserted: the receipt
    /// says what was removed, what could not be removed, or that there was nothing to take back.
    /// </summary>
    public static string TakeBack(IModelDoc2 doc, IDrawingDoc drawing, string kind, string reason)
    {
        // With zero or several tables of the kind, it is unclear which one the placement inserted,
        // so none is removed.
        if (Count(drawing, kind) != 1)
            return ""; // nothing to take back unless exactly one such table is on the sheet

        var removed = Delete(doc, drawing,
            new DrawingEditRequest { Tool = DeleteTool, TableType = kind, Reason = reason });
        return removed.Success
            ? "; the table it had inserted was removed, so no part of it stays on the sheet"
            : $"; the table it had inserted could not be removed ({removed.Message}) and stays on the sheet — delete it";
    }

    /// <summary>
    /// Remove the one table on the sheet of the requested type, remembering a removed BOM's
    /// columns and place in <paramref name="removed"/> before it goes.
    /// </summary>
    public static DrawingEditResult Delete(
        IModelDoc2 doc, IDrawingDoc drawing, DrawingEditRequest request, RemovedBoms removed, string? drawingPath)
    {
        return Delete(doc, drawing, request, new Remembering(removed, drawingPath));
    }

    private static DrawingEditResult Delete(
        IModelDoc2 doc, IDrawingDoc drawing, DrawingEditRequest request, Remembering? remembering)
    {
        string type = Canonical(request.TableType);
        if (!TryLocate(drawing, type, DeleteTool, out var target, out var refusal))
            return refusal;

        var label = Label(target);
        int tablesBefore = Count(drawing, type);
        var warnings = new List<string>();

        // BEFORE the table goes, and only once the target is resolved: the call that removes it
        // cannot read what it is removing afterwards.
        var bomBeingRemoved = remembering is null ? null : target.Table as IBomTableAnnotation;
        var removedBom = bomBeingRemoved is null ? null : BomTableReader.AsRemoved(bomBeingRemoved);

        bool selected;
        try
        {
            // Clear any prior selection before selecting the table, so EditDelete removes ONLY
            // this table.
            doc.ClearSelection2(true);
            var selectable = target.Table.GetAnnotation();
            // Select3 with false replaces rather than adds to the selection, leaving only this
            // table selected.
            selected = selectable is not null && selectable.Select3(false, null);
        }
        catch (Exception e)
        {
            return DrawingEditResult.Fail(
                $"{DeleteTool}: {label} could not be selected ({e.GetType().Name}: {e.Message})");
        }

        if (!selected)
            return DrawingEditResult.Fail($"{DeleteTool}: {label} could not be selected for deletion");

        try
        {
            doc.EditDelete();
        }
        catch (Exception e)
        {
            return DrawingEditResult.Fail($"{DeleteTool}: EditDelete threw for {label}: {e.GetType().Name}: {e.Message}");
        }
        finally
        {
            // Never hand a selection back to the controller.
            try { doc.ClearSelection2(true); } catch (Exception e) { warnings.Add($"the selection could not be cleared after the delete ({e.GetType().Name})"); }
        }

        var tablesAfter = Count(drawing, type);
        // EditDelete can return without removing anything; the count must drop for the delete to
        // count as done.
        if (tablesAfter >= tablesBefore)
            return DrawingEditResult.Fail($"{DeleteTool}: EditDelete ran but the sheet still carries {tablesAfter} {type} table(s)");

        // Balloons that numbered items against a removed BOM are left without a table. Say so
        // rather than let the next check find it.
        if (Cells.Is(type, "bom"))
            warnings.Add("balloons that numbered items against this BOM no longer refer to a table — renumber or remove them if the sheet carries any");

        // Remember what the table was before it went: the call above cannot be asked that
        // question afterwards.
        if (remembering is not null && removedBom is not null)
        {
            // Stored against the drawing path and current sheet name so a later add on that sheet
            // can restore columns and place.
            remembering.Removed.Remember(
                remembering.DrawingPath,
                DrawingSheetEditOps.CurrentSheetName(drawing),
                removedBom);
        }
        else if (bomBeingRemoved is not null)
            warnings.Add(
                "its columns and place could not be read before it went, so a BOM added back starts from the template's");

        return new DrawingEditResult
        {
            Success = true,
            Message = $"deleted {label} (undo_drawing_edit restores it)",
            Warnings = warnings
        };
    }

    /// <summary>
    /// The one table on the current sheet of that type, or a named refusal — several tables of one
    /// kind are never one target waiting to be guessed.
    /// </summary>
    private static bool TryLocate(
        IDrawingDoc drawing, string tableType, string tool,
        out SheetTable target, [NotNullWhen(false)] out DrawingEditResult? failure)
    {
        // The kinds are matched against the canonical vocabulary.
        var sheetTables = TablesOnCurrentSheet(drawing).ToList();
        // Addressed gives an index only when the request picks out exactly one table; otherwise
        // the refusal below explains why.
        var addressed = Cells.Addressed(sheetTables.Select(t => t.Kind).ToList(), tableType);
        if (addressed is int found)
        {
            target = sheetTables[found];
            failure = null;
            return true;
        }

        int matching = sheetTables.Count(t => Cells.Is(t.Kind, tableType));
        // Kinds are de-duplicated case-insensitively so the refusal lists each kind on the sheet
        // once.
        var onSheet = sheetTables.Select(t => t.Kind).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        target = default;
        failure = matching == 0
            ? DrawingEditResult.Refuse($"RC-NO-TABLE: {tool}: this sheet carries no {tableType} table" +
                                       (onSheet.Count == 0 ? " and no table of any kind" : $" — it carries: {string.Join(", ", onSheet)}"))
            : DrawingEditResult.Refuse(
                $"{tool}: this sheet carries {matching} {tableType} tables and nothing in the request says which one — " +
                "delete or move the extra one in SolidWorks first");
        return false;
    }

    /// <summary>How many tables of the kind the current sheet carries.</summary>
    private static int Count(IDrawingDoc drawing, string type) =>
        TablesOnCurrentSheet(drawing).Count(t => Cells.Is(t.Kind, type));

    /// <summary>
    /// Every table annotation on the current sheet together with what it is and the name of the
    /// view that owns it.
    /// </summary>
    internal static IEnumerable<SheetTable> TablesOnCurrentSheet(IDrawingDoc drawing)
    {
        foreach (var view in DrawingViewWalk.ViewsOnCurrentSheet(drawing))
        {
            object? raw;
            // Exceptions from one view skip that view only, so one bad view does not hide the
            // tables of the rest.
            try { raw = view.GetTableAnnotations(); }
            catch { continue; } // a view whose tables cannot be read is skipped

            if (raw is not object[] tables)
                continue;

            string owner = DrawingViewNames.OrPlaceholder(view);
            foreach (var entry in tables)
            {
                if (entry is not ITableAnnotation tableAnnotation)
                    continue;

                int kind;
                try { kind = tableAnnotation.Type; }
                catch { continue; } // a table whose type will not read is skipped

                yield return new SheetTable(tableAnnotation, TableAnnotationKind.Of(kind), owner);
            }
        }
    }

    /// <summary>
    /// The table's anchor as <c>swBOMConfigurationAnchorType_e</c>. <see langword="null"/> when it
    /// will not read or is not a defined value, so the caller refuses rather than guesses.
    /// </summary>
    private static swBOMConfigurationAnchorType_e? AnchorTypeOf(ITableAnnotation table)
    {
        try
        {
            var anchor = (swBOMConfigurationAnchorType_e)table.AnchorType;
            // An undefined anchor value is returned as null, so AnchorOfBox never receives an
            // unknown corner.
            return Enum.IsDefined(anchor) ? anchor : null;
        }
        catch
        {
            return null;
        }
    }

    private static string Canonical(string? tableType) => (tableType ?? "").Trim().ToLowerInvariant();

    private static string Label(SheetTable table) => $"the {table.Kind} table";

    /// <summary>One table annotation on the sheet, what it is, and which view owns it.</summary>
    internal readonly record struct SheetTable(ITableAnnotation Table, string Kind, string OwnerView);

    /// <summary>A removal bound to the file it was taken out of, so a later add can target it.</summary>
    private sealed record Remembering(RemovedBoms Removed, string? DrawingPath);
}
