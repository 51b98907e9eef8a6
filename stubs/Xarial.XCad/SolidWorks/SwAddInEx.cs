// Replacement for the xCAD add-in framework (Xarial.XCad, not served): the members the add-in calls.
// Connecting an add-in to a SolidWorks application object sets Application and calls OnConnect; disconnecting
// calls OnDisconnect; CreateTaskPane creates the pane's control and hands it to the application.
using System.Windows.Forms;
using Xarial.XCad.UI;
using Xarial.XCad.UI.TaskPane;
using ISldWorks = global::SolidWorks.Interop.sldworks.ISldWorks;
using ITaskPaneView = global::SolidWorks.Interop.sldworks.ITaskPaneView;

namespace Xarial.XCad.SolidWorks;

/// <summary>The SolidWorks application an add-in is connected to.</summary>
public interface ISwApplication
{
    /// <summary>The application's own object.</summary>
    ISldWorks Sw { get; }

    /// <summary>The application's revision, as it reports it.</summary>
    string Version { get; }
}

/// <summary>
/// Base class of a SolidWorks add-in. SolidWorks creates the [ComVisible], [Guid] add-in class and calls
/// <see cref="Connect"/> with its application object, and <see cref="Disconnect"/> when it unloads the add-in.
/// </summary>
public abstract class SwAddInEx
{
    /// <summary>The application the add-in is connected to; null before <see cref="Connect"/>.</summary>
    public ISwApplication Application { get; private set; } = null!;

    public abstract void OnConnect();

    public abstract void OnDisconnect();

    /// <summary>Connects the add-in to <paramref name="app"/> and runs <see cref="OnConnect"/>; a failing connect throws.</summary>
    public void Connect(ISldWorks app)
    {
        Application = new SwApplication(app ?? throw new ArgumentNullException(nameof(app)));
        OnConnect();
    }

    /// <summary>Runs <see cref="OnDisconnect"/>.</summary>
    public void Disconnect()
    {
        OnDisconnect();
    }

    /// <summary>Creates a <typeparamref name="TControl"/> and shows it in a new pane of the application's task pane area.</summary>
    public IXTaskPane<TControl> CreateTaskPane<TControl>(TaskPaneSpec spec)
        where TControl : Control, new()
    {
        if (Application == null)
            throw new InvalidOperationException("The add-in is not connected to SolidWorks.");

        var control = new TControl();
        var view = Application.Sw.CreateTaskPaneView(control, spec.Title ?? "", spec.Tooltip ?? "", spec.Icon);
        return new SwTaskPane<TControl>(control, view);
    }

    private sealed class SwApplication(ISldWorks sw) : ISwApplication
    {
        public ISldWorks Sw { get; } = sw;

        public string Version => Sw.RevisionNumber();
    }

    private sealed class SwTaskPane<TControl> : IXTaskPane<TControl>, IDisposable
        where TControl : Control
    {
        private readonly ITaskPaneView _view;
        private bool _disposed;

        public SwTaskPane(TControl control, ITaskPaneView view)
        {
            Control = control;
            _view = view;
            _view.Activated += OnViewActivated;
        }

        public TControl Control { get; }

        public event TaskPaneActivatedDelegate<TControl>? Activated;

        public bool IsActive
        {
            get => _view.IsActive;
            set
            {
                // A pane is deactivated only by activating another one.
                if (value) _view.Activate();
            }
        }

        private void OnViewActivated() => Activated?.Invoke(this);

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _view.Activated -= OnViewActivated;
            _view.Remove();
            Control.Dispose();
        }
    }
}
