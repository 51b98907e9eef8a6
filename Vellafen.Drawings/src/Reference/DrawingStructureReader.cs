using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.Drawings.Reference
{
    /// <summary>
    /// Read-only extraction of a drawing's declared geometry from a live SolidWorks drawing: sheets
    /// (paper, scale, size), view types, and the title block. Same posture as PartStructureReader:
    /// every query is its own guarded step (one failing read lands in Diagnostics, siblings still
    /// count); no Select, no mutation.
    /// </summary>
    public sealed class DrawingStructureReader
    {
        // The marker a linked note property leaves behind in its resolved text: "$PRP:\"SW-FileName\"".
        private const string PropertyLinkToken = "$PRP";

        /// <summary>The type a sheet's own view reports. SolidWorks types a sheet's self-view as 1, so
        /// this type is reserved for it.</summary>
        public const string SheetViewType = "sheet";

        /// <summary>The paper size recorded for a sheet whose size is user defined; only its width and
        /// height identify it.</summary>
        public const string CustomPaperSize = "custom";

        /// <summary>
        /// Truncation cap for a note's own text in the placement record.
        /// </summary>
        private const int NoteEvidenceMaxChars = 80;

        internal const string NotePlacementKind = "note";

        /// <summary>A leader's detach gate, in metres. A smaller offset is numerical residue, not an
        /// authored leader.</summary>
        private const double LeaderDetachTolerance = 1e-6;

        private const int MaxTableColumns = 64;
        private const int MaxSampledTableRows = 12;
        private const bool IncludeHiddenColumns = false;
        public const string TotalAnnotationKey = "total";
        private const int FirstDimensionIndex = 0;
        private const int ToleranceRoundingDigits = 4;

        /// <summary>
        /// Read a drawing that is already open under the given path, leaving it exactly as found.
        /// Returns null when no document is open under that path.
        /// </summary>
        public DrawingStructure ReadIfOpen(ISldWorks swApp, string drawingPath)
        {
            // Unlike ReadOpeningIfClosed, a fault while looking up the open document is not caught
            // here.
            RequireDrawing(swApp, drawingPath);
            var doc = OpenDocument.At(swApp, drawingPath);
            return doc == null ? null : ReadOpenDocument(doc);
        }

        /// <summary>
        /// Read a drawing's declared geometry. A document already open under that path is read as it
        /// stands; otherwise the drawing is opened silent and read-only, read, and closed again.
        /// </summary>
        public DrawingStructure ReadOpeningIfClosed(ISldWorks swApp, string drawingPath)
        {
            RequireDrawing(swApp, drawingPath);
            var result = new DrawingStructure { File = Path.GetFileName(drawingPath), Path = drawingPath };
            int errors = 0, warnings = 0;
            IModelDoc2 doc = null;
            bool openedHere = false;
            try
            {
                // A document already open under this path is the truth about it — a later Open3 of the
                // same path is not guaranteed to find this instance rather than load a second copy. So
                // look first, and only open what is not there; what this opened is closed again.
                try { doc = OpenDocument.At(swApp, drawingPath); }
                catch { doc = null; }

                // An existing open document is read as it stands and never closed here; only a
                // document this call opens sets openedHere.
                if (doc == null)
                {
                    doc = swApp.OpenDoc6(drawingPath, 3, 3, "", ref errors, ref warnings);
                    // openedHere is set only on success, so the finally block never closes a
                    // document this call did not open.
                    openedHere = doc != null;
                }
                if (doc == null)
                {
                    // Open failure returns a result with only file, path and this diagnostic,
                    // carrying the loader's error and warning codes.
                    result.Diagnostics.Add($"OpenDoc6 returned null ({DocumentLoadReport.Of(errors, warnings)}) for '{drawingPath}'.");
                    return result;
                }

                if (openedHere)
                    result.Diagnostics.Add("drawing was not open — opened silent and read-only, and closed again (" + DocumentLoadReport.Of(errors, warnings) + ")");
                ReadInto(doc, result);
                return result;
            }
            catch (Exception ex)
            {
                result.Diagnostics.Add("Fatal read error: " + ex.GetType().Name + ": " + ex.Message);
                return result;
            }
            finally
            {
                // Closing runs on every exit, including a fatal read error, and a close failure is
                // swallowed so it cannot replace the result.
                if (openedHere && doc != null)
                {
                    try { OpenDocument.Close(swApp, doc); }
                    catch { /* ignore */ }
                }
            }
        }

        private static void RequireDrawing(ISldWorks swApp, string drawingPath)
        {
            if (swApp == null) throw new ArgumentNullException(nameof(swApp));
            if (string.IsNullOrWhiteSpace(drawingPath)) throw new ArgumentException("drawingPath required", nameof(drawingPath));
        }

        /// <summary>
        /// Read an already-open drawing document. <paramref name="onlySheet"/> null reads every sheet;
        /// a sheet name restricts the sheets and views to that sheet.
        /// </summary>
        public DrawingStructure ReadOpenDocument(IModelDoc2 drawingDoc, string onlySheet = null)
        {
            if (drawingDoc == null) throw new ArgumentNullException(nameof(drawingDoc));
            var result = new DrawingStructure();
            // Both path reads share one guard, so a fault leaves File and Path unset while the
            // read still goes ahead.
            try { result.File = Path.GetFileName(drawingDoc.GetPathName() ?? ""); result.Path = drawingDoc.GetPathName(); } catch { /* ignore */ }
            ReadInto(drawingDoc, result, onlySheet);
            return result;
        }

        private void ReadInto(IModelDoc2 doc, DrawingStructure result, string onlySheet = null)
        {
            var drawing = doc as IDrawingDoc;
            if (drawing == null)
            {
                result.Diagnostics.Add("Document is not an IDrawingDoc (not a drawing).");
                return;
            }

            // The title block and units are document-wide and are read once, even when a single
            // sheet is requested.
            ReadTitleBlock(doc, result);
            ReadUnits(doc, result);
            ReadSheets(drawing, result, onlySheet);
            ReadViews(drawing, result, onlySheet);
        }

        /// <summary>
        /// The document's OWN measurement display — linear unit and decimals, angular decimals, and the
        /// unit system — declared here so no Comparison row has to invent a unit. Each preference read is
        /// its own guarded step: a failed one leaves that field null rather than collapsing them all.
        /// </summary>
        private static void ReadUnits(IModelDoc2 doc, DrawingStructure result)
        {
            try
            {
                var ext = doc.Extension;
                if (ext == null)
                    return;
                var units = new DrawingUnits();
                int linear = ext.GetUserPreferenceInteger((int)swUserPreferenceIntegerValue_e.swUnitsLinear, (int)swUserPreferenceOption_e.swDetailingNoOptionSpecified);
                units.LinearUnit = SwEnumNames.Of<swLengthUnit_e>(linear);
                units.LinearDecimals = NullableInt(ext.GetUserPreferenceInteger((int)swUserPreferenceIntegerValue_e.swUnitsLinearDecimalPlaces, (int)swUserPreferenceOption_e.swDetailingNoOptionSpecified));
                units.AngularDecimals = NullableInt(ext.GetUserPreferenceInteger((int)swUserPreferenceIntegerValue_e.swUnitsAngularDecimalPlaces, (int)swUserPreferenceOption_e.swDetailingNoOptionSpecified));
                int unitSystem = ext.GetUserPreferenceInteger((int)swUserPreferenceIntegerValue_e.swUnitSystem, (int)swUserPreferenceOption_e.swDetailingNoOptionSpecified);
                // The unit system is read last, so a fault in it throws after the linear and
                // angular fields are set but before the record is attached; any fault in this
                // block leaves result.Units unset.
                units.UnitSystem = SwEnumNames.Of<swUnitSystem_e>(unitSystem);
                result.Units = units;
            }
            catch (Exception ex)
            {
                result.Diagnostics.Add("units read failed: " + ex.GetType().Name);
            }
        }

        private static void ReadTitleBlock(IModelDoc2 doc, DrawingStructure result)
        {
            try
            {
                var mgr = doc.Extension.get_CustomPropertyManager("");
                if (mgr == null) return;
                var names = mgr.GetNames() as string[];
                if (names == null) return;
                foreach (var name in names)
                {
                    // Blank property names are skipped, so the title block never carries an empty
                    // key.
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    try
                    {
                        string value, resolved;
                        bool wasResolved, linked;
                        // Each property has its own guard, so one unreadable property still leaves
                        // the others recorded.
                        mgr.Get6(name, false, out value, out resolved, out wasResolved, out linked);
                        RecordProperty(result, name, value, resolved, linked);
                    }
                    catch (Exception ex) { result.Diagnostics.Add($"custom property '{name}': {ex.GetType().Name}"); }
                }
            }
            catch (Exception ex) { result.Diagnostics.Add($"title block read failed: {ex.GetType().Name}: {ex.Message}"); }
        }

        private static void ReadSheets(IDrawingDoc drawing, DrawingStructure result, string onlySheet)
        {
            try
            {
                var names = drawing.GetSheetNames() as string[];
                if (names == null) return;
                foreach (var name in names)
                {
                    // Sheet names are compared exactly, case included; null lists all sheets.
                    if (onlySheet != null && !string.Equals(name, onlySheet, StringComparison.Ordinal))
                        continue;
                    var info = new DrawingSheetInfo { Name = name ?? "" };
                    try
                    {
                        ISheet sheet = drawing.get_Sheet(name);
                        if (sheet != null)
                        {
                            try { info.TemplateName = sheet.GetTemplateName(); } catch { /* ignore */ }
                            ReadSheetProperties(sheet, info, result);
                        }
                    }
                    catch (Exception ex) { result.Diagnostics.Add($"sheet '{name}': {ex.GetType().Name}"); }
                    // A sheet is listed even when its handle or properties fail, with only its
                    // name set.
                    result.Sheets.Add(info);
                    SolidWorksThreadProgress.Report();
                }
            }
            catch (Exception ex) { result.Diagnostics.Add($"sheet enumeration failed: {ex.GetType().Name}: {ex.Message}"); }
        }

        private static void ReadSheetProperties(ISheet sheet, DrawingSheetInfo info, DrawingStructure result)
        {
            try
            {
                var props = sheet.GetProperties() as double[];
                // At least four values are needed before the paper size and scale are read.
                if (props != null && props.Length > 3)
                {
                    info.PaperSize = PaperSizeName((int)props[0]);
                    var ratio = Vellafen.Drawings.Execution.SheetGeometry.RatioOf(props);
                    if (ratio.HasValue) { info.ScaleDecimal = ratio.Value; info.Scale = Vellafen.Drawings.Execution.SheetGeometry.RatioText(props); }
                    // Projection angle: props[4] is 0 for first angle, 1 for third angle.
                    if (props.Length > 4)
                        result.ProjectionGuess ??= DrawingProjections.Of(props[4] != 0);
                }
            }
            catch (Exception ex) { result.Diagnostics.Add($"sheet '{info.Name}' properties: {ex.GetType().Name}"); }

            try
            {
                double w = 0, h = 0;
                sheet.GetSize(ref w, ref h);
                // A zero or negative size leaves that dimension unset rather than recording 0.
                if (w > 0) info.WidthMeters = w;
                if (h > 0) info.HeightMeters = h;
            }
            catch (Exception ex) { result.Diagnostics.Add($"sheet '{info.Name}' GetSize: {ex.GetType().Name}"); }
        }

        /// <summary>
        /// Record one title-block property: the resolved text when there is one, else the declared
        /// value. A linked property — flagged as such, or whose declared value carries the link token
        /// and differs from its resolved text — is named in LinkedTitleBlockFields. Split out from
        /// ReadTitleBlock so the record rule is tested where it lives.
        /// </summary>
        internal static void RecordProperty(DrawingStructure result, string name, string value, string resolved, bool linked)
        {
            // A non-empty resolved text wins; otherwise the declared value, and a null value
            // records as "", so every listed name gets an entry.
            result.TitleBlock[name] = !string.IsNullOrEmpty(resolved) ? resolved : value ?? "";
            // A declared value counts as linked only when it is non-empty, differs from the
            // resolved text and carries the $PRP token; the explicit linked flag counts on its
            // own. A name can be added twice if it is recorded twice.
            if (linked || ((!string.IsNullOrEmpty(value)) && value != resolved && value.Contains(PropertyLinkToken)))
                result.LinkedTitleBlockFields.Add(name);
        }

        internal static string ViewTypeOf(int typeRaw, string name, string orientationName = null, string referencedConfiguration = null, bool? isFlatPattern = false)
        {
            // A renamed flat pattern answers no explicit flat-pattern type, yet its referenced
            // configuration, name, and declared flat-pattern flag say what it is.
            if (isFlatPattern == true || (referencedConfiguration ?? "").IndexOf("flat", StringComparison.OrdinalIgnoreCase) >= 0 || (name ?? "").IndexOf("flat", StringComparison.OrdinalIgnoreCase) >= 0) return "flat_pattern";
            // The sheet check comes first: computed through DrawingReadVocabulary.ViewType, a sheet
            // could arrive rebadged as a standard view whenever it carried a standard-view orientation.
            if (typeRaw == 1) return SheetViewType;
            // Only types other than the sheet's raw 1 reach the shared vocabulary.
            return DrawingReadVocabulary.ViewType(typeRaw, orientationName, name);
        }

        internal static string PaperSizeName(int raw)
        {
            var size = Vellafen.Drawings.Families.FamilyTables.PaperSizeForEnum(SwEnumNames.Of<swDwgPaperSizes_e>(raw))?.SizeClass;
            if (size != null) return size;
            // A raw value the family table does not know becomes "size(N)", so the number
            // survives; only the user-defined enum value maps to "custom".
            return raw == (int)swDwgPaperSizes_e.swDwgPapersUserDefined ? CustomPaperSize : $"size({raw})";
        }

        /// <summary>
        /// The SizeClass a recorded paper-size NAME means, for consumers holding the name rather than the
        /// enum. An unknown name stays null.
        /// </summary>
        internal static string PaperSizeNameOf(string recorded)
        {
            // An unrecognised name returns null here and never reaches PaperSizeName, so no
            // "size(N)" text is made from a name.
            var raw = SwEnumNames.ValueOf<swDwgPaperSizes_e>(recorded);
            return raw == null ? null : PaperSizeName(raw.Value);
        }

        /// <summary>The reader's own name normalisation — blank-to-null only, nothing cleaned or
        /// truncated.</summary>
        private static string NullIfEmpty(string s) => ViewAnnotationReader.NullIfEmpty(s);
        /// <summary>
        /// Any negative readback is treated as "no answer" and becomes null; zero is kept as a real
        /// value.
        /// </summary>
        internal static int? NullableInt(int v) => v >= 0 ? v : (int?)null;

        private static string EnumName<TEnum>(int value) where TEnum : struct, Enum =>
            SwEnumNames.Of<TEnum>(value);

        /// <summary>
        /// Harvest a view's notes into the given note list AND its placements into the result.
        /// Returns the count harvested — the harvested list may dedupe identical text; the count is
        /// what the view declares.
        /// </summary>
        private static int HarvestNotes(IView view, List<string> sink, DrawingStructure result, string ownerView)
        {
            int harvested = 0;
            try
            {
                var notes = view.GetNotes() as object[];
                if (notes != null)
                    foreach (var raw in notes)
                    {
                        var note = raw as INote;
                        if (note == null) continue;
                        try
                        {
                            string text = note.GetText();
                            // Written trimmed so declared and rebuilt notes share one vocabulary.
                            if (!string.IsNullOrWhiteSpace(text))
                            {
                                string body = text.Trim();
                                // The note list holds each trimmed body once, but the harvested
                                // count and the placement record are both per note, so two
                                // identical notes give a count of 2, one list entry and two
                                // placements.
                                if (!sink.Contains(body)) sink.Add(body);
                                harvested++;
                                var ann = TryGetAnnotation(note);
                                // Placement is recorded under the trimmed body, the same text that
                                // went into the note list, so the two can be joined.
                                CaptureNotePlacement(ann, body, ownerView, result, note);
                                ViewAnnotationReader.AccumulateTextStyle(result, NotePlacementKind, ann);
                            }
                        }
                        catch { /* one note unreadable — others still count */ }
                    }
            }
            catch (Exception ex) { result.Diagnostics.Add("GetNotes failed: " + ex.GetType().Name); }
            return harvested;
        }

        /// <summary>
        /// Capture a note's position (and detached leader end) for the annotation record. Best-effort
        /// onto the result, keyed by the same body text the sink harvested and by owning view —
        /// nothing throws past the capture.
        /// </summary>
        private static void CaptureNotePlacement(IAnnotation ann, string text, string ownerView, DrawingStructure result, INote note = null)
        {
            try
            {
                var position = ann?.GetPosition() as double[];
                // A note without an annotation or without an x,y position records no placement,
                // though it is still in the note list and count.
                if (position == null || position.Length < 2) return;
                // The leader ATTACH end from INote, not the text anchor.
                double[] leader = null;
                try { leader = DetachedLeader(position, note?.GetAttachPos() as double[]); }
                catch { }
                int? noteColor = null;
                // Only a positive colour value is kept; zero or negative leaves Color null.
                try { int noteColorValue = ann.Color; if (noteColorValue > 0) noteColor = noteColorValue; }
                catch { }
                result.NotePlacements.Add(new AnnotationPlacement
                {
                    Kind = NotePlacementKind,
                    Text = NoteEvidence(text),
                    Position = new[] { position[0], position[1] },
                    OwnerView = ownerView,
                    HasLeader = leader != null ? true : null,
                    LeaderAttach = leader,
                    Color = noteColor,
                    FormatOwned = AnnotationOwnership.FormatOwned(AnnotationOwnership.OwnerTypeOf(ann)),
                });
            }
            catch { /* capture-only */ }
        }

        /// <summary>A note's DETACHED leader end, or null when its leader is absent or sits at the
        /// text anchor (within the detach tolerance).</summary>
        internal static double[] DetachedLeader(double[] position, double[] attach)
        {
            if (attach == null || attach.Length < 2)
                return null;
            // Either axis moving past 1e-6 m counts as detached; e.g. attach (0.1000005, 0.2)
            // against position (0.1, 0.2) differs by 5e-7 and reads as no leader.
            bool detached = Math.Abs(attach[0] - position[0]) > LeaderDetachTolerance
                || Math.Abs(attach[1] - position[1]) > LeaderDetachTolerance;
            return detached ? new[] { attach[0], attach[1] } : null;
        }

        /// <summary>The capped evidence text of a note — placements carry enough of the note's own
        /// text to join against the note list without owning the whole body.</summary>
        internal static string NoteEvidence(string text) =>
            text.Length <= NoteEvidenceMaxChars ? text : text.Substring(0, NoteEvidenceMaxChars);

        private static IAnnotation TryGetAnnotation(INote note)
        {
            try { return note.GetAnnotation() as IAnnotation; } catch { return null; }
        }

        /// <summary>
        /// Enumerate a view's table annotations (bills of material, hole tables) into the structure:
        /// type, title, and content shape — column titles, per-column cell types, a sampled grid — plus
        /// each table's own sheet placement and anchored state.
        /// </summary>
        private static void ReadTables(IView view, string ownerView, DrawingStructure result)
        {
            try
            {
                // A zero or negative table count skips GetTableAnnotations entirely.
                if (view.GetTableAnnotationCount() <= 0) return;
                var tables = view.GetTableAnnotations() as object[];
                if (tables == null) return;
                foreach (var raw in tables)
                {
                    var table = raw as ITableAnnotation;
                    if (table == null) continue;
                    try
                    {
                        var info = new DrawingTableInfo { Type = EnumName<swTableAnnotationType_e>(table.Type), OwnerView = ownerView };
                        try { info.Title = NullIfEmpty(table.Title); } catch { }
                        info.TitleVisible = ComRead.Attempt<bool>("ITableAnnotation.TitleVisible", () => table.TitleVisible).OrNull();
                        try { info.RowCount = table.RowCount; } catch { }
                        try { info.ColumnCount = table.ColumnCount; } catch { }
                        // A column count of zero, negative or above 64 gives empty titles, types
                        // and rows, so an implausible count never drives a long per-cell loop.
                        info.ColumnTitles = ReadColumnTitles(table, info.ColumnCount, ownerView, result);
                        info.ColumnTypes = ReadColumnTypes(table, info.ColumnCount, ownerView, result);
                        info.Rows = ReadTableCells(table, info.RowCount, info.ColumnCount, ownerView, result);
                        try
                        {
                            var pos = table.GetAnnotation()?.GetPosition() as double[];
                            if (pos != null && pos.Length >= 2)
                                info.Position = new[] { pos[0], pos[1] };
                        }
                        catch { }
                        // Anchored to the sheet's table anchor versus free, and which anchor.
                        try { info.Anchored = table.Anchored; }
                        catch { }
                        try { info.AnchorType = EnumName<swBOMConfigurationAnchorType_e>(table.AnchorType); }
                        catch { }
                        // A table is added with whatever fields answered; a failed sub-read leaves
                        // that field at its default rather than dropping the table.
                        result.Tables.Add(info);
                    }
                    catch (Exception ex) { result.Diagnostics.Add("table read failed: " + ex.GetType().Name); }
                }
            }
            catch (Exception ex) { result.Diagnostics.Add($"GetTableAnnotations failed for view '{ownerView}': {ex.GetType().Name}"); }
        }

        private static List<string> ReadColumnTitles(ITableAnnotation table, int columnCount, string ownerView, DrawingStructure result)
        {
            var titles = new List<string>();
            if (columnCount <= 0 || columnCount > MaxTableColumns) return titles;
            for (int column = 0; column < columnCount; column++)
                try { titles.Add((table.GetColumnTitle(column) ?? "").Trim()); }
                catch (Exception ex) { titles.Add(""); result.Diagnostics.Add($"view '{ownerView}' table column {column} title: {ex.GetType().Name}"); }
            // An untitled column reads as empty, but a table that titles none of its columns has no
            // header worth recording.
            return titles.Any(t => t.Length > 0) ? titles : new List<string>();
        }

        /// <summary>
        /// Each column's swTableColumnTypes_e name. Schema data, so a BOM's part-number, count, and
        /// description columns arrive typed as such.
        /// </summary>
        private static List<string> ReadColumnTypes(ITableAnnotation table, int columnCount, string ownerView, DrawingStructure result)
        {
            var types = new List<string>();
            if (columnCount <= 0 || columnCount > MaxTableColumns) return types;
            for (int column = 0; column < columnCount; column++)
                try { types.Add(EnumName<swTableColumnTypes_e>(table.GetColumnType(column))); }
                catch (Exception ex) { types.Add(""); result.Diagnostics.Add($"view '{ownerView}' table column {column} type: {ex.GetType().Name}"); }
            // Types that all came back empty or failed give an empty list, so an all-unread schema
            // is not recorded as columns.
            return types.Any(t => t.Length > 0) ? types : new List<string>();
        }

        /// <summary>
        /// Sample the table's cell text, guarded per cell, so the grid is read directly and capped —
        /// a dozen rows is ample for deciding whether a table carries its header and rows.
        /// </summary>
        private static List<List<string>> ReadTableCells(ITableAnnotation table, int rowCount, int columnCount, string ownerView, DrawingStructure result)
        {
            var rows = new List<List<string>>();
            if (rowCount <= 0 || columnCount <= 0 || columnCount > MaxTableColumns) return rows;
            // At most 12 rows are read, whatever RowCount says; e.g. 40 rows give a 12-row sample,
            // while info.RowCount still reports 40.
            int sampled = Math.Min(rowCount, MaxSampledTableRows);
            bool anyText = false;
            for (int row = 0; row < sampled; row++)
            {
                var cells = new List<string>(columnCount);
                for (int column = 0; column < columnCount; column++)
                {
                    string text;
                    // Hidden columns are excluded from the cell text read.
                    try { text = (table.get_Text2(row, column, IncludeHiddenColumns) ?? "").Trim(); }
                    catch (Exception ex) { text = ""; result.Diagnostics.Add($"view '{ownerView}' table cell r{row}c{column}: {ex.GetType().Name}"); }
                    if (text.Length > 0) anyText = true;
                    cells.Add(text);
                }
                rows.Add(cells);
            }
            // A sampled grid with no text in any cell is dropped, so an empty table records no
            // rows rather than blank rows.
            return anyText ? rows : new List<List<string>>();
        }

        private static void ReadViews(IDrawingDoc drawing, DrawingStructure result, string onlySheet)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The sheet-outward walk: each sheet's self-view first, then the views it carries.
            foreach (var present in DrawingViewWalk.Sheets(drawing, result.Diagnostics))
            {
                string sheetName = ViewComReader.Identify(present.Sheet, result.Diagnostics).Name;
                // Sheet names are compared exactly here, as in ReadSheets, so a filter must match
                // the sheet name's case.
                if (onlySheet != null && sheetName != onlySheet)
                    continue;
                // The sheet's self-view is read before its views, so sheet-owned notes and tables
                // enter the result ahead of model-view ones.
                foreach (var view in new[] { present.Sheet }.Concat(present.Views))
                    ReadOneView(view, sheetName, result, seen);
            }
        }

        private static void ReadOneView(IView view, string sheetName, DrawingStructure result, HashSet<string> seen)
        {
            try
            {
                var viewInfo = ViewComReader.Identify(view, result.Diagnostics);
                // Type and name together form the dedupe key, compared case-insensitively, so a
                // view reached twice by the walk is read once, while a sheet and a model view
                // sharing a name both stay.
                string key = $"{viewInfo.TypeRaw}:{viewInfo.Name}";
                if (!seen.Add(key))
                    return;

                // The sheet's self-view (raw type 1): it owns the sheet's chrome notes, so harvest them
                // into the sheet list and never emit a model-view row for it.
                if (viewInfo.TypeRaw == 1)
                {
                    // A sheet view with an empty name is keyed "<sheet>", so its notes and tables
                    // still carry a non-empty owner.
                    string sheetKey = viewInfo.Name.Length == 0 ? "<sheet>" : viewInfo.Name;
                    HarvestNotes(view, result.Notes, result, sheetKey);
                    ViewAnnotationReader.Read(view, sheetKey, result, null, null);
                    ReadTables(view, sheetKey, result);
                    return;
                }

                result.Views.Add(ReadView(view, viewInfo, sheetName, result));
            }
            catch (Exception ex) { result.Diagnostics.Add("view read failed: " + ex.GetType().Name); }
            // Progress is reported per view even when the view was a duplicate skipped above or
            // its read failed, but not when it returns early.
            SolidWorksThreadProgress.Report();
        }

        private static DrawingViewInfo ReadView(IView view, ViewComFacts identity, string sheetName, DrawingStructure result)
        {
            // The identity and declared-direction groups are the shared reader's.
            var facts = ViewComReader.Describe(view, identity, result.Diagnostics);
            var info = new DrawingViewInfo
            {
                TypeRaw = facts.TypeRaw,
                Name = facts.Name,
                Sheet = sheetName,
                Exploded = facts.Exploded,
                OrientationName = facts.OrientationName,
                ReferencedConfiguration = facts.ReferencedConfiguration,
                IsFlatPattern = facts.IsFlatPattern,
                Scale = facts.ScaleDecimal,
                UseSheetScale = facts.UseSheetScale,
                UsesParentScale = facts.UseParentScale,
                RefModel = facts.ReferencedModelPath,
                Position = facts.PositionMetres,
                Outline = facts.OutlineMetres,
                DisplayMode = facts.DisplayMode,
                CosmeticThreadCount = ReadCosmeticThreadCount(view),
            };
            info.Type = ViewTypeOf(facts.TypeRaw, info.Name, info.OrientationName, info.ReferencedConfiguration, info.IsFlatPattern);
            // The human-sense vocabulary the evidence audits measure — one
            // vocabulary, so declared and rebuilt rows meet instead of speaking past each other.
            info.Label = DrawingReadVocabulary.DependentLabel(info.Type, info.Name);
            ReadViewStyle(view, info, result);
            ReadViewRelationships(view, info, result);

            // Notes are harvested before dimensions, so note placements for a view precede its
            // dimension placements.
            int noteCount = HarvestNotes(view, info.Notes, result, info.Name);
            // The declared count is read first; a view whose count read faulted but whose harvest
            // answered declares the length the harvest sampled.
            int? declaredDimensions = ReadDeclaredDimensionCount(view, info, result);
            ReadDisplayDimensions(view, info, result);
            // A count of zero from the API is taken as declared; only a faulted count falls back
            // to the number of dimension texts walked.
            info.DimensionCount = declaredDimensions ?? info.DimensionTexts.Count;
            // With no declared count and no texts, the count is 0 but this diagnostic marks it as
            // unknown.
            if (declaredDimensions == null && info.DimensionTexts.Count == 0)
                result.Diagnostics.Add($"view '{info.Name}': neither GetDisplayDimensionCount nor GetDisplayDimensions answered, so its dimension count is unknown and reads as 0");

            // Balloons, weld symbols, surface finish symbols, datums, feature control frames, cosmetic
            // welds — unified IAnnotation path.
            ViewAnnotationReader.Read(view, info.Name, result, info.AnnotationCountByType, null);
            ReadTables(view, info.Name, result);
            // The total is written only when the call answers, so a failed read leaves the key
            // absent rather than zero.
            try { info.AnnotationCountByType[TotalAnnotationKey] = view.GetAnnotationCount(); }
            catch (Exception ex) { result.Diagnostics.Add($"view '{info.Name}' GetAnnotationCount: {ex.GetType().Name} — the view's total " +
                "annotation count is unknown, so it is absent below rather than reported as zero"); }
            // Note and dimension counts are written last, overwriting whatever the shared
            // annotation reader put under these keys.
            info.AnnotationCountByType["Note"] = noteCount;
            info.AnnotationCountByType["DisplayDimension"] = info.DimensionCount;
            // A view with no name gets no per-view dimension entry, since an empty key would merge
            // unnamed views.
            if (!string.IsNullOrEmpty(info.Name))
                result.DimensionCountByView[info.Name] = info.DimensionCount;
            return info;
        }

        /// <summary>
        /// The view's declared dimension count from GetDisplayDimensionCount() — own guard, own
        /// diagnostic; null when the call faulted rather than counted zero, so the fallback to the
        /// harvest's length never masquerades as an answer.
        /// </summary>
        private static int? ReadDeclaredDimensionCount(IView view, DrawingViewInfo info, DrawingStructure result)
        {
            // A faulted call returns null, not 0, so ReadView can tell an answer from a fallback.
            try { return view.GetDisplayDimensionCount(); }
            catch (Exception ex) { result.Diagnostics.Add($"view '{info.Name}' GetDisplayDimensionCount: {ex.GetType().Name} — the count " +
                "below is however many dimensions could be walked, which may be fewer than the view carries"); return null; }
        }

        private static void ReadViewStyle(IView view, DrawingViewInfo info, DrawingStructure result)
        {
            try { info.EdgesInShadedMode = view.GetDisplayEdgesInShadedMode(); }
            catch (Exception ex) { result.Diagnostics.Add($"view '{info.Name}' GetDisplayEdgesInShadedMode: {ex.GetType().Name}"); }
            try { info.ScalesHatchPattern = view.ScaleHatchPattern; }
            catch (Exception ex) { result.Diagnostics.Add($"view '{info.Name}' ScaleHatchPattern: {ex.GetType().Name}"); }
        }

        /// <summary>
        /// The view's own drawn declarations, one guarded read each: the base view a derived view
        /// hangs off, its alignment, the section-line labels and cut-line geometry, and the detail
        /// circle's labels and center.
        /// </summary>
        private static void ReadViewRelationships(IView view, DrawingViewInfo info, DrawingStructure result)
        {
            // A view with no base view records whatever Supplied.Text gives for a null name.
            try { info.BaseViewName = Supplied.Text((view.GetBaseView() as IView)?.GetName2()); }
            catch (Exception ex) { result.Diagnostics.Add($"view '{info.Name}' GetBaseView: {ex.GetType().Name}"); }
            try { info.Alignment = SwEnumNames.Except(view.GetAlignment(), swViewAlignment_e.swViewAlignNone); }
            catch (Exception ex) { result.Diagnostics.Add($"view '{info.Name}' GetAlignment: {ex.GetType().Name}"); }
            try
            {
                var cuts = SectionLineReadback.ReadLines(view);
                if (cuts.Count > 0)
                {
                    // Blank section labels are dropped; the others are kept untrimmed, unlike
                    // detail labels.
                    info.SectionLabels.AddRange(cuts.Select(c => c.Label).Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s));
                    // The first cut line's declared geometry.
                    info.SectionLine = cuts[0].Line;
                }
            }
            catch (Exception ex) { result.Diagnostics.Add($"view '{info.Name}' section info: {ex.GetType().Name}"); }
            try
            {
                int circleCount;
                // Labels and center are read only when the call reports at least one detail
                // circle.
                if (view.GetDetailCircleCount2(out circleCount) > 0)
                {
                    if (view.GetDetailCircleStrings() is string[] strings)
                        info.DetailLabels.AddRange(strings.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()));
                    // The center is read from elements [2] and [3].
                    if (view.GetDetailCircleInfo2() is double[] c && c.Length >= 4) info.DetailCenter = new[] { c[2], c[3] };
                }
            }
            catch (Exception ex) { result.Diagnostics.Add($"view '{info.Name}' detail info: {ex.GetType().Name}"); }
        }

        private static void ReadDisplayDimensions(IView view, DrawingViewInfo info, DrawingStructure result)
        {
            object[] raws;
            try
            {
                // A null or non-array answer returns without marking the category incomplete; only
                // an exception does.
                if (!(view.GetDisplayDimensions() is object[] answer))
                    return;
                raws = answer;
            }
            catch (Exception ex)
            {
                result.Diagnostics.Add($"GetDisplayDimensions failed for view '{info.Name}': {ex.GetType().Name}");
                // Refused rather than empty: the dimension category is marked incomplete.
                MarkDimensionSampleLossy(result);
                return;
            }
            int faulted = 0;
            foreach (var raw in raws)
            {
                var dd = raw as IDisplayDimension;
                if (dd == null) continue;
                try
                {
                    string text = dd.GetText(0);
                    // Blank dimension texts are not listed but still get a placement, so the
                    // placement count can exceed DimensionTexts.
                    if (!string.IsNullOrWhiteSpace(text)) info.DimensionTexts.Add(text.Trim());
                    IAnnotation ann = null;
                    try { ann = dd.GetAnnotation() as IAnnotation; } catch { /* annotation absent */ }
                    ViewAnnotationReader.AccumulateTextStyle(result, "dimension", ann);
                    // The untrimmed text is passed on; the placement trims it and stores null for
                    // blank text.
                    result.DimensionPlacements.Add(ReadDimensionPlacement(dd, ann, text, info.Name));
                }
                catch (Exception ex)
                {
                    // The running count numbers each faulted dimension in its diagnostic, 1 for
                    // the first, 2 for the second.
                    faulted++;
                    result.Diagnostics.Add($"view '{info.Name}' dimension {faulted}: {ex.GetType().Name} — it was " +
                        "dropped from the placement sample");
                }
            }
            // A dropped dimension is exactly as undeclared as the refused listing above.
            if (faulted > 0)
                MarkDimensionSampleLossy(result);
        }

        /// <summary>Shared tail of the two refusal paths above: the DisplayDimension category is
        /// marked incomplete, so an observation that could not be taken does not dress as a
        /// confident zero.</summary>
        private static void MarkDimensionSampleLossy(DrawingStructure result)
        {
            // The category is added once however many views or dimensions fail, matched ignoring
            // case.
            if (!result.IncompleteReads.Contains("DisplayDimension", StringComparer.OrdinalIgnoreCase))
                result.IncompleteReads.Add("DisplayDimension");
        }

        /// <summary>
        /// Build one dimension's placement: type and flags, the dimension's name and values, its
        /// display protocol, the owning view, and the text location.
        /// </summary>
        private static DimensionPlacement ReadDimensionPlacement(IDisplayDimension dd, IAnnotation ann, string text, string ownerView)
        {
            var p = new DimensionPlacement { OwnerView = ownerView ?? "", Text = string.IsNullOrWhiteSpace(text) ? null : text.Trim() };
            try { p.Type = EnumName<swDimensionType_e>(dd.Type2); }
            catch { /* type read absent */ }
            try { p.MarkedForDrawing = dd.MarkedForDrawing; } catch { }
            try { p.IsReference = dd.IsReferenceDim(); } catch { }
            try { p.ShowsParenthesis = dd.ShowParenthesis; } catch { }
            try { p.IsHoleCallout = dd.IsHoleCallout(); } catch { }
            IDimension dim = null;
            // Only the first dimension behind the display dimension is read for name and values.
            try { dim = dd.GetDimension2(FirstDimensionIndex); } catch { }
            if (dim != null)
            {
                try { p.Name = NullIfEmpty(dim.FullName); } catch { }
                try { p.Value = dim.Value; } catch { }
                try { p.SystemValue = dim.SystemValue; } catch { }
            }
            // A sub-read that faults simply leaves its field null, and a handle with no answer to any
            // of them records no protocol.
            p.Protocol = ReadDimensionProtocol(dd, dim);
            try
            {
                var pos = ann?.GetPosition() as double[];
                if (pos != null && pos.Length >= 2)
                    p.Position = new[] { pos[0], pos[1] };
            }
            catch { /* position unread */ }
            return p;
        }

        /// <summary>
        /// SolidWorks's own answer to "how should this dimension's value be written?" — the precisions,
        /// unit display, tolerance, arrowhead style, and chamfer settings, read through the same
        /// handle the dimension's value and tolerance come from. Returns null when nothing answered.
        /// </summary>
        internal static DimensionProtocol ReadDimensionProtocol(IDisplayDimension dd, IDimension dim)
        {
            // Build-then-null: a protocol with no ANSWER to anything is not information.
            var p = new DimensionProtocol();
            // All four groups are read in turn with no short-circuit, so each fills its fields
            // whatever the others answer.
            bool precisions = ReadPrecisionProtocol(dd, p);
            bool tolerance = ReadToleranceProtocol(dd, dim, p);
            bool arrows = ReadArrowProtocol(dd, p);
            bool chamfer = ReadChamferProtocol(dd, p);
            // Null only when no group reported an answer.
            return precisions || tolerance || arrows || chamfer ? p : null;
        }

        /// <summary>The primary, tolerance, and alternate precisions, whether document precision is
        /// used, and the unit display. True when any of them answered.</summary>
        private static bool ReadPrecisionProtocol(IDisplayDimension dd, DimensionProtocol p)
        {
            p.PrimaryPrecision = ReadPrecision(() => dd.GetPrimaryPrecision2());
            p.TolerancePrecision = ReadPrecision(() => dd.GetPrimaryTolPrecision2());
            p.AlternatePrecision = ReadPrecision(() => dd.GetAlternatePrecision2());
            // Probe keeps a reported false as false; only a fault becomes null.
            p.UsesDocumentPrecision = Probe(() => dd.GetUseDocPrecision());
            ReadUnitDisplay(dd, p);
            return p.PrimaryPrecision.HasValue || p.TolerancePrecision.HasValue || p.AlternatePrecision.HasValue ||
                p.UsesDocumentPrecision != null || p.UsesDocumentUnits != null || p.LinearUnit != null || p.AngleUnit != null ||
                p.RoundsToFraction != null;
        }

        /// <summary>The dimension's units display, enum names through the shared catalogue —
        /// swLengthUnit_e/swAngleUnit_e, the SAME vocabulary as the document-level units header.
        /// The angular unit is keyed on the dimension's own kind (Type2 3, an angular dimension) so
        /// the linear and angle enums never cross; the fraction denominator is kept only when
        /// positive.</summary>
        private static void ReadUnitDisplay(IDisplayDimension dd, DimensionProtocol p)
        {
            p.UsesDocumentUnits = Probe(() => dd.GetUseDocUnits());
            // Only one of AngleUnit and LinearUnit is ever set, chosen by the dimension's type, so
            // a value from GetUnits is never named in the wrong enum.
            if (IsAngularDimension(dd))
                p.AngleUnit = ProbeText(() => EnumName<swAngleUnit_e>(dd.GetUnits()));
            else
                p.LinearUnit = ProbeText(() => EnumName<swLengthUnit_e>(dd.GetUnits()));
            p.RoundsToFraction = Probe(() => dd.GetRoundToFraction());
            // A zero, negative or faulted denominator is all recorded as null.
            p.FractionDenominator = Probe(() => dd.GetFractionValue()) is int n && n > 0 ? n : null;
        }

        /// <summary>A guarded probe that KEEPS its absence as a distinct thing: null when the call
        /// faulted, never a manufactured zero. A false/0 the API said is a real answer and survives;
        /// only the exception falls away to null.</summary>
        private static T? Probe<T>(Func<T> read) where T : struct
        {
            // Any exception becomes null; a value the call returned is kept even when it is 0 or
            // false.
            try { return read(); } catch (Exception) { return null; }
        }

        /// <summary>The string face of <see cref="Probe"/> — enum names.</summary>
        private static string ProbeText(Func<string> read)
        {
            try { return read(); } catch (Exception) { return null; }
        }

        /// <summary>The view's cosmetic thread count, or null when the read faulted.</summary>
        private static int? ReadCosmeticThreadCount(IView view)
        {
            try { return view.GetCThreadCount(); } catch { return null; }
        }

        /// <summary>A precision's int readback narrowed to the declaration's int?: a non-negative
        /// answer -> the int; negative or faulted -> null.</summary>
        private static int? ReadPrecision(Func<int> read)
        {
            // A negative precision and a faulted read both give null.
            try { return NullableInt(read()); } catch { return null; }
        }

        private static bool ReadToleranceProtocol(IDisplayDimension dd, IDimension dim, DimensionProtocol p)
        {
            // Without a dimension, or with a faulted type read, the tolerance group reports no
            // answer.
            if (dim == null) return false;
            int raw;
            try { raw = dim.GetToleranceType(); }
            catch { return false; }
            p.ToleranceType = EnumName<swTolType_e>(raw);
            // A declared "no tolerance" is a real answer: the type is recorded and the group
            // counts as answered, with no values read.
            if (raw == (int)swTolType_e.swTolNONE)
                return true;
            try
            {
                // Both bounds are needed; fewer than two values leave min and max unset.
                if (dim.GetToleranceValues() is double[] values && values.Length >= 2)
                {
                    bool angular = IsAngularDimension(dd);
                    p.ToleranceMin = ToleranceMagnitude(values[0], angular);
                    p.ToleranceMax = ToleranceMagnitude(values[1], angular);
                }
            }
            catch { /* values unread; the type is still declared */ }
            try { p.ToleranceFit = NullIfEmpty(dim.GetToleranceFitValues()); }
            catch { /* no fit read */ }
            return true;
        }

        /// <summary>Whether the dimension is an angular one, off the handle's own Type2. The SAME key
        /// for the tolerance units and the displayed unit, so the two never cross wires.</summary>
        private static bool IsAngularDimension(IDisplayDimension dd)
        {
            // A faulted type read counts as linear, so the unit falls back to the length enum.
            try { return dd.Type2 == (int)swDimensionType_e.swAngularDimension; }
            catch { return false; }
        }

        /// <summary>A tolerance amount in the declaration's unit: DEGREES for an angular dimension,
        /// else MILLIMETRES, rounded to <see cref="ToleranceRoundingDigits"/> digits to strip float
        /// scaffolding.</summary>
        private static double ToleranceMagnitude(double raw, bool angular) =>
            Math.Round(angular ? UnitConvert.RadiansToDegrees(raw) : UnitConvert.MetersToMm(raw), ToleranceRoundingDigits);

        private static bool ReadArrowProtocol(IDisplayDimension dd, DimensionProtocol p)
        {
            try
            {
                int first = 0, second = 0;
                // Both arrow styles are recorded only when the call reports success.
                if (dd.GetArrowHeadStyle2(ref first, ref second))
                { p.ArrowStyle = EnumName<swArrowStyle_e>(first); p.SecondArrowStyle = EnumName<swArrowStyle_e>(second); }
            }
            catch { /* arrow style read absent */ }
            try { p.UsesDocumentArrowStyle = dd.GetUseDocArrowHeadStyle(); } catch { }
            try { p.HasSecondArrow = dd.GetSecondArrow(); } catch { }
            try { p.ArrowSide = EnumName<swDimensionArrowsSide_e>(dd.ArrowSide); } catch { }
            try { p.ExtensionLineSameAsLeaderStyle = dd.ExtensionLineSameAsLeaderStyle; } catch { }
            // SecondArrowStyle is not tested separately, as it is always set together with
            // ArrowStyle.
            return p.ArrowStyle != null || p.ArrowSide != null || p.UsesDocumentArrowStyle != null ||
                p.HasSecondArrow != null || p.ExtensionLineSameAsLeaderStyle != null;
        }

        private static bool ReadChamferProtocol(IDisplayDimension dd, DimensionProtocol p)
        {
            // The dimension's own chamfer dimension precision.
            p.ChamferPrecision = ReadPrecision(() => dd.get_ChamferPrecision(0));
            try
            {
                int text = dd.ChamferTextStyle;
                // Only a positive style value is named; zero or negative leaves ChamferTextStyle
                // null.
                if (text > 0) p.ChamferTextStyle = EnumName<swDetailingChamferDimLeaderTextStyle_e>(text);
            }
            catch { /* text style read absent */ }
            return p.ChamferPrecision != null || p.ChamferTextStyle != null;
        }
    }
}
