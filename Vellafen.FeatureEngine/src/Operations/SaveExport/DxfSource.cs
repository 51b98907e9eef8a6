namespace Vellafen.FeatureEngine.Operations.SaveExport;

/// <summary>What a part DXF is drawn from.</summary>
public enum DxfSource
{
    FlatPattern,
    LargestPlanarFace,
}
