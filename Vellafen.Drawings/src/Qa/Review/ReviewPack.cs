using System.Globalization;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Qa.Gates;
using Vellafen.Drawings.Reference.Ddm;

namespace Vellafen.Drawings.Qa.Review;

/// <summary>
/// The evidence pack of one drawing sheet: every thing the sheet prints as a numbered element the
/// reviewer can cite, and the same things as named sections of text lines, each kept to the sheet's
/// budget. A reference's pack numbers its elements with the <c>R.</c> prefix, so a cite says by
/// itself which sheet it lands on.
/// </summary>
public sealed class ReviewPack
{
    /// <summary>The prefix of every element id of a reference's pack.</summary>
    public const string ReferencePrefix = "R.";

    private const string TableTypePrefix = "swTableAnnotation_";
    private const int PrintedChars = 120;
    private static readonly string[] QuantityTitles = ["QTY", "QTY.", "QUANTITY"];
    private static readonly string[] PictorialWords = ["iso", "trimetric", "dimetric", "pictorial"];

    private readonly Dictionary<string, PackElement> _elements = new(StringComparer.Ordinal);
    private readonly Dictionary<string, PackElement> _bySource = new(StringComparer.Ordinal);
    private readonly List<PackSection> _sections = [];
    private readonly List<string> _incomplete = [];
    private readonly string _prefix;

    private ReviewPack(DrawingDocumentModel document, DdmSheet sheet, string prefix)
    {
        Document = document;
        DdmSheet = sheet;
        _prefix = prefix;
        var sheets = document.Sheets.OrderBy(candidate => candidate.Index).ToList();
        Position = new ReviewSheetPosition(sheets.IndexOf(sheet) + 1, sheets.Count);
        Sheet = new PackSheet(prefix + "S1", document.File, Position.Index, Position.Count, sheet.PaperSize ?? "",
            Mm(sheet.WidthM), Mm(sheet.HeightM), sheet.ScaleNumerator, sheet.ScaleDenominator, sheet.FirstAngle == true,
            document.Document.LinearUnit ?? "", document.Document.LinearDecimals, document.Document.DraftingStandard ?? "");
    }

    /// <summary>The document model the pack was read from.</summary>
    public DrawingDocumentModel Document { get; }

    /// <summary>The sheet of the document the pack covers.</summary>
    public DdmSheet DdmSheet { get; }

    /// <summary>The sheet as an element: paper, scale, projection and units.</summary>
    public PackSheet Sheet { get; }

    /// <summary>Where the sheet stands in its set.</summary>
    public ReviewSheetPosition Position { get; }

    /// <summary>Whether the part the sheet draws was loaded, so its features could be compared.</summary>
    public bool PartLoaded { get; set; }

    /// <summary>Whether the sheet draws an assembly.</summary>
    public bool IsAssembly { get; private set; }

    /// <summary>Whether some dimension or note's attachments could not be read.</summary>
    public bool AttachmentsUnread { get; private set; }

    /// <summary>The paper as the sheet attribute reads it: size, then orientation where the size is known.</summary>
    public string? PaperClass =>
        Sheet.Paper.Length == 0 ? null
        : Sheet is { WidthMm: { } width, HeightMm: { } height } ? $"{Sheet.Paper} {(width >= height ? "landscape" : "portrait")}"
        : Sheet.Paper;

    /// <summary>Every element, by id.</summary>
    public IReadOnlyDictionary<string, PackElement> Elements => _elements;

    /// <summary>The sections in the order they are shown.</summary>
    public IReadOnlyList<PackSection> Sections => _sections;

    /// <summary>The keys of the sections that are not a full record of the sheet.</summary>
    public IReadOnlyList<string> Incomplete => _incomplete;

    /// <summary>The estimated tokens of every section's title and lines.</summary>
    public int EstimatedTokens => _sections.Sum(section => PackBudget.TokensOf(section.Title) + section.Lines.Sum(PackBudget.TokensOf));

    /// <summary>The pack of the sheet a drawing under review stands on: its active sheet, else its first.</summary>
    public static ReviewPack OfDrawing(DrawingDocumentModel drawing, ModelContextSummary? model)
    {
        ArgumentNullException.ThrowIfNull(drawing);
        var pack = Read(drawing, "");
        pack.IsAssembly = model is not null
            ? !DrawingTypeScope.CarriesPartDrawingContent(model)
            : pack.DrawsAnAssembly();
        FeatureCoverage.AddTo(pack, model);
        return pack;
    }

    /// <summary>The pack of a reference's sheet, its ids prefixed <c>R.</c>. A reference compares no part.</summary>
    public static ReviewPack OfReference(DrawingDocumentModel reference)
    {
        ArgumentNullException.ThrowIfNull(reference);
        var pack = Read(reference, ReferencePrefix);
        pack.IsAssembly = pack.DrawsAnAssembly();
        return pack;
    }

    /// <summary>The element of an id; null for an id the pack does not hold.</summary>
    public PackElement? Find(string id) => _elements.TryGetValue(id.Trim(), out var element) ? element : null;

    /// <summary>The element read from a document object; null for one the pack does not hold.</summary>
    public PackElement? BySource(string sourceId) => _bySource.TryGetValue(sourceId, out var element) ? element : null;

    /// <summary>The view of a name; null for a missing name or one the sheet does not show.</summary>
    public PackView? ViewNamed(string? name) =>
        name is null ? null : All<PackView>().FirstOrDefault(view => string.Equals(view.Name, name, StringComparison.Ordinal));

    /// <summary>The name of the view an element sits in; null for an element outside every view.</summary>
    public string? ViewNameOf(PackElement element) =>
        element.ViewId is { } id && Find(id) is PackView view ? view.Name : null;

    /// <summary>The elements of one kind, in the order they were added.</summary>
    public IEnumerable<T> All<T>() where T : PackElement => _elements.Values.OfType<T>();

    /// <summary>Adds an element under its id; a second element of the same id replaces the first.</summary>
    public T Add<T>(T element) where T : PackElement
    {
        ArgumentNullException.ThrowIfNull(element);
        _elements[element.Id] = element;
        if (element.SourceId is { Length: > 0 } source && !_bySource.ContainsKey(source))
            _bySource[source] = element;
        return element;
    }

    /// <summary>
    /// Adds a section of <paramref name="lines"/>, taking them in order out of
    /// <paramref name="part"/>'s allowance. When one does not fit, it and every line after it are
    /// left out, a last line counts them, and the section is marked incomplete. The section goes
    /// right after the section <paramref name="after"/> names, or last.
    /// </summary>
    public void Fit(string key, string title, string part, PackBudget budget, IEnumerable<string> lines, string? after)
    {
        ArgumentNullException.ThrowIfNull(budget);
        var all = lines.ToList();
        var taken = new List<string>();
        foreach (var line in all)
        {
            if (!budget.TryTake(part, line)) break;
            taken.Add(line);
        }

        var complete = taken.Count == all.Count;
        if (!complete)
        {
            taken.Add($"(+{all.Count - taken.Count} more not listed)");
            MarkIncomplete(key);
        }

        var section = new PackSection(key, complete && !_incomplete.Contains(key) ? title : title + PackSection.IncompleteMark,
            taken.Count == 0 ? PackSection.Nothing : taken);
        var at = after is null ? -1 : _sections.FindIndex(existing => existing.Key == after);
        if (at < 0) _sections.Add(section);
        else _sections.Insert(at + 1, section);
    }

    /// <summary>Whether the section of a key holds a full record of the sheet.</summary>
    public bool IsComplete(string section) => !_incomplete.Contains(section);

    /// <summary>A table type without the host's enumeration prefix: <c>BillOfMaterials</c>, <c>Revision</c>.</summary>
    public static string TypeOf(string tableType) =>
        tableType.StartsWith(TableTypePrefix, StringComparison.Ordinal) ? tableType[TableTypePrefix.Length..] : tableType;

    /// <summary>The model edges an annotation is attached to, each as its feature and curve.</summary>
    public static IReadOnlySet<string> EdgesOf(IReadOnlyList<DdmAttachment> attachments) =>
        attachments.Where(attachment => attachment.Kind == "edge" && (attachment.Feature is not null || attachment.Curve is not null))
            .Select(attachment => string.Join("|", attachment.Component ?? "", attachment.Feature ?? "", attachment.Curve ?? "",
                string.Join(",", (attachment.CurveParams ?? []).Select(value => Math.Round(value, 6).ToString(CultureInfo.InvariantCulture)))))
            .ToHashSet(StringComparer.Ordinal).ToReadOnlySet();

    /// <summary>The quantity a bill-of-materials row prints, read under its quantity column; null where the table has none.</summary>
    public static string? QuantityOf(DdmTable table, IReadOnlyList<string> row)
    {
        ArgumentNullException.ThrowIfNull(table);
        var column = table.ColumnTitles.FindIndex(title => QuantityTitles.Contains(title.Trim().ToUpperInvariant()));
        if (column < 0)
            column = table.ColumnTypes.FindIndex(type => type.Contains("QUANTITY", StringComparison.OrdinalIgnoreCase));
        return column >= 0 && column < row.Count && row[column].Trim() is { Length: > 0 } quantity ? quantity : null;
    }

    private static ReviewPack Read(DrawingDocumentModel document, string prefix)
    {
        var sheet = document.Sheets.FirstOrDefault(candidate => candidate.Id == document.ActiveSheet)
                    ?? document.Sheets.OrderBy(candidate => candidate.Index).FirstOrDefault()
                    ?? new DdmSheet { Id = "", Index = 0 };
        var pack = new ReviewPack(document, sheet, prefix);
        pack.ReadSheet();
        return pack;
    }

    private bool DrawsAnAssembly() =>
        Document.Views.Where(view => view.Sheet == DdmSheet.Id).Any(view => view.RefModelIsAssembly == true);

    private void ReadSheet()
    {
        var budget = PackBudget.ForDrawing();
        var sheetId = DdmSheet.Id;
        Add(Sheet);
        Fit(PackSection.Sheet, "THE SHEET", PackSection.Sheet, budget, [SheetLine()], null);

        var views = Document.Views.Where(view => view.Sheet == sheetId).ToList();
        var viewIds = new Dictionary<string, string>(StringComparer.Ordinal);
        var viewLines = new List<string>();
        foreach (var (view, i) in views.Select((view, i) => (view, i + 1)))
        {
            var packView = Add(ViewOf(view, _prefix + "V" + i));
            viewIds[view.Name] = packView.Id;
            viewLines.Add($"{packView.Id} view {PackText.Quoted(packView.Name)} {packView.Type}"
                          + (packView.ScaleDecimal is { } scale ? $" scale {PackText.Number(scale)}" : "")
                          + (packView is { WidthMm: { } w, HeightMm: { } h } ? $" {PackText.Number(w)} x {PackText.Number(h)} mm" : "")
                          + (packView.FlatPattern ? "; flat pattern" : "") + (packView.Pictorial ? "; pictorial" : ""));
            if (Document.UnreadBecause(DdmReadSubjects.Dimensions(view.Name)) is not null) MarkIncomplete(PackSection.Dimensions);
            if (Document.UnreadBecause(DdmReadSubjects.Notes(view.Name)) is not null) MarkIncomplete(PackSection.Notes);
        }
        Fit(PackSection.Views, "VIEWS", PackSection.Views, budget, viewLines, null);

        var dimensionLines = new List<string>();
        var dimensions = Document.Dimensions.Concat(Document.SheetOwnedDimensions)
            .Where(dimension => dimension.Sheet == sheetId && DdmShown.Shows(dimension)).ToList();
        foreach (var (dimension, i) in dimensions.Select((dimension, i) => (dimension, i + 1)))
        {
            var packDimension = Add(DimensionOf(dimension, _prefix + "D" + i, viewIds));
            AttachmentsUnread |= dimension.AttachmentStatus == "unread";
            dimensionLines.Add($"{packDimension.Id} {packDimension.Type} {PackText.Quoted(packDimension.Printed)}"
                               + (ViewNameOf(packDimension) is { } inView ? $" in {PackText.Quoted(inView)}" : " on the sheet")
                               + (packDimension.Toleranced ? $"; tolerance {packDimension.Tolerance}" : "")
                               + (packDimension.IsHoleCallout ? "; hole callout" : ""));
        }
        Fit(PackSection.Dimensions, "DIMENSIONS", PackSection.Dimensions, budget, dimensionLines, null);

        var titleNotes = TitleBlockCells.Of(Document, sheetId);
        var titleNoteIds = titleNotes.Select(cell => cell.NoteId).ToHashSet(StringComparer.Ordinal);
        var noteLines = new List<string>();
        var formatLines = new List<string>();
        var notes = Document.Notes.Where(note => note.Sheet == sheetId && DdmShown.Shows(note) && note.IsBalloon != true
                                                 && !titleNoteIds.Contains(note.Id)).ToList();
        foreach (var (note, i) in notes.Select((note, i) => (note, i + 1)))
        {
            var packNote = Add(NoteOf(note, _prefix + "N" + i, viewIds, views));
            AttachmentsUnread |= note.AttachmentStatus == "unread";
            var line = $"{packNote.Id} note {PackText.Quoted(packNote.Printed)}"
                       + (ViewNameOf(packNote) is { } inView ? $" in {PackText.Quoted(inView)}" : "")
                       + (packNote.ViewLabel is not null ? "; view label" : "")
                       + (packNote.LeaderCount > 0 ? $"; {packNote.LeaderCount} leader(s)" : "");
            (packNote.IsFormatText ? formatLines : noteLines).Add(line);
        }
        Fit(PackSection.Notes, "NOTES", PackSection.Notes, budget, noteLines, null);
        Fit(PackSection.FormatText, "SHEET FORMAT TEXT", PackSection.FormatText, budget, formatLines, null);

        var fieldLines = new List<string>();
        foreach (var (cell, i) in titleNotes.Select((cell, i) => (cell, i + 1)))
        {
            var field = Add(new PackTitleField(_prefix + "TB" + i, cell.Printed, cell.NoteId, cell.Field, cell.LinkedProperty));
            fieldLines.Add($"{field.Id} {field.Field} = {(field.PrintsText ? PackText.Quoted(field.Printed) : "(blank)")}");
        }
        Fit(PackSection.TitleBlock, "TITLE BLOCK", PackSection.TitleBlock, budget, fieldLines, null);

        var tableLines = new List<string>();
        foreach (var (table, i) in Document.Tables.Where(table => table.Sheet == sheetId).Select((table, i) => (table, i + 1)))
        {
            var rows = table.Rows.Select(row => (IReadOnlyList<string>)row.Select(cell => PackText.Clean(cell, PrintedChars)).ToList()).ToList();
            var printed = PackText.Clean(table.Title ?? string.Join(" ", table.ColumnTitles), PrintedChars);
            var packTable = Add(new PackTable(_prefix + "T" + i, printed, table.Id,
                table.OwnerView is { } owner && viewIds.TryGetValue(owner, out var tableView) ? tableView : null,
                TypeOf(table.Type), rows, LinkTemplate: false));
            if (table.RowsTruncated) MarkIncomplete(PackSection.Tables);
            tableLines.Add($"{packTable.Id} table {packTable.Type} {rows.Count} row(s)"
                           + (table.ColumnTitles.Count > 0 ? ": " + PackText.Joined(table.ColumnTitles.Select(title => PackText.Clean(title, 24))) : ""));
        }
        Fit(PackSection.Tables, "TABLES", PackSection.Tables, budget, tableLines, null);

        var balloonLines = new List<string>();
        var balloons = Document.Notes.Where(note => note.Sheet == sheetId && note.IsBalloon == true && DdmShown.Shows(note)).ToList();
        foreach (var (balloon, i) in balloons.Select((balloon, i) => (balloon, i + 1)))
        {
            var packBalloon = Add(new PackBalloon(_prefix + "B" + i, PackText.Clean(balloon.Text, PrintedChars), balloon.Id,
                balloon.OwnerView is { } owner && viewIds.TryGetValue(owner, out var balloonView) ? balloonView : null!));
            balloonLines.Add($"{packBalloon.Id} balloon {PackText.Quoted(packBalloon.Printed)}");
        }
        Fit(PackSection.Balloons, "BALLOONS", PackSection.Balloons, budget, balloonLines, null);

        var symbolLines = new List<string>();
        var symbols = Document.Annotations.Symbols.Where(symbol => views.Any(view => view.Name == symbol.OwnerView)).ToList();
        foreach (var (symbol, i) in symbols.Select((symbol, i) => (symbol, i + 1)))
        {
            var printed = PackText.Clean(symbol.Text ?? symbol.Name, PrintedChars);
            var packSymbol = Add(new PackSymbol(_prefix + "Y" + i, printed, symbol.Name ?? "",
                viewIds.TryGetValue(symbol.OwnerView, out var symbolView) ? symbolView : null!, symbol.Kind, symbol.Kind.Trim().ToLowerInvariant()));
            symbolLines.Add($"{packSymbol.Id} {packSymbol.Family} {PackText.Quoted(packSymbol.Printed)}");
        }
        if (Document.Annotations.IncompleteFamilies.Count > 0) MarkIncomplete(PackSection.Symbols);
        Fit(PackSection.Symbols, "SYMBOLS", PackSection.Symbols, budget, symbolLines, null);
    }

    private string SheetLine() =>
        $"{Sheet.Id} sheet {Sheet.Index} of {Sheet.Count}; paper {(Sheet.Paper.Length > 0 ? Sheet.Paper : "unread")}"
        + (Sheet is { WidthMm: { } width, HeightMm: { } height } ? $" {PackText.Number(width)} x {PackText.Number(height)} mm" : "")
        + $"; scale {Sheet.Scale ?? "unread"}; {Sheet.Projection} projection"
        + $"; units {(Sheet.LinearUnit.Length > 0 ? Sheet.LinearUnit : "unread")}"
        + (Sheet.Decimals is { } decimals ? $", {decimals} decimals" : "")
        + (Sheet.DraftingStandard.Length > 0 ? $"; standard {Sheet.DraftingStandard}" : "");

    private PackView ViewOf(DdmView view, string id)
    {
        var outline = view.OutlineM is { Length: >= 4 } box ? box : null;
        var type = view.Type ?? "";
        var pictorial = PictorialWords.Any(word => type.Contains(word, StringComparison.OrdinalIgnoreCase)
                                                   || (view.OrientationName ?? "").Contains(word, StringComparison.OrdinalIgnoreCase));
        var centreLines = Document.Annotations.CenterLines.Count(line => line.OwnerView == view.Name);
        return new PackView(id, view.Name, view.Id, type, pictorial,
            outline is null ? null : Mm(outline[2] - outline[0]), outline is null ? null : Mm(outline[3] - outline[1]),
            ViewGeometry.ModelExtentMm(view) ?? [], view.ScaleDecimal, view.DisplayMode ?? "", view.EdgesInShadedMode == true,
            centreLines, view.IsFlatPattern == true, view.Name);
    }

    private static PackDimension DimensionOf(DdmDimension dimension, string id, IReadOnlyDictionary<string, string> viewIds)
    {
        var printed = PackText.Clean(string.Join(" ", new[] { dimension.Prefix, dimension.DisplayText ?? Value(dimension), dimension.Suffix }
            .Where(part => !string.IsNullOrWhiteSpace(part))), PrintedChars);
        var tolerance = dimension.Protocol?.ToleranceType is { Length: > 0 } kind && !kind.Contains("none", StringComparison.OrdinalIgnoreCase)
            ? kind + (dimension.Protocol is { ToleranceMin: { } min, ToleranceMax: { } max } ? $" {PackText.Number(min)}/{PackText.Number(max)}" : "")
            : null;
        var classes = dimension.Attachments.Select(attachment => FeatureCoverage.ClassOf(attachment.Feature, attachment.FeatureType))
            .Where(kindOf => kindOf != "other").ToHashSet(StringComparer.Ordinal).ToReadOnlySet();
        return new PackDimension(id, printed, dimension.Id, viewIds.TryGetValue(dimension.View, out var view) ? view : null!,
            dimension.Type ?? "", dimension.SystemValueMm ?? dimension.Value, DdmDimensions.IsHoleCallout(dimension), tolerance,
            classes, dimension.Attachments, dimension.Diametric == true, dimension.AttachmentStatus, dimension.FullName);
    }

    private static string? Value(DdmDimension dimension) =>
        (dimension.SystemValueMm ?? dimension.Value) is { } value ? PackText.Number(value) : null;

    private static PackNote NoteOf(DdmNote note, string id, IReadOnlyDictionary<string, string> viewIds, IReadOnlyList<DdmView> views)
    {
        var printed = PackText.Clean(note.Text, PrintedChars);
        var inView = note.OwnerView is { } owner && viewIds.TryGetValue(owner, out var viewId) ? viewId : null!;
        // A note that prints the name of the view it sits in is that view's label.
        var label = note.OwnerView is { } ownerName
                    && views.FirstOrDefault(view => view.Name == ownerName) is { } view
                    && printed.Length > 0
                    && string.Equals(printed, view.Name, StringComparison.OrdinalIgnoreCase)
            ? view.Name
            : null;
        return new PackNote(id, printed, note.Id, inView, note.Attachments, note.LeaderCount ?? 0,
            note.FormatOwned == true || note.OwnerKind == "format", label);
    }

    private void MarkIncomplete(string key)
    {
        if (!_incomplete.Contains(key)) _incomplete.Add(key);
    }

    private static double? Mm(double? metres) => metres is { } value ? Math.Round(value * 1000d, 3) : null;
}
