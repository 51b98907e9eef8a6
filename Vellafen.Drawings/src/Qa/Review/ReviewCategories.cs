using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Qa.Review
{
    /// <summary>The fixed, closed review categories R13 names.</summary>
    /// <remarks>
    /// <para>
    /// Every review item carries the category it lands under. A detector's own bookkeeping finding
    /// (<see cref="ReviewFoundKinds"/>) lands under a category its meaning belongs to, never under
    /// a category of its own invention.
    /// </para>
    /// <para>
    /// There are two deliberately <i>different</i> maps, kept apart. <see cref="Of(ReviewItem, ReviewPack)"/>
    /// is the <i>gap</i> map: it keys an item by its kind, then by the first cited pack element,
    /// and falls to <c>dimensions</c>. <see cref="Of(MeasuredGroup, ReviewPack)"/> is the
    /// <i>measurement</i> map: it keys a group by the first cited pack element, then by the owner
    /// of its uncited finding, and falls to <c>views</c>.
    /// </para>
    /// </remarks>
    public static class ReviewCategories
    {
        /// <summary>
        /// Ordinal keys, so a kind spelled with different case misses this map and falls through to
        /// the cited-element lookup.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> ByKind =
            new Dictionary<string, string>(System.StringComparer.Ordinal)
            {
                ["missing_view"]          = "views",
                ["missing_size"]          = "dimensions",
                ["missing_location"]      = "dimensions",
                ["missing_callout"]       = "dimensions",
                ["missing_tolerance"]     = "tolerances",
                ["missing_note"]          = "notes",
                ["missing_title_entry"]   = "title_block",
                ["missing_table"]         = "tables",
                ["missing_balloon"]       = "tables",
            };

        /// <summary>
        /// A detector's own finding, keyed by its name, under the category it belongs to when the
        /// measured group cites no pack element.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> ByUncitedFinding =
            new Dictionary<string, string>(System.StringComparer.Ordinal)
            {
                [ReviewFoundKinds.MaterialCellEmpty.Name]    = "title_block",
                [ReviewFoundKinds.BalloonsIncomplete.Name]   = "tables",
                [ReviewFoundKinds.PlaceholderLeft.Name]      = "title_block",
                [ReviewFoundKinds.TextTooSmall.Name]         = "dimensions",
                [ReviewFoundKinds.DanglingDimension.Name]    = "dimensions",
                [ReviewFoundKinds.Overlap.Name]              = "notes",
                [ReviewFoundKinds.DuplicateNote.Name]        = "notes",
            };

        /// <summary>The category a review item lands under (R13).</summary>
        public static string Of(ReviewItem item, ReviewPack drawing)
        {
            // Both checks run before any lookup, so a null drawing throws even for a kind ByKind
            // would settle by itself.
            ArgumentNullException.ThrowIfNull(item);
            ArgumentNullException.ThrowIfNull(drawing);

            // The one-for-one gap kinds decide their category by their own identity.
            if (ByKind.TryGetValue(item.Kind, out var byKind)) return byKind;
            // Only kinds outside ByKind reach here, so a gap kind never takes its category from
            // what it cites; an item with no categorised citation lands under dimensions, not
            // views as a measured group would.
            return ByFirstElement(item.Cites, drawing) ?? "dimensions";
        }

        /// <summary>
        /// The category a measured group lands under. Keyed by the first cited pack element's own
        /// category, and otherwise by the category that owns the group kind's uncited finding;
        /// <c>views</c> when neither applies.
        /// </summary>
        public static string Of(MeasuredGroup group, ReviewPack drawing)
        {
            // Checked before ByFirstElement, which would otherwise fail on drawing.Find for the
            // first citation.
            ArgumentNullException.ThrowIfNull(group);
            ArgumentNullException.ThrowIfNull(drawing);

            // The first cited element with a category wins; a group that cites nothing, or cites
            // only elements without one, falls to the owner of its kind's uncited finding, and a
            // kind with no owner lands under views.
            return ByFirstElement(group.Cites, drawing)
                ?? (ByUncitedFinding.TryGetValue(group.Kind.Name, out var owner) ? owner : "views");
        }

        /// <summary>
        /// The category of the first cited element the pack carries and that has a category.
        /// "First" is the principal citation; a finding that cites only the sheet falls to
        /// <c>sheet</c>. <c>null</c> when nothing the item cites yields a category.
        /// </summary>
        private static string? ByFirstElement(IEnumerable<string> cites, ReviewPack drawing) =>
            cites.Select(drawing.Find).OfType<PackElement>().Select(CategoryOf).OfType<string>().FirstOrDefault();

        /// <summary>
        /// The review category a pack element is located under (R13). An element kind without a
        /// category of its own yields <c>null</c> rather than being filed under another category.
        /// </summary>
        private static string? CategoryOf(PackElement element) => element switch
        {
            PackView                             => "views",
            PackDimension { Toleranced: true }   => "tolerances",
            PackDimension                        => "dimensions",
            PackSymbol                           => "tolerances",
            PackNote                             => "notes",
            PackTitleField                       => "title_block",
            PackTable or PackBalloon or PackComponent => "tables",
            PackSheet                            => "sheet",
            _                                    => null,
        };
    }
}
