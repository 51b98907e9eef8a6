// Stand-in for SolidWorks' interop (SolidWorks.Interop.sldworks): members the add-in calls that the
// other stand-in files lack, worked out from the call sites.
namespace SolidWorks.Interop.sldworks;

public partial interface ISldWorks
{
    /// <summary>Whether SolidWorks has finished its startup process.</summary>
    bool StartupProcessCompleted { get; }
}
