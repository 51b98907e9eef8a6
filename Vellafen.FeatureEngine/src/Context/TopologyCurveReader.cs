using Vellafen.FeatureEngine.Base;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context {
	/// <summary>
	/// Typed accessors for <see cref="IEdge.GetCurveParams2"/> and
	/// <see cref="IEdge.GetCurve"/> results. The raw returns are weakly-typed
	/// (<c>object</c> or <c>double[]</c>), which leaves every caller to guess
	/// the index and check for nulls. This reader owns those conventions:
	/// curve parameters land in SOLIDWORKS' native <b>meters</b>, evaluated
	/// points in WORLD space, and converting to mm is the caller's call via
	/// <see cref="UnitConvert"/>.
	/// </summary>
	public static class TopologyCurveReader
	{
		// Indices of the start and end parameters in the GetCurveParams2 result.
		private const int StartParameterIndex = 6;
		/// <summary>
		/// GetCurveParams2 results must reach past this index. The length check below tests against
		/// it, so it also covers the start index.
		/// </summary>
		private const int EndParameterIndex = 7;

		// CircleParams layout: [X, Y, Z, AxisX, AxisY, AxisZ, Radius].
		private const int CircleParamsLength = 7;
		/// <summary>
		/// Radius is the last slot, which is why CircleParamsLength is one more than this index.
		/// </summary>
		private const int RadiusIndex = 6;

		/// <summary>
		/// The param range of <paramref name="edge"/>'s curve - start and end
		/// parameters, in the curve's native parameterisation. Null when the
		/// COM result is unexpectedly small or threw.
		/// </summary>
		public static (double Start, double End)? TryGetEdgeParameterRange(
			IEdge edge) {
			try
			{
				// A non-array result and a short array both fall through to null, the same as a
				// thrown COM call.
				if (edge.GetCurveParams2() is double[] p
					&& p.Length > EndParameterIndex) {
					// The range is returned as read. Start may exceed End, and callers only
					// average the two values.
					return (p[StartParameterIndex], p[EndParameterIndex]);
				}
			}
			catch
			{
				// Fall through to null.
			}

			return null;
		}

		/// <summary>
		/// The world-space midpoint of <paramref name="edge"/>'s underlying
		/// curve, sampled at the parameter midpoint - meters, the native
		/// unit. Null when either the curve or the evaluation fails.
		/// </summary>
		public static (double X, double Y, double Z)? TryGetEdgeCurveMidpoint(
			IEdge edge) {
			// Without a parameter range there is no midpoint to sample, so the curve is never
			// fetched.
			if (TryGetEdgeParameterRange(edge) is not { } range) {
				return null;
			}

			// TryGetCurve may return null; TryEvaluateMidpoint treats a null curve as "no
			// midpoint".
			return TryEvaluateMidpoint(TryGetCurve(edge), range);
		}

		/// <summary>
		/// <paramref name="edge"/>'s full 7-element
		/// <see cref="ICurve.CircleParams"/> - center, axis, radius -
		/// in SOLIDWORKS' METERS, or null when the edge is not a full
		/// circle or the read fails.
		/// </summary>
		public static double[]? TryGetCircleParamsMeters(IEdge edge) {
			// A null curve from a failed fetch passes through, and TryGetCircleParams turns it
			// into null.
			var curve = TryGetCurve(edge);
			return TryGetCircleParams(curve);
		}

		// === Arc-length facts =================================================

		/// <summary>
		/// <paramref name="edge"/>'s arc length in SOLIDWORKS' native METERS,
		/// measured from <paramref name="startM"/> through the curve's
		/// parameter midpoint to <paramref name="endM"/>. Null when the edge
		/// is not a full circle, a point has fewer than three coordinates, or
		/// a read fails.
		/// </summary>
		/// <remarks>
		/// Arc = radius * (angle(start, mid) + angle(mid, end)), both angles
		/// seen from the circle's center: going through the midpoint keeps
		/// arcs wider than pi measured on the right side.
		/// </remarks>
		public static double? TryGetArcLengthMeters(
			IEdge edge, double[] startM, double[] endM) {
			// Only the first three coordinates are read, so longer arrays are accepted.
			if (startM.Length < 3 || endM.Length < 3) {
				return null;
			}

			// One curve extraction feeds both the circle read and the
			// midpoint evaluation.
			var curve = TryGetCurve(edge);
			// Any curve that is not a circle stops here, before the parameter range is read.
			double[]? circle = TryGetCircleParams(curve);
			if (circle == null) {
				return null;
			}

			double radiusM = circle[RadiusIndex];
			// A zero or negative radius could only give a zero or negative arc length, so it is
			// rejected early.
			if (radiusM <= 0) {
				return null;
			}

			// The range is re-read from the edge, but the curve fetched above is reused for the
			// evaluation.
			if (TryGetEdgeParameterRange(edge) is not { } range
				|| TryEvaluateMidpoint(curve, range) is not { } mid) {
				return null;
			}

			// Center comes from CircleParams slots 0-2, in meters, the same space as startM, endM
			// and the midpoint.
			var center = new[] { circle[0], circle[1], circle[2] };
			var midM = new[] { mid.X, mid.Y, mid.Z };

			// With the midpoint, a three-quarter arc (start at 0 deg, end at 270 deg, mid at 135
			// deg) gives 135 + 135 = 270 deg (3*pi/2 rad). Start to end directly would give only
			// 90 deg. With radius 0.01 m the arc is about 0.0471 m.
			double subtended = SubtendedAngle(center, startM, midM)
				+ SubtendedAngle(center, midM, endM);
			// The negated test rejects both a zero sum and NaN, which a plain "<= 0" would let
			// through.
			if (!(subtended > 0)) {
				return null;
			}

			// Meters times radians gives meters. Converting to mm is left to the caller.
			return radiusM * subtended;
		}

		/// <summary>
		/// The backing <see cref="ICurve"/> of <paramref name="edge"/>, or
		/// null when the COM call throws.
		/// </summary>
		private static ICurve? TryGetCurve(IEdge edge) {
			// Only a thrown call maps to null here. A non-ICurve return also becomes null through
			// the "as" cast.
			try
			{
				return edge.GetCurve() as ICurve;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// <see cref="ICurve.CircleParams"/> of <paramref name="curve"/>, or
		/// null when the curve is not a circle, the result is too short, or
		/// the read throws.
		/// </summary>
		private static double[]? TryGetCircleParams(ICurve? curve) {
			// A null curve is the normal result of a failed TryGetCurve, not an error.
			if (curve == null) {
				return null;
			}

			try
			{
				// IsCircle is checked before CircleParams is read, so CircleParams is only read
				// for circular curves.
				if (!curve.IsCircle()) {
					return null;
				}

				// Arrays shorter than 7 are rejected, so callers may index center, axis and radius
				// without checks.
				return curve.CircleParams is double[] circle
					&& circle.Length >= CircleParamsLength ? circle : null;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// The world-space point of <paramref name="curve"/> at
		/// <paramref name="range"/>'s midpoint - METERS, the native unit,
		/// and WORLD space.
		/// </summary>
		private static (double X, double Y, double Z)? TryEvaluateMidpoint(
			ICurve? curve, (double Start, double End) range) {
			// A null curve yields null rather than throwing, so callers can pass TryGetCurve's
			// result straight in.
			if (curve == null) {
				return null;
			}

			try
			{
				// The curve is sampled at the average of the parameter range. This is the
				// parameter midpoint, not necessarily the arc-length midpoint.
				if (curve.Evaluate2(
						(range.Start + range.End) / 2,
						0)
					is double[] m
					&& m.Length >= 3) {
					// Only the first three entries are used, as the point. Any further entries are
					// ignored.
					return (m[0], m[1], m[2]);
				}
			}
			catch
			{
				// Evaluation failure: no usable midpoint.
			}

			return null;
		}

		/// <summary>
		/// The angle between two points seen from <paramref name="center"/> -
		/// the smaller angle between the two radius lines (always at most
		/// pi).
		/// </summary>
		private static double SubtendedAngle(
			double[] center, double[] from, double[] to) {
			// No length check here. Callers must pass arrays of at least three coordinates.
			double ax = from[0] - center[0];
			double ay = from[1] - center[1];
			double az = from[2] - center[2];
			double bx = to[0] - center[0];
			double by = to[1] - center[1];
			double bz = to[2] - center[2];

			// |a x b| = |a| * |b| * sin(angle): atan2 of that against the
			// dot product is the angle in [0, pi], stable everywhere the
			// acos formula is not.
			double crossX = ay * bz - az * by;
			double crossY = az * bx - ax * bz;
			double crossZ = ax * by - ay * bx;
			double crossMagnitude = Math.Sqrt(
				crossX * crossX + crossY * crossY + crossZ * crossZ);
			double dot = ax * bx + ay * by + az * bz;

			// If either vector has zero length, atan2(0, 0) returns 0. A start or end point at the
			// center therefore adds no angle.
			return Math.Atan2(crossMagnitude, dot);
		}

		// === Edge-topology facts ==============================================

		/// <summary>
		/// True when the curve backing <paramref name="edge"/> reports a closed
		/// end - the edge is a circle (or other full-period curve), not a line
		/// or open arc.
		/// </summary>
		/// <remarks>
		/// Uses <c>Curve.GetEndParams</c>'s closed output.
		/// </remarks>
		public static bool IsClosedCurve(IEdge edge) {
			try
			{
				if (TryGetCurve(edge) is not ICurve curve) {
					return false;
				}

				// Only the closed flag is used. The start and end parameters are discarded.
				curve.GetEndParams(out _, out _, out bool isClosed, out _);
				return isClosed;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Circular-edge facts from <paramref name="edge"/>'s underlying curve,
		/// in METERS: the center, and whether the radius clears
		/// <paramref name="minRadiusM"/>. Returns false for anything that is not
		/// a full circle, so callers can skip lines, arcs, and non-circular
		/// closed curves without a second type check.
		/// </summary>
		public static bool TryGetCircleMeters(
			IEdge edge,
			out double[] centerM,
			out double radiusM,
			double minRadiusM = 0) {
			// Both outs are set before any early return, so a false result still leaves a zeroed
			// center and radius.
			centerM = new double[3];
			radiusM = 0;

			// Both checks must pass. A closed curve that is not a circle, or a circle whose params
			// cannot be read, returns false.
			if (!IsClosedCurve(edge)
				|| TryGetCircleParamsMeters(edge) is not double[] circle) {
				return false;
			}

			centerM[0] = circle[0];
			centerM[1] = circle[1];
			centerM[2] = circle[2];
			// Radius sits at index 6 of the validated 7-element array.
			radiusM = circle[RadiusIndex];
			// The comparison is strict. A radius equal to minRadiusM fails, and with the default
			// of 0, so does a zero radius.
			return radiusM > minRadiusM;
		}

		/// <summary>
		/// The radius and center (mm) and the unit axis of one circular edge,
		/// rounded. Leaves the arguments untouched when the edge is not a
		/// circle.
		/// </summary>
		public static void TryGetCircleParams(
			IEdge edge,
			ref double? radiusMm,
			ref double[]? centerMm,
			ref double[]? axisNormal) {
			// On failure all three refs keep whatever the caller passed in. Nothing is reset.
			if (TryGetCircleParamsMeters(edge) is not double[] circle) {
				return;
			}

			// Example: a radius of 0.0125 m becomes 12.5 mm, kept to 4 decimal places. The center
			// is kept to 3.
			radiusMm = Math.Round(UnitConvert.MetersToMm(circle[RadiusIndex]), 4);
			centerMm = [
				Math.Round(UnitConvert.MetersToMm(circle[0]), 3),
				Math.Round(UnitConvert.MetersToMm(circle[1]), 3),
				Math.Round(UnitConvert.MetersToMm(circle[2]), 3)
			];
			// The axis is a unitless direction, so it is rounded but not unit-converted.
			axisNormal = [
				Math.Round(circle[3], 4),
				Math.Round(circle[4], 4),
				Math.Round(circle[5], 4)
			];
		}

		/// <summary>
		/// True when <paramref name="edge"/>'s underlying <see cref="ICurve"/>
		/// reports a line.
		/// </summary>
		public static bool IsStraightEdge(IEdge edge) {
			// This is the only public method here that checks for a null edge. The others rely on
			// their catch blocks.
			if (edge == null) {
				return false;
			}

			try
			{
				// The curve is fetched directly rather than through TryGetCurve, and the catch
				// covers both calls.
				return edge.GetCurve() is ICurve curve && curve.IsLine();
			}
			catch
			{
				return false;
			}
		}
	}
}
