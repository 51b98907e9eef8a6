using Vellafen.Drawings.Contracts;
using Vellafen.FeatureEngine.Base;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Writes the policy's learned free-text notes into an open drawing.
/// Notes bound for the notes column are offered to the title block first:
/// its native title-block table, then the empty cells of the sheet format.
/// Everything else is inserted as a plain sheet note, placed at its learned
/// normalized position (scaled against the live sheet) or stacked at the
/// notes block, typed with the learned font and colour, and finally moved
/// clear of what is already on the sheet. A note the host refuses is
/// warned about and skipped.
/// </summary>
public static class AnnotationWriter {
	/// <summary>
	/// The minimum vertical pitch between stacked notes, in metres.
	/// </summary>
	internal const double FallbackLineSpacing = 0.008;

	/// <summary>
	/// The fallback stack's left edge, as a fraction of the sheet width.
	/// </summary>
	internal const double FallbackStackXNorm = 0.05;

	/// <summary>
	/// The fallback stack's first line, as a fraction of the sheet height
	/// (from the bottom). Stacking runs downward from here.
	/// </summary>
	internal const double FallbackStackYNorm = 0.5;

	/// <summary>
	/// Width assumed for a title-block table cell whose width the host does
	/// not report.
	/// </summary>
	private const double UnsizedCellWidthMetres = 0.030;

	/// <summary>Height assumed for a title-block table cell whose height the host does not report.</summary>
	private const double UnsizedCellHeightMetres = 0.008;

	private const string UnreadableCellMarker = "?";

	/// <summary>
	/// Writes the given policy's custom notes onto the open drawing. Notes
	/// packed into the title block are not written again; the others are
	/// inserted on the sheet, positioned, typed and coloured, then flowed
	/// clear of the keep-outs and of the notes already on the sheet.
	/// </summary>
	/// <param name="policy">The annotation policy carrying
	/// <see cref="AnnotationPolicy.CustomNotes"/>; may be null or empty.</param>
	/// <param name="sheetWidthM">The live sheet width, in metres.</param>
	/// <param name="sheetHeightM">The live sheet height, in metres.</param>
	/// <param name="keepOutsMetres">Extents the new notes must stay clear
	/// of, in sheet metres; left-bottom origin.</param>
	/// <param name="notesColumn">The title block's notes column where the
	/// sheet format has one; null skips the sheet-format cell fill.</param>
	/// <param name="borderMarginMetres">The sheet margin the flow honours.</param>
	public static void WriteNotes(
		IModelDoc2 drawingModelDoc,
		AnnotationPolicy? policy,
		double sheetWidthM,
		double sheetHeightM,
		List<string> warnings,
		IReadOnlyList<double[]>? keepOutsMetres = null,
		WrapperResolver? resolver = null,
		NotesColumnContext? notesColumn = null,
		double borderMarginMetres = 0.0) {
		if (policy == null || policy.CustomNotes.Count == 0) {
			return;
		}

		// Notes bound for the notes column go into the title block first;
		// what could not be placed there continues below.
		var writtenIntoFormat = WriteNotesColumnIntoFormat(
			drawingModelDoc, policy, sheetWidthM, sheetHeightM, notesColumn, resolver, warnings);

		// Already on the sheet: collected before the new notes go on.
		var occupied = MeasuredNoteBoxes(drawingModelDoc, warnings);

		var (stackX, stackY) = policy.NotesNormalizedPosition is { Length: >= 2 }
			? SheetGeometry.ToSheetMetres(policy.NotesNormalizedPosition, sheetWidthM, sheetHeightM)
			: (FallbackStackXNorm * sheetWidthM, FallbackStackYNorm * sheetHeightM);
		// The pitch is 1.6 times the font height, never less than 8 mm. For example, a 4 mm font
		// gives 6.4 mm and is raised to 8 mm, while a 6 mm font gives 9.6 mm.
		var lineSpacing = Math.Max(
			FallbackLineSpacing,
			UnitConvert.MmToMeters(policy.NoteFontHeightMm.GetValueOrDefault()) * 1.6);
		var fallbackStackCount = 0;

		var inserted =
			new List<(PlannedNote Planned, INote Note, IAnnotation? Annotation,
				double X, double Y)>();
		var placedSpots = new List<(double X, double Y)>();

		foreach (var note in policy.CustomNotes) {
			// Blank notes are skipped, and notes already packed into the
			// title block are not written twice.
			if (string.IsNullOrWhiteSpace(note.Text) || writtenIntoFormat.Contains(note)) {
				continue;
			}

			try {
				// The selection is cleared so the note is inserted with nothing selected.
				drawingModelDoc.ClearSelection2(true);

				var insertedNote = drawingModelDoc.InsertNote(note.Text) as INote;
				if (insertedNote == null) {
					warnings.Add($"note '{DrawingText.Quote(note.Text)}' could not be inserted (InsertNote returned null)");
					continue;
				}

				var annotation = insertedNote.GetAnnotation() as IAnnotation;

				double x;
				double y;
				if (note.NormalizedPosition is { Length: >= 2 }) {
					(x, y) = SheetGeometry.ToSheetMetres(
						note.NormalizedPosition, sheetWidthM, sheetHeightM);
					// Two notes may share a learned position; the later one
					// steps a line down so the two do not overprint.
					y = FirstFreeLine(placedSpots, x, y, lineSpacing);
				} else {
					x = stackX;
					// Unpositioned notes stack downward from the notes block, one pitch each. On a
					// 0.297 m high sheet with the fallback origin, the first note sits at y =
					// 0.1485 and the second at 0.1405 with an 8 mm pitch.
					y = stackY - fallbackStackCount * lineSpacing;
					fallbackStackCount++;
					warnings.Add($"note '{DrawingText.Quote(note.Text)}' has no learned position — stacked in the notes block (approximated)");
				}

				var asWritten = note.AsWritten;
				if (asWritten != null && annotation != null) {
					foreach (var detail in NoteAsWrittenWriter.Dress(drawingModelDoc, insertedNote, annotation, asWritten)) {
						warnings.Add($"note '{DrawingText.Quote(note.Text)}': {detail}");
					}
				}

				// A missing annotation short-circuits the call, so it is reported the same way as
				// a refused move.
				if (annotation == null || !annotation.SetPosition2(x, y, 0.0)) {
					warnings.Add($"note '{DrawingText.Quote(note.Text)}' inserted but could not be positioned");
				}

				// A note carrying its as-written form keeps that typography.
				if (note.AsWritten == null) {
					ApplyTypography(annotation, policy, warnings, note.Text);
				}
				ApplyColor(annotation, note, warnings);

				// Track this note for post-loop flowing.
				placedSpots.Add((x, y));
				// The position in this list becomes the flow id, which is parsed back to an index
				// after solving.
				inserted.Add((note, insertedNote, annotation, x, y));
			} catch (Exception ex) {
				// One note refusing to insert does not fail the whole set.
				warnings.Add($"note '{DrawingText.Quote(note.Text)}' failed: {ex.Message}");
			}
		}

		// Move each inserted note clear of everything already on the sheet.
		FlowInsertedNotes(
			inserted, sheetWidthM, sheetHeightM,
			Merged(keepOutsMetres, occupied), warnings, borderMarginMetres);
	}

	/// <summary>
	/// The first line at or below <paramref name="y"/>, stepping one
	/// <paramref name="lineSpacing"/> at a time, with no taken spot on it
	/// at <paramref name="x"/>.
	/// </summary>
	internal static double FirstFreeLine(
		IReadOnlyList<(double X, double Y)> taken,
		double x, double y, double lineSpacing) {
		if (lineSpacing <= 0) return y;
		// Spots within half a pitch of the candidate in both x and y count as the same line.
		var tolerance = lineSpacing * 0.5;
		var line = y;
		// Bounded by the taken spots — each step clears at most one.
		for (var step = 0; step < taken.Count + 1; step++) {
			var free = !taken.Any(spot =>
				Math.Abs(spot.X - x) < tolerance && Math.Abs(spot.Y - line) < tolerance);
			if (free) return line;
			line -= lineSpacing;
		}
		return line;
	}

	/// <summary>
	/// Extents, in sheet metres, of the notes already on the sheet, so newly
	/// written notes never land on them. A note whose extent the host cannot
	/// report is counted and surfaced, not guessed.
	/// </summary>
	private static List<double[]> MeasuredNoteBoxes(
		IModelDoc2 drawingModelDoc, List<string> warnings) {
		var boxes = new List<double[]>();
		var blind = 0;
		try {
			foreach (var note in SheetNoteReader.SheetNotes(drawingModelDoc)) {
				var box = SheetNoteReader.NoteExtent(note);
				if (box != null) {
					boxes.Add(box);
				} else {
					blind++;
				}
			}
		} catch (Exception ex) {
			// On a failure part-way through, the boxes measured so far are still returned.
			warnings.Add($"the text already on the sheet could not be measured "
				+ $"({ex.GetType().Name}: {ex.Message}) — a new note may be written "
				+ "over the title block");
			return boxes;
		}
		if (blind > 0) {
			warnings.Add($"{blind} note(s) already on the sheet report no extent "
				+ "— a new note may be written over them");
		}
		return boxes;
	}

	private static IReadOnlyList<double[]> Merged(
		IReadOnlyList<double[]>? keepOuts,
		IReadOnlyList<double[]> occupied) {
		// With nothing measured on the sheet, the caller's list is returned as is, without a copy.
		if (occupied.Count == 0) {
			return keepOuts ?? Array.Empty<double[]>();
		}
		var all = new List<double[]>(occupied);
		if (keepOuts != null) {
			all.AddRange(keepOuts);
		}
		return all;
	}

	/// <summary>
	/// The title block's notes column: its left edge as a fraction of the
	/// sheet width and the bottom of its drawn grid as a fraction of the
	/// sheet height.
	/// </summary>
	public sealed record NotesColumnContext(
		double ClusterLeftNorm,
		double GridBottomNorm);

	/// <summary>
	/// Writes the notes-column notes into the title block: first into the
	/// native title-block table, then, where a notes column and the
	/// sheet-format cell insert are available, into the sheet format's empty
	/// cells. Returns the notes written there; the rest stay for the sheet
	/// flow.
	/// </summary>
	private static System.Collections.Generic.HashSet<PlannedNote> WriteNotesColumnIntoFormat(
		IModelDoc2 drawingModelDoc,
		AnnotationPolicy? policy,
		double sheetWidthM,
		double sheetHeightM,
		NotesColumnContext? notesColumn,
		WrapperResolver? resolver,
		List<string> warnings) {
		var handled = new System.Collections.Generic.HashSet<PlannedNote>();
		// The null-forgiving operator relies on WriteNotes returning early on a null policy.
		var notes = policy!.CustomNotes
			.Where(n => string.Equals(n.PlacementSource, "notes_column", StringComparison.Ordinal)
				&& !string.IsNullOrWhiteSpace(n.Text)
				&& n.NormalizedPosition is { Length: >= 2 })
			.ToList();
		// Only notes with a learned position are offered to the title block. The rest always go
		// onto the sheet.
		if (notes.Count == 0) return handled;
		if (drawingModelDoc is not IDrawingDoc drawing) return handled;

		// The sheet's own title-block table, when the template carries one.
		var writtenNative =
			TryFillNativeTitleBlockTable(drawingModelDoc, drawing, policy, notes, warnings);
		if (writtenNative.Count > 0) {
			foreach (var note in writtenNative) handled.Add(note);
			// When the table took every note, the sheet-format fill is skipped entirely.
			if (handled.Count == notes.Count) {
				return handled;
			}
			notes = notes.Where(n => !handled.Contains(n)).ToList();
		}

		// Without the notes column there is no cell to measure.
		if (notesColumn is null) return handled;
		if (resolver is null
			|| !resolver.ResolveByName("SheetFormatCellInsert").Supported) return handled;
		var textsToPack = notes.Select(n => n.Text).ToList();

		try {
			drawingModelDoc.ClearSelection2(true);
			// EditTemplate switches the drawing into sheet-format editing, so the cell grid read
			// and the InsertNote calls below act on the format, not on the sheet.
			drawing.EditTemplate();
			IReadOnlyList<SheetFormatCells.Placement>? placed;
			try {
				var cellGrid = TitleBlockCellGrid.OfOpenTemplate(
					drawingModelDoc, 0.4 * sheetHeightM);
				if (!cellGrid.Usable) {
					warnings.Add($"the sheet format's cell grid could not be read "
						+ $"({cellGrid.Fault ?? "it draws no cell rules"})"
						+ " — the boilerplate was written as plain notes instead of "
						+ "into the title block");
				}
				placed = cellGrid.Usable
					? TryFillExistingCells(
						drawingModelDoc, drawing, policy, textsToPack,
						cellGrid.Horizontal, cellGrid.Vertical,
						notesColumn, sheetWidthM, sheetHeightM, warnings)
					: null;
			} finally {
				// This must run even when the grid read or the fill throws. Otherwise the drawing
				// stays in format editing, and every plain note written later lands in the format.
				drawing.EditSheet();
				drawingModelDoc.ClearSelection2(true);
			}
			// This is all or nothing: a partial fill hands no notes over as handled, so every note
			// still goes through the plain-note path.
			if (placed is { Count: > 0 }
				&& placed.Count == notes.Count) {
				foreach (var note in notes) {
					handled.Add(note);
				}
				warnings.Add($"boilerplate written into {placed.Count} existing "
					+ "empty title-block cell(s) — edit via Edit Sheet Format, "
					+ "like the rest of the title block");
			}
		} catch (Exception ex) {
			warnings.Add($"title-block cell fill failed: {ex.Message} — "
				+ "boilerplate kept as plain notes");
			// This is reached when ClearSelection2 or EditTemplate throws before the inner finally
			// is entered, so the switch back to the sheet is attempted again here.
			try {
				drawing.EditSheet();
			} catch (Exception exitEx) {
				warnings.Add("the drawing was left in Edit Sheet Format after that failure "
					+ $"({exitEx.GetType().Name}: {exitEx.Message}) — notes written after it "
					+ "may have landed in the format instead of the sheet; check the drawing "
					+ "before releasing");
			}
		}
		return handled;
	}

	/// <summary>
	/// Fills the empty editable cells of the sheet's native title-block
	/// table, one note per cell, smallest fitting cell first, at the largest
	/// font height the cell holds. Returns the notes written, or an empty set
	/// when there is no table, too few empty cells, a note fits no cell, or
	/// the write failed.
	/// </summary>
	private static System.Collections.Generic.HashSet<PlannedNote> TryFillNativeTitleBlockTable(
		IModelDoc2 drawingModelDoc,
		IDrawingDoc drawing,
		AnnotationPolicy policy,
		IReadOnlyList<PlannedNote> packed,
		List<string> warnings) {
		var handled = new System.Collections.Generic.HashSet<PlannedNote>();

		ITableAnnotation? titleBlockTable = null;
		try {
			var sheetView = DrawingViewWalk.SheetView(drawing, diagnostics: null);
			if (sheetView?.GetTableAnnotations() is object[] tables) {
				foreach (var raw in tables) {
					if (raw is ITableAnnotation candidate
						&& candidate.Type == (int)swTableAnnotationType_e.swTableAnnotation_TitleBlock) {
						titleBlockTable = candidate;
						break;
					}
				}
			}
		} catch (Exception ex) {
			warnings.Add($"the sheet format's title-block table could not be "
				+ $"read ({ex.GetType().Name}: {ex.Message}) — the boilerplate "
				+ "was written as plain notes instead");
			return handled;
		}
		if (titleBlockTable == null) return handled;

		// Writable empty cells are the note slots. Per-cell probe failures
		// are counted and surfaced; such a cell is left untouched.
		var emptyNoteCells = new List<(int Row, int Column, double WidthMetres, double HeightMetres)>();
		var probeFailures = 0;
		try {
			var rows = titleBlockTable.RowCount;
			var columns = titleBlockTable.ColumnCount;
			for (var row = 0; row < rows; row++) {
				for (var column = 0; column < columns; column++) {
					bool editable;
					try {
						editable = titleBlockTable.IsCellTextEditable(row, column);
					} catch {
						editable = false;
						probeFailures++;
					}
					if (!editable) continue;
					string text;
					try {
						text = titleBlockTable.get_Text2(row, column, true) ?? string.Empty;
					} catch {
						// A non-blank marker makes an unreadable cell count as filled, so it is
						// never written into.
						text = UnreadableCellMarker;
						probeFailures++;
					}
					// Only empty cells are boilerplate targets.
					if (!string.IsNullOrWhiteSpace(text)) continue;
					double widthMetres = 0, heightMetres = 0;
					try {
						widthMetres = titleBlockTable.GetColumnWidth(column);
					} catch {
						probeFailures++;
					}
					try {
						heightMetres = titleBlockTable.GetRowHeight(row);
					} catch {
						probeFailures++;
					}
					// A cell the host reports as zero-sized gets the assumed size, so it can still
					// be offered to the fit.
					if (widthMetres <= 0) widthMetres = UnsizedCellWidthMetres;
					if (heightMetres <= 0) heightMetres = UnsizedCellHeightMetres;
					emptyNoteCells.Add((row, column, widthMetres, heightMetres));
				}
			}
		} catch (Exception ex) {
			warnings.Add($"title-block table cells could not be measured "
				+ $"({ex.GetType().Name}: {ex.Message}) — the boilerplate "
				+ "was written as plain notes instead");
			return handled;
		}
		if (probeFailures > 0) {
			warnings.Add($"{probeFailures} title-block cell probe(s) failed "
				+ "— those cells were left untouched");
		}
		// When there are fewer empty cells than notes, the table is not used at all, so notes are
		// never split between the table and the sheet format.
		if (emptyNoteCells.Count < packed.Count) return handled;

		// Every packed note takes the smallest free cell it fits in; a note
		// that fits none leaves all of them to the plain-note path.
		var fontHeightMetres = (policy.NoteFontHeightMm is > 0 and var fontHeightMm)
			? fontHeightMm / 1000.0
			: 0.0024;
		// Cells are ranked by area, smallest first, so short notes take small cells and the larger
		// cells stay free for longer notes. The fit is greedy, one note at a time, in policy
		// order.
		var pool = emptyNoteCells
			.OrderBy(c => c.WidthMetres * c.HeightMetres)
			.ToList();
		var plan = new List<(PlannedNote Note, int Row, int Column, double HeightMetres)>();
		foreach (var note in packed) {
			var placedInto = -1;
			double fitHeight = 0;
			for (var i = 0; i < pool.Count; i++) {
				var fit = SheetFormatCells.FitFontToCell(
					note.Text, pool[i].WidthMetres, pool[i].HeightMetres,
					fontHeightMetres, 0.0015, 1.1, 1.6, 0.002, 0.0025);
				if (fit > 0) {
					placedInto = i;
					fitHeight = fit;
					break;
				}
			}
			// A single note that fits no remaining cell abandons the whole plan before anything is
			// written.
			if (placedInto < 0) {
				return handled;
			}
			plan.Add((note, pool[placedInto].Row, pool[placedInto].Column, fitHeight));
			pool.RemoveAt(placedInto);
		}

		try {
			foreach (var (note, row, column, fitHeight) in plan) {
				titleBlockTable.set_Text2(row, column, true, note.Text);
				try {
					var format = titleBlockTable.GetCellTextFormat(row, column);
					if (format != null) {
						if (!string.IsNullOrWhiteSpace(policy.NoteFontName)) {
							format.TypeFaceName = policy.NoteFontName;
						}
						// The fitted height replaces the policy height so the text stays inside
						// its cell.
						format.CharHeight = fitHeight;
						titleBlockTable.SetCellTextFormat(row, column, false, format);
					}
				} catch (Exception ex) {
					warnings.Add($"title-block cell [{row},{column}] font not applied: {ex.Message}");
				}
				handled.Add(note);
			}
			drawingModelDoc.EditRebuild3();
			warnings.Add($"boilerplate written into {plan.Count} "
				+ "native title-block table cell(s) via the table API");
		} catch (Exception ex) {
			warnings.Add($"native title-block table write failed: {ex.Message} "
				+ "— falling back to sheet-format cells");
			// A partial write would double-render on fallback; discard it.
			return new System.Collections.Generic.HashSet<PlannedNote>();
		}
		return handled;
	}

	/// <summary>
	/// Writes notes into the sheet format's empty cells inside the notes
	/// band (between the column's grid bottom and 40% of the sheet height),
	/// one note per cell, each vertically centred in its cell and typed at
	/// the cell's fitted height. Returns the placements when every note was
	/// written, otherwise null.
	/// </summary>
	private static IReadOnlyList<SheetFormatCells.Placement>? TryFillExistingCells(
		IModelDoc2 drawingModelDoc,
		IDrawingDoc drawing,
		AnnotationPolicy policy,
		IReadOnlyList<string> notes,
		IReadOnlyList<double[]> horizontalSegments,
		IReadOnlyList<double[]> verticalSegments,
		NotesColumnContext notesColumn,
		double sheetWidthM,
		double sheetHeightM,
		List<string> warnings) {
		var taken = TakenOnTheOpenFormat(drawingModelDoc, drawing, warnings);
		var bandBottom = notesColumn.GridBottomNorm * sheetHeightM;
		// The band ceiling is 40% of the sheet height; on a 0.297 m sheet that is 0.1188 m. Cells
		// are kept by their centre, which must also lie right of 2% of the sheet width.
		var bandCeiling = Math.Min(sheetHeightM, 0.4 * sheetHeightM);
		var minLeft = 0.02 * sheetWidthM;

		var available = SheetFormatCells.MergeStackedEmptyCells(SheetFormatCells.ReconstructEmptyCells(
				horizontalSegments, verticalSegments, taken,
				minCellW: 0.008, minCellH: 0.004,
				minEdges: 3)
			.Where(c => c.CenterX >= minLeft
				&& c.CenterY >= bandBottom
				&& c.CenterY <= bandCeiling)
			.ToList());
		if (available.Count < notes.Count) return null;

		var fontHeightMetres = (policy.NoteFontHeightMm is > 0 and var fontHeightMm)
			? fontHeightMm / 1000.0
			: 0.0024;
		var placements = SheetFormatCells.AssignNotes(
			notes, available, fontHeightMetres, 0.0012, 1.1, 1.6, 0.002, 0.0025);
		if (placements == null) return null;
		// Internal rules are removed for every placement before any text is inserted, so a merged
		// cell reads as one box.
		foreach (var placement in placements) {
			DeleteInternalHorizontalLines(drawingModelDoc, placement.Cell, warnings);
		}

		var written = 0;
		foreach (var placement in placements) {
			drawingModelDoc.ClearSelection2(true);
			if (drawingModelDoc.InsertNote(notes[placement.NoteIndex]) is not INote cellNote) {
				warnings.Add($"title-block cell note '{DrawingText.Quote(notes[placement.NoteIndex])}' could not be inserted in the sheet format");
				continue;
			}
			if (cellNote.GetAnnotation() is IAnnotation cellAnnotation) {
				// Centred vertically inside the cell inset by 2.5 mm each
				// side; the text starts 2 mm in from the cell's left edge.
				var blockLines = notes[placement.NoteIndex].Split('\n').Length;
				var blockHeight = blockLines * placement.FontHeightM * 1.6;
				var insetHalf = 0.0025;
				var y = placement.Cell.Top - insetHalf
					- (placement.Cell.Height - 2 * insetHalf - blockHeight) / 2.0;
				cellAnnotation.SetPosition2(placement.Cell.Left + 0.002, y, 0.0);
				ApplyTypographyAtHeight(cellAnnotation, policy,
					placement.FontHeightM, warnings, notes[placement.NoteIndex]);
			}
			written++;
		}
		// Any refused insert returns null, so the caller keeps every note for the plain-note path.
		return written == placements.Count ? placements : null;
	}

	/// <summary>
	/// The extents already taken in the open sheet format, in sheet metres:
	/// its existing notes and the projection symbol's spots. Collected
	/// before the boilerplate goes in.
	/// </summary>
	internal static List<double[]> TakenOnTheOpenFormat(
		IModelDoc2 drawingModelDoc, IDrawingDoc drawing, List<string> warnings) {
		var taken = new List<double[]>();
		try {
			var sheetView = DrawingViewWalk.SheetView(drawing, diagnostics: null);
			if (sheetView?.GetNotes() is object[] notes) {
				foreach (var raw in notes) {
					// The extent's first three and last three values are opposite corners. They
					// are reduced to a [minX, minY, maxX, maxY] box whichever corner comes first.
					if (raw is INote n && n.GetExtent() is double[] ext && ext.Length >= 6) {
						taken.Add(new[] {
							Math.Min(ext[0], ext[3]), Math.Min(ext[1], ext[4]),
							Math.Max(ext[0], ext[3]), Math.Max(ext[1], ext[4]),
						});
					}
				}
			}
		} catch (Exception ex) {
			warnings.Add($"the sheet format's existing notes could not be measured "
				+ $"({ex.GetType().Name}: {ex.Message}) — a cell that already carries "
				+ "text may be treated as empty; check the title block before releasing");
		}
		var spots = ProjectionSymbol.SpotsOnTheOpenFormat(drawingModelDoc);
		if (spots != null) {
			taken.AddRange(spots);
		} else {
			warnings.Add("the projection symbol's place in the sheet format could "
				+ "not be read — boilerplate may be written into its box; check "
				+ "the title block before releasing");
		}
		return taken;
	}

	/// <summary>
	/// Deletes the horizontal rule lines strictly inside a filled cell's box
	/// so the cell reads as merged. A fault degrades to a warning; the text
	/// itself is already placed.
	/// </summary>
	private static void DeleteInternalHorizontalLines(
		IModelDoc2 drawingModelDoc, SheetFormatCells.Cell cell, List<string> warnings) {
		var reading = FormatSketchLines.OfOpenTemplate(drawingModelDoc);
		if (reading.Fault is { } readingFault) {
			warnings.Add($"merged title-block cell: internal rule not removed ({readingFault})");
			return;
		}
		try {
			// The 0.2 mm margin excludes the cell's own top and bottom rules while still catching
			// lines that end flush with its sides.
			var doomed = reading.Lines
				.Where(read => read.Line.IsHorizontal
					&& read.Line.Y1 > cell.Bottom + 0.0002
					&& read.Line.Y1 < cell.Top - 0.0002
					&& read.Line.Left >= cell.Left - 0.0002
					&& read.Line.Right <= cell.Right + 0.0002)
				.Select(read => read.Segment)
				.ToList();
			if (doomed.Count == 0) return;
			drawingModelDoc.ClearSelection2(true);
			// EditDelete runs only when at least one segment was actually selected, so it never
			// acts on an empty selection.
			if (doomed.Count(segment => segment.Select4(true, null)) > 0) {
				drawingModelDoc.EditDelete();
			}
			drawingModelDoc.ClearSelection2(true);
		} catch (Exception ex) {
			warnings.Add($"merged title-block cell: internal rule not removed "
				+ $"({ex.Message})");
		}
	}

	private static void ApplyTypographyAtHeight(
		IAnnotation? ann, AnnotationPolicy policy,
		double charHeightM, List<string> warnings, string noteText) {
		if (ann == null) return;
		try {
			if (ann.GetTextFormat(0) is not ITextFormat format) {
				warnings.Add($"note '{DrawingText.Quote(noteText)}': no text format available — cell font not applied");
				return;
			}
			if (!string.IsNullOrWhiteSpace(policy.NoteFontName)) {
				format.TypeFaceName = policy.NoteFontName;
			}
			format.CharHeight = charHeightM;
			if (!ann.SetTextFormat(0, false, format)) {
				warnings.Add($"note '{DrawingText.Quote(noteText)}': SetTextFormat refused the cell font");
			}
		} catch (Exception ex) {
			warnings.Add($"note '{DrawingText.Quote(noteText)}': cell font application failed: {ex.Message}");
		}
	}

	/// <summary>
	/// Moves freshly inserted notes clear of the occupied boxes via
	/// <see cref="NoteFlowSolver"/> and reports every move; a note whose
	/// extent cannot be read is left where it was inserted.
	/// </summary>
	/// <param name="inserted">The freshly placed notes, in sheet metres.</param>
	/// <param name="sheetWidthM">The live sheet width, in metres.</param>
	/// <param name="sheetHeightM">The live sheet height, in metres.</param>
	/// <param name="keepOutsMetres">Extents to stay clear of, in sheet
	/// metres; left-bottom origin.</param>
	/// <param name="warnings">Accumulates flow warnings.</param>
	/// <param name="borderMarginMetres">The sheet margin the flow honours.</param>
	private static void FlowInsertedNotes(
		List<(PlannedNote Planned, INote Note, IAnnotation? Annotation,
			double X, double Y)> inserted,
		double sheetWidthM,
		double sheetHeightM,
		IReadOnlyList<double[]> keepOutsMetres,
		List<string> warnings,
		double borderMarginMetres = 0.0) {
		if (inserted.Count == 0) return;
		var boxes = inserted.Select((item, i) => {
			double[]? extent = null;
			try {
				if (item.Note.GetExtent() is double[] values && values.Length >= 6) {
					// The box has the same [minX, minY, maxX, maxY] shape as the keep-outs. A null
					// extent is passed to the solver as unknown.
					extent = new[] {
						Math.Min(values[0], values[3]), Math.Min(values[1], values[4]),
						Math.Max(values[0], values[3]), Math.Max(values[1], values[4]),
					};
				}
			} catch (Exception ex) {
				warnings.Add($"note '{DrawingText.Quote(item.Planned.Text)}': its extent is unreadable "
					+ $"({ex.GetType().Name}: {ex.Message}) — it was left where it was inserted and may overlap");
			}
			return new NoteFlowSolver.NoteBox {
				Id = i.ToString(),
				AnchorX = item.X,
				AnchorY = item.Y,
				Extent = extent,
			};
		}).ToList();
		foreach (var move in NoteFlowSolver.Solve(
			boxes, sheetWidthM, sheetHeightM,
			keepOutsMetres, borderMarginMetres)) {
			// The id is the index string built when the boxes were created, so it parses back into
			// inserted.
			var index = int.Parse(move.Id);
			var (planned, _, annotation, _, _) = inserted[index];
			try {
				if (annotation != null
					&& annotation.SetPosition2(move.NewAnchorX, move.NewAnchorY, 0.0)) {
					warnings.Add(move.Resolved
						? $"note '{DrawingText.Quote(planned.Text)}' {move.Reason} — restacked clear of it"
						: $"note '{DrawingText.Quote(planned.Text)}' {move.Reason} — moved as far as the sheet allows "
							+ "and still overlaps");
				} else {
					warnings.Add($"note '{DrawingText.Quote(planned.Text)}' {move.Reason} but could not be restacked");
				}
			} catch (Exception ex) {
				warnings.Add($"note '{DrawingText.Quote(planned.Text)}' restack failed: {ex.Message}");
			}
		}
	}

	private static void ApplyColor(IAnnotation? ann, PlannedNote planned, List<string> warnings) {
		// The pattern check rejects both a null colour and a zero or negative colour.
		if (ann == null || planned.Color is not > 0) return;
		try {
			ann.Color = planned.Color.Value;
		} catch (Exception ex) {
			warnings.Add($"note '{DrawingText.Quote(planned.Text)}': learned color could not be applied: {ex.Message}");
		}
	}

	/// <summary>
	/// Applies the learned typography onto a new note annotation: the
	/// policy's note font name and note font height, each only when present.
	/// A failed application is surfaced as a warning.
	/// </summary>
	private static void ApplyTypography(
		IAnnotation? ann, AnnotationPolicy policy, List<string> warnings, string noteText) {
		if (ann == null) {
			return;
		}
		var nameFromPolicy = !string.IsNullOrWhiteSpace(policy.NoteFontName);
		var heightFromPolicy = policy.NoteFontHeightMm is > 0;
		if (!nameFromPolicy && !heightFromPolicy) {
			return;
		}
		try {
			if (ann.GetTextFormat(0) is not ITextFormat format) {
				warnings.Add($"note '{DrawingText.Quote(noteText)}': no text format available — learned font not applied");
				return;
			}
			if (nameFromPolicy) format.TypeFaceName = policy.NoteFontName;
			// The null-forgiving operator holds because heightFromPolicy already proved the value
			// is present and positive.
			if (heightFromPolicy) format.CharHeight = UnitConvert.MmToMeters(policy.NoteFontHeightMm!.Value);
			if (!ann.SetTextFormat(0, false, format)) {
				warnings.Add($"note '{DrawingText.Quote(noteText)}': SetTextFormat refused the learned font (rich-text or symbol note?)");
			}
		} catch (Exception ex) {
			warnings.Add($"note '{DrawingText.Quote(noteText)}': font application failed: {ex.Message}");
		}
	}
}
