using System;
using System.Collections.Generic;
using System.Linq;

namespace Vellafen.Drawings.Model
{
    /// <summary>
    /// An inner arc and the outer arc that shares its centre and axis. These are the two
    /// faces of the sheet at one bend. Immutable.
    /// </summary>
    public sealed record BendArcPair(BendArc Inner, BendArc Outer)
    {
        /// <summary>
        /// The sheet's thickness, as the difference of the arcs' radii about their common
        /// centre.
        /// </summary>
        public double ThicknessMm => Outer.RadiusMm - Inner.RadiusMm;
    }

    /// <summary>
    /// Pairs bend arcs and derives the sheet's thickness from them. Two arcs make a pair
    /// when they share a centre and a direction and differ in radius by a thickness between
    /// the thinnest and the thickest sheet. Pure logic.
    /// </summary>
    public static class BendArcs
    {
        /// <summary>
        /// Two centres this close rest in one place, millimetres.
        /// </summary>
        public const double SameCentreMm = 0.01;

        /// <summary>
        /// The thinnest sheet accepted as a pair's thickness, millimetres.
        /// </summary>
        public const double ThinnestSheetMm = 0.3;

        /// <summary>
        /// The thickest sheet accepted as a pair's thickness, millimetres.
        /// </summary>
        public const double ThickestSheetMm = 25.0;

        /// <summary>
        /// Two thicknesses this close make the same thickness, millimetres.
        /// </summary>
        public const double SameThicknessMm = 0.01;

        /// <summary>
        /// The decimals of a millimetre that pair thicknesses are rounded to before they are
        /// compared.
        /// </summary>
        private const int ThicknessDecimals = 2;

        /// <summary>
        /// Every pair the arcs make, in order of their own positions.
        /// </summary>
        public static IReadOnlyList<BendArcPair> Pairs(IReadOnlyList<BendArc> arcs)
        {
            // Each unordered pair of arcs is tested once, so n arcs take n(n-1)/2 tests, and an
            // arc may sit in more than one pair when three or more share a centre.
            var pairs = new List<BendArcPair>();
            for (var left = 0; left < arcs.Count; left++)
                for (var right = left + 1; right < arcs.Count; right++)
                {
                    // PairOf orders the two arcs by radius itself, so the order of the loop does
                    // not decide which arc is inner.
                    var pair = PairOf(arcs[left], arcs[right]);
                    if (pair != null) pairs.Add(pair);
                }

            // Empty when fewer than two arcs are given or none of them pair, which leads Thickness
            // to return null.
            return pairs;
        }

        /// <summary>
        /// The sheet's thickness. This is the thickness that most of the pairs measure,
        /// rounded to two decimals. On a tie, the smaller thickness is taken. Null when the
        /// arcs make no pair.
        /// </summary>
        public static double? Thickness(IReadOnlyList<BendArc> arcs)
            => Pairs(arcs)
              .GroupBy(pair => Math.Round(pair.ThicknessMm, ThicknessDecimals))
              .OrderByDescending(same => same.Count())
              .ThenBy(same => same.Key)
              .Select(same => (double?)same.Key)
              .FirstOrDefault();

        /// <summary>
        /// Whether a pair spans the given sheet thickness, within the tolerance.
        /// </summary>
        public static bool Spans(BendArcPair pair, double thicknessMm)
            => Math.Abs(pair.ThicknessMm - thicknessMm) <= SameThicknessMm;

        /// <summary>
        /// The pair two arcs form when their centres rest in one place and their directions
        /// stand parallel. The arc of smaller radius is the inner one. Null when they do not
        /// pair, or when they differ in radius by less than the thinnest or more than the
        /// thickest sheet.
        /// </summary>
        private static BendArcPair PairOf(BendArc one, BendArc other)
        {
            // Centres are compared before axes, so arcs far apart never reach the parallel test.
            if (one.CentreMm.DistanceTo(other.CentreMm) > SameCentreMm) return null;
            if (!ParallelDirections.Parallel(one.Axis, other.Axis)) return null;

            // On equal radii the first arc is taken as inner, but the difference is then zero and
            // the pair is refused below.
            var (inner, outer) = one.RadiusMm <= other.RadiusMm ? (one, other) : (other, one);
            // Example: radii 2.0 and 3.5 give a thickness of 1.5, which lies between 0.3 and 25
            // and so pairs.
            var thickness = outer.RadiusMm - inner.RadiusMm;
            // Both bounds are inclusive, so a difference of exactly 0.3 or exactly 25 still makes
            // a pair.
            return thickness >= ThinnestSheetMm && thickness <= ThickestSheetMm
                ? new BendArcPair(inner, outer)
                : null;
        }
    }
}
