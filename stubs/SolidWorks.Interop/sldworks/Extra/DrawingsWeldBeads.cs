// Stand-in for SolidWorks' interop (SolidWorks.Interop.sldworks): declarations the Drawings call.
// SolidWorks is the host CAD system and is not rebuilt; members and signatures are worked out from the call sites.
namespace SolidWorks.Interop.sldworks;

/// <summary>The definition of a weld bead feature; the part-type detector only tests a definition against it.</summary>
public partial interface IWeldmentBeadFeatureData
{
}

/// <summary>The definition of a cosmetic weld bead feature; tested against like <see cref="IWeldmentBeadFeatureData"/>.</summary>
public partial interface ICosmeticWeldBeadFeatureData
{
}
