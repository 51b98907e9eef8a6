// Stand-in for SolidWorks' interop (SolidWorks.Interop.sldworks): declarations the ContextPipeline calls.
// SolidWorks is the host CAD system and is not rebuilt; members and signatures are worked out from the call sites.
namespace SolidWorks.Interop.sldworks;

public partial interface ConfigurationManager : IConfigurationManager
{
}
