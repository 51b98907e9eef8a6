using System;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.Drawings.Model
{
    /// <summary>
    /// One straight run of edge on the drawn plane, in millimetres, in the plane's own XY.
    /// Immutable.
    /// </summary>
    public readonly record struct PlaneSegment(double X1, double Y1, double X2, double Y2)
    {
        /// <summary>
        /// The run's length, millimetres.
        /// </summary>
        public double Length => Math.Sqrt((X2 - X1) * (X2 - X1) + (Y2 - Y1) * (Y2 - Y1));

        /// <summary>
        /// The run's direction from its first endpoint to its second, normalized on the plane.
        /// </summary>
        public Vec3 Direction => new Vec3(X2 - X1, Y2 - Y1, 0).Normalized();
    }
}
