namespace Vellafen.FeatureEngine.Context
{
    /// <summary>
    /// An infinite modeling-space line through a point along a direction -- a
    /// cylinder's axis, for the pockets-coaxial rule.
    /// </summary>
    public readonly record struct AxisLine(double Px, double Py, double Pz, double Dx, double Dy, double Dz)
    {
        /// <summary>The point the line passes through.</summary>
        public Vec3 Point => new(Px, Py, Pz);

        /// <summary>The direction, as the provider reports it -- not normalized here.</summary>
        public Vec3 Dir => new(Dx, Dy, Dz);

        /// <summary><see cref="Dir"/> normalized.</summary>
        public Vec3 Unit => Dir.Normalized();
    }
}
