using System.Text.RegularExpressions;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Model;
using Vellafen.Drawings.Qa.Gates;
using Vellafen.FeatureEngine.Base;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Keeps the title block's notes inside their own cells once document properties have been
/// linked into them: a value is put on a line of its own, shrunk to a floor the sheet's own
/// lettering gives, or slid back into its cell, and whatever still overruns is reported.
/// </summary>
public static class TitleBlockTextFitter
{
    /// <summary>The smallest letters either title block table may print at.</summary>
    public static readonly double MinCharHeightMetres = UnitConvert.MmToMeters(DimensionTextMetrics.MinLegibleCharHeightMm);

    public const double ShrinkStep = 0.85;

    public const int MaxShrinkSteps = 4;

    private const double SameLineShare = 0.5;

    private const char LineBreak = '\n';

    private const double TextMarginMetres = 0.0008;

    private const double LineHeightFactor = 1.6;

    private static readonly Regex BreaksBetweenLetters =
        new("[\\p{IsCJKUnifiedIdeographs}\\p{IsCJKUnifiedIdeographsExtensionA}\\p{IsCJKCompatibilityIdeographs}" +
            "\\p{IsHiragana}\\p{IsKatakana}\\p{IsHangulSyllables}]", RegexOptions.Compiled);

    /// <summary>
    /// The floor a title block value may be shrunk to: the smallest letters the sheet prints
    /// with, passed to <see cref="TextFloors.Following"/> together with the legibility minimum.
    /// </summary>
    /// <param name="formatCharHeights">The letter heights printed on the sheet; non-positive ones are ignored.</param>
    public static double FloorFor(IEnumerable<double> formatCharHeights)
    {
        // Min over an empty sequence of nullable doubles gives null rather than throwing. A sheet
        // with no positive heights therefore passes null on to TextFloors.Following.
        double? printed = formatCharHeights.Where(height => height > 0)
                                           .Select(height => (double?)height)
                                           .Min();
        return TextFloors.Following(MinCharHeightMetres, printed);
    }

    /// <summary>
    /// The floor every note's value is held to, read from the letters the sheet's notes print
    /// with. When the sheet's notes cannot be read at all, the floor stands at the tables' minimum
    /// and the caller is told so — never silently.
    /// </summary>
    /// <param name="drawing">The active drawing document.</param>
    /// <param name="warnings">The build's visible warnings.</param>
    public static double FloorOn(IDrawingDoc drawing, List<string> warnings)
    {
        ComRead<List<Measured>> read = ComRead.Attempt("IView.GetNotes", () => MeasureAll(drawing));
        List<Measured>? measured = read.Value;
        // A null value means the read failed. An empty list still yields a floor through FloorFor.
        if (measured is not null)
            return FloorFor(measured.Select(entry => entry.Content.CharHeightMetres));

        warnings.Add($"the sheet's lettering could not be read ({read.Diagnostic}), so its tables are not made smaller " +
                     $"than {UnitConvert.MetersToMm(MinCharHeightMetres):0.#} mm text");
        return MinCharHeightMetres;
    }

    /// <summary>
    /// True when the printed text crosses its own cell, or a linked value's single word is
    /// broken across lines (<see cref="Cell.BreaksAWord"/>).
    /// </summary>
    public static bool Overflows(Cell content, SheetFormatCells.Cell room)
    {
        return TitleBlockCellGrid.Crosses(content.Box, room) || content.BreaksAWord;
    }

    /// <summary>
    /// The size a content has to print at so the room it prints in takes it whole. Never above
    /// the note's authored size, so a cell the text already fits is never touched, and never
    /// below <paramref name="floorMetres"/>; a value whose single word is broken across lines is
    /// taken at least one <see cref="ShrinkStep"/> down.
    /// </summary>
    /// <param name="content">The printed text, at its current size.</param>
    /// <param name="anchor">The position the text is drawn from, or null when unreadable.</param>
    /// <param name="cell">The room it prints in.</param>
    /// <param name="floorMetres">The least this note ever prints at.</param>
    public static double RefitFor(Cell content, double[] anchor, SheetFormatCells.Cell cell, double floorMetres)
    {
        double authored = content.CharHeightMetres;
        // A non-positive height is returned unchanged; there is nothing to scale.
        if (authored <= 0)
            return authored;

        // A value with a broken word is taken at least one step down, even when its box already
        // fits, because the broken word is the fault being cured.
        double scale = Math.Min(ScaleThatFits(content.Box, anchor, cell),
                                content.BreaksAWord ? ShrinkStep : double.PositiveInfinity);
        // A scale of 1 or more keeps the authored size. Otherwise the result is clamped between
        // the floor and the authored size, so a floor above the authored height can never enlarge
        // the note. For example, 5 mm at a scale of 0.6 gives 3 mm, which a 3.5 mm floor lifts to
        // 3.5 mm.
        return scale >= 1 ? authored : Math.Min(authored, Math.Max(floorMetres, authored * scale));
    }

    /// <summary>
    /// The size a note that prints over its neighbour is shrunk to: stepped down by
    /// <see cref="ShrinkStep"/> until its overrun would fit, at most <see cref="MaxShrinkSteps"/>
    /// times, and never below the text floor for <paramref name="charHeightMetres"/>.
    /// </summary>
    public static double FittedCharHeight(double charHeightMetres, double overrunFactor)
    {
        if (charHeightMetres <= 0 || overrunFactor <= 1)
            return charHeightMetres;

        double scale = charHeightMetres;
        // Each step multiplies by 0.85 until the overrun would fit, with at most four steps (about
        // 0.52 of the original). For example, an overrun factor of 1.3 takes two steps: 0.85 * 1.3
        // = 1.105 is still above 1, while 0.7225 * 1.3 ≈ 0.94 fits.
        for (int step = 0; step < MaxShrinkSteps && scale * overrunFactor > charHeightMetres; step++)
            scale *= ShrinkStep;

        // The floor wins over the step count, so a note is never shrunk below the text floor for
        // its own height, however large its overrun.
        return Math.Max(TextFloors.Following(MinCharHeightMetres, charHeightMetres), scale);
    }

    /// <summary>
    /// How many <see cref="ShrinkStep"/> steps the floor lies below <paramref name="charHeightMetres"/>;
    /// zero when it does not lie below it.
    /// </summary>
    public static int StepsDownTo(double floorMetres, double charHeightMetres)
    {
        // Zero when the floor is not positive or already at or above the height; otherwise the
        // smallest n with height * 0.85^n <= floor. For example, a 5 mm height and a 3.5 mm floor
        // give ln(0.7)/ln(0.85) ≈ 2.19, so 3 steps.
        return charHeightMetres <= floorMetres || floorMetres <= 0
            ? 0
            : (int)Math.Ceiling(Math.Log(floorMetres / charHeightMetres) / Math.Log(ShrinkStep));
    }

    /// <summary>How far a note's box must be scaled to fit one cell of a sheet format.</summary>
    /// <remarks>
    /// The width is held to the cell's usable width. A box that does not stand in its rows is held
    /// to the room above and below the line its text is drawn from, or to the cell's usable height
    /// when that line lies outside the cell's margins.
    /// </remarks>
    /// <returns>The factor to scale every printed height by — 1 or more when nothing needs to move.</returns>
    private static double ScaleThatFits(double[] box, double[]? anchor, SheetFormatCells.Cell cell)
    {
        double width = RectGeometry.Width(box);
        double height = RectGeometry.Height(box);
        // A degenerate box cannot be measured, so it is left at its size.
        if (width <= 0 || height <= 0)
            return 1;

        return Math.Min(WidthScaleThatFits(width, cell), RowScaleThatFits(box, anchor, cell));
    }

    private static double WidthScaleThatFits(double width, SheetFormatCells.Cell cell)
    {
        // A box no wider than the cell puts no limit on its width. Otherwise the box is held to
        // the usable width, which can be narrower than the cell itself.
        return width <= cell.Width ? double.PositiveInfinity : TitleBlockCellGrid.UsableWidth(cell) / width;
    }

    private static double RowScaleThatFits(double[] box, double[]? anchor, SheetFormatCells.Cell cell)
    {
        if (TitleBlockCellGrid.StandsInItsRows(box, cell))
            return double.PositiveInfinity;

        double floor = cell.Bottom + TextMarginMetres;
        double ceiling = cell.Top - TextMarginMetres;
        // The text is drawn from its anchor's Y. Without a readable anchor, the box's top edge
        // stands in for it.
        double stanceLine = anchor is { Length: >= 2 } ? anchor[1] : box[3];
        // When the drawing line lies outside the margins, the room above and below it cannot be
        // measured, so the whole box is scaled to the usable height instead.
        if (stanceLine <= floor || stanceLine >= ceiling)
            return TitleBlockCellGrid.UsableHeight(cell) / RectGeometry.Height(box);

        // The part of the box below the line must fit below it, and the part above must fit above
        // it. The tighter of the two governs, since the text grows and shrinks about the line.
        return Math.Min(RoomFor(stanceLine - box[1], stanceLine - floor), RoomFor(box[3] - stanceLine, ceiling - stanceLine));
    }

    private static double RoomFor(double reach, double room)
    {
        // A box reaching nowhere on one side puts no limit on that side.
        return reach > 0 ? room / reach : double.PositiveInfinity;
    }

    /// <summary>How far a cell's content must be shifted, horizontally, so its whole box sits inside it.</summary>
    /// <remarks>
    /// A content wider than its own cell — a value that has not fitted even at the floor — is left
    /// where it is: moving it cannot make it fit.
    /// </remarks>
    public static double ShiftIntoCell(double[] box, SheetFormatCells.Cell wall)
    {
        double width = RectGeometry.Width(box);
        if (width > wall.Width)
            return 0;

        // The margin is kept only as far as the slack allows. A box nearly as wide as the cell is
        // centred instead of being pushed against one wall.
        double slack = Math.Min(TextMarginMetres, (wall.Width - width) / 2);
        // A positive value means the box starts left of the margin and is moved right. Otherwise
        // the right edge is checked, giving a negative shift.
        double leftward = wall.Left + slack - box[0];
        if (leftward > 0)
            return leftward;

        double rightward = box[2] - (wall.Right - slack);
        return rightward > 0 ? -rightward : 0;
    }

    /// <summary>
    /// The indices of every note that prints its text over another note's text.
    /// </summary>
    /// <remarks>
    /// Of two notes whose text overlaps, the one with the longer text is the one that overruns;
    /// where both are the same length neither is listed. Read off the boxes rather than the
    /// bindings, so a note wholly inside another's box is caught too.
    /// </remarks>
    public static List<int> OverrunningCells(IReadOnlyList<Cell> cells)
    {
        List<int> overrunning = new();
        for (int index = 0; index < cells.Count; index++)
        {
            bool overruns = false;
            for (int other = 0; other < cells.Count && !overruns; other++)
            {
                if (index == other || !RectGeometry.Intersect(cells[index].Box, cells[other].Box))
                    continue;

                // Overlapping notes of equal text length cancel out, so neither is listed. The
                // loop stops as soon as one shorter overlapping neighbour is found.
                overruns = cells[index].Text.Length > cells[other].Text.Length;
            }

            if (overruns)
                overrunning.Add(index);
        }

        return overrunning;
    }

    /// <summary>
    /// Fits every note on the sheet to its cell: values are put on a line of their own, shrunk
    /// and slid back in, notes no cell seats are shrunk off the neighbours they print over, and
    /// what still overruns is reported.
    /// </summary>
    public static Fit Apply(IModelDoc2 drawingModelDoc, List<string> warnings)
    {
        try
        {
            // Only drawings have title blocks. Any other document is left untouched.
            if (drawingModelDoc is not IDrawingDoc drawing)
                return Fit.Nothing;

            // The shrink measures the rebuilt render, so the linked values are what gets measured.
            drawingModelDoc.ForceRebuild3(false);
            IReadOnlyList<SheetFormatCells.Cell> walls = TitleBlockCellGrid.Read(drawingModelDoc, warnings);
            // The floor is the sheet's own letters — read after the rebuild, so what the sheet
            // prints now is what the floor measures.
            double floor = FloorOn(drawing, warnings);
            // Stacking before the shrinks, so a value is measured on the lines it finishes on.
            int stacked = BreakIntoWalls(drawingModelDoc, drawing, walls, warnings);
            // Stacked notes count toward the refitted total alongside the shrunk, slid and
            // neighbour-shrunk ones. The order matters: shrink before slide, so that the slide
            // measures the final widths.
            int refitted = stacked +
                           ShrinkIntoWalls(drawingModelDoc, drawing, walls, floor, warnings) +
                           SlideIntoWalls(drawingModelDoc, drawing, walls, warnings) +
                           ShrinkOffNeighbours(drawingModelDoc, drawing, walls, warnings);
            if (refitted > 0)
            {
                warnings.Add($"title block: {refitted} value(s) overran the cell they belong in — refitted " +
                             "so no value prints over its neighbour");
            }

            return new Fit(refitted, ReportSurvivors(drawing, walls, warnings));
        }
        catch (Exception ex)
        {
            warnings.Add($"title block text fitting skipped ({ex.GetType().Name}: {ex.Message}) " +
                         "— a value may still print over its neighbour");
            return Fit.Nothing;
        }
    }

    /// <summary>
    /// Every seated note for which <see cref="TitleBlockLineBreak.ValueOnItsOwnLine"/> finds a
    /// layout with its value on a line of its own is given that layout through its linked markup;
    /// a note whose markup SolidWorks refuses or keeps unchanged is warned about.
    /// </summary>
    private static int BreakIntoWalls(IModelDoc2 drawingModelDoc,
                                      IDrawingDoc drawing,
                                      IReadOnlyList<SheetFormatCells.Cell> walls,
                                      List<string> warnings)
    {
        if (walls.Count == 0)
            return 0;

        int stacked = 0;
        foreach (Measured entry in MeasureAll(drawing))
        {
            SheetFormatCells.Cell? wall = SeatedIn(walls, entry);
            if (wall is null)
                continue;

            string? markup;
            try
            {
                markup = entry.Note.PropertyLinkedText;
            }
            catch
            {
                continue;
            }

            string? stacking = TitleBlockLineBreak.ValueOnItsOwnLine(
                markup, entry.Content.Text, entry.Content.Box, entry.Anchor, wall);
            if (stacking is null)
                continue;

            string? refused;
            try
            {
                // The markup itself is the complete statement of where the break falls.
                entry.Note.PropertyLinkedText = stacking;
                // The property is read back because SolidWorks can accept the assignment and still
                // keep the old markup. That case is counted as a refusal.
                refused = entry.Note.PropertyLinkedText == markup ? "SolidWorks kept the note's text unchanged" : null;
            }
            catch (Exception ex)
            {
                refused = $"{ex.GetType().Name}: {ex.Message}";
            }

            if (refused is null)
                stacked++;
            else
                warnings.Add($"title block: '{Quote(entry.Content.Text)}' does not fit its cell on one line and its " +
                             $"value could not be moved to a line of its own ({refused})");
        }

        // Rebuild once after all stacking, so the shrinks that follow measure the new line layout.
        if (stacked > 0)
            drawingModelDoc.EditRebuild3();

        return stacked;
    }

    /// <summary>
    /// Every linked value whose box hangs outside the room beside its captions is slid back in
    /// horizontally. A value wider than that room is left as it is: moving it cannot make it fit.
    /// </summary>
    private static int SlideIntoWalls(IModelDoc2 drawingModelDoc,
                                      IDrawingDoc drawing,
                                      IReadOnlyList<SheetFormatCells.Cell> walls,
                                      List<string> warnings)
    {
        if (walls.Count == 0)
            return 0;

        int slid = 0;
        List<Measured> measured = MeasureAll(drawing);
        foreach (Measured entry in measured)
        {
            // Without an anchor there is no position to shift from, so the note is skipped.
            if (entry.Anchor is not { Length: >= 2 })
                continue;

            SheetFormatCells.Cell? wall = SeatedIn(walls, entry);
            if (wall is null)
                continue;

            // Only a value is ever shifted: a caption names its cell, and moving it would lie
            // about which one the reader is standing on. The room a value is graded in is the
            // strip of its cell beside the captions on its own line.
            double shift = entry.Content.Value ? ShiftIntoCell(entry.Content.Box,
                                                               RoomBesideItsCaptions(entry, measured, walls, wall))
                                               : 0;
            if (shift == 0)
                continue;

            string explanation = $"title block: '{Quote(entry.Content.Text)}' hangs {Mm(Math.Abs(shift))} mm outside its cell";
            try
            {
                // Only the X moves. Y and any Z are kept, and a two-element anchor gets a Z of 0.
                if (entry.Annotation.SetPosition2(entry.Anchor[0] + shift, entry.Anchor[1], entry.Anchor.Length > 2 ? entry.Anchor[2] : 0))
                {
                    slid++;
                    continue;
                }

                warnings.Add(explanation + " and SolidWorks refused to move it — reposition the cell text in the sheet format");
            }
            catch (Exception ex)
            {
                warnings.Add($"{explanation} and could not be slid back in ({ex.GetType().Name}: {ex.Message})");
            }
        }

        // The rebuild is made only when something moved, so that later measuring sees the new
        // positions.
        if (slid > 0)
            drawingModelDoc.EditRebuild3();

        return slid;
    }

    private static int ShrinkIntoWalls(IModelDoc2 drawingModelDoc,
                                       IDrawingDoc drawing,
                                       IReadOnlyList<SheetFormatCells.Cell> walls,
                                       double floor,
                                       List<string> warnings)
    {
        if (walls.Count == 0)
            return 0;

        // One pass over every seated note first.
        int refitted = ShrinkEach(drawingModelDoc, drawing, walls, floor, warnings, _ => true);

        // A value whose single word is still broken across lines is then walked down one step at a
        // time, at most as many steps as lie between the tallest such value and the floor, and
        // only while a pass still changes something.
        int steps = StepsDownTo(floor, MeasureAll(drawing)
                                      .Where(entry => entry.Content.BreaksAWord)
                                      .Select(entry => (double?)entry.Content.CharHeightMetres)
                                      .Max() ?? 0);
        for (int step = 0; step < steps; step++)
        {
            // Stop as soon as a pass changes nothing; further passes would only measure the same
            // sheet again.
            if (ShrinkEach(drawingModelDoc, drawing, walls, floor, warnings, content => content.BreaksAWord) == 0)
                break;
        }

        return refitted;
    }

    private static int ShrinkEach(IModelDoc2 drawingModelDoc,
                                  IDrawingDoc drawing,
                                  IReadOnlyList<SheetFormatCells.Cell> walls,
                                  double floor,
                                  List<string> warnings,
                                  Func<Cell, bool> which)
    {
        int refitted = 0;
        List<Measured> measured = MeasureAll(drawing);
        foreach (Measured entry in measured)
        {
            if (!which(entry.Content))
                continue;

            SheetFormatCells.Cell? wall = SeatedIn(walls, entry);
            if (wall is null)
                continue;

            // A value is graded in the strip beside its captions, so that growing into the caption
            // is counted as overflowing.
            SheetFormatCells.Cell room = entry.Content.Value ? RoomBesideItsCaptions(entry, measured, walls, wall) : wall;
            // Captions are held only to the tables' minimum. A value is held to the sheet's own
            // lettering floor.
            double fitted = RefitFor(entry.Content, entry.Anchor, room, entry.Content.Value ? floor : MinCharHeightMetres);
            // RefitFor never returns more than the current height. Equality therefore means
            // nothing needs changing.
            if (fitted >= entry.Content.CharHeightMetres)
                continue;

            if (!SetCharHeight(entry.Annotation, fitted))
            {
                warnings.Add($"title block: {Needs(entry.Content, room)} and SolidWorks refused the smaller font — it still prints over its neighbour");
                continue;
            }

            refitted++;
        }

        // The next pass re-measures the document, so the new heights must be rebuilt in first.
        if (refitted > 0)
            drawingModelDoc.EditRebuild3();

        return refitted;
    }

    private static string Needs(Cell content, SheetFormatCells.Cell room)
    {
        return $"'{Quote(content.Text)}' needs {Mm(RectGeometry.Width(content.Box))} x {Mm(RectGeometry.Height(content.Box))} mm " +
               $"at {Mm(content.CharHeightMetres)} mm in a {Mm(room.Width)} x {Mm(room.Height)} mm cell";
    }

    /// <summary>
    /// Every note no cell seats that prints over a neighbour is shrunk by as many steps as its
    /// overrun of the notes it overlaps asks for.
    /// </summary>
    private static int ShrinkOffNeighbours(IModelDoc2 drawingModelDoc,
                                           IDrawingDoc drawing,
                                           IReadOnlyList<SheetFormatCells.Cell> walls,
                                           List<string> warnings)
    {
        List<Measured> measured = MeasureAll(drawing);
        List<Cell> boxes = measured.Select(entry => entry.Content).ToList();
        int shrunk = 0;
        foreach (int index in OverrunningCells(boxes))
        {
            // Seated notes have already been refitted against their cells, so only notes no cell
            // seats are shrunk here.
            if (SeatedIn(walls, measured[index]) is not null)
                continue;

            double overrun = boxes.Where((other, at) => at != index && RectGeometry.Intersect(boxes[index].Box, other.Box))
                                  .Select(other => Overrun(boxes[index], other))
                                  .DefaultIfEmpty(1d)
                                  .Max();
            double fitted = FittedCharHeight(boxes[index].CharHeightMetres, overrun);
            if (fitted >= boxes[index].CharHeightMetres)
                continue;

            if (SetCharHeight(measured[index].Annotation, fitted))
                shrunk++;
            else
                warnings.Add($"title block: '{Quote(boxes[index].Text)}' prints over its neighbour and SolidWorks refused the smaller font");
        }

        if (shrunk > 0)
            drawingModelDoc.EditRebuild3();

        return shrunk;
    }

    /// <summary>What is still wrong on the sheet once every refit has been made, appended to <paramref name="warnings"/>.</summary>
    /// <returns>The linked values that still overflow their room, re-checked against the document.</returns>
    /// <remarks>
    /// An overflow is measured against the cell a note is seated in, or for a value the room
    /// beside its captions, not against whatever happens to lie under it.
    /// </remarks>
    private static IReadOnlyList<string> ReportSurvivors(IDrawingDoc drawing, IReadOnlyList<SheetFormatCells.Cell> walls, List<string> warnings)
    {
        List<Measured> measured = MeasureAll(drawing);
        List<string> overlapping = new();
        for (int index = 0; index < measured.Count; index++)
        {
            // Each pair is checked once, with index below other, so one overlap is reported once.
            for (int other = index + 1; other < measured.Count; other++)
            {
                if (RectGeometry.Intersect(measured[index].Content.Box, measured[other].Content.Box))
                    overlapping.Add($"'{Quote(measured[index].Content.Text)}' over '{Quote(measured[other].Content.Text)}'");
            }
        }

        List<string> survivors = new();
        List<string> overrunning = new();
        List<string> explanations = new();
        foreach (Measured entry in measured)
        {
            SheetFormatCells.Cell? wall = SeatedIn(walls, entry);
            if (wall is null)
                continue;

            SheetFormatCells.Cell room = entry.Content.Value ? RoomBesideItsCaptions(entry, measured, walls, wall) : wall;
            if (!Overflows(entry.Content, room))
                continue;

            survivors.Add($"'{Quote(entry.Content.Text)}'");
            // Captions are counted as crossing their wall, but only values are returned as
            // overruns with a size explanation.
            if (!entry.Content.Value)
                continue;

            overrunning.Add(Quote(entry.Content.Text));
            explanations.Add(Needs(entry.Content, room));
        }

        if (overlapping.Count > 0)
            warnings.Add($"title block: {overlapping.Count} value(s) still print over another cell's text: {string.Join(", ", overlapping)}");
        if (survivors.Count > 0)
            warnings.Add($"title block: {survivors.Count} value(s) still cross their cell wall: {string.Join(", ", survivors)}");
        if (explanations.Count > 0)
            warnings.Add($"title block: these values still print past their cell once fitted: {string.Join("; ", explanations)}");

        return overrunning;
    }

    /// <summary>
    /// The strip of cell a linked value can grow into: its cell narrowed to the captions on its
    /// own line in the same cell — a caption left of the value's centre bounds it on the left,
    /// one right of it bounds it on the right.
    /// </summary>
    private static SheetFormatCells.Cell RoomBesideItsCaptions(Measured value,
                                                               IReadOnlyList<Measured> measured,
                                                               IReadOnlyList<SheetFormatCells.Cell> walls,
                                                               SheetFormatCells.Cell wall)
    {
        double left = wall.Left;
        double right = wall.Right;
        double valueCentre = RectGeometry.CentreX(value.Content.Box);
        foreach (Measured other in measured.Where(other => other.Note != value.Note
                                                           && OnTheSameLine(value.Content.Box, other.Content.Box)
                                                           && SeatedIn(walls, other) == wall
                                                           && !other.Content.Value))
        {
            // A caption left of the value's centre caps the left edge at its right side; any other
            // caption caps the right edge at its left side. The width is clamped at zero when
            // captions crowd each other.
            if (RectGeometry.CentreX(other.Content.Box) < valueCentre)
                left = Math.Max(left, other.Content.Box[2]);
            else
                right = Math.Min(right, other.Content.Box[0]);
        }

        return new SheetFormatCells.Cell(left, wall.Bottom, Math.Max(0, right - left), wall.Height);
    }

    private static bool OnTheSameLine(double[] a, double[] b)
    {
        double overlap = Math.Min(a[3], b[3]) - Math.Max(a[1], b[1]);
        // Two boxes share a line when their vertical overlap is at least half the shorter box's
        // height.
        return overlap >= Math.Min(RectGeometry.Height(a), RectGeometry.Height(b)) * SameLineShare;
    }

    private static SheetFormatCells.Cell? SeatedIn(IReadOnlyList<SheetFormatCells.Cell> walls, Measured entry)
    {
        return TitleBlockCellGrid.Seating(walls, entry.Content.Box, entry.Anchor);
    }

    /// <summary>Every note that prints text on the sheet's drawing sheet, with its measured box and size.</summary>
    private static List<Measured> MeasureAll(IDrawingDoc drawing)
    {
        List<Measured> measured = new();
        // A missing sheet view or note list yields an empty list, so every pass becomes a no-op.
        if (DrawingViewWalk.SheetView(drawing, null) is not IView sheet || sheet.GetNotes() is not object[] notes)
            return measured;

        foreach (INote note in notes.OfType<INote>())
        {
            if (Measure(note) is { } entry)
                measured.Add(entry);
        }

        return measured;
    }

    /// <summary>
    /// How far, as a factor ≥ 1, <paramref name="cell"/>'s text overruns <paramref name="other"/> —
    /// its width over the part of it left clear, so a note barely grazing its neighbour asks for
    /// far less than one covering it.
    /// </summary>
    private static double Overrun(Cell cell, Cell other)
    {
        double width = Math.Max(1e-9, cell.Box[2] - cell.Box[0]);
        // Only the horizontal overlap counts here; the vertical overlap was already established by
        // Intersect.
        double overlap = Math.Min(cell.Box[2], other.Box[2]) - Math.Max(cell.Box[0], other.Box[0]);
        // The width is divided by the width left clear. For example, a 10 mm box overlapping 4 mm
        // gives 10/6 ≈ 1.67. The 1e-9 guards keep a zero width, or a full cover, from dividing by
        // zero.
        return overlap <= 0 ? 1 : width / Math.Max(1e-9, width - overlap);
    }

    /// <summary>A note's text, measured the way it is drawn on the sheet.</summary>
    private static Measured? Measure(INote note)
    {
        try
        {
            string text = note.GetText();
            if (string.IsNullOrWhiteSpace(text))
                return null;

            // GetExtent reports the box between its two opposite corners in whichever order the
            // note's anchor sits, so the ordering is normalised here rather than trusted.
            if (note.GetExtent() is not double[] extent || extent.Length < 6)
                return null;

            if (note.GetAnnotation() is not IAnnotation annotation)
                return null;

            // A note with no positive letter height is dropped, which keeps every later height
            // ratio free of a divide by zero.
            if (annotation.GetTextFormat(0) is not ITextFormat format || format.CharHeight <= 0)
                return null;

            double[]? anchor = null;
            try
            {
                anchor = annotation.GetPosition() as double[];
            }
            catch
            {
                // A note without a readable position is measured without one.
            }

            // Any failure while measuring a note drops that note alone, not the whole sheet.
            return new Measured(note, annotation, Cell.Written(text, SheetBoxOf(extent), format.CharHeight, PrintsALinkedValue(note)), anchor);
        }
        catch
        {
            return null;
        }
    }

    private static double[] SheetBoxOf(double[] extent)
    {
        return new[]
        {
            Math.Min(extent[0], extent[3]),
            Math.Min(extent[1], extent[4]),
            Math.Max(extent[0], extent[3]),
            Math.Max(extent[1], extent[4]),
        };
    }

    /// <summary>Whether the note currently carries a linked document property value.</summary>
    private static bool PrintsALinkedValue(INote note)
    {
        string? markup = ComRead.Attempt("INote.PropertyLinkedText", () => note.PropertyLinkedText).Value;
        return markup is not null && PropertyLinkParser.ExtractLinks(markup).Count > 0;
    }

    private static bool SetCharHeight(IAnnotation annotation, double charHeightMetres)
    {
        try
        {
            if (annotation.GetTextFormat(0) is not ITextFormat format)
                return false;

            format.CharHeight = charHeightMetres;
            // The format is read, changed and written back, so that only the height changes and
            // the note's other lettering is kept.
            return annotation.SetTextFormat(0, false, format);
        }
        catch
        {
            return false;
        }
    }

    private static string Quote(string text) => DrawingText.Quote(text);

    public static string Mm(double metres) => UnitConvert.MetersToMm(metres).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>A note's printed text, its box on the sheet and its letter size.</summary>
    /// <remarks>
    /// <see cref="WrittenLines"/> is how many lines the author wrote: a line the layout breaks
    /// onto adds to <see cref="Box"/>'s height, but not to the lines written.
    /// </remarks>
    public readonly record struct Cell(string Text, double[] Box, double CharHeightMetres, int WrittenLines = 1, bool Value = false)
    {
        public static Cell Written(string text, double[] box, double charHeightMetres, bool value = false)
        {
            // The line count is taken before trimming. Leading or trailing breaks therefore still
            // count as written lines.
            return new Cell(text.Trim(), box, charHeightMetres, text.Split(LineBreak).Length, value);
        }

        /// <summary>
        /// Whether a linked value that is a single word prints on more lines than were written —
        /// that is, its word is broken across lines.
        /// </summary>
        /// <remarks>
        /// A phrase that wraps between words is not one of them: its own line breaks already give
        /// it the shortest layout the text allows. CJK text has no spaces but takes breaks between
        /// its letters, so text holding any is not one word either.
        /// </remarks>
        public bool BreaksAWord => Value && IsOneWord(Text) && PrintedLines > WrittenLines;

        private int PrintedLines => CharHeightMetres <= 0
            ? 1
            : (int)Math.Round(RectGeometry.Height(Box) / (CharHeightMetres * LineHeightFactor));

        private static bool IsOneWord(string text) =>
            !text.Any(char.IsWhiteSpace) && !BreaksBetweenLetters.IsMatch(text);
    }

    /// <summary>What a fit did to the sheet, and what it could not stop.</summary>
    /// <param name="Refitted">How many title block notes were moved, resized or stacked.</param>
    /// <param name="Overruns">
    /// The linked values that still overflow their room once the fit has been made; every note that
    /// does is also reported through the <see cref="Apply"/> warnings.
    /// </param>
    public sealed record Fit(int Refitted, IReadOnlyList<string> Overruns)
    {
        public static readonly Fit Nothing = new(0, Array.Empty<string>());
    }

    /// <summary>A note on the sheet, its annotation, its measured text, and where that text is drawn from.</summary>
    private readonly record struct Measured(INote Note, IAnnotation Annotation, Cell Content, double[]? Anchor);
}
