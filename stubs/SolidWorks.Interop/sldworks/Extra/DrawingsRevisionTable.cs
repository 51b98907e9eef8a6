// Stand-in for SolidWorks' interop (SolidWorks.Interop.sldworks): declarations the Drawings call.
// SolidWorks is the host CAD system and is not rebuilt; members and signatures are worked out from the call sites.
namespace SolidWorks.Interop.sldworks;

/// <summary>The feature behind a revision table; the replica reads its table annotations as an array.</summary>
public partial interface IRevisionTableFeature
{
    object GetTableAnnotations();
}
