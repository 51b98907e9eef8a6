namespace Vellafen.FeatureEngine.Context
{
    /// <summary>
    /// The cylindrical wall of one hole or pocket, as it exists at the moment feature
    /// validation runs, carrying its geometry itself.
    /// </summary>
    /// <param name="AxialLengthMm">The cylinder's own axial length, measured along <see cref="Axis"/>.</param>
    /// <param name="CircularRimCount">Circular edges whose radius equals <see cref="RadiusMm"/>; 0 where the count is unknown.</param>
    /// <param name="Concave">Whether the wall is concave; <c>null</c> where no exact provider has answered.</param>
    /// <param name="FarEndCapped">Whether the hole's far end is closed by a bottom face rather than being a through-end; <c>null</c> where it is not known.</param>
    /// <param name="OwningFeatureName">The feature the face belongs to, when the provider resolved one; <c>null</c> where the face names no feature.</param>
    /// <param name="WallSweepRadians">The wall's angular extent about its axis; <c>null</c> where no exact provider has answered.</param>
    public sealed record CylinderFace(
        string ComponentName,
        double RadiusMm,
        AxisLine Axis,
        double AxialLengthMm,
        int CircularRimCount,
        System.Nullable<bool> Concave,
        double[] SeedMm,
        string FacePid,
        System.Nullable<bool> FarEndCapped = null,
        string OwningFeatureName = null,
        string OwningFeatureType = null,

        System.Nullable<double> WallSweepRadians = null);
}
