/*
 * Works out which drawn entities a detail view actually encloses and writes a summary of them onto
 * a DdmDetailSubject. Fill hands the visible entities to Enclosing, which maps each entity's point
 * or segment endpoints from component space to model space and then to the sheet, keeping those
 * that land inside the sheet bounds. The returned scope constant records whether the clip was
 * measured, matched nothing, or narrowed the set. Distinct and Dominant then reduce the chosen
 * entities' names to sorted sets and a most frequent value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Shared;

namespace Vellafen.Drawings.Reference.Ddm
{
    /// <summary>
    /// DDM-specific detail enclosure facts.
    /// </summary>
    public static class DetailSubjects
    {
        public const string WithinTheCircle = "within_the_circle";
        public const string EverythingTheDetailDraws = "everything_the_detail_draws";
        public const string NothingVisible = "nothing_visible";
        public const string ClipNotMeasured = "clip_not_measured";
        public const string ClipEnclosedNothing = "clip_enclosed_nothing";
        /// <summary>
        /// Bounds hold two opposite corners as x0, y0, x1, y1 in either order, because Inside takes
        /// the min and max of each pair.
        /// </summary>
        private const int BoxValues = 4;
        private const int PointValues = 3;

        public static string Kind(this DdmDetailSubject subject)
        {
            ArgumentNullException.ThrowIfNull(subject);
            // An empty string is not null, so an empty FeatureType still wins over Feature and
            // Component.
            return subject.FeatureType ?? subject.Feature ?? subject.Component;
        }

        public static void Fill(
            DdmDetailSubject subject,
            IReadOnlyList<DetailEntity> visible,
            double[] modelToSheet,
            double[] boundsSheetM)
        {
            ArgumentNullException.ThrowIfNull(subject);
            ArgumentNullException.ThrowIfNull(visible);
            var (entities, scope) = Enclosing(visible, modelToSheet, boundsSheetM);
            subject.Scope = scope;
            subject.EntityCount = entities.Count;
            // Every list and dominant name below is built only from the entities Enclosing chose,
            // not from every visible entity.
            subject.Components = Distinct(entities.Select(entity => entity.Component));
            subject.Features = Distinct(entities.Select(entity => entity.Feature));
            subject.FeatureTypes = Distinct(entities.Select(entity => entity.FeatureType));
            subject.Bodies = Distinct(entities.Select(entity => entity.Body));
            subject.Component = Dominant(entities.Select(entity => entity.Component));
            subject.Feature = Dominant(entities.Select(entity => entity.Feature));
            subject.FeatureType = Dominant(entities.Select(entity => entity.FeatureType));
        }

        private static (IReadOnlyList<DdmAttachment> Entities, string Scope) Enclosing(
            IReadOnlyList<DetailEntity> visible,
            double[] modelToSheet,
            double[] boundsSheetM)
        {
            var drawn = visible.Select(entity => entity.Entity).ToList();
            if (drawn.Count == 0) return (drawn, NothingVisible);

            // Without a transform of at least 16 values or a full bounds box, no clipping is tried
            // and every drawn entity is kept.
            if (modelToSheet is not { Length: >= 16 }
                || boundsSheetM is not { Length: >= BoxValues })
                return (drawn, ClipNotMeasured);

            var modelToSheetForInside = modelToSheet;
            var boundsForInside = boundsSheetM;
            var inside = visible
                .Where(entity => LandsInside(entity, modelToSheetForInside, boundsForInside))
                .Select(entity => entity.Entity)
                .ToList();
            // When the clip matches nothing, the subject falls back to all drawn entities, so it
            // is not left empty while something is visible.
            if (inside.Count == 0) return (drawn, ClipEnclosedNothing);
            // With 5 drawn and 2 inside the scope is WithinTheCircle with 2 entities; with all 5
            // inside it is EverythingTheDetailDraws.
            return (inside, inside.Count == drawn.Count ? EverythingTheDetailDraws : WithinTheCircle);
        }

        /// <summary>
        /// One point inside is enough; an entity with neither a point nor a segment yields no
        /// points and is dropped.
        /// </summary>
        private static bool LandsInside(DetailEntity entity, double[] modelToSheet, double[] bounds) =>
            ModelPointsOf(entity.Entity)
                .Any(point => Inside(OnSheet(point, entity.ComponentToModel, modelToSheet), bounds));

        private static IEnumerable<double[]> ModelPointsOf(DdmAttachment entity)
        {
            if (entity.PointM is { Length: >= PointValues })
                yield return entity.PointM;

            var curve = entity.CurveParams;
            const int SegmentValues = PointValues * 2;
            if (curve is not { Length: >= SegmentValues })
                yield break;
            // Only the first six curve values are read, as the segment's two endpoints; an entity
            // can yield its point and both endpoints.
            yield return [curve[0], curve[1], curve[2]];
            yield return [curve[3], curve[4], curve[5]];
        }

        private static (double X, double Y) OnSheet(double[] point, double[] componentToModel, double[] modelToSheet)
        {
            var model = MathTransformArrayData.Project(componentToModel, point[0], point[1], point[2]);
            // The model point's Z is dropped after the sheet projection, so only X and Y are
            // tested against the bounds.
            var sheet = MathTransformArrayData.Project(modelToSheet, model.X, model.Y, model.Z);
            return (sheet.X, sheet.Y);
        }

        /// <summary>
        /// Edges count as inside; bounds (2, 5, 0, 1) accept x from 0 to 2 and y from 1 to 5.
        /// </summary>
        private static bool Inside((double X, double Y) point, double[] bounds) =>
            point.X >= Math.Min(bounds[0], bounds[2]) && point.X <= Math.Max(bounds[0], bounds[2])
            && point.Y >= Math.Min(bounds[1], bounds[3]) && point.Y <= Math.Max(bounds[1], bounds[3]);

        /// <summary>
        /// Blank values are dropped and matching is ordinal and case-sensitive, so "A" and "a" are
        /// both kept, in ordinal order.
        /// </summary>
        private static List<string> Distinct(IEnumerable<string> values) =>
            values.Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value)
                .Distinct(StringComparer.Ordinal)
                .OrderBy(value => value, StringComparer.Ordinal)
                .ToList();

        /// <summary>
        /// Ties go to the ordinally smaller name, so b, a, b, a gives a; with no non-blank values
        /// the result is null.
        /// </summary>
        private static string Dominant(IEnumerable<string> values) =>
            values.Where(value => !string.IsNullOrWhiteSpace(value))
                .GroupBy(value => value, StringComparer.Ordinal)
                .OrderByDescending(group => group.Count())
                .ThenBy(group => group.Key, StringComparer.Ordinal)
                .Select(group => group.Key)
                .FirstOrDefault();
    }
}
