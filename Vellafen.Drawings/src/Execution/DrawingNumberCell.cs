using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// The reach of the drawing's <c>DWG. NO.</c> = <c>$PRPSHEET:{DrawingNumber}</c>
/// note: the document property linked to text sizes by the drawn glyphs,
/// so it sizes to the drawing number's length while its two-letter
/// capital neighbour does not (<c>.vellafen/reports/0014</c>). This fit
/// keeps it inside its own cell — shrinks too, observation 4.3 — and
/// keeps it from reading across the cell wall beside it, like the
/// <c>CAD FILE</c> name before it. Sheet geometry and the neighbour
/// notes are in metres; axis 0 is right, each note an
/// <c>[x0, y0, x1, y1]</c> box on the sheet.
/// </summary>
public static class DrawingNumberCell
{
    // The sheet's real right margin (.vellafen/reports/0015, bug 2.2): with
    // no note and no wall to its right, the number may stretch out to it.
    private const double SheetRightMarginM = 0.0127;

    /// <summary>
    /// The three results are distinct empty lists, so callers tell them apart by reference, not by
    /// content.
    /// </summary>
    private static readonly IReadOnlyList<string> FitsItsCell = [];

    private static readonly IReadOnlyList<string> Unmeasured = new string[0];

    private static readonly IReadOnlyList<string> SaidByTheTitleBlockFit = new string[0];

    /// <summary>
    /// Fits the drawing's sheet number into the cell it prints in — shrinking
    /// and refitting it one step at a time so the text is read as a whole;
    /// <c>FitsItsCell</c> when it fits, the text when it still overruns, or
    /// <c>Unmeasured</c> when the sheet can't be read.
    /// </summary>
    public static IReadOnlyList<string> Fit( IModelDoc2 drawingModelDoc,
                                             double sheetWidthM,
                                             List<string> warnings )
    {
        try
        {
            // A non-positive width, a document that is not a drawing, or no note carrying the
            // drawing number all count as fitting, so nothing is warned on sheets this fit cannot
            // apply to.
            if ( sheetWidthM <= 0 ||
                 drawingModelDoc is not IDrawingDoc drawing ||
                 Find( drawingModelDoc ) is not { } shown )
            {
                return FitsItsCell;
            }

            // The floor is read once and shared by both paths, so neither shrinks the text below
            // the smallest size this sheet prints.
            var floor = TitleBlockTextFitter.FloorOn( drawing, warnings );

            // A grid cell holding the note decides the path: with a wall the note is fitted inside
            // it; without one its room is measured against the neighbouring notes.
            return TitleBlockCellGrid.Holding( TitleBlockCellGrid.Read( drawingModelDoc,
                                                                        warnings ),
                                               shown.Extent,
                                               shown.Anchor ) is { } wall
                ? InsideItsCell( drawingModelDoc, shown, wall, floor, warnings )
                : ClearOfItsNeighbours( drawingModelDoc,
                                        shown,
                                        sheetWidthM,
                                        floor,
                                        warnings );
        }
        catch ( Exception ex )
        {
            // Any exception from the COM calls lands here, so a failed fit becomes a warning and
            // the drawing is still produced.
            warnings.Add( "DWG. NO. / CAD FILE cell fit failed " +
                          $"({ex.GetType().Name}: {ex.Message}) — " +
                          "the cell may still print over its neighbour" );

            return Unmeasured;
        }
    }

    /// <summary>
    /// One resolved drawing number — its note, its text format and where it
    /// prints — captured for the refit loop, and the cell and print it names.
    /// </summary>
    private sealed record Shown( INote Note,
                                 IAnnotation Annotation,
                                 ITextFormat Format,
                                 double[] Extent,
                                 double[] Anchor,
                                 string Text,
                                 List<double[]> Neighbours )
    {
        public string Cell =>
            "DWG. NO. / CAD FILE cell: '" + DrawingText.Quote( Text ) + "'";

        /// <summary>
        /// The overrun result carries the note text as its single entry.
        /// </summary>
        public IReadOnlyList<string> Overrun => [Text];

        /// <summary>
        /// Where the text would measure if <paramref name="extent"/> held it
        /// at the present height — the note may have refitted, and <see cref="Format"/>
        /// says what its letters are.
        /// </summary>
        public TitleBlockTextFitter.Cell At( double[] extent ) =>
            TitleBlockTextFitter.Cell.Written( Text, extent, Format.CharHeight );
    }

    /// <summary>
    /// The drawing's sheet number and the note printing it — the one note
    /// whose linked text is <c>$PRPSHEET:{DrawingNumber}</c>, so the title
    /// block's other two-letter capital fields are not confused for it —
    /// with the extent of every other note this fit must clear.
    /// </summary>
    private static Shown? Find( IModelDoc2 drawingModelDoc )
    {
        INote? target = null;
        var others = new List<double[]>();

        foreach ( var note in SheetNoteReader.SheetNotes( drawingModelDoc ) )
        {
            // Only the first note linked to the drawing number becomes the target; later matches
            // fall through and are counted as neighbours like any other note.
            if ( target is null &&
                 TitleBlockNumber.IsShownBy(
                     ComRead.Attempt( "INote.PropertyLinkedText",
                                      () => note.PropertyLinkedText ).Value ) )
            {
                target = note;
                continue;
            }

            // Notes whose extent cannot be read are left out of the neighbours, so they never
            // bound the room.
            if ( SheetNoteReader.NoteExtent( note ) is { } extent )
            {
                others.Add( extent );
            }
        }

        // A zero or negative character height is rejected, since the fit scales from it and could
        // never step down.
        if ( target is { } match &&
             SheetNoteReader.NoteExtent( match ) is { } at &&
             match.GetAnnotation() is IAnnotation annotation &&
             annotation.GetTextFormat( 0 ) is ITextFormat { CharHeight: > 0 } format )
        {
            return new Shown(
                target,
                annotation,
                format,
                at,
                ComRead.Attempt( "IAnnotation.GetPosition",
                                 () => annotation.GetPosition() as double[] )
                       .Value,
                ComRead.Attempt( "INote.GetText", () => target.GetText() )
                       .Value ?? "",
                others );
        }

        return null;
    }

    /// <summary>
    /// The fit for the number the grid has a wall for: the note is shrunk
    /// inside that wall, and what still overruns is left to the title
    /// block's own fit to report.
    /// </summary>
    private static IReadOnlyList<string> InsideItsCell( IModelDoc2 drawingModelDoc,
                                                        Shown shown,
                                                        SheetFormatCells.Cell wall,
                                                        double floorMetres,
                                                        List<string> warnings )
    {
        // Reference inequality is the change test: ShrunkInto returns the original array when no
        // refit ran, and a new one after it re-reads the layout. A refused refit (null) adds no
        // warning here because Resized already added one.
        if ( ShrunkInto( drawingModelDoc, shown, wall, floorMetres, warnings ) is { } extent &&
             extent != shown.Extent )
        {
            warnings.Add( shown.Cell + " ran out of its cell — font reduced to " +
                          TitleBlockTextFitter.Mm( shown.Format.CharHeight ) +
                          " mm (value kept 1:1, no characters dropped)" );
        }

        return SaidByTheTitleBlockFit;
    }

    /// <summary>
    /// The drawing number on a sheet whose grid draws no wall around it: its
    /// room runs from its own left edge to the next note along to its right —
    /// read directly off the sheet — or to the sheet's right margin, and only
    /// its own print is refitted.
    /// </summary>
    private static IReadOnlyList<string> ClearOfItsNeighbours( IModelDoc2 drawingModelDoc,
                                                               Shown shown,
                                                               double sheetWidthM,
                                                               double floorMetres,
                                                               List<string> warnings )
    {
        // Worked example: a note box from x 0.30 to 0.34 on a 0.42 m sheet with no neighbour to
        // its right gets room from 0.30 out to 0.42 − 0.0127 = 0.4073, a width of 0.1073 m.
        var room = UpTo( RightBoundFor( shown.Extent, shown.Neighbours, sheetWidthM ),
                         shown.Extent );

        // The width is zero or less only when the bound sits at or left of the note's own left
        // edge.
        if ( TitleBlockCellGrid.UsableWidth( room ) <= 0 )
        {
            // `UpTo` only widens this number's right, so a note anchored past
            // its own right wall has no room at all.
            warnings.Add( shown.Cell + " is anchored past the right wall of its " +
                          "own cell — no font size can keep it inside; reposition " +
                          "the cell text in the sheet format" );

            return shown.Overrun;
        }

        if ( ShrunkInto( drawingModelDoc, shown, room, floorMetres, warnings ) is not
             { } extent )
        {
            // The refusal itself says why the print went unverified.
            return shown.Overrun;
        }

        var size = TitleBlockTextFitter.Mm( shown.Format.CharHeight );

        // The overflow test is repeated here because the loop in ShrunkInto also ends when the
        // floor is reached with the text still out.
        if ( TitleBlockTextFitter.Overflows( shown.At( extent ), room ) )
        {
            warnings.Add( shown.Cell + " still crosses its cell wall at " + size +
                          " mm, the smallest text this sheet prints — shorten " +
                          "the drawing number rather than printing it smaller" );

            return shown.Overrun;
        }

        // The fit only held at a smaller font: say what size it printed at.
        if ( extent != shown.Extent )
        {
            warnings.Add( shown.Cell + " overflowed its cell — font reduced to " + size +
                          " mm so the full name fits (value kept 1:1, no characters " +
                          "dropped)" );
        }

        return FitsItsCell;
    }

    /// <summary>
    /// What <paramref name="shown"/> prints as: its own extent when it already
    /// fits its <paramref name="room"/>, otherwise the extent it settled at once
    /// refitted — one step per pass, the layout re-read after each refit, down
    /// to the floor — so the text is read as a whole at the largest size that
    /// fits it inside its own cell (<c>.vellafen/reports/0014</c>, observation
    /// 4.3). <c>null</c> when a refit was wanted and SolidWorks refused it.
    /// </summary>
    private static double[]? ShrunkInto( IModelDoc2 drawingModelDoc,
                                         Shown shown,
                                         SheetFormatCells.Cell room,
                                         double floorMetres,
                                         List<string> warnings )
    {
        var extent = shown.Extent;

        // The counter caps the passes at the steps between the present height and the floor, so a
        // refit that never ends the overflow cannot loop forever; the loop stops early once the
        // text measures inside its room.
        for ( var size = TitleBlockTextFitter.StepsDownTo( floorMetres,
                                                           shown.Format.CharHeight );
              size >= 0 && TitleBlockTextFitter.Overflows( shown.At( extent ), room );
              size-- )
        {
            // CharHeight is read again every pass, because Resized writes the new height into the
            // same format object.
            var at = shown.Format.CharHeight;
            var wanted = TitleBlockTextFitter.RefitFor( shown.At( extent ),
                                                        shown.Anchor,
                                                        room,
                                                        floorMetres );

            // No smaller height on offer means the floor was reached; the last measured extent is
            // returned so the caller can report the overrun.
            if ( wanted >= at )
            {
                break; // The floor reached with the full name still out.
            }

            if ( !Resized( drawingModelDoc,
                           shown,
                           wanted,
                           warnings ) )
            {
                return null;
            }

            // The refit moves the print — measure what now prints.
            extent = SheetNoteReader.NoteExtent( shown.Note ) ?? extent;
        }

        return extent;
    }

    /// <summary>
    /// The room from the left edge of <paramref name="box"/> out to
    /// <paramref name="bound"/>, at the box's own height.
    /// </summary>
    private static SheetFormatCells.Cell UpTo( double bound, double[] box ) =>
        new( box[0], box[1], bound - box[0], RectGeometry.Height( box ) );

    /// <summary>
    /// Sets <paramref name="shown"/> to <paramref name="charHeightMetres"/>
    /// and rebuilds, reporting whether SolidWorks took the format.
    /// </summary>
    private static bool Resized( IModelDoc2 drawingModelDoc,
                                 Shown shown,
                                 double charHeightMetres,
                                 List<string> warnings )
    {
        // The height is set on the captured format before it is applied; when SetTextFormat
        // refuses it, the object still holds the new height even though the sheet does not.
        shown.Format.CharHeight = charHeightMetres;

        if ( !shown.Annotation.SetTextFormat( 0, false, shown.Format ) )
        {
            warnings.Add( shown.Cell + " overflows its cell and SolidWorks refused " +
                          "the smaller font — it still prints over the cell beside it" );

            return false;
        }

        // The rebuild comes before anything is re-measured, so the next extent read reflects the
        // new height.
        drawingModelDoc.EditRebuild3();

        return true;
    }

    /// <summary>
    /// The right bound a cell's text may reach: the left edge of the nearest
    /// neighbouring note sitting to its right and overlapping it vertically,
    /// falling back to <paramref name="sheetWidthM"/> minus
    /// <see cref="SheetRightMarginM"/>. Cell boundaries are invisible in the
    /// geometry this fit reads.
    /// </summary>
    private static double RightBoundFor( double[] extent,
                                         List<double[]> neighbours,
                                         double sheetWidthM )
    {
        // The margin is the fallback bound; neighbours can only pull it further left.
        var bound = sheetWidthM - SheetRightMarginM;

        foreach ( var box in neighbours )
        {
            // A neighbour counts only when its left edge is right of the note's left edge, it
            // overlaps the note vertically (boxes that just touch count), and it is nearer than
            // the present bound; so the nearest qualifying left edge wins.
            if ( box[0] > extent[0] &&
                 box[3] >= extent[1] &&
                 extent[3] >= box[1] &&
                 box[0] < bound )
            {
                bound = box[0];
            }
        }

        return bound;
    }
}
