// The one short example that does SolidWorks' part for the VELLAFEN add-in, and no more: it creates the
// SolidWorks stand-in's application, connects the real add-in to it through the xCAD replacement (so
// OnConnect runs), shows the application's window with the task pane, and plays the pane page's side of
// the bridge: one envelope a line on standard input goes to the add-in's own BridgeMessageHandler, and
// every envelope the add-in sends back is printed a line on standard output. End of input disconnects.
using System.Windows.Forms;
using Newtonsoft.Json;
using SolidWorks.Interop.sldworks;
using Vellafen.AddIn.Core;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.AddIn.UI.TaskPane;
// The one thing taken from the SolidWorks stand-in: its in-memory application (stubs/SolidWorks.Interop).
using StandInApplication = SolidWorks.Interop.sldworks.SldWorksApplication;

namespace Vellafen.Example;

public static class Program
{
    [STAThread]
    public static int Main()
    {
        var app = new StandInApplication();
        Form window = app.Window;
        var addIn = new AddInEntryPoint();
        // Standard output carries the envelopes and nothing else: whatever else writes to the console
        // (the add-in's console logger) goes to standard error.
        var page = new PrintedPage(Console.Out);
        Console.SetOut(Console.Error);
        var exitCode = 0;

        // SolidWorks loads its add-ins once its own window is up.
        window.Shown += (_, _) =>
        {
            BridgeMessageHandler handler;
            try
            {
                addIn.Connect(app);
                handler = PaneIn(window)?.MessageHandler
                    ?? throw new InvalidOperationException("The add-in showed no VELLAFEN task pane.");
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("The add-in did not load: " + ex);
                exitCode = 1;
                window.Close();
                return;
            }
            new Thread(() => Play(window, handler, page, addIn)) { IsBackground = true }.Start();
        };
        Application.Run(window);
        return exitCode;
    }

    /// <summary>The page's side: each line read goes to the handler on the pane's thread, as the page's messages do.</summary>
    private static void Play(Form window, BridgeMessageHandler handler, PrintedPage page, AddInEntryPoint addIn)
    {
        var handling = new List<Task>();
        string? line;
        while ((line = Console.In.ReadLine()) != null)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            BridgeEnvelope? envelope;
            try
            {
                envelope = JsonConvert.DeserializeObject<BridgeEnvelope>(line);
            }
            catch (JsonException ex)
            {
                Console.Error.WriteLine("Not an envelope: " + ex.Message);
                continue;
            }
            if (envelope == null) continue;
            window.BeginInvoke(new Action(() => handling.Add(Handle(handler, envelope, page))));
        }

        // End of input: once the requests already sent are answered, SolidWorks unloads the add-in.
        window.BeginInvoke(new Action(async () =>
        {
            await Task.WhenAll(handling);
            addIn.Disconnect();
            window.Close();
        }));
    }

    private static async Task Handle(BridgeMessageHandler handler, BridgeEnvelope envelope, PrintedPage page)
    {
        try
        {
            await handler.HandleAsync(envelope, page);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"'{envelope.Type}' failed in the add-in: {ex}");
        }
    }

    private static CopilotTaskPaneControl? PaneIn(Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            if ((child as CopilotTaskPaneControl ?? PaneIn(child)) is { } pane) return pane;
        }
        return null;
    }

    /// <summary>The page's end of the bridge: every envelope the add-in sends, one line each, as the pane's bridge serializes it.</summary>
    private sealed class PrintedPage : IWebViewBridge
    {
        private readonly TextWriter _out;

        public PrintedPage(TextWriter output) => _out = output;

        public Task SendAsync(BridgeEnvelope envelope)
        {
            var json = JsonConvert.SerializeObject(envelope);
            lock (_out)
            {
                _out.WriteLine(json);
                _out.Flush();
            }
            return Task.CompletedTask;
        }
    }
}
