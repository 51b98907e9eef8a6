using Vellafen.Drawings.Reference.Ddm;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// SolidWorks can place a drawing view partly off the sheet, or at a scale other than the one
/// asked for, while the call that placed it still reports success. This decides what to do about
/// a view whose measured outline leaves the sheet.
///
/// <see cref="Evaluate"/> works from the measured outline alone, with no SolidWorks objects
/// involved, so it can be tested on its own.
/// </summary>
public static class ViewFitRepair
{
	/// <summary>
	/// How far, in metres, an outline may sit past a sheet edge and still count as on the sheet:
	/// two millimetres, which absorbs small rounding in the reported outline without hiding a
	/// real overhang.
	/// </summary>
	public const double OffSheetToleranceMetres = 0.002;

	/// <summary>
	/// Relative equality for comparing a scale SolidWorks reports against one that was asked for:
	/// one part in a thousand.
	/// </summary>
	public const double ScaleMatchTolerance = 1e-3;

	/// <summary>
	/// Fraction of the scale that linear shrinkage says is needed that is actually applied, so
	/// that the rescaled view keeps a little margin.
	/// </summary>
	private const double Safety = 0.9;

	/// <summary>
	/// True when <paramref name="applied"/> is the scale that was <paramref name="requested"/>, to
	/// <see cref="ScaleMatchTolerance"/> relative.
	/// </summary>
	public static bool ScaleMatches(double applied, double requested) =>
		requested > 0 && Math.Abs(applied - requested) <= requested * ScaleMatchTolerance;

	/// <summary>
	/// What an out-of-bounds outline means, and what to do about it.
	/// </summary>
	public sealed class Decision
	{
		/// <summary>No outline, or one that already fits: nothing needs doing.</summary>
		public bool Fits { get; init; }

		/// <summary>
		/// A centre that brings the view back on the sheet at the scale it was set at.
		/// </summary>
		public double[] SuggestedCenter { get; init; }

		/// <summary>A smaller scale from the ladder that makes the view fit; null when none was suggested.</summary>
		public double? SuggestedScale { get; init; }

		/// <summary>True when no scale on the ladder makes it fit.</summary>
		public bool Unrecoverable { get; init; }
	}

	/// <summary>
	/// Decides what to do about an outline that was placed off the sheet, from where it is and
	/// how big it is, with no SolidWorks objects involved.
	///
	/// When <paramref name="allowTranslation"/> is false the view is never moved, and only a
	/// smaller scale is considered.
	/// </summary>
	public static Decision Evaluate(double[] outline, double centerX, double centerY,
		double sheetWidth, double sheetHeight, double currentScale, IReadOnlyList<double> scaleLadder,
		bool allowTranslation = true)
	{
		// A missing or short outline gives nothing to measure, so it is treated as fitting rather
		// than acted on.
		if (outline == null || outline.Length < 4)
			return new Decision { Fits = true };
		// The outline is read as left, bottom, right, top in sheet metres, with the sheet running
		// from 0 to its width and height; only a side past an edge by more than the tolerance
		// counts.
		bool offSheet = outline[0] < -OffSheetToleranceMetres || outline[1] < -OffSheetToleranceMetres
			|| outline[2] > sheetWidth + OffSheetToleranceMetres || outline[3] > sheetHeight + OffSheetToleranceMetres;
		if (!offSheet)
			return new Decision { Fits = true };

		// First try moving the view back inside the margins at the scale it was set at, when it
		// is small enough to fit there.
		if (allowTranslation)
		{
			// Moving only helps when the outline's width and height fit between the margins on
			// both sides; otherwise no shift can bring both edges in.
			double t = outline[2] - outline[0], u = outline[3] - outline[1];
			if (t <= sheetWidth - 2 * DrawingLayoutConstants.EdgeMarginMetres && u <= sheetHeight - 2 * DrawingLayoutConstants.EdgeMarginMetres)
			{
				double dx = ShiftIntoRange(outline[0], outline[2], DrawingLayoutConstants.EdgeMarginMetres, sheetWidth - DrawingLayoutConstants.EdgeMarginMetres);
				double dy = ShiftIntoRange(outline[1], outline[3], DrawingLayoutConstants.EdgeMarginMetres, sheetHeight - DrawingLayoutConstants.EdgeMarginMetres);
				// A zero shift on both axes means the overhang lies within the margin band, so
				// moving does nothing and the scale path is taken instead.
				if (dx != 0 || dy != 0)
					return new Decision { SuggestedCenter = new[] { centerX + dx, centerY + dy } };
			}
		}

		// How much the scale has to come down by: the worst ratio, over the four edges, of the
		// room between the view's centre and the sheet edge to the extent the outline needs there.
		double factor = 1.0;
		// Each ratio is room from the centre to a sheet edge over the outline's reach that way.
		// For example, a centre 0.1 from the left edge with the outline reaching 0.125 left gives
		// 0.8, and with Safety the target is 0.72 of the current scale.
		Consider(ref factor, centerX - 0.0, centerX - outline[0]);
		Consider(ref factor, sheetWidth - centerX, outline[2] - centerX);
		Consider(ref factor, centerY - 0.0, centerY - outline[1]);
		Consider(ref factor, sheetHeight - centerY, outline[3] - centerY);
		// The factor never exceeds 1, so the target is always below the current scale.
		double target = currentScale * factor * Safety;

		// Rounded down to a rung on the ladder: rounding up could hand back the scale already
		// applied, and setting that again changes nothing.
		double canWidenTo = StandardScaleLadder.RungAtOrBelow(scaleLadder, target, currentScale, 0);
		// A result of zero means no rung at or below the target was on offer.
		return canWidenTo > 0
			? new Decision { SuggestedScale = canWidenTo }
			// No rung on offer makes the outline fit the sheet.
			: new Decision { Unrecoverable = true };
	}

	/// <summary>The shift that brings the interval [<paramref name="lo"/>, <paramref name="hi"/>] inside [<paramref name="min"/>, <paramref name="max"/>], or 0 when it already is.</summary>
	private static double ShiftIntoRange(double lo, double hi, double min, double max)
	{
		// Only one side is corrected; the caller has already checked the interval is no wider than
		// the range, so shifting the low side in cannot push the high side out.
		if (lo < min) return min - lo;
		if (hi > max) return max - hi;
		return 0;
	}

	private static void Consider(ref double factor, double available, double needed)
	{
		// An outline not reaching past the centre on this side sets no limit, and skipping it also
		// avoids dividing by zero.
		if (needed <= 0) return;
		// A centre already past the sheet edge has no room, which drives the factor to 0 and
		// leaves no rung that fits.
		double ratio = Math.Max(available, 0) / needed;
		if (ratio < factor) factor = ratio;
	}

	/// <summary>
	/// A scale written the way it sits on a drawing, as an integer ratio such as "1:20" or "2:1".
	/// </summary>
	public static string FormatScale(double scaleDecimal)
	{
		var (num, den) = SheetGeometry.ToRatio(scaleDecimal);
		return $"{num}:{den}";
	}
}
