using Vellafen.Drawings.Reference.Ddm;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// puts the number a drawing stands for onto what its sheets show: the cells of the title
/// block that show the file's name are linked instead to a document property holding the
/// number.
///
/// The drawing's number is held in its own document property (<see cref="PropertyName"/>),
/// which every cell is then linked to.
///
/// Every sheet is visited, not only the one in front. If no cell on a sheet shows the file
/// name, nothing on that sheet is touched.
/// </summary>
public static class TitleBlockNumber
{
    /// <summary>The drawing's own reference number, kept in its own document property.</summary>
    public const string PropertyName = "VellafenDrawingNumber";

    /// <summary>How a sheet is named when no sheet name is known.</summary>
    private const string SheetInFront = "the sheet in front";

    /// <summary>
    /// These words only fill the warning text that names which kind of cell could not be read.
    /// </summary>
    private const string Notes = "notes";
    private const string Tables = "tables";

    /// <summary>Whether a property link names the file name or the property the number is held in.</summary>
    public static bool Names(string linkedPropertyName) =>
        PropertyLinkParser.Names(linkedPropertyName, "SW-File Name")
        || HoldsTheNumber(linkedPropertyName);

    /// <summary>Whether a property link names the property the number is held in.</summary>
    public static bool HoldsTheNumber(string linkedPropertyName) =>
        PropertyLinkParser.Names(linkedPropertyName, PropertyName);

    /// <summary>Whether a cell's text links, drawing-scoped, to the file name or the number's property.</summary>
    public static bool IsShownBy(string rawNoteText) =>
        PropertyLinkParser.ExtractLinks(rawNoteText).Any(
            link => link.IsDrawingScoped && Names(link.PropertyName));

    /// <summary>What <see cref="Show(IModelDoc2, string, List{string})"/> reports about the cells it writes, as counts a step records.</summary>
    /// <param name="Cells">Every number cell found on every sheet.</param>
    /// <param name="Showing">The cells confirmed to show the number.</param>
    /// <param name="Relinked">The cells whose link was rewritten and no longer shows the file name.</param>
    public readonly record struct Outcome(int Cells, int Showing, int Relinked);

    /// <summary>
    /// puts the number the drawing stands for on the cells of its title block that show the
    /// file name or the number's property — every sheet's, not only the sheet in front.
    /// </summary>
    public static Outcome ShowOriginal(IModelDoc2 doc, string drawingItStandsFor, List<string> warnings) =>
        Show(doc, VellafenDrawingNames.BaseOf(drawingItStandsFor), warnings);

    /// <summary>
    /// puts <paramref name="number"/> into the drawing's own document property and links to
    /// it every cell on every sheet that shows the file name or that property.
    /// </summary>
    public static Outcome Show(IModelDoc2 doc, string number, List<string> warnings) =>
        Show(doc, number, IsShownBy, warnings);

    /// <summary>
    /// puts the drawing's number where it printed the file's name, on every sheet: every cell
    /// linked to the file name is relinked to the number's property.
    /// </summary>
    public static Outcome ShowInPlaceOfTheFileName(IModelDoc2 doc, string drawingItRecreates, List<string> warnings) =>
        Show(doc, NumberOf(drawingItRecreates), ShowsTheFileName, warnings);

    /// <summary>The number a drawing of this kind stands for.</summary>
    public static string NumberOf(string drawingItRecreates) =>
        VellafenDrawingNames.BaseOf(drawingItRecreates);

    /// <summary>
    /// whether <paramref name="recreatedText"/>, with its file-name link showing
    /// <paramref name="number"/>, holds no further link and prints the same as
    /// <paramref name="printed"/>.
    /// </summary>
    public static bool PrintsTheNumberWhereItPrintedTheFileName(
        string recreatedText, string printed, string number)
    {
        // The file-name link is resolved as if it printed the number. Only then are the two texts
        // compared without markup, using an ordinal comparison, so case and every character must
        // match.
        var shown = PropertyLinkParser.ShowingDrawingProperty(
            recreatedText, "SW-File Name", number);
        // A null result means the text had no drawing-scoped file-name link to substitute, so it
        // cannot print the number in its place.
        return shown is not null
            && PropertyLinkParser.ExtractLinks(shown).Count == 0
            && string.Equals(
                PrintedText.WithoutMarkup(shown), PrintedText.WithoutMarkup(printed),
                StringComparison.Ordinal);
    }

    /// <summary>Whether a cell's text links to the file's name, as a link SolidWorks resolves rather than prints.</summary>
    public static bool ShowsTheFileName(string rawNoteText) =>
        PropertyLinkParser.LinksDrawingProperty(rawNoteText, "SW-File Name");

    private static Outcome Show(
        IModelDoc2 doc, string number, Func<string, bool> isNumberCell, List<string> warnings)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentException.ThrowIfNullOrWhiteSpace(number);
        ArgumentNullException.ThrowIfNull(warnings);

        // Anything that is not a drawing returns default, meaning all three counts are zero, and
        // adds no warning.
        if (doc is not IDrawingDoc drawingDoc)
            return default;

        var showing = new Showing(doc, number, isNumberCell, warnings);
        // The callback runs once for each sheet that could be brought to the front, since notes
        // and tables are read from the sheet in front only.
        var sheets = EverySheetInFront.Each(drawingDoc, sheet => showing.OnTheSheetInFront(Named(sheet)));

        // The warning is given when only the sheet in front could be visited, so the other sheets
        // are known to be unchanged.
        if (sheets.OnlyTheFrontBecause is { } why)
            warnings.Add(
                string.Concat($"drawing number: {why}, so only {Named(sheets.Front)} was looked at ",
                       "and any other sheet's cells are as they were"));

        // A sheet that could not be brought to the front keeps its cells unchanged. Each such
        // sheet is named in a warning.
        foreach (var unreached in sheets.Unreached)
            warnings.Add(
                string.Concat($"drawing number: sheet '{unreached.Sheet}' could not be brought to the front ({unreached.Why}), ",
                       "so its cells are as they were"));

        // A sheet that could not be brought back to the front is warned about, but by then its
        // cells have already been written.
        if (sheets.NotBackInFront is { } back)
            warnings.Add($"drawing number: sheet '{back.Sheet}' could not be brought back to the front ({back.Why})");

        return showing.Outcome;
    }

    /// <summary>A sheet's name spelled in a sentence, and the wording when there is none.</summary>
    private static string Named(string? sheet) =>
        sheet is null ? "the sheet in front" : $"'{sheet}'";

    /// <summary>Puts the number onto every number cell the sheets in front show, one sheet at a time.</summary>
    private sealed class Showing
    {
        private readonly IModelDoc2 _doc;
        private readonly string _number;
        private readonly Func<string, bool> _isNumberCell;
        private readonly List<string> _warnings;

        /// <summary>
        /// A null value means storing has not been attempted yet.
        /// </summary>
        private bool? _stored;
        /// <summary>
        /// A null value means the link repair has not been resolved yet. After the first resolution
        /// it is reused for every later note cell.
        /// </summary>
        private WrapperResolver.Resolution? _relink;
        private int _cells;
        private int _showing;
        private int _relinked;

        public Showing(IModelDoc2 doc, string number, Func<string, bool> isNumberCell, List<string> warnings)
        {
            _doc = doc;
            _number = number;
            _isNumberCell = isNumberCell;
            _warnings = warnings;
        }

        /// <summary>
        /// Each read builds the counts from the running totals at that moment.
        /// </summary>
        public Outcome Outcome => new(_cells, _showing, _relinked);

        /// <summary>Links <paramref name="sheet"/>'s number cells to the number's property and confirms what they show.</summary>
        public void OnTheSheetInFront(string sheet)
        {
            // Cells counts every matching cell, including those on sheets where the property could
            // not be stored, so Cells can exceed Showing.
            var numberCells = CellsOn(sheet).Where(cell => _isNumberCell(cell.Linked)).ToList();
            _cells += numberCells.Count;

            // The property is written only once some sheet has a number cell. A drawing with no
            // such cell therefore never gains the property. If writing fails, the cells are still
            // counted in Cells but are never relinked or confirmed.
            if (numberCells.Count == 0 || !Stored())
                return;

            foreach (var cell in numberCells)
                Relink(cell, sheet);

            (var showingNow, var unshown) = RelinkedCells.Confirm(
                _doc, numberCells.Select(cell => new PendingLink(sheet, () => Unshown(cell, sheet))).ToList(),
                "the drawing number was set on " + sheet, _warnings);

            _showing += showingNow.Count;
            _warnings.AddRange(unshown);
        }

        /// <summary>Every note and general-table cell the sheet in front holds.</summary>
        private IEnumerable<ILinkedCell> CellsOn(string sheet)
        {
            var notes = Read(sheet, Notes,
                () => SheetNoteReader.SheetNotes(_doc).Select(note => (ILinkedCell)new NoteCell(note)));

            // Notes and tables are read separately. A sheet whose notes could not be read still
            // has its table cells handled, and the reverse also holds.
            return (notes ?? Enumerable.Empty<ILinkedCell>()).Concat(
                Read(sheet, Tables, () => TableCellsOn(_doc)) ?? Enumerable.Empty<ILinkedCell>());
        }

        /// <summary>
        /// One kind of cell on one sheet, or <see langword="null"/>, with a warning, when
        /// they could not be read.
        /// </summary>
        private List<ILinkedCell>? Read(string sheet, string what, Func<IEnumerable<ILinkedCell>> cells)
        {
            try
            {
                // ToList forces the lazy reads to run inside the try, so a failure partway through
                // is caught here and not later during enumeration.
                return cells().ToList();
            }
            catch (Exception exception) when (!ComConnectionLost.Describes(exception))
            {
                _warnings.Add(string.Concat($"drawing number: the {what} on {sheet} could not be read ({exception.GetType().Name}: {exception.Message}), ", "so their cells are as they were"));
                return null;
            }
        }

        /// <summary>
        /// The cells of the general tables on the current sheet; tables of any other kind
        /// are left alone.
        /// </summary>
        private static IEnumerable<ILinkedCell> TableCellsOn(IModelDoc2 doc) =>
            doc is IDrawingDoc drawing
                ? DrawingTableEditOps.TablesOnCurrentSheet(drawing)
                    .Where(table => table.Kind == "general")
                    .SelectMany(table =>
                        from row in Enumerable.Range(0, table.Table.RowCount)
                        from column in Enumerable.Range(0, table.Table.ColumnCount)
                        select (ILinkedCell)new TableCell(table.Table, row, column))
                : Enumerable.Empty<ILinkedCell>();

        /// <summary>
        /// Puts the number in the document's own custom property, once, on the first sheet
        /// that needs it; every cell is then linked to that one property.
        /// </summary>
        private bool Stored()
        {
            // _stored has three states. Null means not tried yet. True or false is the remembered
            // result, so a failed write is tried and warned about only once, not once per sheet.
            if (_stored is { } stored)
                return stored;

            // The result is cached before it is returned, so later sheets reuse it without calling
            // Store again.
            return (_stored = Store()).Value;

            bool Store()
            {
                var manager = Contracts.ComRead.Attempt(
                    "IModelDocExtension.CustomPropertyManager",
                    () => ((IModelDocExtension)_doc.Extension)?.get_CustomPropertyManager(""));

                var failure = manager.Value is { } propertyManager
                    ? DrawingProperty.Write(propertyManager, PropertyName, _number)
                    : manager.Describe();

                if (failure is null)
                    return true;

                _warnings.Add(
                    string.Concat($"drawing number: '{PropertyName}' could not be set to '{_number}' ({failure}), so the cell ",
                           "that shows the file name still shows it"));
                return false;
            }
        }

        /// <summary>
        /// Links a cell that shows the file name to the document property holding the
        /// number, counting it as relinked once it no longer shows the file name.
        /// </summary>
        private void Relink(ILinkedCell cell, string sheet)
        {
            var link = PropertyLinkParser.RelinkDrawingProperty(
                cell.Linked, "SW-File Name", PropertyName);
            // A null link means there is no file-name link to rewrite. The cell is left untouched
            // and not counted as relinked, but it is still confirmed afterwards.
            if (link is null)
                return;

            // Only note cells need the title-block link repair. The check comes after the link is
            // parsed, so the repair is resolved only when there is a link to write.
            if (cell.RelinksThroughItsPropertyLink && !Relinkable(sheet))
                return;

            try
            {
                cell.Link(link);
            }
            catch (Exception exception) when (!ComConnectionLost.Describes(exception))
            {
                _warnings.Add($"drawing number: the cell on {sheet} refused its new link ({exception.GetType().Name}: {exception.Message})");
                return;
            }

            // The cell is read again after writing. It counts as relinked only if that read no
            // longer shows the file-name link. A write that did not take leaves Relinked
            // unchanged, and the confirmation step reports it.
            if (!ShowsTheFileName(cell.Linked))
                _relinked++;
        }

        /// <summary>
        /// Whether the title-block link repair is available, resolved once and warned about
        /// once when it is not.
        /// </summary>
        private bool Relinkable(string sheet)
        {
            if (_relink is null)
            {
                _relink = WrapperResolver.LoadEmbedded().ResolveByName("TitleBlockLinkRepair");
                // An unsupported repair is warned about once. The warning names the first sheet
                // that needed it, even if later sheets' note cells are skipped too.
                if (!_relink.Supported)
                    _warnings.Add(
                        $"drawing number: the cell on {sheet} still shows the file name — {_relink.SkipReason}");
            }

            return _relink.Supported;
        }

        /// <summary>
        /// Why a number cell whose link was written is nevertheless not showing its number
        /// — the same cell, read again — or <see langword="null"/> when it shows as it should.
        /// </summary>
        private string? Unshown(ILinkedCell cell, string sheet)
        {
            var printed = cell.Printed;
            var linked = cell.Linked;

            // The file-name check comes first, so a cell whose link was never rewritten gets the
            // more specific message, not the generic mismatch.
            if (ShowsTheFileName(linked))
                return $"drawing number: the cell on {sheet} still shows the file name " +
                       $"('{DrawingText.Quote(printed)}') instead of '{_number}'";

            // A cell whose link is rewritten but whose printed text differs from the number still
            // counts as unshown.
            if (!PropertyLinkParser.ShowsValue(linked, printed, _number))
                return $"drawing number: the cell on {sheet} reads '{DrawingText.Quote(printed)}', not '{_number}'";

            return null;
        }
    }

    /// <summary>A number cell `Show` can write: what it says, what it prints, and how it is linked to a property.</summary>
    private interface ILinkedCell
    {
        /// <summary>What the cell says, link and all.</summary>
        string Linked { get; }

        /// <summary>What the cell prints.</summary>
        string Printed { get; }

        /// <summary>
        /// Whether the cell is relinked through its own property link, which needs the
        /// title-block link repair to be available.
        /// </summary>
        bool RelinksThroughItsPropertyLink { get; }

        /// <summary>Links the cell to <paramref name="linked"/>, its new link written in the cell's own carrier.</summary>
        void Link(string linked);
    }

    /// <summary>A title-block note cell.</summary>
    private sealed record NoteCell(INote Note) : ILinkedCell
    {
        /// <summary>What the cell says, link and all: the note's own wording.</summary>
        public string Linked => NoteWording.Of(Note);

        /// <summary>What the cell prints — the note's text.</summary>
        public string Printed =>
            Contracts.ComRead.Attempt("INote.GetText", () => Note.GetText()).Value ?? "";

        /// <summary>
        /// Note cells are written through their property-linked text, which depends on the link
        /// repair being available.
        /// </summary>
        public bool RelinksThroughItsPropertyLink => true;

        public void Link(string linked) => Note.PropertyLinkedText = linked;
    }

    /// <summary>
    /// A title-block table cell, held by its row and column and read and written through
    /// <see cref="TableCellText"/>.
    /// </summary>
    private sealed record TableCell(ITableAnnotation Table, int Row, int Column) : ILinkedCell
    {
        /// <summary>What the cell says, link and all.</summary>
        public string Linked => TableCellText.Written(Table, Row, Column).Value;

        /// <summary>What the cell prints.</summary>
        public string Printed =>
            TableCellText.Printed(Table, Row, Column).Value ?? "";

        /// <summary>
        /// Table cells are written directly through TableCellText, so they never wait on the link
        /// repair.
        /// </summary>
        public bool RelinksThroughItsPropertyLink => false;

        public void Link(string linked) => TableCellText.Write(Table, Row, Column, linked);
    }
}
