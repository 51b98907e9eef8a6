using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Families;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Replica;

/// <summary>
///  The replica's <c>Document</c> element, which is its sheets.
///
///  The first sheet is the <c>.slddrw</c> the template opens as. Every other sheet the reference had is a sheet
///  appended to that document with NewSheet4, sized and titled from the reference's own sheet record: its paper,
///  its scale, its projection. A sheet whose size SolidWorks cannot name falls back to the default size.
///
///  After NewSheet4 the sheet that opens is not reliably the one that was just made, so a sheet is only ever entered
///  with ActivateSheet and confirmed there.
/// </summary>
internal static class ReplicaSheet
{
    private const string Phase = "sheet";
    private const string ScaleElement = "scale";
    private const string FormatElement = "format";
    private const string NameElement = "name";

    public const string DocumentElement = "document";
    public const string RescaleElement = "sheet scale";

    /// <summary>No sheet format, so a custom size template carries its own border and title block as it is.</summary>
    private const string NoSheetFormat = "";

    /// <summary>The default property view, and the unconfigured custom property set.</summary>
    private const string DefaultPropertyView = "";

    /// <summary>NewSheet4 wants the left, right, top and bottom zone margins. There are no zones, so each is zero.</summary>
    private const double NoZoneMargin = 0;

    /// <summary>No zone rows or columns.</summary>
    private const int NoZones = 0;

    /// <summary>
    /// Builds the replica's first sheet from the template and returns null when no drawing is made
    /// or it cannot be saved; the caller gets no document in either case, and both failures are
    /// logged as missed.
    /// </summary>
    public static ReplicaSheetDocument? Create(ISldWorks sw, ReplicaRequest request, ReplicaBuild build, DdmSheet sheet, ReplicaLog log)
    {
        List<string> warnings = new();
        FamilyPaperSize paper = PaperOf(sheet);
        string? template = DrawingSheetSetup.ResolveTemplatePath(sw, request.TemplatePath, warnings);
        IModelDoc2? fresh = DrawingSheetSetup
            .CreateDrawingDocument(sw, template, paper, request.Writer.StampFor(DrawingProvenance.Replicated), warnings)?.Document;
        // A document that opens but is not a drawing counts as no drawing at all, with the setup
        // warnings joined into the one logged reason.
        if (fresh is not IDrawingDoc drawing)
        {
            log.Missed(Phase, DocumentElement, $"no drawing from '{Path.GetFileName(template)}': {string.Join("; ", warnings)}");
            return null;
        }

        // Setup warnings are only logged once the drawing exists, so a failed create reports them
        // once, inside the missed step.
        foreach (string warning in warnings)
        {
            log.Note(Phase, DocumentElement, warning);
        }

        // Saved once, as the template drawing opens, before the sheet is dressed.
        DrawingSaveResult saved = build.Start(fresh);
        // Dressing and properties follow only a saved document; a failed save stops here and
        // returns null.
        if (!saved.Saved)
        {
            log.Missed(Phase, DocumentElement, $"could not be saved to '{build.Copy.CopyPath}': {saved.Reason}");
            return null;
        }

        log.Done(Phase, DocumentElement,
            $"{paper.Token} from '{Path.GetFileName(template)}' saved as {Path.GetFileName(build.Copy.CopyPath)}");

        // The reference's own sheet format, drawn onto the sheet before the views arrive. Without one the sheet keeps
        // whatever the template carries, and the step reports that it is approximate.
        Dress(drawing, ReplicaSheetFormats.For(request.SheetFormats, request.Reference, sheet), sheet, log);

        // Logged here, as the first sheet is dressed, so the order a reader sees in the result is the steps' own
        // order: dressed, then given what it describes.
        Properties(fresh, request.Reference.Document, log);

        (double width, double height) = SizeOf(drawing, paper);
        // The size is read after dressing, because the format and scale steps may change the sheet
        // SolidWorks reports.
        return new ReplicaSheetDocument(fresh, drawing, width, height);
    }

    /// <summary>The element that adds a sheet the reference had.</summary>
    public static ReplicaElement Adding(DdmSheet sheet) => new("sheets", sheet.Id, context => Add(context, sheet));

    /// <summary>
    ///  Activates a sheet, and only announces it once the sheet that opens is the one asked for: NewSheet4 and a
    ///  paste both leave a different sheet active from the one they have just made.
    /// </summary>
    public static void Enter(ReplicaContext context, DdmSheet sheet)
    {
        // Nothing is picked or placed on a document that is not in front, so the replica is brought forward first.
        string? missing = FrontDocument.BringForward(context.Sw, context.Doc);
        if (missing != null)
        {
            throw new InvalidOperationException("the replica drawing is not the document in front, so nothing is picked or placed on it: " + missing);
        }

        // The name check comes first, so a sheet already open is not activated again; activation
        // is only attempted when the name differs.
        if (!string.Equals((context.Drawing.GetCurrentSheet() as ISheet)?.GetName(), sheet.Id, StringComparison.Ordinal)
            && !context.Drawing.ActivateSheet(sheet.Id))
        {
            // When the sheet asked for never opened, the view would land on whichever sheet the last activation left open.
            throw new InvalidOperationException($"sheet '{sheet.Id}' could not be activated");
        }

        // The same sheet object means the context already holds its size, so the rest is skipped;
        // a different record with the same id is still re-read.
        if (ReferenceEquals(context.Sheet, sheet))
        {
            return;
        }

        // The context's sheet and its size are set only after activation succeeded, so they always
        // describe the open sheet.
        context.Sheet = sheet;
        (context.SheetWidthM, context.SheetHeightM) = SizeOf(context.Drawing, PaperOf(sheet));
    }

    /// <summary>
    ///  One reference sheet the replica's first sheet is not: a new sheet, on the reference's paper and at its scale,
    ///  with the reference's sheet format on it.
    /// </summary>
    private static void Add(ReplicaContext context, DdmSheet sheet)
    {
        // ToRatio turns the record's scale into the integer numerator and denominator NewSheet4
        // takes; a record with no scale gives one to one.
        FamilyPaperSize paper = PaperOf(sheet);
        (int ratioNum, int ratioDen) = SheetGeometry.ToRatio(ScaleOf(sheet));

        // No format is named: the reference's own is drawn right below, and the template's would be drawn and
        // straightaway replaced.
        bool made = context.Drawing.NewSheet4(sheet.Id, paper.PaperSizeValue,
            (int)swDwgTemplates_e.swDwgTemplateNone, ratioNum, ratioDen, sheet.FirstAngle ?? false, NoSheetFormat,
            paper.WidthMetres, paper.HeightMetres, DefaultPropertyView, NoZoneMargin, NoZoneMargin, NoZoneMargin,
            NoZoneMargin, NoZones, NoZones);

        // A made sheet that cannot be activated is reported as missed, and nothing is dressed,
        // because dressing acts on whichever sheet is current.
        if (!made || !context.Drawing.ActivateSheet(sheet.Id))
        {
            context.Log.Missed("sheets", sheet.Id, $"NewSheet4 {(made ? "made a sheet that could not be activated" : "made no sheet")}");
            return;
        }

        context.Log.Done("sheets", sheet.Id, $"{paper.Token} at {RatioOf(sheet)}");

        Dress(context.Drawing, ReplicaSheetFormats.For(context.SheetFormats, context.Reference, sheet), sheet, context.Log);
        // Enter comes after dressing, so the sheet is confirmed active and the context's size
        // reflects the dressed sheet.
        Enter(context, sheet);
    }

    private static void Dress(IDrawingDoc drawing, string? format, DdmSheet sheet, ReplicaLog log)
    {
        List<string> warnings = new();
        FamilyPaperSize paper = PaperOf(sheet);
        double scale = ScaleOf(sheet);
        // A sheet with no projection recorded is treated as third angle, the same default
        // NewSheet4 received.
        string projection = sheet.FirstAngle ?? false ? "first_angle" : "third_angle";

        // The format goes first: attaching it can reset projection and scale, which are applied
        // after it.
        Format(drawing, format, paper, scale, projection, FormatElementOf(sheet), log, warnings);

        // The projection is set once the sheet and its template are known.
        DrawingSheetSetup.ApplyProjection(drawing, projection, warnings);

        // A failed scale is logged with every warning gathered so far, including those from the
        // format and projection steps.
        if (DrawingSheetSetup.ApplySheetScale(drawing, scale, warnings))
        {
            log.Done(Phase, ElementOf(sheet, ScaleElement), RatioOf(sheet));
        }
        else
        {
            log.Missed(Phase, ElementOf(sheet, ScaleElement), string.Join("; ", warnings));
        }

        // Naming comes last, so the earlier steps' elements are still named from the record's id,
        // whatever the sheet is called.
        Name(drawing, sheet, log);
    }

    /// <summary>
    ///  A sheet's element of this step: "scale" for the first sheet, "&lt;sheet id&gt; scale" and so on for the rest.
    /// </summary>
    internal static string ElementOf(DdmSheet sheet, string what)
        => sheet.Index == 0 ? what : $"{sheet.Id} {what}";

    /// <summary>A sheet format's element, under the same rule as every other element of a sheet.</summary>
    internal static string FormatElementOf(DdmSheet sheet) => ElementOf(sheet, FormatElement);

    /// <summary>Whether the sheet's format step was logged as done, that is, the reference's own format was drawn on it.</summary>
    public static bool WearsTheReferencesFormat(ReplicaContext context, DdmSheet sheet)
        => context.Log.Steps.Any(step => step.Phase == Phase && step.Element == FormatElementOf(sheet) && step.Status == "done");

    /// <summary>
    ///  The size of the open sheet where SolidWorks can be asked; the paper's own size when it cannot.
    /// </summary>
    private static (double width, double height) SizeOf(IDrawingDoc drawing, FamilyPaperSize size)
        => Execution.DrawingDocumentProbe.ReadSheetSize(drawing) is (var w, var h)
            ? (w, h)
            : (size.WidthMetres, size.HeightMetres);

    /// <summary>
    ///  Puts the sheet's scale back if SolidWorks changed it while drawing the views onto it, and reports whether
    ///  that worked.
    /// </summary>
    public static void Rescale(ReplicaContext context)
    {
        // Null when there is no current sheet or its properties are not a double array;
        // MatchesRatio then decides, and the text reads "an unread scale".
        double[]? properties = (context.Drawing.GetCurrentSheet() as ISheet)?.GetProperties() as double[];

        // Put back only when it has moved.
        (int n, int d) = SheetGeometry.ToRatio(ScaleOf(context.Sheet));
        // Only a sheet whose ratio differs from the record is rescaled, so an unchanged sheet
        // leaves no log entry.
        if (SheetGeometry.MatchesRatio(properties, n, d))
        {
            return;
        }

        string was = SheetGeometry.RatioText(properties) ?? "an unread scale";
        List<string> warnings = new();
        if (DrawingSheetSetup.ApplySheetScale(context.Drawing, ScaleOf(context.Sheet), warnings))
        {
            context.Log.Done(Phase, ElementOf(context.Sheet, ScaleElement), $"SolidWorks rescaled the sheet to {was} while it drew the views; set back to {RatioOf(context.Sheet)}");
        }
        else
        {
            context.Log.Missed(Phase, ElementOf(context.Sheet, ScaleElement), $"the sheet reads {was}, not {RatioOf(context.Sheet)}: {string.Join("; ", warnings)}");
        }
    }

    private static string RatioOf(DdmSheet sheet) => $"{sheet.ScaleNumerator}:{sheet.ScaleDenominator}";

    /// <summary>
    ///  Read from the reference's sheet record, never guessed: its paper token is the size the sheet is made on,
    ///  else its measured width and height. A paper size with neither falls back to the default size.
    /// </summary>
    private static FamilyPaperSize PaperOf(DdmSheet sheet)
    {
        // A paper enum SolidWorks can name wins over the measured size; the measured size is used
        // only when both width and height are recorded and match a known token.
        string? named = SheetGeometry.TokenForPaperEnum(sheet.PaperSize);
        if (named != null)
        {
            return SheetGeometry.Resolve(named);
        }

        if (sheet.WidthM is double width && sheet.HeightM is double height
            && SheetGeometry.TokenForMeasured(width, height) is string measured)
        {
            return SheetGeometry.Resolve(measured);
        }

        // Resolve with null gives the default size.
        return SheetGeometry.Resolve(null);
    }

    /// <summary>The scale a view is drawn to, from the reference's sheet record. One to one when the record has none.</summary>
    private static double ScaleOf(DdmSheet sheet)
        => sheet.ScaleNumerator is > 0 && sheet.ScaleDenominator is > 0
            ? sheet.ScaleNumerator.Value / sheet.ScaleDenominator.Value
            : 1;

    private static void Format(
        IDrawingDoc drawing,
        string? formatPath,
        FamilyPaperSize size,
        double scale,
        string projection,
        string element,
        ReplicaLog log,
        List<string> warnings)
    {
        string? copied = null;
        // An empty path or a file that does not exist is treated as no format, so it is logged as
        // approximate, not missed.
        bool given = formatPath != null && formatPath.Length > 0 && File.Exists(formatPath);
        DrawingSheetSetup.AttachFormat(
            drawing, size.Token, size, scale, projection, given ? formatPath : null, warnings, templateSource: null!,
            onCopied: name => copied = name);

        // Done is decided by the copy callback firing, not by any return value; a given format
        // that is never copied falls through to missed.
        if (copied != null)
        {
            log.Done(Phase, element, copied);
            return;
        }

        if (!given)
        {
            // No captured format: the sheet still carries the template's own format.
            log.Approximate(Phase, element, "the reference's own sheet format was not captured, so the template's stands");
            return;
        }

        log.Missed(Phase, element, string.Join("; ", warnings));
    }

    private static void Name(IDrawingDoc drawing, DdmSheet sheet, ReplicaLog log)
    {
        // A sheet without a name on the record keeps the one it has.
        if (string.IsNullOrWhiteSpace(sheet.Id) || drawing.GetCurrentSheet() is not ISheet current)
        {
            return;
        }

        current.SetName(sheet.Id);

        // The name is read back, because SetName may leave the sheet with a different name; that
        // is logged as missed.
        if (string.Equals(current.GetName(), sheet.Id, StringComparison.Ordinal))
        {
            log.Done(Phase, ElementOf(sheet, NameElement), sheet.Id);
            return;
        }

        log.Missed(Phase, ElementOf(sheet, NameElement), $"the sheet kept the name '{current.GetName()}'");
    }

    /// <summary>
    ///  The reference's own custom properties, onto the replica drawing's unconfigured set.
    /// </summary>
    private static void Properties(IModelDoc2 doc, DdmDocument reference, ReplicaLog log)
    {
        // The empty view name selects the unconfigured property set.
        CustomPropertyManager properties = doc.Extension.get_CustomPropertyManager(DefaultPropertyView);
        foreach (var (name, property) in reference.CustomProperties)
        {
            string? value = property.Value;
            // Stamp properties are skipped so the replica keeps its own stamp and not the
            // reference's.
            if (value == null || DrawingAuthorship.IsStampProperty(name))
            {
                // Properties without a value, and the stamp's own, are not copied.
                continue;
            }

            // Write gives null on success, otherwise the reason, and each property is logged on
            // its own; one failure does not stop the rest.
            string? failure = DrawingProperty.Write(properties, name, value);
            if (failure != null)
            {
                log.Missed("properties", name, failure);
            }
            else
            {
                log.Done("properties", name, value);
            }
        }
    }
}
