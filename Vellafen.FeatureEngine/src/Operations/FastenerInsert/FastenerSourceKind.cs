namespace Vellafen.FeatureEngine.Operations.FastenerInsert;

/// <summary>Where a fastener part comes from.</summary>
public enum FastenerSourceKind
{
    Toolbox,
    Company,
    Parametric,
}
