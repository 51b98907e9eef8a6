using System;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution
{
    /// <summary>One projected view paired with the view the engine placed it from.</summary>
    public sealed record ProjectionPair(
        ViewLayoutInfo View,
        ViewLayoutInfo Parent,
        string SeenFrom,
        double[] ParentCentre,
        double[] ViewCentre)
    {
        /// <summary>
        /// Returns null when the view sits where the projection angle requires.
        /// </summary>
        public ProjectionMisplacement? Misplaced(bool firstAngle) =>
            ProjectedViewOrientation.Misplaced(View.Name, Parent.Name, SeenFrom, firstAngle, ParentCentre, ViewCentre);

        /// <summary>
        /// Metres by which this view stands off the line it shares with its
        /// parent: the vertical offset when its <see cref="SeenFrom"/> label
        /// folds it sideways
        /// (<see cref="ProjectedViewOrientation.FoldsSideways(string)"/>), the
        /// horizontal offset otherwise.
        /// </summary>
        public double OffAxisMetres =>
            ProjectedViewOrientation.FoldsSideways(SeenFrom)
                ? Math.Abs(ViewCentre[1] - ParentCentre[1])
                : Math.Abs(ViewCentre[0] - ParentCentre[0]);
    }
}
