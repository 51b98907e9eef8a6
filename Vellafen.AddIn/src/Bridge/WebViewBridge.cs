using System;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.Chat;
using Vellafen.AddIn.Utils;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Bridge
{
    /// <summary>
    /// Connects the WebView2 JS↔C# message channel to the <see cref="BridgeMessageHandler"/>.
    /// Wires PostWebMessageAsJson() and WebMessageReceived for bidirectional communication.
    /// </summary>
    public class WebViewBridge : IDisposable, IWebViewBridge
    {
        private readonly CoreWebView2 _core;
        private readonly BridgeMessageHandler _handler;
        private readonly UiThreadDelivery _uiThread;

        /// <summary>
        /// Whether a message came from the origin this task pane serves its own page from.
        ///
        /// These messages are the whole control plane of the pane -- send a prompt, open and
        /// insert a file, run a macro, read the open document -- so messages from any other
        /// source, such as an embedded frame, are dropped.
        /// </summary>
        private readonly Func<string, bool> _isTrustedSource;

        // Set once the bridge is disposed, so replies still in flight are dropped and logged
        // rather than posted to a page that is gone.
        private volatile bool _retired;

        public WebViewBridge(CoreWebView2 core, BridgeMessageHandler handler, Func<string, bool> isTrustedSource)
        {
            _core = core;
            _handler = handler;
            _isTrustedSource = isTrustedSource ?? throw new ArgumentNullException(nameof(isTrustedSource));
            // Captured in the constructor, so the bridge must be built on the thread the WebView
            // lives on; replies are posted back there.
            _uiThread = UiThreadDelivery.OfTheCurrentThread();
            _core.WebMessageReceived += OnWebMessageReceived;
        }

        private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Checked before anything is parsed, so an untrusted message never reaches the handler
            // or gets an error reply.
            if (!_isTrustedSource(e.Source))
            {
                Logger.Warn(
                    $"WebViewBridge: dropped a message from {e.Source}. The bridge writes files, runs " +
                    "macros and mutates the open document, so only the pane's own origin may drive it.");
                return;
            }

            var message = e.WebMessageAsJson;
            // Fire-and-forget: the event handler returns at once, and HandleMessageSafeAsync
            // catches its own failures.
            _ = HandleMessageSafeAsync(message);
        }

        /// <summary>
        /// Wraps message handling with try-catch so async exceptions don't crash the WebView2 callback.
        /// </summary>
        private async Task HandleMessageSafeAsync(string rawJson)
        {
            string? requestId = null;

            try
            {
                try
                {
                    // Parsed separately first so a requestId can still be recovered when
                    // deserializing the envelope later throws.
                    var root = JObject.Parse(rawJson);
                    requestId = root["requestId"]?.ToString();
                }
                catch (JsonReaderException jsonException)
                {
                    // Not JSON at all, so there is no requestId to answer with.
                    Logger.Debug(
                        $"WebViewBridge: the inbound message is not JSON, so it carries no requestId to answer: {jsonException.Message}");
                }

                // Non-JSON input reaches here too and throws; the outer catch then answers with a
                // null requestId.
                var envelope = JsonConvert.DeserializeObject<BridgeEnvelope>(rawJson);

                if (envelope is null)
                {
                    Logger.Warn("WebViewBridge: received null envelope after deserialization — ignoring.");
                    await SendErrorAsync(
                        requestId,
                        "host.unknownMessageType",
                        "Received an empty or unrecognized message.").ConfigureAwait(false);
                    return;
                }

                await _handler.HandleAsync(envelope, this).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Any failure inside the handler lands here and is answered with an error, so
                // every request gets a reply.
                Logger.Error("Failed to process WebView message", ex);

                // Answer the request with an error so the page is not left waiting for a reply.
                await SendErrorAsync(
                    requestId,
                    "host.unexpectedError",
                    UserFacingFailure.Describe(ex)).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Sends an error envelope back to JS. Never throws — logs failures instead.
        /// </summary>
        private async Task SendErrorAsync(string? requestId, string code, string transcript)
        {
            try
            {
                await SendAsync(new BridgeEnvelope
                {
                    Type = "error",
                    RequestId = requestId,
                    Payload = LocalizedPayload.Error(code, transcript, LocalizedPayload.Detail(transcript))
                }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Warn($"WebViewBridge: failed to send error envelope: {ex.Message}");
            }
        }

        public async Task SendAsync(BridgeEnvelope envelope)
        {
            // Record the turn before the round trip can fail.
            TurnRecorder.Record(envelope);

            // PostWebMessageAsJson is thread-affine, hence the hop back to the thread the WebView lives on.
            var json = JsonConvert.SerializeObject(envelope);
            BridgeSendLog.Record(envelope?.Type, envelope?.RequestId, json);
            // Serialized off the UI thread; only the post itself runs on the WebView's thread.
            await _uiThread.Run(() => { PostToThePage(envelope?.Type, json); }).ConfigureAwait(false);
        }

        // Drops, and logs, a reply whose page has been disposed.
        private void PostToThePage(string? type, string json)
        {
            // Checked on the UI thread at post time, so a reply queued before Dispose is dropped
            // rather than posted.
            if (_retired)
            {
                Logger.Debug($"WebViewBridge: dropped '{type}'; the page it was meant for is gone.");
                return;
            }

            _core.PostWebMessageAsJson(json);
        }

        public void Dispose()
        {
            // Set before unsubscribing, so replies already in flight are dropped from this point
            // on.
            _retired = true;
            _core.WebMessageReceived -= OnWebMessageReceived;
        }
    }
}
