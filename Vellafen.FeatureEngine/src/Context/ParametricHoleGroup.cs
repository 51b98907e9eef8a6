using System.Collections.Generic;

namespace Vellafen.FeatureEngine.Context
{
    /// <summary>
    /// Группа отверстий одного диаметра — для pattern reconstruction.
    /// </summary>
    /// <param name="DiameterMm">Диаметр отверстия в мм.</param>
    /// <param name="DepthMm">Глубина отверстия в мм.</param>
    /// <param name="Count">Количество отверстий в группе.</param>
    /// <param name="Through">Сквозное ли отверстие; null — неизвестно.</param>
    /// <param name="AxisPointsMm">Центры отверстий в мм.</param>
    public sealed record ParametricHoleGroup(
        double DiameterMm,
        double DepthMm,
        int Count,
        bool? Through,
        IReadOnlyList<double[]> AxisPointsMm);
}
