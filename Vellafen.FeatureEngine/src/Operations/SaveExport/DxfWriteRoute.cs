namespace Vellafen.FeatureEngine.Operations.SaveExport;

/// <summary>How a DXF or DWG export is written.</summary>
public enum DxfWriteRoute
{
    HandledBySaveAs,
    SheetMetalFlatPattern,
    LargestPlanarFaceProjection,
    NoSheetMetalFeature,
}
