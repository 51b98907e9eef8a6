using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution
{
    /// <summary>
    /// A projected view placed on a different side of its parent than the
    /// drawing's projection angle puts it.
    /// </summary>
    public sealed record ProjectionMisplacement(
        string ViewName,
        string ParentName,
        string SeenFrom,
        bool FirstAngle,
        string Required,
        string Placed)
    {
        /// <summary>
        /// Produces a sentence such as "view 'B' shows 'A' seen from its left, and … projection
        /// puts it … 'A', but it sits … it", with underscores in the projection name turned into
        /// spaces.
        /// </summary>
        public string Describe() =>
            $"view '{ViewName}' shows '{ParentName}' seen from its {SeenFrom}, " +
            $"and {DrawingProjections.Of(FirstAngle).Replace('_', ' ')} projection puts it {ProjectedViewOrientation.Relation(Required)} '{ParentName}', " +
            $"but it sits {ProjectedViewOrientation.Relation(Placed)} it";
    }
}
