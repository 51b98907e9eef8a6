using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Utils;
using SolidWorks.Interop.sldworks;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>Reopens or activates the document a session bar pick refers to, for the chat paths that ask over the bridge. The full path is tried first, then the title.</summary>
internal static class OpenDocumentRequest
{
    internal static Task HandleAsync(BridgeEnvelope envelope, IWebViewBridge bridge, SldWorks? swApp, ISolidWorksThreadDispatcher solidWorksThread)
    {
        var documentPath = envelope.Payload?["documentPath"]?.ToString();
        var documentTitle = envelope.Payload?["documentTitle"]?.ToString();
        // Runs on the SolidWorks thread.
        var opened = swApp is not null && solidWorksThread.Invoke(() => Open(swApp, documentPath, documentTitle));
        // "saved" only records whether a path was supplied, on the view that an unsaved document
        // has only a title.
        Logger.Info($"[Bridge] open-document: opened={opened}, saved={!string.IsNullOrWhiteSpace(documentPath)}.");
        return bridge.SendAsync(new BridgeEnvelope
        {
            Type = "open-document-result",
            RequestId = envelope.RequestId,
            Payload = new JObject { ["success"] = opened }
        });
    }

    /// <summary>Whether the referred document could be opened or activated.</summary>
    internal static bool Open(SldWorks swApp, string? path, string? title)
    {
        // When a path is given, the title is never tried, even if opening by path fails.
        if (!string.IsNullOrWhiteSpace(path))
        {
            return LiveDocumentResolver.OpenOrActivateDocument(swApp, path, null).Document is not null;
        }
        if (!string.IsNullOrWhiteSpace(title))
        {
            var match = LiveDocumentResolver.FindOpenDocumentByTitle(swApp, title);
            if (match is not null)
            {
                return LiveDocumentResolver.TryActivateDocument(swApp, match, null) is not null;
            }
        }
        return false;
    }
}
