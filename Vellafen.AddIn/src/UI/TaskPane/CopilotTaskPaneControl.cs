using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using Vellafen.AddIn.Core;
using Vellafen.AddIn.Core.Bedrock;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Core.Governance;
using Vellafen.AddIn.Core.SolidWorksAutomation;
using Vellafen.AddIn.Core.Version;
using Vellafen.AddIn.Core.WebSearch;
using Vellafen.AddIn.Utils;

namespace Vellafen.AddIn.UI.TaskPane;

/// <summary>
/// The VELLAFEN task pane that SolidWorks shows: a Windows Forms control hosting the WebView2 page,
/// and the add-in's side of that page's bridge (<see cref="MessageHandler"/>).
///
/// SolidWorks creates it through the task pane before the rest of the add-in is up; the application,
/// the context pipeline and the pane activator arrive afterwards through the static setters and are
/// handed to the pane that is showing.
/// </summary>
public partial class CopilotTaskPaneControl : UserControl
{
    /// <summary>
    /// The page is the folder of this name next to the add-in, served under <see cref="PaneHostName"/>;
    /// its origin is the only one the bridge takes messages from.
    /// </summary>
    internal const string PaneFolderName = "pane";
    internal const string PaneHostName = "pane.vellafen";
    internal static readonly Uri PanePage = new("https://" + PaneHostName + "/index.html");

    private static string PaneFolder =>
        Path.Combine(Path.GetDirectoryName(typeof(CopilotTaskPaneControl).Assembly.Location) ?? "", PaneFolderName);

    private static readonly object Gate = new();
    private static CopilotTaskPaneControl? _showing;
    private static Action? _paneActivator;
    private static SldWorks? _solidWorks;
    private static ContextPipelineManager? _contextPipeline;

    private readonly PaneUpdateGate _updateGate;
    private WebView2? _webView;
    private volatile WebViewBridge? _bridge;
    private bool _pageStarted;

    public CopilotTaskPaneControl()
    {
        Dock = DockStyle.Fill;

        _updateGate = new PaneUpdateGate(() => MessageHandler, () => _bridge, ActivatePane);
        MessageHandler = new BridgeMessageHandler(
            VellafenBedrockClientFactory.Create(),
            new WebSearchClient(),
            ProtectedPathTurnGate.Armed(),
            _updateGate);

        // A response that names a newer version rechecks through the gate; a disclosed model
        // substitution is told to the page.
        UpdateAvailability.Attach(() => _updateGate.RequestVersionRecheck());
        EffectiveModelAdvisory.Attach(substitution =>
        {
            var page = _bridge;
            if (page != null) _ = SendQuietlyAsync(() => ModelSubstitutionNotice.SendAsync(page, substitution));
        });

        SldWorks? solidWorks;
        ContextPipelineManager? contextPipeline;
        lock (Gate)
        {
            _showing = this;
            solidWorks = _solidWorks;
            contextPipeline = _contextPipeline;
        }
        if (contextPipeline != null) AttachContextPipeline(contextPipeline);
        if (solidWorks != null) AttachSolidWorks(solidWorks);
    }

    /// <summary>The handler this pane's page talks to, created with the pane.</summary>
    public BridgeMessageHandler MessageHandler { get; }

    /// <summary>How the add-in brings its pane to the front (SolidWorks owns the pane's activation).</summary>
    public static void SetPaneActivator(Action activator)
    {
        lock (Gate) _paneActivator = activator;
    }

    /// <summary>The SolidWorks application the pane's requests run against.</summary>
    public static void SetSolidWorksApp(SldWorks swApp)
    {
        CopilotTaskPaneControl? showing;
        lock (Gate)
        {
            _solidWorks = swApp;
            showing = _showing;
        }
        showing?.AttachSolidWorks(swApp);
    }

    /// <summary>The live model context the pane's requests read; its SolidWorks work is run through the pane's thread.</summary>
    public static void SetContextPipelineManager(ContextPipelineManager manager)
    {
        CopilotTaskPaneControl? showing;
        lock (Gate)
        {
            _contextPipeline = manager;
            showing = _showing;
        }
        showing?.AttachContextPipeline(manager);
    }

    private void AttachSolidWorks(SldWorks swApp) =>
        MessageHandler.AttachSolidWorks(new MacroExecutor(swApp));

    private void AttachContextPipeline(ContextPipelineManager manager)
    {
        manager.SetUiInvokeTarget(this);
        MessageHandler.SetContextPipelineManager(manager);
    }

    /// <summary>Fits the pane to the area SolidWorks shows it in; called whenever SolidWorks activates the pane.</summary>
    public void SyncToSolidWorksTaskPaneHost()
    {
        if (IsDisposed || Parent == null) return;
        Bounds = Parent.ClientRectangle;
        PerformLayout();
        Invalidate(true);
    }

    /// <summary>Checks for a newer add-in in the background; what it finds is held by the update gate.</summary>
    public void ScheduleVersionCheck()
    {
        _ = Task.Run(() => _updateGate.CheckAsync());
    }

    public void CancelInFlightRequests() => MessageHandler.CancelAllInFlightRequests();

    /// <summary>Tells the page how far the model context has got.</summary>
    public void UpdateIndexingStatus(ContextPipelineManager.IndexingStatus status, string message)
    {
        var page = _bridge;
        if (page == null) return;
        _ = SendQuietlyAsync(() => page.SendAsync(new BridgeEnvelope
        {
            Type = BridgeMessageTypes.IndexingStatus,
            Payload = JObject.FromObject(new { status = ContextPipelineManager.StatusName(status), message }),
        }));
    }

    private void ActivatePane()
    {
        Action? activator;
        lock (Gate) activator = _paneActivator;
        if (activator == null) return;
        if (IsHandleCreated && !IsDisposed) BeginInvoke(activator);
    }

    private static async Task SendQuietlyAsync(Func<Task> send)
    {
        try
        {
            await send().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.Warn("Task pane: a message to the page failed: " + ex.Message);
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        if (_pageStarted) return;
        _pageStarted = true;
        _ = ShowThePageAsync();
    }

    /// <summary>
    /// Builds the web view and loads the page. Without a WebView2 runtime, or without the page's
    /// folder, the pane stays without a page and says so in the log.
    /// </summary>
    private async Task ShowThePageAsync()
    {
        string runtime;
        try
        {
            runtime = CoreWebView2Environment.GetAvailableBrowserVersionString();
        }
        catch (Exception ex)
        {
            Logger.Warn($"Task pane: the WebView2 runtime is not available ({ex.GetType().Name}: {ex.Message}), so the pane stays without a page.");
            return;
        }
        if (string.IsNullOrEmpty(runtime))
        {
            Logger.Warn("Task pane: the WebView2 runtime is not installed, so the pane stays without a page.");
            return;
        }

        var folder = PaneFolder;
        if (!File.Exists(Path.Combine(folder, "index.html")))
        {
            Logger.Warn($"Task pane: the pane's page is not installed at {folder}, so the pane stays without a page.");
            return;
        }

        Logger.Info($"Task pane: WebView2 runtime {runtime}; loading {PanePage}.");
        try
        {
            await CreateWebViewAsync(folder).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Logger.Error("Task pane: WebView2 did not start, so the pane stays without a page", ex);
        }
    }

    /// <summary>Builds a web view over a fresh environment, bridges it to the handler and navigates to the page.</summary>
    private async Task CreateWebViewAsync(string folder)
    {
        var environment = await CoreWebView2Environment.CreateAsync(
            null, CacheFileIo.VellafenLocalDataDir("WebView2")).ConfigureAwait(true);
        var view = new WebView2 { Dock = DockStyle.Fill };
        Controls.Add(view);
        _webView = view;
        await view.EnsureCoreWebView2Async(environment).ConfigureAwait(true);

        var core = view.CoreWebView2;
        core.SetVirtualHostNameToFolderMapping(PaneHostName, folder, CoreWebView2HostResourceAccessKind.DenyCors);
        core.ProcessFailed += OnProcessFailed;
        core.NavigationCompleted += OnNavigationCompleted;
        // Built here, on the pane's thread, which is where the bridge posts its replies.
        _bridge = new WebViewBridge(core, MessageHandler, IsPaneOrigin);
        core.Navigate(PanePage.AbsoluteUri);
    }

    /// <summary>Whether a message came from the pane's own page: same scheme, host and port.</summary>
    internal static bool IsPaneOrigin(string source) =>
        Uri.TryCreate(source, UriKind.Absolute, out var uri)
        && string.Equals(uri.Scheme, PanePage.Scheme, StringComparison.OrdinalIgnoreCase)
        && string.Equals(uri.Host, PanePage.Host, StringComparison.OrdinalIgnoreCase)
        && uri.Port == PanePage.Port;

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            bool wasShowing;
            lock (Gate)
            {
                wasShowing = ReferenceEquals(_showing, this);
                if (wasShowing)
                {
                    // Nothing static keeps pointing at a pane, or an add-in, that is gone.
                    _showing = null;
                    _paneActivator = null;
                    _solidWorks = null;
                    _contextPipeline = null;
                }
            }
            if (wasShowing)
            {
                UpdateAvailability.Attach(null!);
                EffectiveModelAdvisory.Attach(null!);
            }
            _bridge?.Dispose();
            _bridge = null;
        }
        base.Dispose(disposing);
    }
}
