using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using Vellafen.AddIn.Core;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.AddIn.UI.TaskPane;
using Vellafen.Shared;
using Xunit;

namespace Vellafen.Tests.AddIn;

/// <summary>
/// The start, as SolidWorks (here the example) does it: the real add-in connected through the xCAD replacement to the
/// stand-in application shows its task pane, whose own handler answers the page.
/// </summary>
[Collection("VELLAFEN_API_BASE_URL")]
public sealed class AddInStartTests
{
    [Fact]
    public async Task Connecting_the_add_in_docks_its_pane_whose_handler_answers_the_page_and_disconnecting_removes_it()
    {
        var before = Environment.GetEnvironmentVariable(VellafenFolders.RedirectVariable);
        var data = Path.Combine(Path.GetTempPath(), "vellafen-start-" + Path.GetRandomFileName());
        Environment.SetEnvironmentVariable(VellafenFolders.RedirectVariable, data);
        try
        {
            var app = new SldWorksApplication();
            var addIn = new AddInEntryPoint();
            addIn.Connect(app);

            var pane = Assert.Single(app.Window.Controls.OfType<CopilotTaskPaneControl>());
            var page = new Page();
            await pane.MessageHandler.HandleAsync(
                new BridgeEnvelope { Type = "bridge-ready", RequestId = "1", Payload = new JObject() }, page);
            Assert.Contains(page.Sent, e => e.Type == "bridge-ready-ack" && e.RequestId == "1");

            addIn.Disconnect();
            Assert.Empty(app.Window.Controls.OfType<CopilotTaskPaneControl>());
        }
        finally
        {
            Environment.SetEnvironmentVariable(VellafenFolders.RedirectVariable, before);
        }
    }

    /// <summary>The page's side of the bridge: keeps every envelope the add-in sends.</summary>
    private sealed class Page : IWebViewBridge
    {
        public List<BridgeEnvelope> Sent { get; } = new();

        public Task SendAsync(BridgeEnvelope envelope)
        {
            lock (Sent) Sent.Add(envelope);
            return Task.CompletedTask;
        }
    }
}
