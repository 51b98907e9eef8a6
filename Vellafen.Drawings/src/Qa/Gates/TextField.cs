using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Reference.Ddm;

namespace Vellafen.Drawings.Qa.Gates;

/// <summary>
/// Every string of text that prints — dimensions, notes, table cells, section
/// labels — placed as a positioned block of glyphs (<see cref="TextFootprint"/>),
/// so the checks read one footprint whatever the print. The footprints, the
/// lines a <see cref="PlacedText"/> keeps and the boxes the file holds decide
/// the crossings.
/// </summary>
public sealed class TextField
{
    /// <summary>
    /// Cosine of the largest angle, about 11 degrees, at which a segment still counts as running
    /// along a bend note's glyphs; raising it toward 1 lets fewer segments qualify as the note's
    /// own bend line.
    /// </summary>
    private const double RunsAlongCosine = 0.98;

    private readonly IReadOnlyList<Drawn> _views;
    private readonly IReadOnlyList<SectionCallout> _callouts;
    private readonly IReadOnlyDictionary<string, DrawingArea> _areas;
    private readonly CheckOptions _options;
    private readonly double _overlap;

    private TextField(IReadOnlyList<PlacedText> placed, IReadOnlyList<GateFinding> unread,
        IReadOnlyList<Drawn> views, IReadOnlyList<SectionCallout> callouts,
        IReadOnlyDictionary<string, DrawingArea> areas, CheckOptions options, double overlap)
    {
        Placed = placed;
        Unread = unread;
        _views = views;
        _callouts = callouts;
        _areas = areas;
        _options = options;
        _overlap = overlap;
    }

    /// <summary>What the file wrote, placed.</summary>
    public IReadOnlyList<PlacedText> Placed { get; }

    /// <summary>
    /// The text the file shows no place for, as Unmeasured findings, so a record
    /// that could not be read never reads as a pass.
    /// </summary>
    public IReadOnlyList<GateFinding> Unread { get; }

    /// <summary>The text the drawing prints, placed, from the DDM alone.</summary>
    public static TextField Of(DrawingDocumentModel ddm, CheckOptions? options = null)
    {
        // A null options argument falls back to the defaults, and the overlap then follows their
        // tolerance unchanged.
        var chosen = options ?? CheckOptions.Default;
        return Of(ddm, chosen, chosen.OverlapToleranceM);
    }

    /// <summary>
    /// The field a new placement is checked against: the drawing's text at the
    /// default options, with the overlap tolerance taken as negative.
    /// </summary>
    public static TextField ToPlaceIn(DrawingDocumentModel ddm) =>
        Of(ddm, CheckOptions.Default, -CheckOptions.Default.OverlapToleranceM);

    /// <summary>
    /// Both public entry points end here; only the overlap sign differs. A positive tolerance lets
    /// boxes touch or slightly overlap before a clash is reported, and a negative one makes even a
    /// near miss within that distance count.
    /// </summary>
    private static TextField Of(DrawingDocumentModel ddm, CheckOptions o, double overlap)
    {
        ArgumentNullException.ThrowIfNull(ddm);
        var unread = new List<GateFinding>();

        var placed = new List<PlacedText>();
        var shownDimensions = ddm.Dimensions.Where(DdmShown.Shows);
        var shownNotes = ddm.Notes.Where(DdmShown.Shows);
        foreach (var dimension in shownDimensions)
        {
            var box = ViewGeometry.TextBox(dimension);
            if (box == null)
            {
                // A dimension with no measured text box stays in unread, so it
                // reads as Unmeasured rather than as clean.
                unread.Add(new GateFinding("G7", "overlap.text_unread", GateStatus.Unmeasured,
                    $"dimension {dimension.Id} in {dimension.View} has no measured text box",
                    dimension.Sheet, dimension.View, [dimension.Id]));
                continue;
            }

            placed.Add(new PlacedText(dimension.Id, "dimension", dimension.Sheet, dimension.View,
                TextFootprint.Cells(box.Value, dimension.DisplayData),
                FormatOwned: false, Lines: [.. ViewGeometry.DisplayLines(dimension.DisplayData)],
                Leadered: ViewGeometry.IsLeadered(dimension.DisplayData)));
        }

        // A note whose extent is unread is reported as unread; a format-owned
        // note with no extent is skipped.
        foreach (var note in shownNotes)
        {
            var box = ViewGeometry.TextBox(note);
            if (box == null)
            {
                if (note.FormatOwned == true)
                {
                    continue;
                }

                unread.Add(new GateFinding("G7", "overlap.text_unread", GateStatus.Unmeasured,
                    $"note {note.Id} has no measured extent", note.Sheet, note.OwnerView, [note.Id]));
                continue;
            }

            placed.Add(new PlacedText(note.Id, "note", note.Sheet, note.OwnerView,
                TextFootprint.Cells(box.Value, note.DisplayData), note.FormatOwned == true,
                [.. ViewGeometry.DisplayLines(note.DisplayData)], DdmNotes.IsOwnedByAView(note), note.AttachM,
                DdmNotes.IsLeadered(note), note.IsBalloon == true, SheetMetalBendNotes.IsBendNote(note.Text)));
        }

        // A table's box is the file's own statement of where it prints; a table
        // whose box cannot be read is kept in Unread.
        foreach (var table in ddm.Tables)
        {
            var box = ViewGeometry.TextBox(table);
            if (box == null)
            {
                unread.Add(new GateFinding("G7", "overlap.text_unread", GateStatus.Unmeasured,
                    $"table {table.Id} has no measured box: its anchor corner or size was not read",
                    table.Sheet, table.OwnerView, [table.Id]));
                continue;
            }

            // A table's cells are not placed by the file; its box is its one footprint.
            placed.Add(new PlacedText(table.Id, "table", table.Sheet, table.OwnerView,
                [TextFootprint.Of(box.Value)],
                FormatOwned: false, Lines: [], Leadered: false));
        }

        var drawn = ddm.Views
            .Where(ViewGeometry.HasMeasuredGeometry)
            .SelectMany(view =>
            {
                var extent = ViewGeometry.GeometryBox(view);
                if (extent == null)
                {
                    // A view whose geometry box cannot be read is dropped without an Unread
                    // finding, so text over it is never checked against its geometry.
                    return [];
                }

                var segments = ViewGeometry.SheetSegments(view).ToList();
                return new[] { new Drawn(view, extent.Value, segments) };
            })
            .ToList();

        // A sheet with no drawing area is one whose extent cannot be relied upon:
        // its text is then not checked for running off it. The format's own
        // drawing is never subject to the check.
        var areas = ddm.Sheets
            .SelectMany(sheet =>
            {
                var area = DrawingArea.Of(sheet, o);
                return area == null ? [] : new[] { (Sheet: sheet.Id, Area: area) };
            })
            .GroupBy(sheets => sheets.Sheet, StringComparer.Ordinal)
            .ToDictionary(
                sheets => sheets.Key,
                sheets => sheets.First().Area,
                StringComparer.Ordinal);

        return new TextField(placed, unread, drawn, [.. ddm.Views.SelectMany(Callouts)], areas, o, overlap);
    }

    /// <summary>The same field with one placement replaced by <paramref name="moved"/>,
    /// matched by its id.</summary>
    public TextField With(PlacedText moved)
    {
        ArgumentNullException.ThrowIfNull(moved);
        // Placements are matched by id, so an id not already in the field changes nothing and the
        // moved text is never added. Unread, views and areas are shared with the original field,
        // not rebuilt.
        return new TextField(Placed.Select(item => item.Id == moved.Id ? moved : item).ToList(),
            Unread, _views, _callouts, _areas, _options, _overlap);
    }

    /// <summary>Every text finding for the drawing, in a fixed order.</summary>
    public IEnumerable<GateFinding> Findings()
    {
        // Each unordered pair is compared once, with j starting past i, so a clash between two
        // texts is reported once with the earlier one as a. Placed order, built as dimensions,
        // then notes, then tables, fixes the order of the findings.
        for (var i = 0; i < Placed.Count; i++)
        {
            for (var j = i + 1; j < Placed.Count; j++)
            {
                var clash = TextOverText(Placed[i], Placed[j]);
                if (clash != null)
                {
                    yield return clash;
                }
            }
        }

        foreach (var item in Placed)
        {
            var onArea = OffTheDrawingArea(item);
            if (onArea != null)
            {
                yield return onArea;
            }

            foreach (var clash in OnGeometry(item))
            {
                yield return clash;
            }

            foreach (var clash in OnSectionCallouts(item))
            {
                yield return clash;
            }

            // Passing the whole field is safe because LinesThroughText skips the owner by id.
            foreach (var clash in LinesThroughText(item, Placed))
            {
                yield return clash;
            }
        }
    }

    /// <summary>The text findings a candidate piece of text would have among the
    /// rest of the field, by the same rules as <see cref="Findings"/>.</summary>
    public IReadOnlyList<GateFinding> FindingsOf(PlacedText candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        // The candidate is compared against everything but itself, so a moved copy of an existing
        // placement is never compared with its old position.
        var others = Placed.Where(other => other.Id != candidate.Id).ToList();
        return
            [
                .. others.Select(other => TextOverText(candidate, other)).OfType<GateFinding>(),
                .. new[] { OffTheDrawingArea(candidate) }.OfType<GateFinding>(),
                .. OnGeometry(candidate),
                .. OnSectionCallouts(candidate),
                .. LinesThroughText(candidate, others),
                .. others.SelectMany(other => LinesThroughText(other, [candidate])),
            ];
    }

    /// <summary>The text that runs past its sheet's printed border or over a
    /// block ruled in the format. Format-owned text, and text on a sheet with
    /// no drawing area, is never subject to it.</summary>
    private GateFinding? OffTheDrawingArea(PlacedText item)
    {
        if (item.FormatOwned || !_areas.TryGetValue(item.Sheet, out var area))
        {
            return null;
        }

        // Running past the border is checked first. Text that is both outside the border and over
        // the title block yields only the outside finding.
        if (area.RunsPastTheBorder(item.Footprint.Bounds, _overlap))
        {
            return new GateFinding("G7", "sheet.text_outside", GateStatus.Fail,
                $"{item.Kind} {item.Id} runs past the printed border at {item.Footprint}",
                item.Sheet, item.View, [item.Id]);
        }

        if (!area.Format.Any(block => item.Intersects(block, _overlap)))
        {
            return null;
        }

        return new GateFinding("G7", "overlap.text_format", GateStatus.Fail,
            $"{item.Kind} {item.Id} prints over the ruled title block at {item.Footprint}",
            item.Sheet, item.View, [item.Id]);
    }

    /// <summary>
    /// Whether a piece of text that is not format-owned lies in its sheet's
    /// unread margin, as the sheet's drawing area judges it.
    /// </summary>
    public bool InTheUnreadMargin(PlacedText item)
    {
        ArgumentNullException.ThrowIfNull(item);
        return !item.FormatOwned
            && _areas.TryGetValue(item.Sheet, out var area)
            && area.InTheUnreadMargin(item.Footprint.Bounds, _overlap);
    }

    /// <summary>A clash of two text blocks on one sheet. Two format-owned blocks
    /// are never compared; two placed text boxes whose overlap buries the smaller
    /// one are reported as buried.</summary>
    private GateFinding? TextOverText(PlacedText a, PlacedText b)
    {
        if (a.Sheet != b.Sheet || (a.FormatOwned && b.FormatOwned))
        {
            return null;
        }

        if (!a.Intersects(b, _overlap))
        {
            return null;
        }

        // Only two placed text boxes can be reported as buried. Any other pair that intersects is
        // reported as a plain overlap however deep it goes.
        var buried = a.IsPlacedTextBox && b.IsPlacedTextBox && Buried(a, b);
        return new GateFinding("G7", buried ? "overlap.text_buried" : "overlap.text_text",
            GateStatus.Fail,
            buried
                ? $"{a.Kind} {a.Id} and {b.Kind} {b.Id} print over each other at {a.Footprint}"
                : $"{a.Kind} {a.Id} and {b.Kind} {b.Id} overlap at {a.Footprint}",
            a.Sheet, a.View ?? b.View, [a.Id, b.Id]);
    }

    /// <summary>
    /// Whether the overlap covers at least the options' buried-text fraction of
    /// the smaller block's area.
    /// </summary>
    private bool Buried(PlacedText a, PlacedText b)
    {
        var smaller = Math.Min(a.Area, b.Area);
        // A zero or negative smaller area is never treated as buried, whatever the fraction, so a
        // block with no area cannot bury or be buried.
        return smaller > 0 && a.OverlapArea(b) >= _options.BuriedTextFraction * smaller;
    }

    private IEnumerable<GateFinding> OnGeometry(PlacedText item)
    {
        foreach (var drawn in _views.Where(drawn => drawn.View.Sheet == item.Sheet))
        {
            // A cheap test against the view's extent comes first, so the segment walk below runs
            // only for views whose box the text touches.
            if (!item.Footprint.Bounds.Intersects(drawn.Box, _overlap))
            {
                continue;
            }

            // Text that annotates this view is not checked against its geometry.
            if (item.AnnotatesItsOwn(drawn.View, drawn.Box))
            {
                // A bend note must still stand off the geometry away from its
                // own bend line.
                if (item.BendNote && CrossesOffItsBendLine(item, drawn.Segments))
                {
                    yield return new GateFinding("G7", "overlap.bend_note_geometry", GateStatus.Fail,
                        $"bend note {item.Id} is crossed by the geometry of {drawn.View.Name} at {item.Footprint}",
                        item.Sheet, drawn.View.Name, [item.Id, drawn.View.Id]);
                }

                continue;
            }

            // Touching the view's box is not enough; a segment of its geometry has to cross the
            // text.
            if (!drawn.Segments.Any(segment => item.CrossedBy(segment, _overlap)))
            {
                continue;
            }

            yield return new GateFinding("G7", item.IsAFreeStandingNote ? "overlap.note_geometry" : "overlap.text_geometry",
                GateStatus.Fail, $"{item.Kind} {item.Id} sits on the geometry of {drawn.View.Name} at {item.Footprint}",
                item.Sheet, drawn.View.Name, [item.Id, drawn.View.Id]);
        }
    }

    /// <summary>Whether a bend note is crossed by a segment other than its own
    /// bend line. The own line is the segment running along the glyphs and
    /// crossing them that lies nearest the baseline; a crossing segment that
    /// runs along the glyphs counts only when it lies off that line by more
    /// than the overlap tolerance.</summary>
    private bool CrossesOffItsBendLine(
        PlacedText note, IReadOnlyList<(double X1, double Y1, double X2, double Y2)> segments)
    {
        var text = note.Footprint;

        bool Runs((double X1, double Y1, double X2, double Y2) s) =>
            text.RunsAlong(s.X1, s.Y1, s.X2, s.Y2, RunsAlongCosine);

        double Across((double X1, double Y1, double X2, double Y2) s) =>
            text.OffsetAcross((s.X1 + s.X2) / 2, (s.Y1 + s.Y2) / 2);

        // Shrinking by the glyph thickness (a negative tolerance) means a run-along segment counts
        // as the own line only if it passes through the body of the glyphs, not if it merely
        // grazes their edge.
        bool CrossedFromAcross((double X1, double Y1, double X2, double Y2) s) =>
            Runs(s) && text.SegmentCrosses(s.X1, s.Y1, s.X2, s.Y2, -text.Thickness);

        // Of the candidate lines, the one whose across-offset is closest to the baseline wins.
        // With no candidate, the cast makes FirstOrDefault give null rather than 0.
        var ownLine = segments.Where(CrossedFromAcross).Select(Across)
            .OrderBy(across => Math.Abs(across - text.Baseline)).Cast<double?>()
            .FirstOrDefault();

        bool Crosses((double X1, double Y1, double X2, double Y2) segment)
        {
            if (!note.CrossedBy(segment, _overlap))
            {
                return false;
            }

            // Without a run along the glyphs or an own line, any crossing counts.
            if (!Runs(segment) || ownLine == null)
            {
                return true;
            }

            // The own line is compared with the options' tolerance, not with _overlap, so its sign
            // stays positive even in a placement field. A segment within that distance of the own
            // line is treated as that same bend line and does not count.
            return !(Math.Abs(Across(segment) - ownLine.Value) <= _options.OverlapToleranceM);
        }

        return segments.Any(Crosses);
    }

    /// <summary>Text printed over a section callout's letter or crossed by its lines.</summary>
    private IEnumerable<GateFinding> OnSectionCallouts(PlacedText item)
    {
        // Format-owned text is not checked against section callouts.
        if (item.FormatOwned)
        {
            yield break;
        }

        // Neither is a table.
        if (item.Kind == "table")
        {
            yield break;
        }

        foreach (var callout in _callouts.Where(callout => callout.Sheet == item.Sheet))
        {
            // A clash with a letter is reported before one with a line.
            if (callout.Letters.Any(letter => item.Intersects(letter, _overlap)))
            {
                yield return new GateFinding("G7", "overlap.section_letter", GateStatus.Fail,
                    $"{item.Kind} {item.Id} prints over the letter of {callout.Id} at {item.Footprint}",
                    item.Sheet, item.View ?? callout.View, [item.Id, callout.Id]);
            }
            else if (callout.Lines.Any(line => item.CrossedBy(line, _overlap)))
            {
                yield return new GateFinding("G7", "overlap.section_line", GateStatus.Fail,
                    $"the cutting line or an arrow of {callout.Id} runs through {item.Kind} {item.Id} at {item.Footprint}",
                    item.Sheet, item.View ?? callout.View, [item.Id, callout.Id]);
            }
        }
    }

    /// <summary>A line a piece of text carries running through another piece of
    /// text on the same sheet: a leader for a note or leadered text, otherwise
    /// an ordinary line.</summary>
    private IEnumerable<GateFinding> LinesThroughText(
        PlacedText owner, IEnumerable<PlacedText> others)
    {
        if (owner.Lines.Count == 0)
        {
            yield break;
        }

        // The code depends only on the owner, so every crossing by one owner is reported as either
        // a leader or a line.
        var code = owner.Kind == "note" || owner.Leadered ? "overlap.leader_text" : "overlap.line_text";
        foreach (var other in others)
        {
            if (other.Id == owner.Id || other.Sheet != owner.Sheet)
            {
                continue;
            }

            // Each other text yields at most one finding, however many of the owner's lines cross
            // it.
            if (owner.Lines.Any(line => other.CrossedBy(line, _overlap)))
            {
                yield return new GateFinding("G7", code, GateStatus.Fail,
                    $"a {(code == "overlap.leader_text" ? "leader" : "line")} of {owner.Kind} {owner.Id} crosses {other.Kind} {other.Id}",
                    owner.Sheet, owner.View, [owner.Id, other.Id]);
            }
        }
    }

    private static IEnumerable<SectionCallout> Callouts(DdmView view) =>
        view.SectionLines.Select(line => new SectionCallout(
            view.Sheet, view.Name, line.Label,
            // SegmentsM where the file has them, else LineM as one run, then the arrows.
            (line.SegmentsM ?? (line.LineM is { } only ? [only] : []))
                .Concat(line.ArrowsM ?? [])
                .Where(ends => ends is { Length: >= 4 })
                .Select(ends => (ends[0], ends[1], ends[2], ends[3]))
                .ToList(),
            (line.LabelBoxesM ?? []).Select(SheetBox.Of).OfType<SheetBox>().ToList()));

    private sealed record Drawn(DdmView View, SheetBox Box, IReadOnlyList<(double X1, double Y1, double X2, double Y2)> Segments);
}

/// <summary>
/// Floors for text placement.
/// </summary>
public static class TextFloors
{
    /// <summary>
    /// <paramref name="minimum"/>, lowered to <paramref name="theirs"/> when that
    /// is given, positive and smaller.
    /// </summary>
    public static double Following(double minimum, double? theirs) =>
        theirs is > 0 ? Math.Min(minimum, theirs.Value) : minimum;
}
