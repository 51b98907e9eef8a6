using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Execution;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// The two consent cards.
///
/// The request payloads carry BRIDGE WIRE NAMES, not Core method names: the
/// sidebar binds by these exact strings, and a renamed caller method
/// must not rename user-visible actions with it.
/// </summary>
internal static class DrawingConsentCards
{
    /// <summary>
    /// <paramref name="requestId"/> is the request's own id: a turn preparing
    /// two drawings at once has two cards, and a reply keyed by a shared value
    /// would confirm or deny the wrong card.
    /// </summary>
    public static Task ConfirmOverwriteAsync(
        IWebViewBridge bridge, string requestId, string drawingFileName, string modelStem, string message,
        bool isBatch, int existingCount, int totalCount)
        => bridge.SendAsync(new BridgeEnvelope
        {
            Type = "drawing-confirm-overwrite",
            RequestId = requestId,
            Payload = AgentProgressWire.ToJObject(new DrawingConfirmOverwritePayload(
                requestId, drawingFileName, modelStem, isBatch, message,
                isBatch ? existingCount : null,
                isBatch ? totalCount : null))
        });

    /// <summary>
    /// The card shows only the file name of the assembly; the full path stays in the pending
    /// consent on the host.
    /// </summary>
    public static Task ConfirmAssemblySaveAsync(
        IWebViewBridge bridge, string requestId, PendingDrawingConsent.AssemblySave pending)
        => bridge.SendAsync(new BridgeEnvelope
        {
            Type = "drawing-confirm-assembly-save",
            RequestId = requestId,
            Payload = AgentProgressWire.ToJObject(new DrawingConfirmAssemblySavePayload(
                requestId,
                Path.GetFileName(pending.AssemblyPath),
                WithoutPartsOf(pending.WithoutParts)))
        });

    /// <summary>
    /// A null payload means the assembly can be saved without any missing parts, so the card asks
    /// nothing more about them.
    /// </summary>
    private static AssemblySaveWithoutPartsPayload? WithoutPartsOf(
        AssemblySaveNeed.ConsentWithoutParts? without)
        => without is null ? null : new AssemblySaveWithoutPartsPayload(
            Count: without.Missing.Files.Count,
            Location: without.Missing.Location,
            More: without.Missing.OtherLocations,
            Files: AssemblyNote.Listing(without.Work.Components));
}
