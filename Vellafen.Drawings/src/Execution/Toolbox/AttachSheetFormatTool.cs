/*
 * Attaches a border and title block to the active drawing sheet, from a named .slddrt file or the
 * stock format for the sheet size, and writes scale and projection in the same call. Precondition
 * only checks that a named format file exists on disk. Execute first reads the sheet's scale,
 * projection and template name, fills omitted arguments from them, attaches the format, may redraw
 * the title block's projection symbol, and returns a receipt whose Inverse request puts the
 * earlier format back. Verify reads the template name and paper size back and compares them with
 * the requested file and sheet size.
 */
using System.Diagnostics;
using System.Globalization;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Families;
using Vellafen.FeatureEngine.Base;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// Puts a border and a title block on the active sheet and settles the paper it is printed on: the
/// paper size, scale and projection angle are written together with the format.
/// </summary>
internal sealed class AttachSheetFormatTool : IDrawingTool
{
    /// <summary>
    /// Used for the spec lookups, the refusal messages and the Tool field of the Inverse request.
    /// </summary>
    private const string Tool = "attach_sheet_format";

    /// <summary>Millimetres printed to one decimal.</summary>
    private const string MmFormat = "0.#";

    /// <inheritdoc/>
    public ToolSpec Spec { get; } = new(
        Name: Tool,
        "Put a border and title block on the active sheet: the .slddrt at formatPath, or the "
            + "stock SOLIDWORKS format for sheetSize when none is named. SOLIDWORKS writes the paper "
            + "size, the scale and the projection angle in the same call as the format; an omitted "
            + "scale or projection keeps the sheet's own.",
        Category: ToolCategory.Sheet,
        EditToolKind.Structural,
        ToolHops.QaUser | ToolHops.Edit,
        DrawingEditToolArguments.For(Tool),
        ArgumentSchema: DrawingToolSchemas.For(Tool),
        DrawingOpContracts.For(Tool),
        ["AttachCustomerSheetFormat"],
        60000,
        ToolUndo.RestoreBeforeState);

    /// <inheritdoc/>
    public string? Precondition(ToolContext context, DrawingEditRequest request)
    {
        string? path = request.FormatPath;
        // A null or empty path passes and means the stock format; only a non-empty path that is
        // not a file is refused.
        if (path is { Length: > 0 } && !File.Exists(path))
            return $"RC-NO-TEMPLATE: {Tool}: '{path}' is not a file on this machine — a sheet format "
                + "is loaded from disk, so name a path that exists or omit formatPath for the stock format";
        return null;
    }

    /// <summary>
    /// When the projection symbol is redrawn, ProjectionSymbol.Members are appended to this list on
    /// the receipt.
    /// </summary>
    static readonly string[] Members = [
        "ISheet.GetTemplateName",
        "ISheet.GetProperties",
        "ISheet.SetProperties2",
        "ISheet.SetTemplateName",
        "ISheet.ReloadTemplate",
        "ISheet.GetSize",
    ];

    /// <inheritdoc/>
    public ToolReceipt Execute(ToolContext context, DrawingEditRequest request)
    {
        var stopwatch = Stopwatch.StartNew();

        // An omitted scale or projection keeps whatever the sheet states. Hardcoding either here would
        // impose a scale and an angle on a job that never asked for one.
        var current = DrawingSheetSetup.ReadSheetScale(context.Drawing);
        string currentProjection = DrawingSheetSetup.ReadProjection(context.Drawing);
        double scale;
        // request.Scale wins, then the sheet's own scale; with neither available the call is
        // refused. Example: Scale omitted and the sheet reads 0.5, so 0.5 is written back.
        if ((request.Scale ?? current) is { } met) scale = met;
        else return ToolReceipt.Refused(Unread("scale", "scale"), stopwatch.ElapsedMilliseconds);
        // A token that Canonical does not recognize becomes null and falls back to the sheet's
        // current projection as well.
        string? projection = DrawingProjections.Canonical(request.Projection) ?? currentProjection;
        if (projection is null)
        {
            return ToolReceipt.Refused(Unread("projection angle", "projection"),
                stopwatch.ElapsedMilliseconds);
        }

        var warnings = new List<string>();
        // Read before the attach so Restore can name the format that was on the sheet.
        string? before = DrawingSheetSetup.ReadTemplateName(context.Drawing);

        // Set through the callback passed to AttachFormat; a non-null value selects the
        // reference-format message and rules out a stock symbol.
        string? copied = null;
        // Asked before the attach; only when it returns true does FollowTheFormat run afterwards.
        bool projectionSymbolCarried = ProjectionSymbol.CarriedHere(context.Doc, warnings);

        bool stockFormat = DrawingSheetSetup.AttachFormat(
            context.Drawing, request.SheetSize, SheetGeometry.Resolve(request.SheetSize),
            scale, projection, request.FormatPath, warnings, request.TemplateSource,
            reference => copied = reference);

        // The symbol counts as stock only when no reference was copied, no formatPath was given
        // and the template source is not a customer format.
        bool stockSymbol = copied == null
            && request.FormatPath is not { Length: > 0 }
            && !TemplateTier.IsCustomerFormat(request.TemplateSource);
        ProjectionSymbolDrawn? symbolFollowed = projectionSymbolCarried
            ? ProjectionSymbol.FollowTheFormat(context.SwApp, context.Doc, stockSymbol, warnings)
            : null;
        // The template name read after the attach is the evidence that a format is on the sheet.
        string? appliedTemplateName = DrawingSheetSetup.ReadTemplateName(context.Drawing);
        // Even this incomplete result carries an Inverse, so the earlier format can be put back
        // when one existed.
        if (appliedTemplateName is not { Length: > 0 })
        {
            // A sheet with no border is incomplete drafting, and the first warning names the cause.
            return new ToolReceipt(
                ToolStatus.Incomplete,
                $"RC-NO-FORMAT: {Tool}: the {request.SheetSize} sheet still carries no border or title block — "
                + (warnings.Count > 0 ? warnings[0] : "SolidWorks reported no reason"),
                Array.Empty<string>(),
                ["sheet:active"],
                Inverse: Restore(before, request, current, currentProjection),
                Warnings: warnings,
                ComMembers: Members,
                ElapsedMs: stopwatch.ElapsedMilliseconds);
        }

        // Three cases: a copied reference format, a stock format attached, or the template's own
        // format kept, with the symbol redraw noted when it ran.
        string message = copied is not null
            ? $"attached the reference format '{copied}' to the {request.SheetSize} sheet"
            : (stockFormat
                ? $"attached the stock SOLIDWORKS format {Describe(appliedTemplateName)} to the "
                  + $"{request.SheetSize} sheet"
                : $"the {request.SheetSize} sheet keeps the template's own format "
                  + $"{Describe(appliedTemplateName)}")
              + (symbolFollowed == null ? "" : " and redrew the title block's projection symbol for "
                  + symbolFollowed.Projection);
        // The Inverse is built from the scale and projection read before the attach, not from the
        // values just written.
        return ToolReceipt.Altered("sheet:active", message, stopwatch.ElapsedMilliseconds) with
        {
            Inverse = Restore(before, request, current, currentProjection),
            Warnings = warnings,
            ComMembers = symbolFollowed == null ? Members : [.. Members, .. ProjectionSymbol.Members],
        };
    }

    /// <inheritdoc/>
    public ToolReceipt Verify(ToolContext context, DrawingEditRequest request, ToolReceipt receipt)
    {
        string? loaded = DrawingSheetSetup.ReadTemplateName(context.Drawing);
        // A null template name leaves the receipt unverified; an empty one goes on to the checks
        // below.
        if (loaded is null)
            return receipt.Unverified(
                "the sheet names no format after the attach, so it has no border or title block "
                + "to state anything in");

        // A format named by path must be the one the sheet reports.
        string? asked = request.FormatPath;
        // Only file names are compared, ignoring case, so Border.SLDDRT in one folder matches
        // border.slddrt in another.
        if (asked is { Length: > 0 } && !string.Equals(
                Path.GetFileName(loaded), Path.GetFileName(asked), StringComparison.OrdinalIgnoreCase))
            return receipt.Unverified($"the sheet reports '{Path.GetFileName(loaded)}' where "
                + $"'{Path.GetFileName(asked)}' was asked for — the title block on the sheet is not the "
                + "customer's");

        // The deconstruction pattern fails when the sheet size cannot be read, which leaves the
        // fit of format to paper unverified.
        if (DrawingDocumentProbe.ReadSheetSize(context.Drawing) is not (double width, double height))
            return receipt.Unverified($"'{Path.GetFileName(loaded)}' loaded but the sheet states no size, "
                + "so whether the format matches the paper is unmeasured");

        // The requested sheet size is resolved to metres and compared with the size the sheet
        // reports.
        var expected = SheetGeometry.Resolve(request.SheetSize);
        if (!SheetFormatCatalog.DimensionsMatch(width, height, expected))
            return receipt.Unverified($"'{Path.GetFileName(loaded)}' loaded onto a "
                + $"{Millimetres(width)} x {Millimetres(height)} mm sheet where {request.SheetSize} is "
                + $"{Millimetres(expected.WidthMetres)} x {Millimetres(expected.HeightMetres)} mm — the border "
                + "and every normalized position disagree about where the paper ends");

        // The success message adds the loaded file name and the measured paper size.
        return receipt with
        {
            Message = $"{receipt.Message} — read back: '{Path.GetFileName(loaded)}' on "
                + $"{Millimetres(width)} x {Millimetres(height)} mm",
        };
    }

    /// <summary>
    /// The refusal for a sheet property that could not be read and was not sent with the call.
    /// </summary>
    static string Unread(string property, string argument) => $"RC-MISSING-ARGUMENT: {Tool}: the sheet's {property} could not "
        + $"be read, and SOLIDWORKS writes it with the format, so send {argument} as the sheet should end up";

    /// <summary>
    /// Names the format to give back: the one that was on the sheet before, or <c>null</c> when there
    /// was none or it is no longer on disk.
    /// </summary>
    static DrawingEditRequest? Restore(string? before, DrawingEditRequest request, double? scale, string? projection) => before is { Length: > 0 } && File.Exists(before)
        ? new DrawingEditRequest
        {
            Tool = Tool,
            Mode = request.Mode,
            SheetSize = request.SheetSize,
            FormatPath = before,
            Scale = scale,
            Projection = projection,
            Reason = $"put '{Path.GetFileName(before)}' back on the sheet",
        }
        : null;

    /// <summary>
    /// Shows just the quoted file name, or "no sheet format" when the name is null or empty.
    /// </summary>
    static string Describe(string? templateName) =>
        templateName is { Length: > 0 } ? $"'{Path.GetFileName(templateName)}'" : "no sheet format";

    /// <summary>
    /// Converts metres to millimetres and prints at most one decimal, so 0.20996 m prints as 210.
    /// </summary>
    static string Millimetres(double metres) =>
        UnitConvert.MetersToMm(metres).ToString(MmFormat, CultureInfo.InvariantCulture);
}
