// Stand-in for SolidWorks' interop (SolidWorks.Interop.sldworks): declarations the project calls.
// SolidWorks is the host CAD system and is not rebuilt; members and signatures are worked out from the call sites
// (the add-in's probe tools: ProbeDocumentReads).
namespace SolidWorks.Interop.sldworks;

public partial interface ICustomPropertyManager
{
    object GetNames();
}

public partial interface IBody2
{
    /// <summary>Mass properties computed with the given density (kg/m3); the reader indexes the result as a double[].</summary>
    object GetMassProperties(double density);
}
