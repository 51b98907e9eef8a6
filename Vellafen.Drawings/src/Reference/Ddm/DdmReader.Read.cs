/*
 * Builds a DrawingDocumentModel from an open drawing through one instance that keeps the model and
 * a count of measured items as state shared by every read method, and resets both at the start of
 * each ReadOpenDocument call. The listed sheets are read first, and the view walk then finds its
 * sheet among them by name, so that order must hold. Each host call goes through Attempt, and a
 * failed read leaves its default value and adds one ledger entry. Finished then counts the ledger,
 * the measured items and the phase timings into the read summary.
 */
using System.Diagnostics;
using System.Globalization;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.Shared;

namespace Vellafen.Drawings.Reference.Ddm;

/// <summary>
/// The reader's walk: the document's units and properties, then sheet by sheet the sheet's own
/// notes and tables and each view with its dimensions, notes, tables and, where asked, its drawn
/// polylines. Every read that does not hold is written to the model's ledger under its subject,
/// so a gap is named rather than read as an empty drawing.
/// </summary>
public sealed partial class DdmReader
{
    /// <summary>
    /// The view type code that ReadView skips, because the sheet's own view is read separately by
    /// ReadSheetView.
    /// </summary>
    private const int SheetViewType = 1;
    /// <summary>
    /// A note on the sheet's own view whose linked text contains this marker, matched
    /// case-insensitively, is taken as a title-block cell.
    /// </summary>
    private const string PropertyLink = "$PRP";

    private readonly DdmReadOptions _options;
    private readonly GraphicsObjectHeadroom _headroom;
    /// <summary>
    /// Replaced at the start of every read, so the model a caller received earlier is never written
    /// to by a later read.
    /// </summary>
    private DrawingDocumentModel _model = new();
    /// <summary>
    /// Counts the sheets, views, dimensions, notes and tables that were read, and is reported as
    /// ReadSummary.Measured.
    /// </summary>
    private int _measured;

    /// <summary>A reader that reads what <paramref name="options"/> asks for, within <paramref name="headroom"/>.</summary>
    public DdmReader(DdmReadOptions options, GraphicsObjectHeadroom headroom)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _headroom = headroom ?? throw new ArgumentNullException(nameof(headroom));
    }

    /// <summary>Reads the open drawing <paramref name="doc"/> into its document model.</summary>
    public DrawingDocumentModel ReadOpenDocument(IModelDoc2 doc, ISldWorks app)
    {
        ArgumentNullException.ThrowIfNull(doc);
        var watch = Stopwatch.StartNew();
        // The counter is reset here because one reader can read several documents in turn.
        _measured = 0;
        // An empty or unread path becomes null, and File is then the empty string.
        var path = NullIfEmpty(Attempt("document", "IModelDoc2.GetPathName", () => doc.GetPathName()));
        _model = new DrawingDocumentModel
        {
            Path = path,
            File = path is null ? "" : System.IO.Path.GetFileName(path),
            HostVersion = app is null ? null : NullIfEmpty(Attempt("document", "ISldWorks.RevisionNumber", () => app.RevisionNumber())),
            ReaderVersion = ReaderVersion,
            CapturedAtUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
        };
        // A document that is not a drawing yields a model with only its header and one diagnostic,
        // and has no phase timings.
        if (doc is not IDrawingDoc drawing)
        {
            _model.Diagnostics.Add("the document is not a drawing");
            return Finished(watch, null);
        }

        // A failed redraw is written to the ledger under "document", and the read goes on.
        if (_options.SettleBeforeRead)
            Attempt("document", "IModelDoc2.GraphicsRedraw2", () => { doc.GraphicsRedraw2(); return true; });

        // Each phase's elapsed milliseconds are stored under its DdmReadPhases name, and the phase
        // stopwatch is restarted between phases.
        var phases = new Dictionary<string, long>(StringComparer.Ordinal);
        var phase = Stopwatch.StartNew();
        ReadDocument(doc);
        phases[DdmReadPhases.Document] = phase.ElapsedMilliseconds;
        phase.Restart();
        // This must run before the view walk, because the walk below only fills sheets that this
        // step added to the model.
        ReadSheets(drawing);
        phases[DdmReadPhases.Sheets] = phase.ElapsedMilliseconds;
        phase.Restart();
        _model.ActiveSheet = NullIfEmpty(Attempt("document", "IDrawingDoc.GetCurrentSheet", () => (drawing.GetCurrentSheet() as ISheet)?.GetName()));
        foreach (var present in DrawingViewWalk.Sheets(drawing, _model.Diagnostics))
        {
            var sheetName = ViewComReader.Identify(present.Sheet, _model.Diagnostics).Name;
            // The match is an exact, case-sensitive comparison of names, so a sheet that the walk
            // finds but GetSheetNames did not list is skipped along with all of its views.
            var sheet = _model.Sheets.FirstOrDefault(candidate => candidate.Id == sheetName);
            if (sheet is null) continue;
            // The sheet's own view is read first, so its notes come before any view's notes in the
            // model's Notes list.
            ReadSheetView(present.Sheet, sheet);
            foreach (var view in present.Views)
                ReadView(view, sheet);
        }

        phases[DdmReadPhases.Views] = phase.ElapsedMilliseconds;
        return Finished(watch, phases);
    }

    /// <summary>
    /// The summary is built from the ledger as it stands at the end, so it covers every gap written
    /// during this read.
    /// </summary>
    private DrawingDocumentModel Finished(Stopwatch watch, Dictionary<string, long>? phases)
    {
        _model.ReadMs = watch.ElapsedMilliseconds;
        _model.ReadSummary = new DdmReadSummary
        {
            Measured = _measured,
            Unread = _model.Ledger.Count(entry => entry.Status == DdmReadEntry.StatusName(ComReadStatus.Unread)),
            Unsupported = _model.Ledger.Count(entry => entry.Status == DdmReadEntry.StatusName(ComReadStatus.Unsupported)),
            UnreadByFamily = _model.Ledger.GroupBy(entry => entry.Subject.Split(':')[0])
                .ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal),
            PhasesMs = phases,
        };
        return _model;
    }

    private void ReadDocument(IModelDoc2 doc)
    {
        // Without an extension, the four unit preferences stay unset, but the drafting standard
        // and the custom properties are still read.
        var extension = Attempt("document", "IModelDoc2.Extension", () => doc.Extension);
        if (extension is not null)
        {
            // The unit name is null when the preference is unread or negative.
            _model.Document.LinearUnit = Preference(extension, swUserPreferenceIntegerValue_e.swUnitsLinear) is { } unit
                ? SwEnumNames.Of<swLengthUnit_e>(unit) : null;
            _model.Document.LinearDecimals = Preference(extension, swUserPreferenceIntegerValue_e.swUnitsLinearDecimalPlaces);
            _model.Document.AngularDecimals = Preference(extension, swUserPreferenceIntegerValue_e.swUnitsAngularDecimalPlaces);
            _model.Document.UnitSystem = Preference(extension, swUserPreferenceIntegerValue_e.swUnitSystem) is { } system
                ? SwEnumNames.Of<swUnitSystem_e>(system) : null;
        }

        _model.Document.DraftingStandard = DrawingLayoutReader.ReadDraftingStandard(doc, _model.Diagnostics);
        // When the scope read gives no result, CustomProperties keeps its previous value; each
        // property that could not be read becomes a separate ledger entry under
        // "document:properties".
        if (CustomPropertyScope.Read(doc, CustomPropertyScope.FileLevel) is { } properties)
        {
            _model.Document.CustomProperties = properties.Properties;
            foreach (var failure in properties.Unread)
                Unread("document:properties", "ICustomPropertyManager.Get6", failure);
        }
    }

    /// <summary>
    /// This uses ComRead.Attempt directly rather than Attempt, so even a call that returns nothing
    /// is written to the ledger, under "document:" followed by the preference's enum name.
    /// </summary>
    private int? Preference(IModelDocExtension extension, swUserPreferenceIntegerValue_e preference)
    {
        var read = ComRead.Attempt("IModelDocExtension.GetUserPreferenceInteger",
            () => extension.GetUserPreferenceInteger((int)preference, (int)swUserPreferenceOption_e.swDetailingNoOptionSpecified));
        if (!read.HasValue)
        {
            Unread("document:" + preference, read.Source, read.Diagnostic);
            return null;
        }

        // A negative answer is taken as no value, and no ledger entry is written for it.
        return read.Value >= 0 ? read.Value : null;
    }

    private void ReadSheets(IDrawingDoc drawing)
    {
        // An unread or empty name list gives a model with no sheets, and the view walk then fills
        // nothing.
        var names = Attempt("document:sheets", "IDrawingDoc.GetSheetNames", () => drawing.GetSheetNames() as string[]) ?? [];
        // Index is 1-based, in the order GetSheetNames lists the sheets.
        foreach (var (name, index) in names.Select((name, index) => (name, index + 1)))
        {
            // A null name becomes an empty Id, and the sheet is added even when its handle cannot
            // be read; only sheets whose handle was read count as measured.
            var sheet = new DdmSheet { Id = name ?? "", Index = index };
            var subject = DdmReadSubjects.Sheet(sheet.Id);
            if (Attempt(subject, "IDrawingDoc.get_Sheet", () => drawing.get_Sheet(name)) is { } handle)
            {
                // At least four values are needed: index 0 is the paper size code, indexes 2 and 3
                // are the scale, and index 1 is not read.
                if (Attempt(subject, "ISheet.GetProperties", () => handle.GetProperties() as double[]) is { Length: > 3 } properties)
                {
                    sheet.PaperSize = DrawingStructureReader.PaperSizeName((int)properties[0]);
                    sheet.ScaleNumerator = properties[2];
                    sheet.ScaleDenominator = properties[3];
                    // The fifth value is set for a first-angle sheet.
                    if (properties.Length > 4) sheet.FirstAngle = properties[4] != 0;
                }

                // GetSize fills these two values through refs; when the call fails, both sizes
                // stay unset.
                double width = 0, height = 0;
                if (Attempt(subject, "ISheet.GetSize", () => { handle.GetSize(ref width, ref height); return true; }))
                {
                    // A zero or negative size is stored as null instead of as a rounded zero.
                    sheet.WidthM = width > 0 ? Round(width) : null;
                    sheet.HeightM = height > 0 ? Round(height) : null;
                }

                sheet.TemplateName = NullIfEmpty(Attempt(subject, "ISheet.GetTemplateName", () => handle.GetTemplateName()));
                sheet.FormatVisible = Attempt(subject, "ISheet.SheetFormatVisible", () => (bool?)handle.SheetFormatVisible);
                _measured++;
            }

            _model.Sheets.Add(sheet);
        }
    }

    /// <summary>The sheet's own view: its notes are the sheet's (the linked ones are title-block cells) and so are its tables.</summary>
    private void ReadSheetView(IView sheetView, DdmSheet sheet)
    {
        // With owner null, the note Ids take the form "Sheet1/N1", and these notes are read
        // whatever IncludeDisplayData says.
        foreach (var note in ReadNotes(sheetView, sheet.Id, owner: null))
        {
            if (note.LinkedText is { } linked && linked.Contains(PropertyLink, StringComparison.OrdinalIgnoreCase))
            {
                // A title-block note is also added to Notes below, so it appears both there and in
                // TitleBlock.Cells.
                note.FormatOwned = true;
                sheet.TitleBlockNoteIds.Add(note.Id);
                _model.TitleBlock.Cells.Add(new DdmTitleBlockCell
                {
                    Sheet = sheet.Id, NoteId = note.Id, Text = note.Text, LinkedText = note.LinkedText,
                    PositionM = note.PositionM, ExtentM = note.ExtentM,
                });
            }

            _model.Notes.Add(note);
        }

        // The sheet's tables get Ids such as "Sheet1/T1", which cannot collide with a view's
        // "Sheet1/Front/T1".
        ReadTables(sheetView, sheet.Id, owner: null);
    }

    private void ReadView(IView view, DdmSheet sheet)
    {
        var facts = ViewComReader.Read(view, _model.Diagnostics);
        // The walk can list the sheet's own view among the views, and it was already read by
        // ReadSheetView.
        if (facts.TypeRaw == SheetViewType) return;
        var read = new DdmView
        {
            Id = sheet.Id + "/" + facts.Name,
            Sheet = sheet.Id,
            Name = facts.Name,
            TypeRaw = facts.TypeRaw,
            Type = DrawingStructureReader.ViewTypeOf(facts.TypeRaw, facts.Name, facts.OrientationName, facts.ReferencedConfiguration, facts.IsFlatPattern),
            OrientationName = facts.OrientationName,
            RefModel = facts.ReferencedModelPath,
            RefModelFile = facts.ReferencedModelPath is { } model ? System.IO.Path.GetFileName(model) : null,
            RefModelIsAssembly = facts.ReferencedModelPath is { } modelPath ? ModelFileNames.IsAssembly(System.IO.Path.GetFileName(modelPath)) : null,
            ReferencedConfiguration = facts.ReferencedConfiguration,
            Exploded = facts.Exploded,
            ModelUnloaded = facts.ModelUnloaded,
            PositionM = RoundAll(facts.PositionMetres),
            ScaleDecimal = facts.ScaleDecimal,
            UseSheetScale = facts.UseSheetScale,
            UseParentScale = facts.UseParentScale,
            OutlineM = RoundAll(facts.OutlineMetres),
            DisplayMode = facts.DisplayMode,
            BaseViewName = facts.BaseViewName,
            Alignment = facts.Alignment,
            IsFlatPattern = facts.IsFlatPattern,
        };
        sheet.ViewIds.Add(read.Id);
        _model.Views.Add(read);
        _measured++;

        // A view whose assembly status is unknown (null) is treated like a part view, so it gets
        // polylines whenever IncludePolylines is set.
        if (_options.IncludePolylines && (read.RefModelIsAssembly != true || _options.IncludeAssemblyViewPolylines))
            read.Polylines = ReadPolylines(view, read);

        // Without display data, the view's dimension and note counts keep their defaults, and no
        // dimensions or view notes reach the model.
        if (_options.IncludeDisplayData)
        {
            var dimensions = ReadDimensions(view, read);
            read.DimensionCount = dimensions.Count;
            _model.Dimensions.AddRange(dimensions);
            var notes = ReadNotes(view, sheet.Id, read.Name);
            read.NoteCount = notes.Count;
            _model.Notes.AddRange(notes);
        }

        // Tables are read for every view, whatever the options say.
        ReadTables(view, sheet.Id, read.Name);
    }

    private DdmPolylineSet? ReadPolylines(IView view, DdmView read)
    {
        // The headroom is asked for first, so no polyline call is made before it.
        _headroom.Require("reading the polylines of view " + read.Name);
        // Retries are given only when settling is on; otherwise zero are passed. The probe handed
        // along is a GetPolylines7 call whose output is discarded.
        var drawn = DrawnPolylines(view, _options.SettleBeforeRead ? _options.LazyReadRetries : 0,
            () => ComRead.Attempt("IView.GetPolylines7", () => { view.GetPolylines7(1, out _); return true; }));
        if (drawn.Value is not { } raw)
        {
            // When no polylines come back, there is one ledger entry under the view's polylines
            // subject, and the view's Polylines stays null.
            Unread(DdmReadSubjects.Of(DdmReadSubjects.View(read.Name), "polylines"), drawn.Source, drawn.Diagnostic);
            return null;
        }

        // Positions are placed using the view's rounded position and its decimal scale, and a
        // reason for an empty set goes to the diagnostics, not to the ledger.
        var (set, whyEmpty) = PolylineSet(raw, read.PositionM, read.ScaleDecimal, _options.KeepRawPolylines);
        if (whyEmpty is not null) _model.Diagnostics.Add($"view {read.Name}: {whyEmpty}");
        return set;
    }

    private List<DdmDimension> ReadDimensions(IView view, DdmView read)
    {
        var subject = DdmReadSubjects.Dimensions(read.Name);
        var dimensions = new List<DdmDimension>();
        var listed = Attempt(subject, "IView.GetDisplayDimensions", () => view.GetDisplayDimensions() as object[]);
        // Items that are not IDisplayDimension are dropped before numbering, so the ordinals stay
        // 1, 2, 3 without gaps.
        foreach (var (display, ordinal) in (listed ?? []).OfType<IDisplayDimension>().Select((display, i) => (display, i + 1)))
        {
            // For example, the third dimension of view "Sheet1/Front" gets the Id
            // "Sheet1/Front/D3".
            var id = read.Id + "/D" + ordinal.ToString(CultureInfo.InvariantCulture);
            // When GetDimension2 fails, the entry is still added; only the fields that need the
            // dimension object are left null.
            var dimension = Attempt(DdmReadSubjects.Dimension(read.Name, id), "IDisplayDimension.GetDimension2", () => display.GetDimension2(0));
            var annotation = Attempt(DdmReadSubjects.Dimension(read.Name, id), "IDisplayDimension.GetAnnotation", () => display.GetAnnotation() as IAnnotation);
            var value = dimension is null ? null : Attempt(DdmReadSubjects.Dimension(read.Name, id), "IDimension.Value", () => (double?)dimension.Value);
            // Some fields get a sub-subject through DdmReadSubjects.Of, so their gaps are ledgered
            // separately from those of the dimension itself.
            var system = dimension is null ? null : Attempt(DdmReadSubjects.Of(DdmReadSubjects.Dimension(read.Name, id), DdmReadSubjects.SystemValue), "IDimension.SystemValue", () => (double?)dimension.SystemValue);
            dimensions.Add(new DdmDimension
            {
                Id = id,
                View = read.Name,
                Sheet = read.Sheet,
                Ordinal = ordinal,
                TypeRaw = Attempt(DdmReadSubjects.Of(DdmReadSubjects.Dimension(read.Name, id), DdmReadSubjects.Type), "IDisplayDimension.Type2", () => (int?)display.Type2),
                Name = dimension is null ? null : NullIfEmpty(Attempt(DdmReadSubjects.Dimension(read.Name, id), "IDimension.Name", () => dimension.Name)),
                FullName = dimension is null ? null : NullIfEmpty(Attempt(DdmReadSubjects.Dimension(read.Name, id), "IDimension.FullName", () => dimension.FullName)),
                Value = value,
                SystemValueMm = system is { } metres ? Round(UnitConvert.MetersToMm(metres)) : null,
                DisplayText = NullIfEmpty(Attempt(DdmReadSubjects.Of(DdmReadSubjects.Dimension(read.Name, id), DdmReadSubjects.Text), "IDisplayDimension.GetText", () => display.GetText(1))),
                IsHoleCallout = Attempt(DdmReadSubjects.Dimension(read.Name, id), "IDisplayDimension.IsHoleCallout", () => (bool?)display.IsHoleCallout()),
                IsReference = Attempt(DdmReadSubjects.Dimension(read.Name, id), "IDisplayDimension.IsReferenceDim", () => (bool?)display.IsReferenceDim()),
                Diametric = Attempt(DdmReadSubjects.Dimension(read.Name, id), "IDisplayDimension.Diametric", () => (bool?)display.Diametric),
                ShowParenthesis = Attempt(DdmReadSubjects.Of(DdmReadSubjects.Dimension(read.Name, id), DdmReadSubjects.Parenthesis), "IDisplayDimension.ShowParenthesis", () => (bool?)display.ShowParenthesis),
                Inspection = Attempt(DdmReadSubjects.Of(DdmReadSubjects.Dimension(read.Name, id), DdmReadSubjects.Inspection), "IDisplayDimension.Inspection", () => (bool?)display.Inspection),
                PositionM = annotation is null ? null : RoundAll(Attempt(DdmReadSubjects.Of(DdmReadSubjects.Dimension(read.Name, id), DdmReadSubjects.Position), "IAnnotation.GetPosition", () => annotation.GetPosition() as double[])),
                IsDangling = annotation is null ? null : Attempt(DdmReadSubjects.Of(DdmReadSubjects.Dimension(read.Name, id), DdmReadSubjects.Dangling), "IAnnotation.IsDangling", () => (bool?)annotation.IsDangling()),
                Visible = annotation is null ? null : Attempt(DdmReadSubjects.Of(DdmReadSubjects.Dimension(read.Name, id), DdmReadSubjects.Visible), "IAnnotation.Visible", () => Visibility(annotation.Visible)),
                AttachmentStatus = _options.IncludeAttachments ? "" : "unread",
            });
            // A dimension counts as measured even when some of its fields could not be read.
            _measured++;
        }

        return dimensions;
    }

    private List<DdmNote> ReadNotes(IView view, string sheet, string? owner)
    {
        // Sheet-owned notes are ledgered under the sheet's name, and view notes under the view's
        // name.
        var ownerName = owner ?? sheet;
        var notes = new List<DdmNote>();
        var listed = Attempt(DdmReadSubjects.Notes(ownerName), "IView.GetNotes", () => view.GetNotes() as object[]);
        foreach (var (note, ordinal) in (listed ?? []).OfType<INote>().Select((note, i) => (note, i + 1)))
        {
            // For example, "Sheet1/N2" for a sheet note and "Sheet1/Front/N2" for a note in view
            // "Front".
            var id = (owner is null ? sheet : sheet + "/" + owner) + "/N" + ordinal.ToString(CultureInfo.InvariantCulture);
            var subject = DdmReadSubjects.Note(ownerName, id);
            var annotation = Attempt(subject, "INote.GetAnnotation", () => note.GetAnnotation() as IAnnotation);
            var balloon = Attempt(subject, "INote.IsBomBalloon", () => (bool?)note.IsBomBalloon());
            notes.Add(new DdmNote
            {
                Id = id,
                Sheet = sheet,
                OwnerKind = owner is null ? "sheet" : "view",
                OwnerView = owner,
                Text = Attempt(DdmReadSubjects.Of(subject, DdmReadSubjects.Text), "INote.GetText", () => note.GetText()),
                LinkedText = NullIfEmpty(Attempt(subject, "INote.PropertyLinkedText", () => note.PropertyLinkedText)),
                PositionM = annotation is null ? null : RoundAll(Attempt(DdmReadSubjects.Of(subject, DdmReadSubjects.Position), "IAnnotation.GetPosition", () => annotation.GetPosition() as double[])),
                ExtentM = ExtentBox(Attempt(subject, "INote.GetExtent", () => note.GetExtent() as double[])) is { Length: 4 } box ? box : null,
                AttachM = RoundAll(Attempt(subject, "INote.GetAttachPos", () => note.GetAttachPos() as double[])),
                LeaderCount = annotation is null ? null : Attempt(subject, "IAnnotation.GetLeaderCount", () => (int?)annotation.GetLeaderCount()),
                IsDangling = annotation is null ? null : Attempt(DdmReadSubjects.Of(subject, DdmReadSubjects.Dangling), "IAnnotation.IsDangling", () => (bool?)annotation.IsDangling()),
                Visible = annotation is null ? null : Attempt(DdmReadSubjects.Of(subject, DdmReadSubjects.Visible), "IAnnotation.Visible", () => Visibility(annotation.Visible)),
                IsBalloon = balloon,
                AttachmentStatus = _options.IncludeAttachments ? "" : "unread",
            });
            _measured++;
        }

        return notes;
    }

    private void ReadTables(IView view, string sheet, string? owner)
    {
        var ownerName = owner ?? sheet;
        var listed = Attempt(DdmReadSubjects.Tables(ownerName), "IView.GetTableAnnotations", () => view.GetTableAnnotations() as object[]);
        foreach (var (table, ordinal) in (listed ?? []).OfType<ITableAnnotation>().Select((table, i) => (table, i + 1)))
        {
            var id = (owner is null ? sheet : sheet + "/" + owner) + "/T" + ordinal.ToString(CultureInfo.InvariantCulture);
            var subject = DdmReadSubjects.Table(ownerName, id);
            // A failed row or column count reads as 0, which leaves the table with no column
            // titles and no rows.
            var rows = Attempt(subject, "ITableAnnotation.RowCount", () => (int?)table.RowCount) ?? 0;
            var columns = Attempt(subject, "ITableAnnotation.ColumnCount", () => (int?)table.ColumnCount) ?? 0;
            var read = new DdmTable
            {
                Id = id,
                Sheet = sheet,
                OwnerView = owner,
                Type = Attempt(subject, "ITableAnnotation.Type", () => (int?)table.Type) is { } type ? SwEnumNames.Of<swTableAnnotationType_e>(type) : "",
                Title = NullIfEmpty(Attempt(subject, "ITableAnnotation.Title", () => table.Title)),
                TitleVisible = Attempt(subject, "ITableAnnotation.TitleVisible", () => (bool?)table.TitleVisible),
                Anchored = Attempt(subject, "ITableAnnotation.Anchored", () => (bool?)table.Anchored),
                RowCount = rows,
                ColumnCount = columns,
            };
            for (var column = 0; column < columns; column++)
                read.ColumnTitles.Add(Attempt(subject, "ITableAnnotation.GetColumnTitle", () => table.GetColumnTitle(column)) ?? "");
            // The first row holds the column headers; the rows kept are the ones below it.
            var kept = Math.Min(rows, _options.MaxTableRows + 1);
            for (var row = 1; row < kept; row++)
            {
                var cells = new List<string>();
                for (var column = 0; column < columns; column++)
                    cells.Add(Attempt(subject, "ITableAnnotation.get_Text2", () => table.get_Text2(row, column, false)) ?? "");
                read.Rows.Add(cells);
            }

            read.RowsTruncated = rows > kept;
            _model.Tables.Add(read);
            _measured++;
        }
    }

    /// <summary>
    /// Every state other than hidden reads as "visible".
    /// </summary>
    private static string Visibility(int visible) => visible == (int)swAnnotationVisibilityState_e.swAnnotationHidden ? "hidden" : "visible";

    /// <summary>
    /// The value <paramref name="read"/> gives. Where the host call fails, the gap is written to the
    /// ledger and the default stands; a call that answers nothing answers the default, no gap.
    /// </summary>
    private T? Attempt<T>(string subject, string source, Func<T> read)
    {
        var result = ComRead.Attempt(source, read);
        if (result.HasValue) return result.Value;
        if (result.Diagnostic != ComRead.NothingReturned) Unread(subject, result.Source, result.Diagnostic);
        return default;
    }

    /// <summary>
    /// Every failure adds its own entry, with no merging, so a subject that fails several reads
    /// appears several times.
    /// </summary>
    private void Unread(string subject, string source, string? diagnostic) =>
        _model.Ledger.Add(new DdmReadEntry
        {
            Subject = subject,
            Status = DdmReadEntry.StatusName(ComReadStatus.Unread),
            Source = source,
            Diagnostic = diagnostic,
        });
}
