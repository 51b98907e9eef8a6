using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Families;
using Vellafen.Drawings.Reference;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Runner-side reader of the live drawing's layout — the ground truth a generated drawing is verified against.
/// Reads the active sheet (size, scale, projection, format), its model views with their planned identity, notes,
/// symbols, display dimensions, tables and title-block fields, plus a per-view summary of the other sheets.
///
/// <para>Discipline. (1) Never closes a drawing it didn't open (<c>ReadIfOpen</c> — returns null if absent;
/// <c>ReadOpeningIfClosed</c> — opens silent, reads, leaves open, never saves). (2) A failed COM read becomes a
/// diagnostic; the read degrades per item, not per sheet or document. (3) Geometry is normalized to fractions of the
/// live sheet size.</para>
///
/// <para><b>ID matching is a projection</b>, not a gate: each view is matched against the plan's declared views and
/// the view names recorded at apply time (<c>PlannedViewMatcher</c>). A view that matches nothing returns
/// <c>PlannedId: null</c>.</para>
/// </summary>
public sealed class DrawingLayoutReader
{
    // Upper bound on the columns whose titles are read from one table.
    private const int MaxTableColumns = 64;

    // Balloon and bend-line-note flags are owned wrapper truth — read exactly, never inferred. Each absent getter is a
    // reportable diagnostic, because an absent flag is not evidence that the note is neither.
    private const string BalloonStateUnreadableDiagnostic =
        "note balloon state unreadable — balloons are undercounted, which is not evidence of a sheet without balloons";

    internal const string NoteTextUnreadableDiagnostic =
        "note text unreadable — a note that cannot be read is not evidence of a note without a template placeholder";

    // Decimal places kept on every reported dimension value.
    private const int ValueRoundingDigits = 5;

    private const string DocumentPreferencesUnreadableDiagnostic =
        "document preferences unreadable — unit precision and drafting standard are absent, which is not evidence that the document matches the learned standard";

    /// <summary>The SolidWorks constant-name prefix of a drafting standard.</summary>
    public const string DetailingStandardPrefix = "swDetailingStandard";
    /// <summary>Arrowheads drawn for one dimension. Two per 3-point extension line and one per leader, with margin.</summary>
    private const int MaxArrowheadsPerDimension = 8;

    /// <summary>Visible lines drawn for one dimension — two per 3-point extension line plus the dimension line.</summary>
    private const int MaxLinesPerDimension = 16;

    // The placeholder SolidWorks dimension text uses for the dimension's own value.
    private const string DimensionValuePlaceholder = "<DIM>";

    // A printed value at or inside this sliver relative to the model is the model's own value, not an override.
    private const double OverriddenTextAbsoluteToleranceMm = 0.5;
    private const double OverriddenTextRelativeTolerance = 0.01;

    private const string ToleranceUnreadableDiagnostic =
        "dimension tolerance unreadable — toleranceType and tolerance limits are absent, which is not evidence of an untoleranced drawing";

    private const string AttachmentUnreadableDiagnostic =
        "dimension attachment state unreadable — isDangling is absent, which is not evidence of attached dimensions";

    // Tolerate the half-point sheet-format rounding at a geometric boundary.
    private const double OnSheetLowerBound = -0.001;
    private const double OnSheetUpperBound = 1.001;

    // Annotation types recorded as symbols. swAnnotationType_e: 2 DatumTag, 5 GTol, 7 SFSymbol, 13 CenterMark,
    // 15 CenterLine, 8 WeldSymbol, 3 DatumTarget.
    private static readonly int[] RecordedSymbolTypes = [2, 5, 7, 13, 15, 8, 3];

    // One resolved-member probe per process backs the dimension display-data gate and the note extent gate.
    private static readonly Lazy<(bool DisplayData, bool Placement)> Gates =
        new(static () =>
        {
            try
            {
                WrapperResolver wd = WrapperResolver.LoadEmbedded();
                return (wd.ResolveByName("DimensionDisplayData").Supported, wd.ResolveByName("NoteExtent").Supported);
            }
            catch
            {
                return (false, false);
            }
        });

    private static readonly string[] LengthDimensionTypes =
        ["linear", "diameter", "radial", "ordinate", "chamfer", "arc_length"];

    // ------------------------------------------------------------------
    // Notes — flat sweep through the same walk every sequence uses.
    // ------------------------------------------------------------------

    internal static void ReadNotes(
        IDrawingDoc drawing, double sheetW, double sheetH, DrawingLayoutSnapshot snapshot)
    {
        List<RawNote> raw = EnumerateNotes(drawing, snapshot);
        // GetViews()/GetNotes() still list notes the values-only sheet format hid — without this a
        // sheet-format note edit reports "not found on this drawing".
        HashSet<string?>? formatHidden = EnumerateNotesWithFormatHidden(drawing, snapshot);
        foreach (RawNote n in raw)
        {
            // False when the sheet-format enumeration succeeded and listed it; null when the enumeration failed.
            bool? sheetFormat = formatHidden is not null && !string.IsNullOrEmpty(n.Name) ? !formatHidden.Contains(n.Name) : null;
            double[]? origin = null;
            if (n.Position is { Length: >= 2 })
                origin = SheetGeometry.ToNormalized(n.Position[0], n.Position[1], sheetW, sheetH);
            // [left, top, right, bottom] — both printed corners mapped; same top-down normalized space as Notes[].Position.
            double[]? extent = null;
            if (n.Extent is { Length: >= 6 })
            {
                double[] p1 = SheetGeometry.ToNormalized(n.Extent[0], n.Extent[1], sheetW, sheetH);
                double[] p2 = SheetGeometry.ToNormalized(n.Extent[3], n.Extent[4], sheetW, sheetH);
                // Elements 0,1 and 3,4 are the x,y of the two printed corners. Indices 2 and 5 are
                // z and are not used.
                extent = [p1[0], p1[1], p2[0], p2[1]];
            }
            snapshot.Notes.Add(new NoteLayoutInfo
            {
                NoteId = n.Name,
                Text = DrawingText.TruncateOrNull(n.Text, 120),
                Position = origin,
                IsSheetFormatNote = sheetFormat,
                OwnerView = n.OwnerView,
                Extent = extent,
                IsBalloon = n.IsBalloon,
                IsBendLineNote = n.IsBendLineNote,
                TextStyle = n.TextStyle,
                Color = n.Color
            });
        }
        // Counted over every raw note, including those without a name, so BalloonCount can exceed
        // the number of named balloons in Notes.
        snapshot.BalloonCount = raw.Count(static n => n.IsBalloon);
    }

    // The notes still enumerable while the active sheet's sheet format is not drawn — values-only.
    // Hide→read→Restore, restore in a finally; null = enumeration failed (every note stays flagged unknown = treated
    // read-only).
    private static HashSet<string?>? EnumerateNotesWithFormatHidden(IDrawingDoc drawing, DrawingLayoutSnapshot? snapshot)
    {
        try
        {
            // The Hide handle's Dispose restores format visibility even when the enumeration
            // throws. Returning before Hide means nothing needs restoring.
            if (drawing.GetCurrentSheet() is not ISheet sheet) return null;
            using SheetFormatVisibility format = SheetFormatVisibility.Hide(sheet);
            // The call passes no snapshot, so per-note diagnostics from this second walk are not
            // duplicated into the result.
            return EnumerateNotes(drawing)
                .Where(static n => !string.IsNullOrEmpty(n.Name))
                .Select(static n => n.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            snapshot?.Diagnostics.Add($"sheet-format note detection failed: {ex.GetType().Name} — all notes flagged unknown (treated read-only)");
            return null;
        }
    }

    // ------------------------------------------------------------------
    // Geometric symbols — one view sweep per sequence, mapped into its kind token.
    // ------------------------------------------------------------------

    // swAnnotationType_e → kind token.
    private static string SymbolKindOf(int annotationType) => annotationType switch
    {
        2 => "datum_tag",
        5 => "geometric_tolerance",
        7 => "surface_finish",
        13 => "centre_mark",
        15 => "centre_line",
        8 => "weld_symbol",
        3 => "datum_target",
        _ => "other"
    };

    internal static double[]? NormalizedBox(double[]? metreBox, double sheetW, double sheetH)
    {
        if (metreBox is not { Length: >= 4 }) return null;
        double[] a = SheetGeometry.ToNormalized(metreBox[0], metreBox[1], sheetW, sheetH);
        double[] b = SheetGeometry.ToNormalized(metreBox[2], metreBox[3], sheetW, sheetH);
        return [a[0], a[1], b[0], b[1]];
    }

    internal static void ReadSymbols(IDrawingDoc drawing, double sheetW, double sheetH, DrawingLayoutSnapshot snapshot)
    {
        foreach (IView view in DrawingViewWalk.ViewsOnCurrentSheet(drawing, snapshot.Diagnostics))
        {
            string? viewName = null;
            // Per-view try/catch — one view's COM throw must not kill the sweep.
            try { viewName = NullIfEmpty(view.GetName2()); } catch { }
            IAnnotation? ann;
            try { ann = view.GetFirstAnnotation3() as IAnnotation; }
            catch (Exception ex) { snapshot.Diagnostics.Add($"GetFirstAnnotation3 failed for view '{viewName}': {ex.GetType().Name}"); continue; }
            while (ann is not null)
            {
                int type;
                try { type = ann.GetType(); }
                catch { break; }    // detached/invalid annotation: skip the view rather than emit garbage.
                if (Array.IndexOf(RecordedSymbolTypes, type) >= 0)
                {
                    string? name = null; double[]? pos = null; double[]? box = null; string? boxSource = null;
                    try { name = NullIfEmpty(ann.GetName()); } catch { }
                    try
                    {
                        if (ann.GetPosition() is double[] pos2 && pos2.Length >= 2)
                        {
                            pos = SheetGeometry.ToNormalized(pos2[0], pos2[1], sheetW, sheetH);
                            // Box and anchor come from the same position read. A symbol whose
                            // position throws keeps a null position and box but is still recorded.
                            box = NormalizedBox(AnnotationTextBoxReader.SheetMetreBox(ann, pos2, null, out boxSource), sheetW, sheetH);
                        }
                    }
                    catch { }
                    snapshot.Symbols.Add(new SymbolLayoutInfo
                    {
                        Kind = SymbolKindOf(type),
                        Name = name,
                        Label = SymbolLabelOf(ann, type),
                        View = viewName,
                        PositionMm = pos,
                        Box = box,
                        BoxSource = box is null ? null : boxSource
                    });
                }
                // A throw while advancing ends this view's chain. The outer loop still moves on to
                // the next view.
                try { ann = ann.GetNext3() as IAnnotation; }
                catch { break; }
            }
        }
    }

    // Datum-tag letter / tolerance frame text: the specific annotation is what carries it.
    private static string? SymbolLabelOf(IAnnotation annotation, int type)
    {
        try
        {
            object? specific = annotation.GetSpecificAnnotation();
            return type switch
            {
                2 => (specific as IDatumTag)?.GetLabel(),
                5 => specific is IGtol gtol && gtol.GetTextCount() > 0 ? gtol.GetTextAtIndex(0) : null,
                _ => null
            };
        }
        catch { return null; }
    }

    // ------------------------------------------------------------------
    // Note enumeration — the raw walk shared by Notes[] and BalloonCount; no normalization.
    // ------------------------------------------------------------------

    private sealed record RawNote(
        string? Name, string? Text, double[]? Position, string? OwnerView, double[]? Extent, bool IsBalloon,
        bool? IsBendLineNote, TextStyleState? TextStyle, int? Color);

    private static List<RawNote> EnumerateNotes(IDrawingDoc drawing, DrawingLayoutSnapshot? snapshot = null)
    {
        var raw = new List<RawNote>();
        foreach (IView view in DrawingViewWalk.ViewsOnCurrentSheet(drawing, snapshot?.Diagnostics))
        {
            string? viewName = null;
            try { viewName = NullIfEmpty(view.GetName2()); }
            catch { }   // a null view name is degradation, not failure.
            try
            {
                // A non-array result, including null, means the view has no notes to read. It is
                // skipped without a diagnostic.
                if (view.GetNotes() is not object?[] notes) continue;
                foreach (object? o in notes)
                {
                    if (o is not INote note) continue;
                    // Hidden notes are skipped. During EnumerateNotesWithFormatHidden this is what
                    // drops the format-owned notes from the name set.
                    if (DrawingViewAnnotations.IsHidden(note)) continue;   // sheet-format notes in values-only mode
                    string? nName = null, nText = null;
                    double[]? nPos = null, nExtent = null;
                    TextStyleState? style = null;
                    int? color = null;
                    try
                    {
                        // A null annotation reads as absent values, never as a failed note.
                        IAnnotation? ann = note.GetAnnotation() as IAnnotation;
                        try { nName = NullIfEmpty(ann?.GetName()); } catch { }
                        try { if (ann?.GetPosition() is double[] ap && ap.Length >= 2) nPos = [ap[0], ap[1]]; } catch { }
                        // The lambda returns null when the annotation is null, which ComProbe
                        // records as absent rather than as a failure.
                        color = ComProbe.Read(() => ann?.Color, "annotation colour", snapshot?.Diagnostics);
                        style = AnnotationTextStyle.Of(ann);
                    }
                    catch { }
                    try { nText = note.GetText(); }
                    catch
                    {
                        // Absent text is the wrapper's "could not be read" signal — NOT evidence the note is empty.
                        if (snapshot is not null) AddOnce(snapshot.Diagnostics, NoteTextUnreadableDiagnostic);
                    }
                    // Extents are read only when the probe confirmed the NoteExtent member.
                    // Otherwise every note keeps a null extent and outlines fall back to the note
                    // anchor.
                    if (Gates.Value.Placement)
                    {
                        try { if (note.GetExtent() is double[] ne && ne.Length >= 6) nExtent = ne; }
                        catch { }    // no extent
                    }
                    // Absent balloon getters are diagnostics, never false.
                    bool balloon = false;
                    // The value stays false when the getter throws, so BalloonCount is then a
                    // lower bound. The diagnostic states that.
                    try { balloon = note.HasBalloon() || note.IsBomBalloon(); }
                    catch { if (snapshot is not null) AddOnce(snapshot.Diagnostics, BalloonStateUnreadableDiagnostic); }
                    bool? bendLine = ComProbe.Read(() => new bool?(note.IsBendLineNote), "bend-line note", snapshot?.Diagnostics);
                    // The text is kept untruncated here. Truncation to 120 characters happens only
                    // when Notes[] is filled.
                    raw.Add(new RawNote(nName, nText, nPos, viewName, nExtent, balloon, bendLine, style, color));
                }
            }
            catch (Exception ex)
            {
                snapshot?.Diagnostics.Add($"GetNotes failed for view '{viewName}': {ex.GetType().Name}");
            }
        }
        return raw;
    }

    // ------------------------------------------------------------------
    // Tables — one sweep per sequence; every failed read is a diagnostic, never a guess.
    // ------------------------------------------------------------------

    private static void ReadTables(IDrawingDoc drawing, double sheetW, double sheetH, DrawingLayoutSnapshot snapshot)
    {
        foreach (IView view in DrawingViewWalk.ViewsOnCurrentSheet(drawing, snapshot.Diagnostics))
        {
            string? viewName = null;
            try { viewName = NullIfEmpty(view.GetName2()); }
            catch { }   // null owning-view name is degradation, not failure
            try
            {
                if (view.GetTableAnnotations() is not object?[] tables) continue;
                foreach (object? o in tables)
                    if (o is ITableAnnotation tableAnnotation)
                        snapshot.Tables.Add(ReadOneTable(tableAnnotation, sheetW, sheetH, viewName, snapshot.Diagnostics));
            }
            catch (Exception ex)
            {
                snapshot.Diagnostics.Add($"GetTableAnnotations failed for view '{viewName}': {ex.GetType().Name}");
            }
        }
    }

    // Every readable fact; the count query is the denominator and its absence is itself a diagnostic — an unread
    // count must never masquerade as a table with no columns.
    internal static TableLayoutInfo ReadOneTable(
        ITableAnnotation table, double sheetW, double sheetH, string? owner, List<string> diagnostics)
    {
        string type = "unknown";
        try { type = TableAnnotationKind.Of(table.Type); }
        catch (Exception ex) { diagnostics.Add($"table type unreadable on view '{owner}': {ex.GetType().Name}"); }
        // Counts stay 0 after a failed read. The diagnostic is what tells an unread count from a
        // real zero.
        int rows = 0, columns = 0;
        try { rows = table.RowCount; }
        catch (Exception ex) { diagnostics.Add($"{type} table row count unreadable: {ex.GetType().Name}"); }
        try { columns = table.ColumnCount; }
        catch (Exception ex) { diagnostics.Add($"{type} table column count unreadable: {ex.GetType().Name}"); }
        double[]? position = null, footprint = null;
        try
        {
            IAnnotation? anchor = table.GetAnnotation();
            if (anchor?.GetPosition() is double[] pos && pos.Length >= 2)
            {
                position = SheetGeometry.ToNormalized(pos[0], pos[1], sheetW, sheetH);
                // The footprint is tried only once an anchor is known. A null footprint with a
                // known anchor gets its own diagnostic, distinct from the no-position case.
                footprint = SheetTablePlacement.FootprintNormalized(table, pos, sheetW, sheetH);
                if (footprint is null)
                    diagnostics.Add($"{type} table footprint unreadable — only its anchor point is known");
            }
            else diagnostics.Add($"{type} table has no readable position — it cannot be checked against the sheet");
        }
        catch (Exception ex) { diagnostics.Add($"{type} table position unreadable: {ex.GetType().Name}"); }
        bool? anchored = null;
        try { anchored = table.Anchored; } catch { }   // stays null on throw — never a defaulted verdict
        return new TableLayoutInfo
        {
            Type = type,
            RowCount = rows,
            ColumnCount = columns,
            Position = position,
            Extent = footprint,
            Anchored = anchored,
            ColumnTitles = ReadColumnTitles(table, columns, type, diagnostics)
        };
    }

    // Column i's stored key at index i — GetColumnTitle's own contract, one entry each.
    private static List<string> ReadColumnTitles(
        ITableAnnotation table, int columnCount, string type, List<string> diagnostics)
    {
        var titles = new List<string>();
        // Counts of 0 or less, or above 64, yield no titles at all rather than a truncated list. A
        // failed count read leaves 0 and lands here.
        if (columnCount <= 0 || columnCount > MaxTableColumns) return titles;  // count diagnostic owns the unreadable case
        for (int c = 0; c < columnCount; c++)
        {
            try { titles.Add(LayoutPolicyBuilder.SanitizeColumnTitle(table.GetColumnTitle(c))); }
            catch (Exception ex)
            {
                diagnostics.Add($"{type} table column {c} title unreadable: {ex.GetType().Name} — " +
                    "a column that cannot be read is not evidence of a column the standard does not name");
                // Titles already read are discarded with the rest.
                return []; // one unread column voids the whole list — a partial standard reads as missing members
            }
        }
        // All-empty keys are no labelling, not a labelling the standard does not name.
        return titles.Any(static title => title.Length > 0) ? titles : [];
    }

    // ------------------------------------------------------------------
    // Title block
    // ------------------------------------------------------------------

    private static void ReadTitleBlock(IModelDoc2 doc, IDrawingDoc drawing, DrawingLayoutSnapshot snapshot)
    {
        var fields = new List<KeyValuePair<string, string>>();

        // Document custom properties; per-item COM throws are recorded, never swallowed into a silent short list.
        try
        {
            ICustomPropertyManager? manager = doc.Extension?.get_CustomPropertyManager("");
            // These early returns add no diagnostic and skip the format-owned cells too. The
            // TitleBlock list then stays empty.
            if (manager is null) return;
            if (manager.GetNames() is not string[] names) return;
            foreach (string name in names)
            {
                if (string.IsNullOrWhiteSpace(name)) continue;
                try
                {
                    // Passing false asks for the cached value rather than a re-evaluation. The
                    // resolved text is preferred and the raw expression is the fallback.
                    manager.Get6(name, false, out string val, out string resolved,
                        out bool _, out bool _);
                    string value = !string.IsNullOrEmpty(resolved) ? resolved : val;
                    // Properties with blank values are left out entirely, so they never reach the
                    // visibility check or the format-cell coverage.
                    if (!string.IsNullOrWhiteSpace(value))
                        fields.Add(new(name, value));
                }
                catch (Exception ex)
                {
                    snapshot.Diagnostics.Add($"custom property '{name}': {ex.GetType().Name}");
                }
            }
        }
        catch (Exception ex)
        {
            // This outer catch covers only enumerating the manager. Per-property throws are caught
            // inside the loop and the loop continues.
            snapshot.Diagnostics.Add($"title block read failed: {ex.GetType().Name}: {ex.Message}");
            return;
        }

        // The rendered note texts, from the notes already read or a fresh enumeration; notes known to be outside the
        // sheet format are left out.
        List<string> renderedFormat = snapshot.Notes.Count > 0
            ? snapshot.Notes.Where(static n => n.IsSheetFormatNote != false).Select(static n => n.Text ?? "").ToList()
            : EnumerateNotes(drawing).Select(static n => n.Text ?? "").ToList();
        HashSet<string> bypassed = TitleBlockVerifier.FindInvisibleFields(fields, renderedFormat)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        List<SheetNoteReader.SheetNoteTexts> sheetNotes = SheetNoteReader.CollectSheetNoteTexts(doc);
        HashSet<TitleBlockSlot> modelScoped = SheetNoteReader.DiscoverModelScopedSlots(sheetNotes);

        foreach ((string name, string value) in fields)
        {
            TitleBlockSlot slot = TitleBlockFieldMapper.Map(name);
            snapshot.TitleBlock.Add(new TitleBlockFieldState
            {
                Name = name,
                Value = value,
                VisiblyResolved = !bypassed.Contains(name) || modelScoped.Contains(slot)
            });
        }

        // Format-owned body cells (dateTime, sheetNumber) every sequence must know exist. Blank rendered text still counts.
        AddFormatOwnedCells(sheetNotes, fields, snapshot);
    }

    // Body notes the sheet format renders that no custom property supplies (date / sheet number).
    internal static void AddFormatOwnedCells(
        IReadOnlyList<SheetNoteReader.SheetNoteTexts> sheetNotes,
        IReadOnlyList<KeyValuePair<string, string>> written, DrawingLayoutSnapshot snapshot)
    {
        var covered = written.Select(static f => f.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (TitleBlockFormatCells.Cell cell in TitleBlockFormatCells.Discover(sheetNotes))
        {
            // A cell whose property was already written as a custom property is skipped, so no
            // name appears twice in TitleBlock.
            if (covered.Contains(cell.PropertyName)) continue;
            // A blank cell reports a null value and a null VisiblyResolved (unknown), never false.
            snapshot.TitleBlock.Add(new TitleBlockFieldState { Name = cell.PropertyName, Value = cell.IsBlank ? null : cell.Value, VisiblyResolved = cell.IsBlank ? null : true });
        }
    }

    // ------------------------------------------------------------------
    // Entry points
    // ------------------------------------------------------------------

    public DrawingLayoutSnapshot ReadOpeningIfClosed(
        ISldWorks swApp, string drawingPath, DrawingPlan? plan = null, IReadOnlyList<string>? createdViews = null)
        => ReadIfOpen(swApp, drawingPath, plan, createdViews) ?? OpenAndRead(swApp, drawingPath, plan, createdViews);

    // Null when the drawing is not open — never opens it.
    public DrawingLayoutSnapshot? ReadIfOpen(
        ISldWorks swApp, string drawingPath, DrawingPlan? plan = null, IReadOnlyList<string>? createdViews = null)
    {
        if (swApp is null) throw new ArgumentNullException(nameof(swApp));
        if (string.IsNullOrWhiteSpace(drawingPath))
            throw new ArgumentException("a drawing path is required to inspect a drawing", nameof(drawingPath));
        IModelDoc2? doc = OpenDocument.At(swApp, drawingPath);
        // Null means the drawing is not open. The caller opens it only in that case.
        if (doc is null) return null;
        return ReadOpenDocument(doc, plan, createdViews);
    }

    // Opens silent, reads, leaves open, never saves.
    private DrawingLayoutSnapshot OpenAndRead(
        ISldWorks swApp, string drawingPath, DrawingPlan? plan, IReadOnlyList<string>? createdViews)
    {
        // OpenDoc6 fills these by ref. They are summarized even when it returns null so the
        // failure carries the load report.
        int errors = 0, warnings = 0;
        IModelDoc2? doc;
        try
        {
            doc = swApp.OpenDoc6(drawingPath, (int)swDocumentTypes_e.swDocDRAWING,
                (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref errors, ref warnings);
        }
        catch (Exception ex)
        {
            // A snapshot is returned instead of an exception, so one failed open never throws out
            // of the reader.
            return Fail(drawingPath, $"OpenDoc6 threw: {ex.GetType().Name}: {ex.Message}");
        }
        string report = DocumentLoadReport.Of(errors, warnings);
        if (doc is null) return Fail(drawingPath, $"OpenDoc6 returned null ({report}).");
        DrawingLayoutSnapshot snapshot = ReadOpenDocument(doc, plan, createdViews);
        // Added last, after every section's diagnostics.
        snapshot.Diagnostics.Add($"drawing was not open — opened silent and left open ({report})");
        return snapshot;
    }

    public DrawingLayoutSnapshot ReadOpenDocument(
        IModelDoc2 doc, DrawingPlan? plan = null, IReadOnlyList<string>? createdViews = null)
    {
        if (doc is null) throw new ArgumentNullException(nameof(doc));
        string? path = null;
        try { path = doc.GetPathName(); } catch { }
        // A non-drawing document yields a path-only failure snapshot rather than an exception.
        if (doc is not IDrawingDoc drawing)
            return Fail(path, "document is not a drawing (IDrawingDoc cast failed)");

        var sheetDiagnostics = new List<string>();
        (SheetLayoutInfo sheet, double sheetW, double sheetH) = ReadSheet(drawing, plan, sheetDiagnostics);
        var snapshot = new DrawingLayoutSnapshot
        {
            DrawingPath = string.IsNullOrWhiteSpace(path) ? null : path,
            CapturedAtUtc = DateTime.UtcNow,
            Sheet = sheet
        };
        snapshot.Diagnostics.AddRange(sheetDiagnostics);
        if (!Gates.Value.DisplayData)
            snapshot.Diagnostics.Add("dimension display-data wrapper not probe-confirmed — text boxes are estimates, no arrowhead/line geometry");
        snapshot.Units = ReadDocumentUnits(doc, snapshot.Diagnostics);
        snapshot.DraftingStandard = ReadDraftingStandard(doc, snapshot.Diagnostics);
        // Views must be read before ProjectedViewOrientation and ComputeAnnotatedOutlines, which
        // both work from snapshot.Views.
        ReadViews(drawing, plan, createdViews, sheetW, sheetH, snapshot);
        ProjectedViewOrientation.Infer(snapshot);
        // Notes come before the title block, which reuses the texts and sheet-format flags already
        // in snapshot.Notes.
        ReadNotes(drawing, sheetW, sheetH, snapshot);
        ReadSymbols(drawing, sheetW, sheetH, snapshot);
        ReadDimensions(doc, drawing, sheetW, sheetH, snapshot);
        ReadTables(drawing, sheetW, sheetH, snapshot);
        ReadTitleBlock(doc, drawing, snapshot);
        // Runs last because it unions the dimensions, notes and symbols gathered above into each
        // view's outline.
        ComputeAnnotatedOutlines(snapshot);
        // The findings are read off everything gathered above, outlines included.
        snapshot.Issues.AddRange(LayoutIssueDetector.Detect(snapshot, plan));
        return snapshot;
    }

    // ------------------------------------------------------------------
    // Document preferences
    // ------------------------------------------------------------------

    internal static DocumentUnitState? ReadDocumentUnits(IModelDoc2 doc, List<string> diagnostics)
    {
        IModelDocExtension? extension;
        try { extension = doc.Extension; }
        catch (Exception ex)
        {
            diagnostics.Add($"{DocumentPreferencesUnreadableDiagnostic} ({ex.GetType().Name})");
            return null;
        }
        if (extension is null)
        {
            diagnostics.Add(DocumentPreferencesUnreadableDiagnostic);
            return null;
        }
        int? decimalDisplay = Preference(extension, swUserPreferenceIntegerValue_e.swUnitsLinearDecimalDisplay, diagnostics);
        int? unitSystem = Preference(extension, swUserPreferenceIntegerValue_e.swUnitSystem, diagnostics);
        // Trailing-zero display is read through DimensionDecimals, not Preference, so a failure
        // there adds no diagnostic from this method.
        swDetailingDimTrailingZero_e? trailingZeros = DimensionDecimals.TrailingZerosOf(doc);
        var units = new DocumentUnitState
        {
            LinearDecimals = Preference(extension, swUserPreferenceIntegerValue_e.swUnitsLinearDecimalPlaces, diagnostics),
            LinearDimensionDecimals = DimensionDecimals.OfTheDocument(doc, swUserPreferenceOption_e.swDetailingLinearDimension),
            TrailingZeros = trailingZeros?.ToString(),
            AngularDecimals = Preference(extension, swUserPreferenceIntegerValue_e.swUnitsAngularDecimalPlaces, diagnostics),
            UnitSystem = unitSystem is { } system ? SwEnumNames.Of<swUnitSystem_e>(system) : null,
            // Null when the decimal-display preference is unreadable or negative. Any readable value
            // other than the fraction constant reports false.
            UsesFractions = decimalDisplay is { } display ? display == (int)swFractionDisplay_e.swFRACTION : null,
            FractionDenominator = Preference(extension, swUserPreferenceIntegerValue_e.swUnitsLinearFractionDenominator, diagnostics),
            DualDimensions = DualDimensionDisplay.Read(doc),
        };
        return units;
    }

    internal static string? ReadDraftingStandard(IModelDoc2 doc, List<string> diagnostics)
    {
        IModelDocExtension? extension;
        try { extension = doc.Extension; }
        catch { return null; }
        if (extension is null) return null;
        return Preference(extension, swUserPreferenceIntegerValue_e.swDetailingDimensionStandard, diagnostics) is { } standard
            ? SwEnumNames.Token<swDetailingStandard_e>(standard, DetailingStandardPrefix)
            : null;
    }

    // A negative value is no value; a throw is one diagnostic per preference.
    private static int? Preference(IModelDocExtension extension, swUserPreferenceIntegerValue_e preference, List<string> diagnostics)
    {
        try
        {
            int value = extension.GetUserPreferenceInteger((int)preference, (int)swUserPreferenceOption_e.swDetailingNoOptionSpecified);
            // Zero is a real value and is kept. Only negative results are treated as absent.
            return value >= 0 ? value : null;
        }
        catch (Exception ex)
        {
            // AddOnce dedupes by exact text, and the text embeds the preference name, so each
            // preference can report once.
            AddOnce(diagnostics, $"document preference {preference} unreadable: {ex.GetType().Name} — " +
                "an absent value is not evidence that the document matches the learned standard");
            return null;
        }
    }

    // ------------------------------------------------------------------
    // Sheet
    // ------------------------------------------------------------------

    // The active sheet and the size every coordinate is normalized against; falls back to the plan's paper size.
    private static (SheetLayoutInfo Sheet, double Width, double Height) ReadSheet(
        IDrawingDoc drawing, DrawingPlan? plan, List<string> diagnostics)
    {
        double width = 0, height = 0;
        string? name = null, template = null, scaleText = null, projection = null;
        double? scale = null;
        List<double[]>? formatRules = null;
        try
        {
            if (drawing.GetCurrentSheet() is ISheet sheet)
            {
                try { name = sheet.GetName(); } catch { }
                try { template = sheet.GetTemplateName(); } catch { }
                try
                {
                    // At least five entries are required because index 4 holds the projection
                    // flag. The scale ratio also comes from this array.
                    if (sheet.GetProperties() is double[] properties && properties.Length > 4)
                    {
                        if (SheetGeometry.RatioOf(properties) is { } ratio)
                        {
                            scale = ratio;
                            scaleText = SheetGeometry.RatioText(properties);
                        }
                        // A nonzero flag at index 4 is passed through as true.
                        projection = DrawingProjections.Of(properties[4] != 0);
                    }
                }
                catch (Exception ex) { diagnostics.Add($"sheet GetProperties: {ex.GetType().Name}"); }
                try { sheet.GetSize(ref width, ref height); }
                catch (Exception ex) { diagnostics.Add($"sheet GetSize: {ex.GetType().Name}"); }
                ComRead<List<double[]>> rules = FormatSketchLines.Read(sheet);
                formatRules = rules.Value;
                if (rules.Status == ComReadStatus.Unread)
                    diagnostics.Add($"sheet format rules: {rules.Describe()}");
            }
            else diagnostics.Add("GetCurrentSheet returned null");
        }
        catch (Exception ex)
        {
            diagnostics.Add($"sheet read failed: {ex.GetType().Name}: {ex.Message}");
        }
        // A zero or negative size from any failure falls back to the first planned sheet's paper
        // size, so every normalization below divides by a positive size.
        if (width <= 0 || height <= 0)
        {
            FamilyPaperSize paper = SheetGeometry.Resolve(plan?.Sheets.FirstOrDefault()?.Size);
            diagnostics.Add("live sheet size unavailable — normalizing against plan/sheet-size defaults");
            width = paper.WidthMetres;
            height = paper.HeightMetres;
        }
        var info = new SheetLayoutInfo
        {
            Name = name,
            WidthMetres = width,
            HeightMetres = height,
            ScaleDecimal = scale,
            ScaleDisplay = scaleText,
            FormatTemplateName = string.IsNullOrWhiteSpace(template) ? null : template,
            TemplateTier = plan?.Meta.TemplateSource,
            FormatCopiedFromReference = plan is not null && Contracts.TemplateTier.CarriesTheCopiedReferenceFormat(plan, template),
            Projection = projection,
            FormatRulesM = formatRules is { Count: > 0 } ? formatRules : null,
            SheetNames = SheetNamesOrUnread(drawing, diagnostics),
            OtherSheets = ReadOtherSheets(drawing, name, diagnostics)
        };
        return (info, width, height);
    }

    private static List<string> SheetNamesOrUnread(IDrawingDoc drawing, List<string> diagnostics)
    {
        IReadOnlyList<string>? names = DrawingSheetEditOps.SheetNames(drawing);
        // Null from the helper means the call failed. Only that case adds a diagnostic, so a real
        // empty list is returned quietly.
        if (names is not null) return names.ToList();
        diagnostics.Add("GetSheetNames failed — the sheet list is unread, not empty; sheet tools cannot address other sheets");
        return [];
    }

    // ------------------------------------------------------------------
    // Lifecycle helpers
    // ------------------------------------------------------------------

    private static DrawingLayoutSnapshot Fail(string? path, string reason) => new()
    {
        DrawingPath = string.IsNullOrWhiteSpace(path) ? null : path,
        CapturedAtUtc = DateTime.UtcNow,
        Diagnostics = { reason }
    };

    private static string? NullIfEmpty(string? s)
        => string.IsNullOrWhiteSpace(s) ? null : s;

    // ------------------------------------------------------------------
    // Dimensions — display dimensions, not raw Dimension objects: one per drawn readout.
    // ------------------------------------------------------------------

    private static void ReadDimensions(
        IModelDoc2? document, IDrawingDoc drawing, double sheetW, double sheetH, DrawingLayoutSnapshot snapshot)
    {
        // Linear unit captured ONCE per document; the printed-text parse in ReadDimension needs the same token.
        LinearUnitKind linearUnit = DocumentUnitsWriter.ReadLinearUnit(document);
        // Stored as the enum name so readers of the snapshot know the unit the printed-text parses
        // assumed.
        snapshot.DocumentUnit = linearUnit.ToString();
        foreach (IView view in DrawingViewWalk.ViewsOnCurrentSheet(drawing, snapshot.Diagnostics))
        {
            string? viewName = null;
            try { viewName = NullIfEmpty(view.GetName2()); }
            catch { /* view name is also on every dimension */ }
            try
            {
                if (view.GetDisplayDimensions() is not object?[] dims) continue;
                foreach (object? o in dims)
                {
                    if (o is IDisplayDimension dd)
                        snapshot.Dimensions.Add(ReadDimension(document, dd, viewName, sheetW, sheetH, linearUnit, snapshot.Diagnostics));
                }
            }
            catch (Exception ex)
            {
                snapshot.Diagnostics.Add($"GetDisplayDimensions failed for view '{viewName}': {ex.GetType().Name}");
            }
        }
        // Handles are assigned only after every view's dimensions are collected, because they are
        // computed over the whole list.
        AssignDimensionHandles(snapshot);
    }

    private static void AssignDimensionHandles(DrawingLayoutSnapshot snapshot)
    {
        IReadOnlyList<string> handles = DimensionTargetResolver.Handles(
            snapshot.Dimensions.Select(dimension => new DimensionTargetResolver.Candidate(
                dimension.DimensionId, dimension.FullName, dimension.OwnerView)).ToList());
        // Assumes the resolver returns handles in candidate order. A shorter list leaves the
        // remaining IDs as their annotation names.
        for (int i = 0; i < handles.Count; i++)
            snapshot.Dimensions[i].DimensionId = handles[i];
    }

    internal static DimensionLayoutInfo ReadDimension(
        IModelDoc2? document, IDisplayDimension displayDim, string? owner, double sheetW, double sheetH,
        LinearUnitKind linearUnit, List<string> diagnostics)
    {
        // Annotation identity + anchor position.
        string? name = null;
        string? fullName = null, type = null;
        double? value = null, valueMm = null;
        double[]? position = null;
        IAnnotation? ann = null;
        try
        {
            ann = displayDim.GetAnnotation() as IAnnotation;
            name = ComProbe.Read(() => NullIfEmpty(ann?.GetName()), "annotation name", diagnostics);
            try { if (ann?.GetPosition() is double[] p && p.Length >= 2) position = SheetGeometry.ToNormalized(p[0], p[1], sheetW, sheetH); }
            catch { /* no annotation */ }
        }
        catch { /* annotation acquisition is degradation, not failure */ }
        type = ComProbe.Read(() => DrawingReadVocabulary.DimensionType(displayDim.Type2), "dimension Type2", diagnostics);
        IDimension? linkedDimension = null;
        // Tries the indexed getter first and the older IGetDimension only when that yields
        // nothing.
        try { linkedDimension = displayDim.GetDimension2(0); }
        catch { }
        if (linkedDimension is null)
        {
            try { linkedDimension = displayDim.IGetDimension(); }
            catch { }
        }
        double? modelValueMm = null;
        if (linkedDimension is not null)
        {
            fullName = ComProbe.Read(() => NullIfEmpty(linkedDimension.FullName), "dimension FullName", diagnostics);
            value = ComProbe.Read(() => new double?(Math.Round(linkedDimension.Value, ValueRoundingDigits)), "dimension Value", diagnostics);
            if (IsLengthDimension(type))
            {
                // Only length-type dimensions get an mm value. Angular and other types keep
                // ValueMm null.
                try { valueMm = Math.Round(UnitConvert.MetersToMm(linkedDimension.GetSystemValue2("")), ValueRoundingDigits); }
                catch { /* plane dims etc. → no mm value */ }
            }
            // Captured before any recovery from printed text, so the override check compares
            // against the model and never against a value parsed from the same text.
            modelValueMm = valueMm;   // the model's own mm value, before any recovery from printed text.
        }
        // Printed text is what a person reads; the numeric values above stay on the wire.
        string? rawText = null;
        try { rawText = NullIfEmpty(displayDim.GetText((int)swDimensionTextParts_e.swDimensionTextAll)?.Trim()); }
        catch { /* EvaluatedText carries the fallback */ }
        // Order of preference: the full text, then the joined format tokens, then the annotation's
        // own display text.
        rawText ??= EvaluatedText(displayDim);
        rawText ??= AnnotationTextBoxReader.DisplayText(ann);
        // No model value: recover it from the printed text. Unparseable / wrong-unit text stays null.
        if (value is null && IsLengthDimension(type) &&
            DimensionRenderedValue.TryParse(rawText, linearUnit, out double printedStored, out double printedMm))
        {
            value = Math.Round(printedStored, ValueRoundingDigits);
            valueMm = Math.Round(printedMm, ValueRoundingDigits);
        }

        string? toleranceType = null;
        double? toleranceLowerMm = null, toleranceUpperMm = null;
        if (linkedDimension is not null)
            ReadTolerance(linkedDimension, type, diagnostics,
                out toleranceType, out toleranceLowerMm, out toleranceUpperMm);
        var isReference = ComProbe.Read(() => new bool?(displayDim.IsReferenceDim()), "IsReferenceDim", diagnostics);
        var showsParenthesis = ComProbe.Read(() => new bool?(displayDim.ShowParenthesis), "ShowParenthesis", diagnostics);
        var isDriven = DrivenFlag(linkedDimension);
        var isHoleCallout = ComProbe.Read(() => new bool?(displayDim.IsHoleCallout()), "IsHoleCallout", diagnostics);
        ArrowState arrow = ReadArrowState(displayDim, diagnostics);
        int? precision = DimensionDecimals.Printed(document, displayDim);
        // Own probe isolation: a throw is its own diagnostic and the flag stays null.
        bool? isDangling = null;
        if (ann is not null)
        {
            // IsDangling is read only when an annotation was acquired. Without one the flag stays
            // null with no diagnostic.
            try { isDangling = ann.IsDangling(); }
            catch { AddOnce(diagnostics, AttachmentUnreadableDiagnostic); }
        }

        // Display-data geometry when the wrapper supports it; otherwise an estimated text box around the anchor.
        double[]? textBox = null;
        string? textBoxSource = null;
        double? textHeightMm = null;
        List<double[]>? arrowheads = null, lines = null;
        if (Gates.Value.DisplayData)
        {
            if (ann is not null)
                ReadDimensionDisplayData(ann, sheetW, sheetH, ref textBox, ref textBoxSource,
                    ref textHeightMm, ref arrowheads, ref lines);
        }
        // The estimate is a fallback for a missing or failed display-data box. It needs a known
        // anchor and gives nothing without one.
        if (textBox is null && position is not null)
        {
            textBox = EstimateTextBox(ann, position, rawText, sheetW, sheetH);
            textBoxSource = textBox is null ? null : "estimated";
        }
        return new DimensionLayoutInfo
        {
            DimensionId = name,
            FullName = fullName,
            Type = type,
            Value = value,
            ValueMm = valueMm,
            ToleranceType = toleranceType,
            ToleranceLowerMm = toleranceLowerMm,
            ToleranceUpperMm = toleranceUpperMm,
            IsReference = isReference,
            ShowsParenthesis = showsParenthesis,
            IsDriven = isDriven,
            IsDangling = isDangling,
            TextOverridesValue = TextContradictsModelValue(rawText, modelValueMm, linearUnit),
            TextAngleDegrees = AnnotationTextBoxReader.TextAngleDegrees(ann),
            Position = position,
            OwnerView = owner,
            Text = DrawingText.TruncateOrNull(rawText, 60),
            OwningFeature = ParseOwningFeature(fullName),
            TextBox = textBox,
            TextBoxSource = textBoxSource,
            TextHeightMm = textHeightMm,
            Arrowheads = arrowheads,
            Lines = lines,
            TextStyle = AnnotationTextStyle.Of(ann),
            ArrowStyle = arrow.Style,
            SecondArrowStyle = arrow.SecondStyle,
            ArrowSide = arrow.Side,
            HasSecondArrow = arrow.HasSecond,
            Precision = precision,
            IsHoleCallout = isHoleCallout
        };
    }

    private readonly record struct ArrowState(string? Style, string? SecondStyle, string? Side, bool? HasSecond);

    // One owned diagnostic label per read; each soft-fails alone and the rest stand.
    private static ArrowState ReadArrowState(IDisplayDimension displayDim, ICollection<string> diagnostics)
    {
        var style = ComProbe.Read<(string?, string?)>(() =>
        {
            int first = 0, second = 0;
            return displayDim.GetArrowHeadStyle2(ref first, ref second)
                ? (SwEnumNames.Of<swArrowStyle_e>(first), SwEnumNames.Of<swArrowStyle_e>(second))
                : default;
        }, default, "GetArrowHeadStyle2", diagnostics);
        string? side = ComProbe.Read(() => SwEnumNames.Of<swDimensionArrowsSide_e>(displayDim.ArrowSide), "ArrowSide", diagnostics);
        bool? hasSecond = ComProbe.Read(() => new bool?(displayDim.GetSecondArrow()), "GetSecondArrow", diagnostics);
        return new ArrowState(style.Item1, style.Item2, side, hasSecond);
    }

    // Fallback printed text: the text-format tokens joined, when GetText returns nothing.
    private static string? EvaluatedText(IDisplayDimension displayDim)
    {
        try
        {
            displayDim.GetTextFormatItems((int)swDimensionTextParts_e.swDimensionTextAll, out _, out object? items);
            if (items is not object?[] tokens || tokens.Length == 0) return null;
            return NullIfEmpty(string.Join(" ", tokens
                .Select(static token => token?.ToString()?.Trim()).Where(static token => !string.IsNullOrWhiteSpace(token))));
        }
        catch { return null; }
    }

    private static bool IsLengthDimension(string? type) =>
        type is not null && Array.IndexOf(LengthDimensionTypes, type) >= 0;

    private static bool? DrivenFlag(IDimension? dimension)
    {
        // A null dimension, an unreadable state or an unrecognized state all give null, never a
        // default of driving.
        if (dimension is null) return null;
        int state;
        try { state = dimension.DrivenState; }
        catch { return null; }
        return state switch
        {
            (int)swDimensionDrivenState_e.swDimensionDriven => true,
            (int)swDimensionDrivenState_e.swDimensionDriving => false,
            _ => null   // unknown state — omit rather than guess.
        };
    }

    // ---- Tolerance — read off the linked model dimension. Limits are converted to mm for length dimensions only;
    // failures surface once, as one diagnostic for the drawing.
    private static void ReadTolerance(
        IDimension dimension, string? type, List<string> diagnostics,
        out string? toleranceType, out double? lowerMm, out double? upperMm)
    {
        toleranceType = null;
        lowerMm = null;
        upperMm = null;
        int rawType;
        try { rawType = dimension.GetToleranceType(); }
        catch { AddOnce(diagnostics, ToleranceUnreadableDiagnostic); return; }
        toleranceType = ToleranceTypeName(rawType);
        // Type 0 ("none") has no limits to read. Non-length tolerances report only their type and
        // no limits.
        if (rawType == 0 || !IsLengthDimension(type)) return;
        try
        {
            // Fewer than two limits, a non-array result or a throw all fall through to the same
            // single diagnostic.
            if (dimension.GetToleranceValues() is double[] limits && limits.Length >= 2)
            {
                // Limits are reported as returned, converted from metres to mm and rounded to 5
                // places.
                lowerMm = Math.Round(UnitConvert.MetersToMm(limits[0]), ValueRoundingDigits);
                upperMm = Math.Round(UnitConvert.MetersToMm(limits[1]), ValueRoundingDigits);
                return;
            }
        }
        catch { /* falls through to the one diagnostic */ }
        AddOnce(diagnostics, ToleranceUnreadableDiagnostic);
    }

    private static string ToleranceTypeName(int raw) => raw switch
    {
        0 => "none",
        1 => "basic",
        2 => "bilateral",
        3 => "limit",
        4 => "symmetric",
        5 => "minimum",
        6 => "maximum",
        7 => "fit",
        8 => "fit_with_tolerance",
        9 => "fit_tolerance_only",
        10 => "block",
        11 => "general",
        _ => $"tol({raw})"   // a constant outside this module's own vocabulary
    };

    // Text that no longer encodes the model value: `<DIM>` present is the model's own text exactly (false).
    // Otherwise compare printed mm to the model: small drift is the model's own value at other decimal settings;
    // anything else contradicts it (true). Inconclusive (text or model value unread) → null.
    private static bool? TextContradictsModelValue(string? text, double? modelValueMm, LinearUnitKind linearUnit)
    {
        // A zero, negative or null model value makes the check inconclusive, so a zero-length
        // dimension always reports null.
        if (modelValueMm is not > 0) return null;
        string? trimmed = text?.Trim();
        if (string.IsNullOrWhiteSpace(trimmed)) return null;   // no text carries nothing to compare
        // A "<DIM>" placeholder anywhere in the text, in any case, means the model value is
        // printed as is.
        if (trimmed.Contains(DimensionValuePlaceholder, StringComparison.OrdinalIgnoreCase)) return false;
        if (!DimensionRenderedValue.TryParse(trimmed, linearUnit, out _, out double readMm)) return true;   // authored text hides the number → contradicts.
        // The tolerance is the larger of 0.5 mm and 1% of the model value. At 20 mm it is 0.5 mm;
        // at 120 mm it is 1.2 mm, so a printed 121 passes and 121.5 contradicts.
        double tol = Math.Max(OverriddenTextAbsoluteToleranceMm, Math.Abs(modelValueMm.Value) * OverriddenTextRelativeTolerance);
        return Math.Abs(readMm - modelValueMm.Value) > tol;
    }

    // One diagnostic per missing concept per drawing — never one per dimension.
    private static void AddOnce(List<string> diagnostics, string message)
    {
        // A linear search by exact text. It is cheap because deduplicated messages stay few.
        if (!diagnostics.Contains(message)) diagnostics.Add(message);
    }

    // Per-display-dimension arrowheads, lines and printed text box from IDisplayData, every coordinate normalized
    // through SheetGeometry.
    private static void ReadDimensionDisplayData(
        IAnnotation ann, double sheetW, double sheetH,
        ref double[]? textBox, ref string? textBoxSource, ref double? textHeightMm,
        ref List<double[]>? arrowheads, ref List<double[]>? lines)
    {
        IDisplayData? dd = null;
        try { dd = ann.GetDisplayData() as IDisplayData; }
        catch { /* no display data — estimation path keeps the read whole */ }
        if (dd is null) return;
        try
        {
            int arrowCount = dd.GetArrowHeadCount();
            // Capped at 8 arrowheads and 16 lines whatever count the display data reports. Entries
            // shorter than two values are skipped, not counted.
            for (int i = 0; i < arrowCount && i < MaxArrowheadsPerDimension; i++)
            {
                if (dd.GetArrowHeadAtIndex2(i) is double[] ah && ah.Length >= 2)
                    (arrowheads ??= []).Add(SheetGeometry.ToNormalized(ah[0], ah[1], sheetW, sheetH));
            }
        }
        catch { }
        try
        {
            int lineCount = dd.GetLineCount();
            for (int i = 0; i < lineCount && i < MaxLinesPerDimension; i++)
            {
                if (DisplayLine.Of(dd.GetLineAtIndex3(i) as double[]) is not { } line) continue;
                double[] start = SheetGeometry.ToNormalized(line.StartX, line.StartY, sheetW, sheetH);
                double[] end = SheetGeometry.ToNormalized(line.EndX, line.EndY, sheetW, sheetH);
                (lines ??= []).Add([start[0], start[1], end[0], end[1]]);
            }
        }
        catch { }
        // A printed extent replaces any box passed in and sets the character height. Without one
        // the caller estimates the box.
        if (AnnotationTextBoxReader.PrintedExtentOf(ann) is { } printed)
        {
            double[] p1 = SheetGeometry.ToNormalized(printed.BoxM[0], printed.BoxM[1], sheetW, sheetH);
            double[] p2 = SheetGeometry.ToNormalized(printed.BoxM[2], printed.BoxM[3], sheetW, sheetH);
            textBox = [p1[0], p1[1], p2[0], p2[1]];
            textBoxSource = "printed_cells";
            textHeightMm = UnitConvert.MetersToMm(printed.CharHeightM);
        }
    }

    // ---- Text box estimation — a box of the text's estimated extent centred on the anchor. Height: the annotation's
    // own text format, else the default character height.
    private static double[]? EstimateTextBox(IAnnotation? ann, double[] normalizedPosition, string? text, double sheetW, double sheetH)
    {
        // Guards the divisions below. ReadSheet already falls back to a positive size, so this
        // matters only for direct callers.
        if (sheetW <= 0 || sheetH <= 0) return null;
        double charM = DimensionTextMetrics.DefaultCharHeightMetres;
        try
        {
            // Type 0 = the dimension text (GetTextFormat(0)).
            if (ann?.GetTextFormat(0) is ITextFormat tf && tf.CharHeight > 0) charM = tf.CharHeight;
        }
        catch { } // the read can fail → the default height
        (double wM, double hM) = DimensionTextMetrics.Extent(charM, text);
        // The extent is halved on each axis around the anchor. Example: a 0.02 m wide text on a
        // 0.42 m sheet gives a half-width of about 0.0238.
        double halfW = wM / 2 / sheetW, halfH = hM / 2 / sheetH;
        return [normalizedPosition[0] - halfW, normalizedPosition[1] - halfH, normalizedPosition[0] + halfW, normalizedPosition[1] + halfH];
    }

    // ------------------------------------------------------------------
    // Extensions — read-only; never synthesize a function name.
    // ------------------------------------------------------------------

    // The token after the first "@" — SW names dimensions `D2@Sketch17@Part…`, so the middle is the feature/
    // sketch. Null when the name isn't that shape.
    internal static string? ParseOwningFeature(string? fullName)
    {
        if (string.IsNullOrWhiteSpace(fullName)) return null;
        // Splits on every "@". "D2@Sketch17@Part1" yields "Sketch17". "D2@" yields an empty middle
        // and returns null.
        var parts = fullName.Split('@');
        if (parts.Length < 2) return null;
        string middle = parts[1];
        return string.IsNullOrWhiteSpace(middle) ? null : middle.Trim();
    }

    // Union base outline with each attached dimension's text box, lines and arrowheads, notes and symbols.
    internal static void ComputeAnnotatedOutlines(DrawingLayoutSnapshot snapshot)
    {
        foreach (ViewLayoutInfo view in snapshot.Views)
        {
            double[]? outline = view.Outline;
            // The outline is copied, not aliased, so the unions below never modify view.Outline in
            // place. A view without an outline starts from null and is built only from its
            // annotations.
            double[]? box = outline is { Length: >= 4 } ? [outline[0], outline[1], outline[2], outline[3]] : null;
            foreach (DimensionLayoutInfo d in snapshot.Dimensions)
            {
                // View names match case-insensitively. Dimensions with a null OwnerView never
                // match a named view, so they widen no outline.
                if (!string.Equals(d.OwnerView, view.Name, StringComparison.OrdinalIgnoreCase)) continue;
                // The text box may be an estimate when display data is unavailable. It still
                // widens the outline so that a printed readout is never left outside it.
                box = Union(box, d.TextBox);
                if (d.Arrowheads is not null)
                    foreach (double[] ah in d.Arrowheads) box = UnionPoint(box, ah);
                // Line ends union only when they fall on the sheet — an off-page end must not widen the outline.
                if (d.Lines is not null)
                    foreach (double[] ln in d.Lines)
                        if (ln.Length >= 4)
                        {
                            box = UnionVisiblePoint(box, [ln[0], ln[1]]);
                            box = UnionVisiblePoint(box, [ln[2], ln[3]]);
                        }
                // The anchor is a last-resort fallback — never widen the box by it when the real text box is known.
                if (d.TextBox is null)
                    box = UnionPoint(box, d.Position);
            }
            // Notes on the view: the extent is the real box; a note without one contributes its anchor.
            foreach (NoteLayoutInfo note in snapshot.Notes)
            {
                if (!string.Equals(note.OwnerView, view.Name, StringComparison.OrdinalIgnoreCase)) continue;
                // A note's extent is a real box, so its anchor is redundant once the extent is
                // known.
                box = note.Extent is not null ? Union(box, note.Extent) : UnionPoint(box, note.Position);
            }
            // Symbols on the view: their box, else their anchor.
            foreach (SymbolLayoutInfo symbol in snapshot.Symbols)
            {
                if (!string.Equals(symbol.View, view.Name, StringComparison.OrdinalIgnoreCase)) continue;
                box = symbol.Box is not null ? Union(box, symbol.Box) : UnionPoint(box, symbol.PositionMm);
            }
            // Null when the view has no outline and no attached annotation with geometry.
            view.AnnotatedOutline = box;
        }
    }

    /// <summary>Point-only geometry rejects off-page anchors before it can widen the checkable outline.</summary>
    private static double[]? UnionVisiblePoint(double[]? box, double[] point)
    {
        // Tolerance band of about a thousandth of the sheet on each side. A line end at -0.0005
        // still counts as on the sheet, and one at 1.002 is dropped.
        if (point is [>= OnSheetLowerBound and <= OnSheetUpperBound,
            >= OnSheetLowerBound and <= OnSheetUpperBound])
            box = UnionPoint(box, point);
        return box;
    }

    private static double[]? Union(double[]? box, double[]? other)
        => other is not { Length: >= 4 } ? box
            : box is null ? [other[0], other[1], other[2], other[3]]
            : [Math.Min(box[0], other[0]), Math.Min(box[1], other[1]),
               Math.Max(box[2], other[2]), Math.Max(box[3], other[3])];

    private static double[]? UnionPoint(double[]? box, double[]? pt)
        => pt is not { Length: >= 2 } ? box
            : box is null ? [pt[0], pt[1], pt[0], pt[1]]
            : [Math.Min(box[0], pt[0]), Math.Min(box[1], pt[1]), Math.Max(box[2], pt[0]), Math.Max(box[3], pt[1])];

    // ------------------------------------------------------------------
    // Other sheets — per-sheet views + table kinds, without activating any sheet.
    // ------------------------------------------------------------------

    // One walk over every sheet's views: each sheet view opens the record its following drawing views and tables
    // fold into; the active sheet, matched by name, is skipped.
    internal static List<OtherSheetInfo> ReadOtherSheets(IDrawingDoc drawing, string? activeSheet, List<string> diagnostics)
    {
        var sheets = new List<OtherSheetInfo>();
        OtherSheetInfo? other = null;
        foreach (IView v in DrawingViewWalk.ViewsOnEverySheet(drawing, diagnostics))
        {
            ViewComFacts fact = ViewComReader.Identify(v, diagnostics);
            // Walk order matters here. A sheet entry resets the current record, and the views that
            // follow belong to it until the next sheet entry.
            if (fact.TypeRaw == (int)swDrawingViewTypes_e.swDrawingSheet)
            {
                // The active sheet sets the record to null, so its views and tables are skipped
                // until another sheet begins.
                other = string.Equals(fact.Name, activeSheet, StringComparison.OrdinalIgnoreCase)
                    ? null
                    : new OtherSheetInfo { Name = fact.Name };
                if (other is not null) sheets.Add(other);
            }
            else if (other is not null)
            {
                ViewComFacts vf = ViewComReader.Recognise(v, fact, diagnostics);
                other.Views.Add(new OtherSheetView(
                    vf.Name, DrawingReadVocabulary.ViewType(vf.TypeRaw, vf.OrientationName, vf.Name), ViewPrintedLabel.Of(v, vf.TypeRaw, vf.Name, diagnostics),
                    FlatConfigurations.ShowsTheBlank(v, vf.IsFlatPattern) ? true : null));
            }
            // Tables on the sheet entry itself are folded into that sheet's record too. The sheet
            // view is not skipped here.
            if (other is null) continue;
            OtherSheetInfo sheet = other;
            // Table kinds are de-duplicated per sheet and keep their first-seen order.
            foreach (string kind in TableKindsOn(v, fact.Name, diagnostics).Where(kind => !sheet.Tables.Contains(kind)))
                sheet.Tables.Add(kind);
        }
        return sheets;
    }

    /// <summary>
    /// Classified kinds of one view's own table annotations — one Type check each.
    /// </summary>
    private static List<string> TableKindsOn(IView view, string? owner, List<string> diagnostics)
    {
        var kinds = new List<string>();
        try
        {
            if (view.GetTableAnnotations() is object?[] tables)
                kinds.AddRange(tables.OfType<ITableAnnotation>().Select(static table => TableAnnotationKind.Of(table.Type)));
        }
        catch (Exception ex)
        {
            diagnostics.Add($"GetTableAnnotations failed for view '{owner}' on another sheet: {ex.GetType().Name}");
        }
        return kinds;
    }

    // ------------------------------------------------------------------
    // Views
    // ------------------------------------------------------------------

    // The current sheet's model views, each matched against the plan and the view names recorded at apply time.
    private static void ReadViews(
        IDrawingDoc drawing,
        DrawingPlan? plan,
        IReadOnlyList<string>? createdViews,
        double sheetW,
        double sheetH,
        DrawingLayoutSnapshot snapshot)
    {
        // Recorded view names parsed once per drawing read.
        var createdMap = PlannedViewMatcher.ParseCreatedViews(createdViews);
        // Shared across the whole read so one planned view is claimed by at most one live view.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (IView view in DrawingViewWalk.ModelViewsOnCurrentSheet(drawing, snapshot.Diagnostics))
        {
            try
            {
                // A throwing view is left out of Views entirely and leaves one diagnostic. Later
                // views still read and match.
                snapshot.Views.Add(ReadView(view, plan, createdMap, taken, sheetW, sheetH, snapshot));
            }
            catch (Exception ex)
            {
                snapshot.Diagnostics.Add($"view read failed: {ex.GetType().Name}");
            }
        }
    }

    private static ViewLayoutInfo ReadView(
        IView view,
        DrawingPlan? plan,
        IReadOnlyDictionary<string, string> createdMap,
        ISet<string> taken,
        double sheetW,
        double sheetH,
        DrawingLayoutSnapshot snapshot)
    {
        ViewComFacts facts = ViewComReader.Read(view, snapshot.Diagnostics);
        string? typeToken = DrawingReadVocabulary.ViewType(facts.TypeRaw, facts.OrientationName, facts.Name);

        // Match in declaration order — shared with apply-time recording and the verifier.
        (string? plannedId, string? plannedParentId) =
            PlannedViewMatcher.Match(facts.Name, facts.OrientationName, typeToken, plan, createdMap, taken);

        return new ViewLayoutInfo
        {
            Name = facts.Name,
            PlannedId = plannedId,
            PlannedParentId = plannedParentId,
            BaseViewName = facts.BaseViewName,
            Alignment = facts.Alignment,
            ProjectedFrom = facts.ProjectedFrom,
            ProjectionArrow = facts.ProjectionArrow,
            Type = typeToken,
            Orientation = facts.OrientationName,
            AngleDegrees = facts.AngleRadians is { } radians ? UnitConvert.RadiansToDegrees(radians) : null,
            Outline = Normalized(facts.OutlineMetres, sheetW, sheetH),
            Center = facts.PositionMetres is { } c ? SheetGeometry.ToNormalized(c[0], c[1], sheetW, sheetH) : null,
            ScaleDecimal = facts.ScaleDecimal,
            UseSheetScale = facts.UseSheetScale,
            DisplayMode = facts.DisplayMode,
            RefModel = facts.ReferencedModelPath is { } path ? Path.GetFileName(path) : null,
            ReferencedConfiguration = facts.ReferencedConfiguration,
            SectionLines = ReadSectionLines(view, facts.Name, sheetW, sheetH, snapshot),
            DependentLabel = ViewPrintedLabel.Of(view, facts.TypeRaw, facts.Name, snapshot.Diagnostics),
            // True only when the view shows the flat blank; null otherwise.
            IsFlatPattern = FlatConfigurations.ShowsTheBlank(view, facts.IsFlatPattern) ? true : null,
            CenterMarkCount = CenterGeometryWriter.ReadCenterMarkCount(view),
            CenterLineCount = CenterGeometryWriter.ReadCenterLineCount(view),
            CircularEdgeCount = ViewCircularEdgeSelector.CircularEdgeCount(view)
        };
    }

    // Metres → normalized top-down fractions of the sheet.
    private static double[]? Normalized(double[]? rectMetres, double sheetW, double sheetH)
    {
        if (rectMetres is not { Length: >= 4 }) return null;
        double[] p1 = SheetGeometry.ToNormalized(rectMetres[0], rectMetres[1], sheetW, sheetH);
        double[] p2 = SheetGeometry.ToNormalized(rectMetres[2], rectMetres[3], sheetW, sheetH);
        return [p1[0], p1[1], p2[0], p2[1]];
    }

    // A section view's cut lines, each start→end, normalized on the same top-down scale as the view outline.
    // No cut lines → null.
    private static List<SectionLineLayoutInfo>? ReadSectionLines(
        IView view, string? name, double sheetW, double sheetH, DrawingLayoutSnapshot snapshot)
    {
        try
        {
            List<SectionLineReadback.CutLine> cuts = SectionLineReadback.ReadLines(view);
            // No cut lines gives null rather than an empty list, the same as a read failure minus
            // the diagnostic.
            if (cuts.Count == 0) return null;
            var lines = new List<SectionLineLayoutInfo>();
            foreach (SectionLineReadback.CutLine cut in cuts)
            {
                double[]? line = null;
                // A cut with an unreadable segment is still reported by label, with a null line.
                if (cut.Line is { Length: >= 4 } segment)
                {
                    double[] p1 = SheetGeometry.ToNormalized(segment[0], segment[1], sheetW, sheetH);
                    double[] p2 = SheetGeometry.ToNormalized(segment[2], segment[3], sheetW, sheetH);
                    line = [p1[0], p1[1], p2[0], p2[1]];
                }
                lines.Add(new SectionLineLayoutInfo(){Label = cut.Label, Line = line});
            }
            return lines;
        }
        catch (Exception ex)
        {
            snapshot.Diagnostics.Add($"view '{name}' section lines: {ex.GetType().Name}");
            return null;
        }
    }
}
