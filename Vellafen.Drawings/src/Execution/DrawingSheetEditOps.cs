/*
 * Handles the sheet-level edits on a drawing: listing the sheets, activating one, adding one and
 * renaming one. Each edit reads the sheet list through SheetNames, matches the request against the
 * drawing's own spelling with Resolve, makes the SolidWorks call, then reads the sheet list or
 * active sheet back before it reports Ok, Fail or Incomplete. A null sheet list means the list
 * could not be read, which is kept apart from an empty one. Add copies the active sheet's
 * properties and format, and places the format and projection symbol only after the new sheet
 * reads back as active, since both address the active sheet.
 */
using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

internal static class DrawingSheetEditOps
{
    /// <summary>
    /// Prefix for the default names built by NextFreeName, e.g. "Sheet4".
    /// </summary>
    private const string DefaultSheetPrefix = "Sheet";

    /// <summary>
    /// Message fragment used when the edit call already ran but the sheet list could not be read
    /// back, which yields Incomplete rather than Fail.
    /// </summary>
    private const string SheetListUnread = "the drawing's sheet list could not be read (GetSheetNames failed)";

    /// <summary>
    /// The drawing's sheet names in drawing order — null when the sheet list cannot be read.
    /// </summary>
    public static IReadOnlyList<string>? SheetNames(IDrawingDoc drawing)
    {
        // Any exception gives null; a result that is not an object array gives an empty list
        // instead, so only a throwing call counts as unreadable.
        try
        {
            object[] names = drawing.GetSheetNames() as object[] ?? Array.Empty<object>();
            // Entries that are not strings, or are blank, are dropped, so the list holds usable
            // names only.
            return names.Select(name => name as string).Where(name => !string.IsNullOrWhiteSpace(name)).Select(name => name!).ToList();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>The active sheet's name, or null when the drawing does not present one.</summary>
    public static string? CurrentSheetName(IDrawingDoc drawing)
    {
        try
        {
            // A throwing call or a non-ISheet result gives null; callers compare it Ordinal
            // against a real name, so null never counts as a match.
            return (drawing.GetCurrentSheet() as ISheet)?.GetName();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The drawing's own spelling of the sheet the caller asked for — the first name that
    /// matches the trimmed request case-insensitively, or null when none does.
    /// </summary>
    public static string? Resolve(IReadOnlyList<string> names, string requested)
    {
        // E.g. names ["Sheet1", "Detail"] and request " detail " trims to "detail" and returns
        // "Detail", the spelling later calls must use.
        return names.FirstOrDefault(name => string.Equals(name, requested.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    public static DrawingEditResult Activate(IDrawingDoc drawing, DrawingEditRequest request)
    {
        IReadOnlyList<string>? names = SheetNames(drawing);
        // An empty list fails here too, since there is then no sheet to activate.
        if (names is not { Count: > 0 })
        {
            return DrawingEditResult.Fail("activate_drawing_sheet: the drawing's sheet list could not be read (GetSheetNames failed), so no sheet can be chosen");
        }

        if (Resolve(names, request.SheetName) is not { } target)
        {
            return DrawingEditResult.Fail($"activate_drawing_sheet: no sheet named '{request.SheetName}' — the drawing has {string.Join(", ", names.Select(n => $"'{n}'"))}");
        }

        // The target is the drawing's spelling, so an exact match is enough; an already active
        // sheet returns Changed = false without calling ActivateSheet.
        if (string.Equals(CurrentSheetName(drawing), target, StringComparison.Ordinal))
        {
            return new DrawingEditResult { Success = true, Changed = false, Message = $"sheet '{target}' is already the active sheet" };
        }

        bool activated;
        try
        {
            activated = drawing.ActivateSheet(target);
        }
        catch (Exception ex)
        {
            return DrawingEditResult.Fail($"activate_drawing_sheet: ActivateSheet threw for '{target}': {ex.GetType().Name}: {ex.Message}");
        }

        // Success needs both the true return and the active sheet reading back as the target, so
        // either check alone is not trusted.
        string? after = CurrentSheetName(drawing);
        if (!activated || !string.Equals(after, target, StringComparison.Ordinal))
        {
            return DrawingEditResult.Fail($"activate_drawing_sheet: ActivateSheet('{target}') "
                + (activated ? $"reported success but the active sheet reads back as '{after ?? "unknown"}'" : "returned false"));
        }

        return DrawingEditResult.Ok($"activated sheet '{target}' — every later edit and inspection addresses this sheet");
    }

    public static DrawingEditResult Add(ISldWorks swApp, IModelDoc2 drawingModelDoc, IDrawingDoc drawing, DrawingEditRequest request)
    {
        IReadOnlyList<string>? names = SheetNames(drawing);
        // Only an unreadable list stops Add; an empty list still lets NextFreeName pick "Sheet1".
        if (names is null)
        {
            return DrawingEditResult.Fail("add_drawing_sheet: the drawing's sheet list could not be read (GetSheetNames failed), so a free name cannot be chosen");
        }

        // A blank request falls back to an automatic name; a supplied one is trimmed and rejected
        // if it matches an existing sheet ignoring case.
        string? requested = string.IsNullOrWhiteSpace(request.SheetName) ? null : request.SheetName.Trim();
        if (requested is not null && Resolve(names, requested) is not null)
        {
            return DrawingEditResult.Fail($"add_drawing_sheet: a sheet named '{requested}' already exists — pick a different name");
        }

        string newName = requested ?? NextFreeName(names);

        // The active sheet supplies the new sheet's size, scale and format.
        if (drawing.GetCurrentSheet() is not ISheet active)
        {
            return DrawingEditResult.Fail("add_drawing_sheet: GetCurrentSheet returned null, so the new sheet had no size or scale to copy");
        }

        // The call below reads indexes up to 6, so fewer than seven values cannot supply the paper
        // size, scale, projection and size.
        double[]? props = active.GetProperties() as double[];
        if (props is not { Length: >= 7 })
        {
            return DrawingEditResult.Fail("add_drawing_sheet: the active sheet's properties could not be read, so the new sheet had no size or scale to copy");
        }

        List<string> warnings = new List<string>();
        // Empty stays the value when the format name throws, and AttachFormat then returns without
        // attaching anything.
        string template = "";
        try
        {
            template = active.GetTemplateName() ?? "";
        }
        catch (Exception ex)
        {
            warnings.Add($"the active sheet's format name could not be read ({ex.GetType().Name}) — the new sheet carries no sheet format");
        }

        // Read before the new sheet exists; its result decides later whether the symbol is drawn
        // on the new sheet.
        bool carried = ProjectionSymbol.CarriedHere(drawingModelDoc, warnings);

        bool created;
        try
        {
            // The sheet is made with no template, so its border and title block come only from
            // AttachFormat afterwards.
            created = drawing.NewSheet4(
                newName,
                (int)props[0],                         // paper size
                (int)swDwgTemplates_e.swDwgTemplateNone,
                props[2], props[3],                    // scale numerator and denominator
                props[4] != 0d,                        // first-angle projection
                "",
                props[5], props[6],                    // width, height
                "",
                0d, 0d, 0d, 0d,
                0, 0);
        }
        catch (Exception ex)
        {
            return DrawingEditResult.Fail($"add_drawing_sheet: NewSheet4 threw: {ex.GetType().Name}: {ex.Message}");
        }

        // An unreadable list after the call leaves the outcome unknown, hence Incomplete; a false
        // return or a missing name is a definite Fail.
        IReadOnlyList<string>? afterCreate = SheetNames(drawing);
        if (afterCreate is null)
        {
            return DrawingEditResult.Incomplete($"add_drawing_sheet: NewSheet4 {(created ? "reported success" : "returned false")} and afterwards {SheetListUnread} — whether '{newName}' exists is unverified");
        }

        if (!created || Resolve(afterCreate, newName) is null)
        {
            return DrawingEditResult.Fail($"add_drawing_sheet: NewSheet4 {(created ? "reported success but no sheet named" : "returned false and no sheet named")} '{newName}' is on the drawing afterwards");
        }

        // Activate the new sheet explicitly when NewSheet4 did not leave it active.
        string? current = CurrentSheetName(drawing);
        // A failed activation is only a warning: the sheet exists, so Add still succeeds but skips
        // the format and symbol below.
        if (!string.Equals(current, newName, StringComparison.Ordinal))
        {
            try
            {
                if (!drawing.ActivateSheet(newName))
                {
                    warnings.Add($"sheet '{newName}' was created but could not be activated — the active sheet is still '{current ?? "unknown"}'");
                }
            }
            catch (Exception ex)
            {
                warnings.Add($"sheet '{newName}' was created but ActivateSheet threw ({ex.GetType().Name}) — the active sheet is still '{current ?? "unknown"}'");
            }
        }

        // The format and the projection symbol address the ACTIVE sheet, so they are only
        // placed once the new sheet is confirmed active.
        ProjectionSymbolDrawn? symbol = null;
        // Read back again rather than trusting the ActivateSheet return, since the format and
        // symbol would land on whichever sheet is active.
        if (string.Equals(CurrentSheetName(drawing), newName, StringComparison.Ordinal))
        {
            AttachFormat(drawing, newName, template, warnings);
            if (carried)
            {
                symbol = ProjectionSymbol.Draw(swApp, drawingModelDoc, warnings);
            }
        }

        // The "made it the active sheet" clause is added only when the active sheet reads back as
        // the new one at this point.
        return new DrawingEditResult
        {
            Success = true,
            Message = $"added sheet '{newName}' with the active sheet's size, scale and format"
                + (symbol is null ? "" : $" and its {symbol.Projection} projection symbol")
                + (string.Equals(CurrentSheetName(drawing), newName, StringComparison.Ordinal)
                    ? " and made it the active sheet — it is empty until views are added"
                    : ""),
            Warnings = warnings,
        };
    }

    /// <summary>
    /// Attaches <paramref name="template"/> to the ACTIVE sheet and reloads it. Every warning
    /// names the reason.
    /// </summary>
    private static void AttachFormat(IDrawingDoc drawing, string name, string template, List<string> warnings)
    {
        // No warning here: a template that could not be read was already reported when it was
        // read.
        if (string.IsNullOrWhiteSpace(template))
        {
            return;
        }

        // A format path that does not resolve to a file on this machine is skipped.
        if (!File.Exists(template))
        {
            warnings.Add($"sheet '{name}' has no border or title block — the active sheet's format '{template}' is not a file on this machine");
            return;
        }

        // Without a current sheet the format is skipped with no warning.
        if (drawing.GetCurrentSheet() is not ISheet sheet)
        {
            return;
        }

        try
        {
            sheet.SetTemplateName(template);
            // A non-zero reload code is reported by its number; SetTemplateName alone does not
            // show the border.
            int reloadError = sheet.ReloadTemplate(false);
            if (reloadError != 0)
            {
                warnings.Add($"sheet '{name}' has no border or title block — ReloadTemplate('{Path.GetFileName(template)}') returned {reloadError}");
            }
        }
        catch (Exception ex)
        {
            warnings.Add($"sheet '{name}' has no border or title block — attaching '{Path.GetFileName(template)}' threw {ex.GetType().Name}");
        }
    }

    public static DrawingEditResult Rename(IDrawingDoc drawing, DrawingEditRequest request)
    {
        IReadOnlyList<string>? names = SheetNames(drawing);
        if (names is null)
        {
            return DrawingEditResult.Fail("rename_drawing_sheet: the drawing's sheet list could not be read (GetSheetNames failed), so the rename could not be verified and was not attempted");
        }

        // A blank SheetName renames the active sheet; otherwise the request is matched against the
        // list.
        string? target = string.IsNullOrWhiteSpace(request.SheetName)
            ? CurrentSheetName(drawing)
            : Resolve(names, request.SheetName);
        if (target is null)
        {
            return DrawingEditResult.Fail(string.IsNullOrWhiteSpace(request.SheetName)
                ? "rename_drawing_sheet: the active sheet could not be read"
                : $"rename_drawing_sheet: no sheet named '{request.SheetName}' — the drawing has {string.Join(", ", names.Select(n => $"'{n}'"))}");
        }

        // The comparison is Ordinal, so a case-only change such as "sheet1" for "Sheet1" goes on
        // to SetName.
        string newName = request.NewName.Trim();
        if (string.Equals(newName, target, StringComparison.Ordinal))
        {
            return new DrawingEditResult { Success = true, Changed = false, Message = $"sheet '{target}' already carries that name" };
        }

        // The target itself is excluded, so renaming "Sheet1" to "SHEET1" is allowed while
        // clashing with any other sheet, ignoring case, is not.
        if (names.Any(name => !string.Equals(name, target, StringComparison.Ordinal) && string.Equals(name, newName, StringComparison.OrdinalIgnoreCase)))
        {
            return DrawingEditResult.Fail($"rename_drawing_sheet: a sheet named '{newName}' already exists — pick a different name");
        }

        // Null covers both a missing sheet and a throwing lookup.
        if (SheetNamed(drawing, target) is not { } sheet)
        {
            return DrawingEditResult.Fail($"rename_drawing_sheet: sheet '{target}' could not be reached through ISheet");
        }

        try
        {
            sheet.SetName(newName);
        }
        catch (Exception ex)
        {
            return DrawingEditResult.Fail($"rename_drawing_sheet: SetName threw for '{target}': {ex.GetType().Name}: {ex.Message}");
        }

        IReadOnlyList<string>? after = SheetNames(drawing);
        if (after is null)
        {
            // SetName ran, so a failed read-back is reported as unverified, not as failed.
            return DrawingEditResult.Incomplete($"rename_drawing_sheet: SetName ran and afterwards {SheetListUnread} — whether '{newName}' took is unverified");
        }

        // The rename counts only if the new name is listed and the old one is gone. The old name
        // is looked for with an exact match, so a case-only rename is not mistaken for the old
        // entry still being present.
        if (Resolve(after, newName) is null || after.Any(name => string.Equals(name, target, StringComparison.Ordinal)))
        {
            return DrawingEditResult.Fail($"rename_drawing_sheet: SetName ran but the drawing still lists {string.Join(", ", after.Select(n => $"'{n}'"))}");
        }

        return DrawingEditResult.Ok($"renamed sheet '{target}' to '{newName}'");
    }

    private static ISheet? SheetNamed(IDrawingDoc drawing, string name)
    {
        try
        {
            // The current sheet is matched by its own name first, avoiding a get_Sheet
            // lookup for the usual case.
            if (drawing.GetCurrentSheet() is ISheet current && string.Equals(current.GetName(), name, StringComparison.Ordinal))
            {
                return current;
            }

            // Fallback for any sheet other than the active one; any exception in either lookup
            // gives null.
            return drawing.get_Sheet(name);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// "Sheet{N}" — the first unused name counting upward from the sheet count plus one, so
    /// a new default name never collides with an existing sheet.
    /// </summary>
    internal static string NextFreeName(IReadOnlyList<string> names)
    {
        // Starting at count + 1 skips names likely taken; e.g. ["Sheet1", "Sheet3"] gives
        // candidate 3, which exists, so the result is "Sheet4".
        int candidate = names.Count + 1;
        // Resolve matches ignoring case, so an existing "sheet3" also blocks "Sheet3".
        while (Resolve(names, $"{DefaultSheetPrefix}{candidate}") is not null)
        {
            candidate++;
        }

        return $"{DefaultSheetPrefix}{candidate}";
    }
}
