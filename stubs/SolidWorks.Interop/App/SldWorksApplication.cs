// Stand-in for SolidWorks (the host CAD system, not rebuilt): a plain in-memory application, not the real one.
// The application object the example and the tests create: SolidWorks' own SldWorks, with its main window.
using System.Windows.Forms;
using SolidWorks.Interop.sldworks.StandIn;

namespace SolidWorks.Interop.sldworks;

/// <summary>The stand-in SolidWorks application: documents, preferences, task panes and events, kept in memory.</summary>
public partial class SldWorksApplication : SldWorks
{
    public SldWorksApplication()
    {
        Record = new StandIn.Application();
        Sw = (SldWorks)Record.Proxy;
    }

    /// <summary>The application's record (documents, preferences, panes).</summary>
    internal StandIn.Application Record { get; }

    /// <summary>The application as the interop declares it.</summary>
    public SldWorks Sw { get; }

    /// <summary>SolidWorks' main window; the task panes' controls are put in it.</summary>
    public Form Window => Record.Window;
}
