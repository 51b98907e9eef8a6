using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Families;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

// Sheet setup helpers for the path-run executor: opening the source document, attaching/
// reloading the family sheet format, applying the projection angle, and reading the effective template/format.
public static class DrawingSheetSetup
{
    /// <summary>
    /// OpenDoc6 options are a bit mask; 1 alone keeps the open free of dialogs so an unattended run
    /// never blocks on a prompt.
    /// </summary>
    private const int Silent = 1; // swOpenDocOptions_e: suppress all open dialogs
    /// <summary>
    /// Adds the read-only bit on top of the silent bit, so this value is 3.
    /// </summary>
    private const int SilentAndReadOnly = 1 | 2; // Silent | Readonly (swOpenDocOptions_ReadOnly)

    // Open the source model silently — the source may be a part or an assembly.
    public static IModelDoc2 OpenModel(ISldWorks swApp, string modelPath) =>
        Open(swApp, modelPath, Silent, out _);

    // Open the customer reference solely to copy facts (sheet size / scale / projection): Silent |
    // Readonly, so the copy never takes the file's write lock. The host's open error code is
    // handed back to the caller.
    public static IModelDoc2 OpenModelToRead(ISldWorks swApp, string modelPath, out int errors) =>
        Open(swApp, modelPath, SilentAndReadOnly, out errors);

    private static IModelDoc2 Open(ISldWorks swApp, string modelPath, int options, out int errors)
    {
        // GetExtension can return null for a null path, so the empty fallback keeps
        // ToLowerInvariant from throwing. ".sldasm" selects the assembly type and ".slddrw" the
        // drawing type; every other extension, including unknown ones, is opened as a part.
        var ext = (System.IO.Path.GetExtension(modelPath) ?? "").ToLowerInvariant();
        int docType = ext == ".sldasm" ? (int)swDocumentTypes_e.swDocASSEMBLY
            : ext == ".slddrw" ? (int)swDocumentTypes_e.swDocDRAWING
            : (int)swDocumentTypes_e.swDocPART;
        errors = 0;
        int warnings = 0;
        // A failed open leaves errors set by the host and the cast yields null; callers must check
        // the returned document for null.
        return (ModelDoc2)swApp.OpenDoc6(modelPath, docType, options, "", ref errors, ref warnings);
    }

    // A freshly opened assembly may hold lightweight components. This resolves the whole tree with
    // ResolveAllLightWeightComponents(bRecursive), including every nested subassembly's components,
    // and warns when some remain unresolved.
    public static void ResolveAssemblyComponents(IModelDoc2 model, List<string> warnings)
    {
        try
        {
            // The type code and the interface test must both pass; a part, a drawing or a null
            // result falls through to the early return.
            if (model.GetType() != (int)swDocumentTypes_e.swDocASSEMBLY || model is not IAssemblyDoc assembly)
                return;
            int unresolvedBefore = assembly.GetLightWeightComponentCount();
            // A count of zero or less means nothing is lightweight, so the resolve call is
            // skipped.
            if (unresolvedBefore <= 0)
                return;
            // The warning is based on LightweightAllResolved rather than on this status, so a
            // nonzero status with everything resolved raises no warning.
            int status = assembly.ResolveAllLightWeightComponents(true);
            if (!assembly.LightweightAllResolved())
                warnings.Add(
                    $"assembly: {unresolvedBefore} lightweight component(s) could not be fully resolved " +
                    $"(status {status})");
        }
        catch (System.Exception ex)
        {
            // Any host exception becomes a warning so that one bad assembly never aborts the whole
            // sheet setup.
            warnings.Add($"assembly lightweight resolution failed: {ex.Message}");
        }
    }

    // The template the drawing is built from: the plan's template when it is on this machine, else
    // SolidWorks' own default drawing template from the user preferences. A named-but-missing
    // template is warned about, never hidden.
    public static string ResolveTemplatePath(ISldWorks swApp, string? planTemplatePath, List<string> warnings)
    {
        // The file must exist on this machine; a path that is present but unreachable counts as
        // missing.
        if (!string.IsNullOrWhiteSpace(planTemplatePath) && File.Exists(planTemplatePath))
            return planTemplatePath;
        if (!string.IsNullOrWhiteSpace(planTemplatePath))
            warnings.Add($"plan template '{planTemplatePath}' not found — using the host default drawing template");
        // The preference is read on every call, so changing it in the host takes effect on the
        // next run.
        var prefTemplate = swApp.GetUserPreferenceStringValue((int)swUserPreferenceStringValue_e.swDefaultTemplateDrawing);
        if (!string.IsNullOrWhiteSpace(prefTemplate))
            return prefTemplate;
        // An empty result means no template is available; the caller has to treat "" as having no
        // template at all.
        return "";
    }

    // Open a new drawing document from the preferred template, falling back to the host default
    // drawing template when the preferred one yields no drawing, then stamp its provenance.
    public static CreatedDrawing? CreateDrawingDocument(
        ISldWorks swApp,
        string? preferredTemplatePath,
        FamilyPaperSize sheetSize,
        DrawingProvenanceStamp? stamp,
        List<string> warnings)
    {
        var created = NewDrawing(swApp, preferredTemplatePath, sheetSize, warnings);
        if (created == null)
            return null;
        // A non-null return from Stamp is a warning text, not a failure; the drawing is still
        // returned.
        var stampMissing = GeneratedDrawingMarker.Stamp(created.Document, stamp);
        if (stampMissing != null)
            warnings.Add(stampMissing);
        return created;
    }

    private static CreatedDrawing? NewDrawing(
        ISldWorks swApp,
        string? preferredTemplatePath,
        FamilyPaperSize sheetSize,
        List<string> warnings)
    {
        var preferred = FromTemplate(swApp, preferredTemplatePath, sheetSize);
        if (preferred != null)
            return new CreatedDrawing(preferred, preferredTemplatePath);

        // The fallback template is skipped when it matches the preferred path, compared
        // case-insensitively as Windows paths are, because a second attempt with the same file
        // would fail the same way.
        var stockTemplate = swApp.GetUserPreferenceStringValue((int)swUserPreferenceStringValue_e.swDefaultTemplateDrawing);
        if (string.IsNullOrWhiteSpace(stockTemplate)
            || string.Equals(stockTemplate, preferredTemplatePath, StringComparison.OrdinalIgnoreCase))
            return null;
        // GetFileName of a null preferred path yields null, so the message then shows an empty
        // name.
        warnings.Add($"template '{System.IO.Path.GetFileName(preferredTemplatePath)}' was incompatible with this drawing " +
                     "— using the host default template");
        var stock = FromTemplate(swApp, stockTemplate, sheetSize);
        return stock == null ? null : new CreatedDrawing(stock, stockTemplate);
    }

    // Attempt one template. A drawing document comes back on success; anything else the host left
    // behind is closed so the caller can try a different template.
    private static IModelDoc2? FromTemplate(ISldWorks swApp, string? template, FamilyPaperSize sheetSize)
    {
        // The paper-size code and the width and height in metres all come from the same
        // FamilyPaperSize, so a custom size carries its own dimensions.
        var document = swApp.INewDocument2(
            template,
            sheetSize.PaperSizeValue,
            sheetSize.WidthMetres,
            sheetSize.HeightMetres);
        // Any non-drawing result is rejected here, including null, which CloseUnexpectedDocument
        // ignores.
        if (document is IDrawingDoc)
            return document;
        // A document that is not a drawing is closed.
        CloseUnexpectedDocument(swApp, document);
        return null;
    }

    /// <summary>
    /// The "0.#" format with the invariant culture gives at most one decimal and a dot separator,
    /// for example 0.297 m becomes "297".
    /// </summary>
    private static string Millimetres(double metres) =>
        UnitConvert.MetersToMm(metres).ToString("0.#", CultureInfo.InvariantCulture);

    private static void CloseUnexpectedDocument(ISldWorks swApp, IModelDoc2? document)
    {
        if (document == null)
            return;
        // A failed close is swallowed so the caller can still try the fallback template.
        try { OpenDocument.Close(swApp, document); }
        catch { }
    }

    // Apply the sheet to the path-run drawing: copy the reference drawing's
    // sheet tab (format, scale, size, projection) when one was resolved,
    // else fall back to the template-derived attach. Returns attach's adopt
    // verdict unchanged: onCopied fires only on a successful copy, so the
    // caller's source-modified flag stays exactly what the template path said.
    public static bool AttachFormat(
        IDrawingDoc drawing, string sizeToken, FamilyPaperSize sheetSize,
        double scaleDecimal, string projection,
        string? copiedFormatPath, List<string> warnings, string? templateSource = null,
        Action<string>? onCopied = null)
    {
        // The callback is checked before any work so that a null is rejected even when no copied
        // format is supplied.
        ArgumentNullException.ThrowIfNull(onCopied);
        // Only a non-empty path is tried; null or "" goes straight to the template-derived attach.
        if (copiedFormatPath is { Length: > 0 } path)
        {
            var copiedName = path;
            if (ApplyCopiedSheetFormat(drawing, path, sheetSize, scaleDecimal, projection, warnings))
            {
                onCopied(System.IO.Path.GetFileName(copiedName));
                // It returns false even when the copy succeeds, because the adopt verdict belongs
                // only to the stock-format path below and the copy is reported through onCopied.
                return false;
            }
        }
        // Decide from the sheet's OWN format on the live drawing: a wrong-size format baked into the
        // template must not survive just because the template was expected to fit.
        return AttachSheetFormatIfMissing(drawing, sizeToken, sheetSize, scaleDecimal, projection, warnings, templateSource);
    }

    public static bool AttachSheetFormatIfMissing(
        IDrawingDoc drawing,
        string sizeToken,
        FamilyPaperSize sheetSize,
        double scaleDecimal,
        string projection,
        List<string> warnings,
        string? templateSource = null)
    {
        try
        {
            var sheet = drawing.GetCurrentSheet() as ISheet;
            if (sheet == null)
                return false;
            // This check sits after the null-sheet check but before any format read, so a customer
            // template never gets its format inspected or replaced.
            if (PreservesLiveSheetFormat(templateSource))
                return false; // the customer's template is the format authority — never touched
            var selectionTemplate = sheet.GetTemplateName();
            var missingNow = SheetFormatCatalog.IsMissingFormat(selectionTemplate);
            var wrongStock = SheetFormatCatalog.IsStockFormatName(selectionTemplate)
                && !SheetFormatCatalog.StockFormatMatchesSize(selectionTemplate, sizeToken);
            double sheetWidth = 0;
            double sheetLength = 0;
            // A size that cannot be read stays at 0 x 0, which DimensionsMatch is expected to
            // reject, so a custom format whose size is unknown counts as wrong.
            try { sheet.GetSize(ref sheetWidth, ref sheetLength); }
            catch { }
            // A custom (non-stock) format is wrong only when its measured size does not match the
            // planned sheet, while a stock format name must match the sheet token exactly.
            var wrongMeasured = !missingNow && !SheetFormatCatalog.IsStockFormatName(selectionTemplate)
                && !SheetFormatCatalog.DimensionsMatch(sheetWidth, sheetLength, sheetSize);
            var formatMismatch = wrongStock || wrongMeasured;
            if (!missingNow && !formatMismatch)
                return SheetFormatCatalog.IsStockFormatName(selectionTemplate); // stock template format fits
            var stockPath = SheetFormatCatalog.FindStockFormatPath(sizeToken, SheetFormatCatalog.DefaultSearchDirs());
            if (stockPath == null)
            {
                warnings.Add(missingNow
                    ? "the drawing template has no sheet format (border/title block) and no stock SolidWorks sheet format was found on this machine — the sheet stays blank"
                    : $"the template's sheet format is drawn for {Millimetres(sheetWidth)} x {Millimetres(sheetLength)} mm, not {sizeToken}, and no stock SolidWorks sheet format for {sizeToken} was found on this machine — the sheet keeps the template's own paper and format");
                return false;
            }
            // A non-positive scale is written as 1:1 so that ToRatio never receives zero or a
            // negative value.
            var (num, den) = SheetGeometry.ToRatio(scaleDecimal > 0 ? scaleDecimal : 1.0);
            var firstAngle = DrawingProjections.Canonical(projection) == "first_angle";
            // SetProperties2 runs before the reload so the reloaded format is laid out on the
            // planned paper, scale and angle.
            sheet.SetProperties2(sheetSize.PaperSizeValue, (int)swDwgTemplates_e.swDwgTemplateCustom,
                num, den, firstAngle, sheetSize.WidthMetres, sheetSize.HeightMetres, false);
            sheet.SetTemplateName(stockPath);
            // The false argument keeps the reload from discarding any modifications already on the
            // sheet.
            var status = sheet.ReloadTemplate(false);
            var ok = status == (int)swReloadTemplateResult_e.swReloadTemplate_Success;
            if (formatMismatch)
            {
                warnings.Add(ok
                    ? (wrongMeasured
                        ? $"the embedded custom format was {Millimetres(sheetWidth)} x {Millimetres(sheetLength)} mm and did not match planned size {sizeToken} — reloaded '{System.IO.Path.GetFileName(stockPath)}'"
                        : $"the embedded stock format did not match sheet size {sizeToken} — reloaded '{System.IO.Path.GetFileName(stockPath)}'")
                    : $"could not reload the embedded format from '{System.IO.Path.GetFileName(stockPath)}' (status {status}) — the sheet format does not match size {sizeToken}");
            }
            else
            {
                warnings.Add(ok
                    ? $"template had no border/title block — attached the stock SolidWorks sheet format '{System.IO.Path.GetFileName(stockPath)}'"
                    : $"could not attach the stock sheet format '{System.IO.Path.GetFileName(stockPath)}' (ReloadTemplate status {status}) — the sheet has no border/title block");
            }
            // A failed reload returns false even though the template name has already been changed
            // on the sheet.
            return ok;
        }
        catch (Exception ex)
        {
            warnings.Add($"sheet format attach failed — the sheet may have no border/title block ({ex.Message})");
            return false;
        }
    }

    // Point the newly created sheet at the reference document's own sheet format. Returns whether
    // the copied format reloaded. Never fatal: a missing file, a failed reload or a throw is warned
    // about and the template's own format then stands. After a successful reload the sheet's
    // reported template name is compared with the copied file, and a different name is warned about.
    // The sheet is given the path-run size, scale and projection before the format is reloaded.
    public static bool ApplyCopiedSheetFormat(
        IDrawingDoc drawing, string formatPath, FamilyPaperSize sheetSize, double scaleDecimal, string projection,
        List<string> warnings)
    {
        try
        {
            // A drawing without a current sheet returns false without a warning; the caller then
            // falls back to the template attach.
            if (drawing.GetCurrentSheet() is not ISheet sheet)
                return false;
            if (!File.Exists(formatPath))
            {
                warnings.Add($"the reference sheet format '{System.IO.Path.GetFileName(formatPath)}' is not on disk — the template's format stands");
                return false;
            }
            var (num, den) = SheetGeometry.ToRatio(scaleDecimal > 0 ? scaleDecimal : 1.0);
            var firstAngle = DrawingProjections.Canonical(projection) == "first_angle";
            sheet.SetProperties2(sheetSize.PaperSizeValue, (int)swDwgTemplates_e.swDwgTemplateCustom,
                num, den, firstAngle, sheetSize.WidthMetres, sheetSize.HeightMetres, false);
            sheet.SetTemplateName(formatPath);
            var status = sheet.ReloadTemplate(false);
            var adopted = status == (int)swReloadTemplateResult_e.swReloadTemplate_Success;
            // The name is read back after the reload because the host may report a different file
            // than the one that was set.
            var loaded = sheet.GetTemplateName();
            if (!adopted)
                warnings.Add($"the reference sheet format '{System.IO.Path.GetFileName(formatPath)}' did not load (ReloadTemplate status {status}) — the template's format stands");
            else if (!string.Equals(System.IO.Path.GetFileName(loaded ?? ""), System.IO.Path.GetFileName(formatPath), StringComparison.OrdinalIgnoreCase))
                warnings.Add($"the reference sheet format loaded but the sheet reports '{loaded}'");
            return adopted;
        }
        catch (Exception ex)
        {
            warnings.Add($"the reference sheet format could not be applied ({ex.GetType().Name}: {ex.Message}) — the template's format stands");
            // The full exception, with its stack, goes to the trace, while the warning keeps only
            // its type and message.
            DrawingTrace.Warn($"[SheetFormat] copied format '{formatPath}' refused: {ex}");
            return false;
        }
    }

    // A customer template source keeps the designer template's live sheet format untouched.
    internal static bool PreservesLiveSheetFormat(string? templateSource) =>
        string.Equals(templateSource, "customer_template",
            StringComparison.OrdinalIgnoreCase);

    // Write the plan's projection angle onto the live sheet when it differs, keeping the sheet's
    // own paper, template and scale (bZoomToFit false). The angle is then read back from the live
    // sheet: a failed read or write is surfaced as a warning so the projection symbol is never
    // silently at odds with the plan. With no planned angle the template's angle is kept and reported.
    public static void ApplyProjection(IDrawingDoc drawing, string projection, List<string> warnings)
    {
        var wanted = DrawingProjections.Canonical(projection);
        try
        {
            // Fewer than seven property values counts as unreadable, because indexes 0 to 6 are
            // all used by the rewrite below.
            if (drawing.GetCurrentSheet() is not ISheet sheet || ReadSheetProperties(sheet) is not { } properties)
            {
                warnings.Add(wanted == null
                    ? "the plan states no projection angle and the sheet's angle could not be read — projected views arrange per the template's angle, whichever that is"
                    : $"the sheet's properties could not be read, so its projection angle was left as the template set it instead of {wanted} — check the projection symbol before release");
                return;
            }

            var current = AngleOf(properties);
            if (wanted == null)
            {
                warnings.Add($"the plan states no projection angle — the template's {current} was kept as the default and every projected view is arranged for it");
                return;
            }

            // The property array is only written back when the angle differs, so a sheet that
            // already matches is never touched.
            if (current != wanted)
            {
                // The paper code, template code and scale are passed back unchanged from the
                // values just read, so only index 4, the angle, changes.
                sheet.SetProperties2(
                    (int)properties[0], (int)properties[1],
                    (int)properties[2], (int)properties[3],
                    wanted == "first_angle",
                    properties[5], properties[6], false);
            }

            // The angle is read back even when no write happened, so a matching sheet is confirmed
            // as well.
            var resulting = ReadProjection(drawing);
            if (resulting == null)
                warnings.Add($"the sheet's projection angle could not be read back after {wanted} was written — projected views may arrange per the template's original angle");
            else if (resulting != wanted)
                warnings.Add(
                    $"the sheet refused projection angle {wanted} — it still reports {resulting}, so the " +
                    "projection symbol and the arrangement of the projected views disagree with the plan");
        }
        catch (Exception ex)
        {
            warnings.Add($"could not set the sheet's projection angle to {wanted ?? "the plan's angle"} — projected " +
                         $"views may arrange per the template's original angle ({ex.Message})");
        }
    }

    // The sheet's SheetProperties array, or null when SolidWorks returns fewer than seven values.
    private static double[]? ReadSheetProperties(ISheet sheet) =>
        sheet.GetProperties() is double[] values && values.Length >= 7 ? values : null;

    // SheetProperties[4] is bFirstAngle: nonzero means first angle.
    private static string AngleOf(double[] properties) =>
        DrawingProjections.Of(properties[4] != 0);

    // The sheet's reported projection angle, or null when it cannot be read.
    public static string? ReadProjection(IDrawingDoc drawing)
    {
        try
        {
            return drawing.GetCurrentSheet() is ISheet sheet && ReadSheetProperties(sheet) is { } properties
                ? AngleOf(properties)
                : null;
        }
        catch
        {
            return null;
        }
    }

    // The sheet format SolidWorks actually laid down — stock or carried from a user's template —
    // or null when the live sheet cannot be read.
    public static string? ReadTemplateName(IDrawingDoc drawing)
    {
        try
        {
            return drawing.GetCurrentSheet() is ISheet sheet
                ? Supplied.Text(sheet.GetTemplateName())
                : null;
        }
        catch
        {
            return null;
        }
    }

    // The sheet's measured size in metres, or null when the size is unreadable or zero.
    private static (double Width, double Height)? MeasuredSize(ISheet sheet)
    {
        try { double width = 0, length = 0; sheet.GetSize(ref width, ref length); return (width > 0 && length > 0) ? (width, length) : null; }
        catch { return null; }
    }

    // Force the plan's sheet scale onto the live drawing sheet — the template's scale is only a
    // default. SetProperties2 with bZoomToFit false keeps the sheet's paper and angle while the
    // ratio is rewritten, and the written ratio is read back to verify it. Returns whether the plan
    // scale is verified in place; every refusal is warned about and the caller then scales the
    // views individually.
    public static bool ApplySheetScale(IDrawingDoc drawing, double scaleDecimal, List<string> warnings)
    {
        // A non-positive planned scale returns false with no warning, so the caller scales the
        // views itself.
        if (scaleDecimal <= 0)
            return false;
        try
        {
            if (drawing.GetCurrentSheet() is not ISheet sheet)
            {
                warnings.Add($"the sheet could not be reached to set scale {ViewFitRepair.FormatScale(scaleDecimal)} — views are scaled individually instead");
                return false;
            }
            // Index 4, the angle, is the highest index this rewrite needs; indexes 5 and 6 can be
            // replaced by the measured size.
            if (sheet.GetProperties() is not double[] current || current.Length <= 4)
            {
                // GetProperties is called a second time only to report how many values came back;
                // a non-array result is shown as 0.
                warnings.Add($"the sheet reported {(sheet.GetProperties() as double[])?.Length ?? 0} properties, too few to rewrite, " +
                                           $"so scale {ViewFitRepair.FormatScale(scaleDecimal)} stays as the template set it and views are scaled individually instead");
                return false;
            }
            // Keep the sheet's current size; a short property array falls back to the measured size.
            var sheetSize = current.Length > 6 ? (current[5], current[6]) : MeasuredSize(sheet);
            if (sheetSize == null)
            {
                warnings.Add($"the sheet's size could not be measured, so scale {ViewFitRepair.FormatScale(scaleDecimal)} could not be " +
                                           "written without resizing it — views are scaled individually instead");
                return false;
            }
            // The planned ratio is checked against num/den after the write, so a scale that
            // ToRatio cannot represent exactly can still pass or fail depending on MatchesRatio.
            var (num, den) = SheetGeometry.ToRatio(scaleDecimal);
            sheet.SetProperties2((int)current[0], (int)current[1], num, den,
                current[4] != 0, sheetSize.Value.Item1, sheetSize.Value.Item2, false); // bZoomToFit false = keep scale
            var verify = sheet.GetProperties() as double[];
            if (SheetGeometry.MatchesRatio(verify, num, den))
                return true;
            warnings.Add("the sheet refused scale " + ViewFitRepair.FormatScale(scaleDecimal)
                + " — it still reports " + (SheetGeometry.RatioOf(verify) is { } got ? ViewFitRepair.FormatScale(got) : "no readable scale") +
                                       " — views are scaled individually instead");
            return false;
        }
        catch (Exception ex)
        {
            warnings.Add($"sheet scale {ViewFitRepair.FormatScale(scaleDecimal)} could not be set on the sheet — views are scaled " +
                                       $"individually instead ({ex.Message})");
            return false;
        }
    }

    // The sheet's current num/den scale ratio, or null when the sheet/properties cannot be read.
    public static double? ReadSheetScale(IDrawingDoc drawing)
    {
        try
        {
            return drawing.GetCurrentSheet() is ISheet sheet
                ? SheetGeometry.RatioOf(ReadSheetProperties(sheet))
                : null;
        }
        catch
        {
            return null;
        }
    }

    // Re-pin the plan's scale on the live sheet once the views exist: dropping views can make
    // SolidWorks re-scale the sheet. When the sheet scale drifted and was set back, that is
    // reported as a warning.
    public static void HoldPlannedScale(IDrawingDoc drawing, double plannedScale, List<string> warnings)
    {
        var current = ReadSheetScale(drawing);
        // A tolerance of 1e-3 absorbs rounding in the ratio, for example 0.5 read back as 0.5004
        // is left alone. An unreadable scale is skipped with no warning here; VerifySheetScale
        // reports it at save.
        if (current is not double now || Math.Abs(now - plannedScale) <= 1e-3)
            return;
        // A successful restore is still warned about so that the drift is visible; a failed
        // restore already produced its own warning inside ApplySheetScale.
        if (ApplySheetScale(drawing, plannedScale, warnings))
            warnings.Add($"SolidWorks re-scaled the sheet to {ViewFitRepair.FormatScale(now)} while the views were " +
                                       $"created; it was set back to the planned {ViewFitRepair.FormatScale(plannedScale)} before the " +
                                       "layout was solved");
    }

    // Read the sheet's final scale immediately before save and warn when it cannot be read or
    // differs from the planned scale; the watch's recorded hint, if any, is appended.
    public static void VerifySheetScale(IDrawingDoc drawing, double plannedScale, List<string> warnings,
                                        SheetScaleWatch? watch = null)
    {
        // A non-positive planned scale means no scale was planned, so there is nothing to verify.
        if (plannedScale <= 0)
            return;
        var live = ReadSheetScale(drawing);
        if (live is not double now)
        {
            warnings.Add("the sheet's scale could not be read back before saving, so the title block's SCALE field is unverified");
            return;
        }
        if (Math.Abs(now - plannedScale) <= 1e-3)
            return;
        warnings.Add($"the sheet holds {ViewFitRepair.FormatScale(now)} at save, not the planned {ViewFitRepair.FormatScale(plannedScale)}" +
                     " — the title block states the planned value, so set the sheet scale in SolidWorks before release" +
                     (watch?.LostBetween is { } hint ? $" ({hint})" : ""));
    }

    // The live sheet size drives every placement/fit decision; fall back to the plan defaults only if the sheet cannot be read.
    public static (double Width, double Height) ReadSheetSize(IDrawingDoc drawing, FamilyPaperSize fallback, List<string> warnings)
    {
        try
        {
            if (drawing.GetCurrentSheet() is ISheet sheet)
            {
                double width = 0;
                double length = 0;
                sheet.GetSize(ref width, ref length);
                // A zero or negative size is treated like a failed read and falls back to the
                // plan's size.
                if (width > 0 && length > 0)
                    return (width, length);
            }
        }
        catch
        {
        }

        // The fallback is always warned about, because placement then relies on the plan instead
        // of the live paper.
        warnings.Add("could not read the live sheet size — using the plan's sheet-size defaults for placement");
        return (fallback.WidthMetres, fallback.HeightMetres);
    }
}
