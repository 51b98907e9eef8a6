// Stand-in for SolidWorks' interop (SolidWorks.Interop.sldworks): declarations the Drawings' Qa and Reference code calls.
// SolidWorks is the host CAD system and is not rebuilt; members and signatures are worked out from the call sites.
namespace SolidWorks.Interop.sldworks;

// ICustomPropertyManager.GetNames stands in w3-a1.cs; the readers take the names as a string array.
