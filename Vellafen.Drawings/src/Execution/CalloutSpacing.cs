using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// <para>
/// SpawnNote's own check, narrowed to what a standard's callouts carry:
/// ballooned at generation and only landed clear of what was already on the
/// finished sheet (callouts move through ModelDoc2.SetLocations, ISheet
/// annotation edits do not), =<see cref="Apply"/> closes that, reading the
/// finished sheet's dimensions, notes and lines together with what was
/// actually drawn in each view and putting a callout clear of whatever it
/// prints on, reading its heaviness from the sheet rather than the house
/// numbers: the dimension letters, a note, a line or a part edge it lands on,
/// or the bare stroke of another callout's leader.
/// =<see cref="CalloutStagger"/> owns that rule and the words for what kept.
/// </para>
/// <para>
/// A standard's own balloon fails this sheet too ("BAL" landed on the
/// "section A-A" letter), for a balloon's cause exactly: a balloon is a real
/// SolidWorks note handed to the shared placement and landing step, which only
/// ever knows the house generous keep-out and navette bar numbers. Ballooned
/// this way a balloon is never "a callout" here at all, its no longer a
/// <see cref="DrawingDocumentProbe.DimensionText"/> (an <see cref="INote"/>,
/// not an <see cref="IDimension"/>), so itn sees only the already-landed
/// balloons as keep-outs, and its own callout is never one of the finished
/// sheet's subjects; a caller that balloons a table's rows itself (see
/// docs/reverse-engineering/askquestion.md, the offered final step) runs this
/// instead, reading that balloon back exactly where it finished, the only thing
/// that settles what its keep-out foot actually covers (the same reason
/// everything below is a reading, never a plan).
/// </para>
/// </summary>
internal static class CalloutSpacing
{
	/// <summary>
	/// Spaces the finished <paramref name="drawingModelDoc"/>'s own
	/// callouts clear of each other, clear of the dimensions, callouts,
	/// notes, balloons, lines and singleton symbols already printed on the
	/// sheet, and clear of every view's own model edges
	/// (=<see cref="ViewDrawnEdges"/>) and its section lines
	/// (=<see cref="SectionLineReadback"/>): a callout stacked under another
	/// runs straight through the part and makes a busy sheet look angry.
	/// What stays lower in a stack still leads to its own feature, the same
	/// leader-guided park =<see cref="CalloutStagger"/> owns.
	/// </summary>
	public static void Apply(IModelDoc2 drawingModelDoc, List<string> warnings)
	{
		// Only a drawing document has sheets and views to space; any other model document is left
		// untouched with no warning.
		if (drawingModelDoc is not IDrawingDoc drawing)
		{
			return;
		}

		var calloutsById = new Dictionary<string, DrawingDocumentProbe.DimensionText>();
		var callouts = new List<CalloutStagger.Callout>();
		var obstacles = SheetNoteReader.CollectSheetNoteBoxesMetres(drawingModelDoc);
		var sheetLines = new List<DisplayLine>();

		var viewOutlines = new List<double[]>();
		foreach (var view in DrawingViewWalk.ModelViewsOnCurrentSheet(drawing))
		{
			// A view whose outline cannot be read contributes nothing, neither callouts nor
			// obstacles, so its annotations are not kept out of either.
			if (!RectGeometry.TryReadViewOutline(view, out var outline, out _))
			{
				continue;
			}
			viewOutlines.Add(outline);
			obstacles.AddRange(DrawingDocumentProbe.NonDimensionBoxes(view, warnings));
			sheetLines.AddRange(SectionLineReadback.OnTheSheet(view));

			// Edges are read lazily, at most once per view and only when it holds at least one
			// callout, since reading a view's drawn edges is the costly step.
			IReadOnlyList<DisplayLine>? drawnEdges = null;
			foreach (var dim in DrawingDocumentProbe.DimensionTexts(view))
			{
				// What still reads as a callout to SolidWorks itself,
				// read with the API's own call rather than a copy
				// SetNumberOfLeaders last made (the same rule
				// DimensionFormatter.ProbeOne follows): guessing
				// that flag from the stroke left a callout
				// undiscoverable after every pass that re-wrote
				// its leader away and never told anything it had.
				var anchor = DimensionWriter.IsLeaderedCallout(dim.Annotation)
					? AnnotationTextBoxReader.FeatureAnchor(dim.Annotation)
					: null;
				if (anchor == null)
				{
					// A dimension that is not a leadered callout is never moved; it becomes a
					// fixed obstacle, with its own text lines added so callouts keep off its
					// strokes too.
					obstacles.Add(dim.Box);
					sheetLines.AddRange(AnnotationTextBoxReader.DisplayLines(dim.Annotation));
					// A leaderless note's own black ring, the very
					// kind CalloutStagger.Callout.Arcs holds off when
					// it lands a callout: left out here, only the
					// probed box below stands guard over an already
					// landed note, which does not cover its ring where
					// the two land a touch apart.
					sheetLines.AddRange(AnnotationTextBoxReader.DisplayArcs(dim.Annotation));
					continue;
				}
				// Ids are only unique within this pass; they map the solver's moves back to the
				// dimension objects held in calloutsById.
				var id = $"callout-{calloutsById.Count}";
				calloutsById[id] = dim;
				// A leader's own stroke is enough to point at the feature
				// the callout stands for, even where no hole's or a flat
				// face's highlight comes back—ViewDrawnEdges.Of leads with
				// those, so an ordinary callout's measure is unchanged; a
				// view not built yet, or less readable than usual, reads
				// the leader alone instead of the whole sheet read back
				// stopping over one view's unreadable temp body.
				drawnEdges ??= ViewDrawnEdges.Of(view);
				callouts.Add(new CalloutStagger.Callout(id, dim.Box, anchor, outline, drawnEdges));
			}
		}
		// With nothing to move, the sheet extent and keep-out reads are skipped entirely.
		if (callouts.Count == 0)
		{
			return;
		}

		var (width, height) = FinishedSheetTextRepair.SheetExtentMetres(drawing);
		var outcome = CalloutStagger.Solve(
			callouts, obstacles, sheetLines, viewOutlines,
			DrawingEditKeepOutGuard.SheetKeepOutsMetres(drawing, width, height),
			FinishedSheetTextRepair.DrawableArea(width, height));

		var spacingNotMoved = 0;
		foreach (var move in outcome.Moves)
		{
			var dim = calloutsById[move.Id];
			// The solver moves boxes, but the writer takes the annotation's position point, so the
			// box's centre shift is applied to it. Example: box centre moves from (0.10, 0.05) to
			// (0.12, 0.04), so a position of (0.095, 0.048) becomes (0.115, 0.038).
			var landed = AnnotationPositionWriter.To(
				dim.Annotation,
				dim.Position[0] + RectGeometry.CentreX(move.Box) - RectGeometry.CentreX(dim.Box),
				dim.Position[1] + RectGeometry.CentreY(move.Box) - RectGeometry.CentreY(dim.Box));
			if (!landed.Landed)
			{
				// A failed write leaves that callout where it was; one warning is added per
				// failure and the pass carries on with the rest.
				warnings.Add($"a callout was due to be moved clear of what it printed on, but {landed.Detail}");
				continue;
			}
			// Despite the name, this counts callouts that did land in their new place, and it
			// feeds the summary warning below.
			spacingNotMoved++;
		}
		if (spacingNotMoved > 0)
		{
			warnings.Add(
				$"{spacingNotMoved} callout(s) printed on another annotation, a line or their own part and were moved clear, " +
				"their leaders still on the feature they call out");
		}

		// Callouts the solver found no clear seat for are reported but never moved, so the caller
		// can move them by hand.
		if (outcome.StillOverlapping.Count > 0)
		{
			warnings.Add(
				$"{outcome.StillOverlapping.Count} callout(s) print on another annotation, a line or their own part, or lead across " +
				$"another view, and no seat within reach of their feature is clear, so they keep their place — drag them clear in SolidWorks");
		}
	}
}
