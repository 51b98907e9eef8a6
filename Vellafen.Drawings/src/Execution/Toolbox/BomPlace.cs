using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>A corner, the anchor point for it and the words that say why the BOM goes there.</summary>
internal sealed record BomPlace(swBOMConfigurationAnchorType_e Corner, double[] Anchor, string Why);
