// Stand-in for SolidWorks' interop (SolidWorks.Interop.sldworks): declarations the Drawings' Qa and Reference code calls.
// SolidWorks is the host CAD system and is not rebuilt; members and signatures are worked out from the call sites.
namespace SolidWorks.Interop.sldworks;

/// <summary>A document's custom properties; the readers take the names as a string array.</summary>
public partial interface ICustomPropertyManager
{
    object GetNames();
}
