// Stand-in for SolidWorks' interop (SolidWorks.Interop.sldworks): members the add-in's agent calls that the
// other stand-in files lack, worked out from the call sites.
namespace SolidWorks.Interop.sldworks;

public partial interface ModelDoc2
{
    /// <summary>Whether the document's window is shown; the add-in sets it to show a document it opened hidden.</summary>
    new bool Visible { get; set; }
}
