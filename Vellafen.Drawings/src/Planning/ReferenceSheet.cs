/*
 * Builds a description of a reference drawing from a stored replica. The first sheet by index
 * supplies the sheet format, paper, scale and projection. Layout, tables, conventions,
 * dimensioning and part data come from the same reference model, which may be narrowed to one
 * role's sheet. Of and Stored return null when no replica exists or when a role names none of its
 * sheets, and otherwise call From. General tolerances are gathered per sheet format at
 * construction and later looked up through the format a style carries.
 */
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Contracts.Standard;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Qa;
using Vellafen.Drawings.Replica;
using Vellafen.Drawings.Reference.Ddm;
using Vellafen.Drawings.Reference;

namespace Vellafen.Drawings.Planning;

public sealed record ReferenceSheet(
    string Reference,
    string? SheetFormatFile,
    string? PaperToken,
    double? Scale,
    string? Projection,
    DocumentStyle Style,
    ReferenceLayout? Layout = null,
    ReferenceTables? Tables = null,
    IReadOnlyList<ReferenceConvention>? Conventions = null,
    string? Model = null,
    IReadOnlyList<ReferenceOwnValue>? OwnValues = null)
{
    /// <summary>
    /// Maps a sheet format path to the tolerance limits printed in it. The default map is empty, so
    /// records built directly by the constructor find no limits.
    /// </summary>
    private IReadOnlyDictionary<string, Dictionary<string, string>> TolerancesEachFormatPrints { get; init; } = new Dictionary<string, Dictionary<string, string>>();

    public string? FirstIssue { get; init; }
    public Execution.DatesPrinted Dates { get; init; } = Execution.DatesPrinted.None;
    public bool? DrawnExploded { get; init; }
    public ReferenceDimensioning? Dimensioning { get; init; }
    public IReadOnlyList<OverallSizeTolerance>? OverallTolerances { get; init; }
    public IReadOnlyList<HoleCalloutPlacement>? HoleCalloutPlacements { get; init; }
    public SheetMetalDimensioning? SheetMetal { get; init; }
    public ReferencedPart Part { get; init; } = ReferencedPart.Unread;
    public DrawingDocumentModel? Recorded { get; init; }
    public static ReferenceSheet From(Vellafen.Drawings.Replica.StoredReplica replica, LearnedSheetRole? role = null)
    {
        ArgumentNullException.ThrowIfNull(replica);
        // With a role, every value below is read from the scoped model, but Recorded still keeps
        // the unscoped replica.Reference.
        var reference = role is null ? replica.Reference : DdmSheetScope.Only(replica.Reference, role.Sheet.Name);
        // The lowest Index counts as the first sheet. With no sheets, format, paper, scale,
        // projection and FirstIssue all stay null.
        var sheet = reference.Sheets.OrderBy(sheet => sheet.Index).FirstOrDefault();
        // Style, layout and tolerance reading share this local function, so each resolves a
        // sheet's format through the same replica formats.
        string? formatPath(DdmSheet of) => ReplicaSheetFormats.For(replica.SheetFormats, reference, of);
        var format = sheet is null ? null : formatPath(sheet);
        var style = ReplicaStyle.StyleOf(reference.Document) with { SheetFormatFile = format };
        var layout = ReferenceLayout.From(reference, formatPath);
        var tables = ReferenceTables.From(reference);
        return new ReferenceSheet(
            reference.File,
            format,
            sheet is null ? null : PaperOf(sheet),
            sheet is null ? null : ScaleOf(sheet),
            sheet is null ? null : ProjectionOf(sheet),
            style,
            layout,
            tables,
            ReferenceConventions.Of(reference),
            replica.Identity.ModelFile,
            ReferenceOwnValue.Of(reference))
        {
            TolerancesEachFormatPrints = TolerancesPrintedBy(reference, formatPath),
            FirstIssue = sheet is null ? null : ReferenceFirstIssue.Of(reference, tables, sheet, 1),
            Dates = DatesPrintedBy(reference, tables),
            DrawnExploded = role?.Exploded,
            Dimensioning = ReferenceDimensioning.Of(reference),
            OverallTolerances = ReferenceOverallTolerances.Of(reference, layout),
            HoleCalloutPlacements = DdmHoleCalloutPlacement.Of(reference),
            SheetMetal = ReferenceSheetMetalDimensioning.Of(reference),
            Part = ReferencedPart.Of(reference, replica.Identity.Measure),
            Recorded = replica.Reference
        };
    }

    /// <summary>
    /// From passes the tables it has already built, while this overload builds them from the model
    /// itself.
    /// </summary>
    public static DatesPrinted DatesPrintedBy(Vellafen.Drawings.Contracts.Ddm.DrawingDocumentModel reference) => DatesPrintedBy(reference, ReferenceTables.From(reference));
    /// <summary>
    /// Gathers three text lists: every title block cell, the revisions of every table entry, and
    /// every note.
    /// </summary>
    static DatesPrinted DatesPrintedBy(Vellafen.Drawings.Contracts.Ddm.DrawingDocumentModel reference, ReferenceTables tables) => new(
        [.. reference.TitleBlock.Cells.Select(cell => cell.Text)],
        [.. tables.Entries.SelectMany(entry => entry.Revisions)],
        [.. reference.Notes.Select(note => note.Text)]);

    public static ReferenceSheet? Stored(ReplicaStore store, string standardId, string fingerprint, LearnedSheetRole? role = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        return Of(store.ReplicaOf(standardId, fingerprint), role);
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, this is null when the replica is missing, or when
    /// a role is given and no sheet Id is among the role sheet's Names.
    /// </summary>
    public static ReferenceSheet? Of(StoredReplica? replica, LearnedSheetRole? role)
        => replica is null || role is not null && !replica.Reference.Sheets.Any(sheet => role.Sheet.Names(sheet.Id))
            ? null
            : From(replica, role);

    public DocumentStyle StyleOn(ReferenceLayoutSheet sheet)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        // The format paths are compared ignoring case. When they match, the same Style instance is
        // returned unchanged.
        return !string.Equals(sheet.SheetFormatFile, Style.SheetFormatFile, StringComparison.OrdinalIgnoreCase)
            ? Style.OnSheetFormat(sheet.SheetFormatFile)
            : Style;
    }

    /// <summary>
    /// Returns null for a null style, a missing or empty format, or a format for which no limits
    /// were gathered.
    /// </summary>
    public Dictionary<string, string>? TolerancesPrintedOn(DocumentStyle? carried)
        => carried?.SheetFormatFile is { Length: > 0 } format && TolerancesEachFormatPrints.TryGetValue(format, out var limits)
            ? limits
            : null;

    static Dictionary<string, Dictionary<string, string>> TolerancesPrintedBy(DrawingDocumentModel reference, Func<DdmSheet, string?> formatOf)
    {
        var prints = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        // Sheets are read in index order, so the first sheet whose format yields limits decides
        // them. A format whose earlier sheet yielded nothing can still be filled by a later sheet.
        foreach (var sheet in reference.Sheets.OrderBy(sheet => sheet.Index))
        {
            var format = formatOf(sheet);
            if (format is { Length: > 0 } && !prints.ContainsKey(format)
                && GeneralToleranceReader.LimitsOn(ToleranceCells.InTheFormatOf(reference, sheet.Id)) is { } frame)
                prints[format] = frame;
        }
        return prints;
    }

    /// <summary>
    /// Clears the format in three places: the record, its style, and every layout sheet. A null
    /// Layout stays null.
    /// </summary>
    public ReferenceSheet WithoutItsFormat() => this with
    {
        SheetFormatFile = null,
        Style = Style.OnSheetFormat(null),
        Layout = Layout is null ? null : Layout with { Sheets = [.. Layout.Sheets.Select(sheet => sheet with { SheetFormatFile = null })] }
    };

    /// <summary>
    /// Tries the paper enum first. It falls back to a measured token only when both width and
    /// height are present.
    /// </summary>
    internal static string? PaperOf(DdmSheet sheet)
        => SheetGeometry.TokenForPaperEnum(sheet.PaperSize)
            ?? (sheet is { WidthM: { } width, HeightM: { } height } ? SheetGeometry.TokenForMeasured(width, height) : null);

    /// <summary>
    /// With no FirstAngle value, the projection is null.
    /// </summary>
    internal static string? ProjectionOf(DdmSheet sheet) => sheet.FirstAngle is { } first ? DrawingProjections.Of(first) : null;

    /// <summary>
    /// A zero, negative or missing numerator or denominator gives null instead of a scale.
    /// </summary>
    internal static double? ScaleOf(DdmSheet sheet)
        => sheet is { ScaleNumerator: > 0, ScaleDenominator: > 0 } s ? s.ScaleNumerator!.Value / s.ScaleDenominator!.Value : null;
}
