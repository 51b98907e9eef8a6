namespace Vellafen.FeatureEngine.Context;

/// <summary>Looks up the tap-drill size a hole is cut at for a threaded size, in whichever system the size is written in.</summary>
/// <remarks>
/// The two systems live in their own tables (<see cref="MetricThread"/> and <see cref="InchThread"/>); this is the one doorway to both.
/// </remarks>
public static class TapDrill
{
  /// <summary>Looks up the tap-drill size, in metres, for a threaded size, whichever system it is written in.</summary>
  public static bool TryGetMetres(string size, out double tapDrillMetres)
  {
    // Metric is tried first; the inch table is asked only when the metric table does not know the
    // size.
    return MetricThread.TryGetTapDrillMetres(size, out tapDrillMetres)
        || InchThread.TryGetTapDrillMetres(size, out tapDrillMetres);
  }
}
