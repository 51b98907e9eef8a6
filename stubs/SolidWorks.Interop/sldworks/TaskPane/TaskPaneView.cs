// Stand-in for SolidWorks' interop (SolidWorks.Interop.sldworks): declarations the project calls.
// SolidWorks is the host CAD system and is not rebuilt. The task pane members are what the xCAD replacement
// (stubs/Xarial.XCad) hands a pane's Windows Forms control to; the in-memory application implements them.
using System.Drawing;
using System.Windows.Forms;

namespace SolidWorks.Interop.sldworks;

public partial interface ISldWorks
{
    /// <summary>Adds a pane to the application's task pane area that shows <paramref name="control"/>.</summary>
    ITaskPaneView CreateTaskPaneView(Control control, string title, string tooltip, Image? icon);
}

/// <summary>A pane in the application's task pane area.</summary>
public partial interface ITaskPaneView
{
    /// <summary>Raised when the pane is brought to the front, by the user or by <see cref="Activate"/>.</summary>
    event TaskPaneViewActivatedEventHandler Activated;

    bool IsActive { get; }

    /// <summary>Brings the pane to the front.</summary>
    void Activate();

    /// <summary>Takes the pane (and its control) out of the task pane area.</summary>
    void Remove();
}

public delegate void TaskPaneViewActivatedEventHandler();
