namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// SolidWorks 2020 adapter.
/// </summary>
public sealed class SolidWorks2020Adapter : ISolidWorksApiAdapter
{
    /// <summary>Targets SW 2020.</summary>
    public int SolidWorksAdapterTargetYear => 2020;
}
