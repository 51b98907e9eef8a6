using System.Threading.Tasks;
using Vellafen.AddIn.Core.SolidWorksAutomation;
using Vellafen.AddIn.Utils;
using Newtonsoft.Json.Linq;
using Sw = SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.Bridge;

// Answers the web app's check of whether SolidWorks has unsaved work before an update installs the
// plugin over it. A failed or timed-out inspection travels as `certain: false` rather than no
// answer, so the client's prompt names what could not be confirmed.
internal static class UnsavedWorkRequest
{
    // Reads through the budgeted cross-process read of the document list, so a projection the
    // designer is running cannot hold out as an endless investigation: an unanswered walk fails as
    // `certain: false` and the client's prompt names what could not be confirmed.
    internal static UnsavedWorkReport Inspect(
        System.Func<OpenDocumentSaveState> read,
        ISolidWorksThreadDispatcher solidWorksThread,
        System.TimeSpan budget)
    {
        // The timeout is enforced by ReadWithin. When the walk does not finish, WalkCompleted
        // turns into Certain = false.
        var state = OpenDocumentSaveState.ReadWithin(solidWorksThread, read, budget);
        return new UnsavedWorkReport(state.Unsaved, state.WalkCompleted);
    }

    internal static Task HandleAsync(
        BridgeEnvelope envelope,
        IWebViewBridge bridge,
        Sw.ISldWorks swApp,
        ISolidWorksThreadDispatcher solidWorksThread)
    {
        // The synchronous inspection finishes before anything is sent, so the reply always
        // reflects a single read.
        var report = Inspect(() => OpenDocumentSaveState.Read(swApp), solidWorksThread, OpenDocumentSaveState.ReadBudget);
        Logger.Info($"[Bridge] unsaved-work check: {report.Count} unsaved document(s), certain={report.Certain}.");
        return bridge.SendAsync(new BridgeEnvelope
        {
            Type = "unsaved-documents",
            RequestId = envelope.RequestId,
            // The client reads `dirtyDocuments` and `certain`.
            Payload = JObject.FromObject(new { dirtyDocuments = report.Documents, certain = report.Certain })
        });
    }
}
