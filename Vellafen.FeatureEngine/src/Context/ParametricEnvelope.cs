namespace Vellafen.FeatureEngine.Context
{
    /// <summary>
    /// Bounding envelope part'а: габариты, объём, масса, материал и количество тел.
    /// </summary>
    /// <param name="BoxMm">Габаритный box в mm.</param>
    /// <param name="VolumeMm3">Объём в кубических mm.</param>
    /// <param name="MassKg">Масса в kg.</param>
    /// <param name="MaterialName">Имя материала.</param>
    /// <param name="SolidBodyCount">Количество solid bodies.</param>
    public sealed record ParametricEnvelope(
        double[] BoxMm,
        double? VolumeMm3,
        double? MassKg,
        string? MaterialName,
        int? SolidBodyCount);
}
