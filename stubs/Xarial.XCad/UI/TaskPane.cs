// Replacement for the xCAD add-in framework (Xarial.XCad, not served): the task pane members the add-in calls.
using System.Drawing;
using System.Windows.Forms;

namespace Xarial.XCad.UI
{
    /// <summary>A task pane created by the add-in, showing a control of type <typeparamref name="TControl"/>.</summary>
    public interface IXTaskPane<TControl> where TControl : Control
    {
        TControl Control { get; }

        /// <summary>Raised when SolidWorks brings the pane to the front.</summary>
        event TaskPaneActivatedDelegate<TControl>? Activated;

        /// <summary>Whether the pane is in front; setting it to true brings it there.</summary>
        bool IsActive { get; set; }
    }

    public delegate void TaskPaneActivatedDelegate<TControl>(IXTaskPane<TControl> pane) where TControl : Control;
}

namespace Xarial.XCad.UI.TaskPane
{
    /// <summary>How a task pane is shown: its title, tooltip and icon.</summary>
    public class TaskPaneSpec
    {
        public string? Title { get; set; }
        public string? Tooltip { get; set; }
        public Image? Icon { get; set; }
    }
}
