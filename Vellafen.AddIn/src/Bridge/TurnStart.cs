using System.Collections.Generic;
using System.Linq;
using Vellafen.AddIn.Core.Concepts;
using Vellafen.AddIn.Core.DynamicContext;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// One serialized dispatch of a user turn — the first dispatch, or a later one: a turn the
/// design review redid, carrying the reviewed and approved inputs. The event types below only
/// project it onto the bridge envelope.
/// </summary>
internal sealed record TurnStart
{
    // The inputs the first dispatch consumed before the renderer recorded its finished user
    // message: `chatUserMessage` records text, attachments, and skill metadata as one user
    // event, so a redispatch must not repeat the message or its referenced images. Everything
    // else — browser-context flags and modelTier — survives in the envelope and keeps the
    // redispatch's context routing identical to the first dispatch.
    static readonly string[] FirstDispatchOnly = { "text", "attachments", "editedFromUserMessage" };

    // Kept beside the image fields it sits with; these are the keys the renderer sends.
    const string AttachmentsKey = "attachments";

    // The design review carries the user's approval in the assembled inputs under this key:
    // it is what `chatUserMessage` (the turn's first tee point) turns into the paired outcome
    // event, so a turn parked for re-review re-emits "this message passed review".
    const string ReviewApprovedKey = "reviewApproved";

    /// <summary>
    /// Instances come only from the factory methods below, so every dispatch envelope is a clone
    /// and never the bridge's own envelope.
    /// </summary>
    private TurnStart(
        BridgeEnvelope envelope,
        string chatId,
        TurnRequest request,
        IReadOnlyList<FileAttachment> attachments,
        bool userMessagePersisted)
    {
        Envelope = envelope;
        ChatId = chatId;
        Request = request;
        Attachments = attachments;
        UserMessagePersisted = userMessagePersisted;
    }

    /// <summary>The envelope to dispatch — an independent clone of the renderer's first dispatch.</summary>
    public BridgeEnvelope Envelope { get; }

    /// <summary>The envelope's id: correlates the dispatch to its analytics span.</summary>
    public string RequestId => Envelope.RequestId;

    /// <summary>
    /// This is the cloned payload. Approved and Building clone it again before they change
    /// anything, so the dispatches never share a mutable JObject.
    /// </summary>
    public Newtonsoft.Json.Linq.JObject Inputs => Envelope.Payload;

    public string ChatId { get; }

    /// <summary>The routing decision the first dispatch derived from those inputs.</summary>
    public TurnRequest Request { get; }

    /// <summary>The images the turn sends, in order.</summary>
    public IReadOnlyList<FileAttachment> Attachments { get; }

    /// <summary>
    /// True once the renderer's finished user message is in the ledger (the design-review path),
    /// so its first tee point must not persist it again.
    /// </summary>
    public bool UserMessagePersisted { get; }

    /// <summary>
    /// The read the design checker classified before deciding NOT write: the boundary carries this
    /// decision to the dispatch, the one place that decides whether to spend the marker scan again.
    /// </summary>
    public RequestReading? ReadBefore { get; private init; }

    /// <summary>
    /// First dispatch: this envelope, routed as built. Clones the payload rather than mutating the
    /// bridge's envelope — the design review re-dispatches the envelope before the first dispatch
    /// has finished with it, so stripping the already-persisted inputs off it in place would race
    /// that dispatch's reads. The redispatch happens later, when the cross-provider checker
    /// returns. Everything else rides with the dispatch unchanged, so the redispatch's context
    /// routing is identical to the first.
    /// </summary>
    internal static TurnStart Dispatched(
        BridgeEnvelope firstDispatch,
        string chatId,
        TurnRequest request,
        IReadOnlyList<FileAttachment> attachments,
        bool userMessagePersisted)
    {
        // If the first dispatch has no payload, or its payload is not an object, this starts from
        // an empty object instead of failing.
        var dispatch = firstDispatch.Payload?.DeepClone() as JObject ?? new JObject();
        // Remove on a key that is absent does nothing, so a payload that never carried these
        // fields passes through unchanged.
        foreach (var key in FirstDispatchOnly)
            dispatch.Remove(key);
        // The chatId is written last, so it overrides any chatId the renderer sent.
        dispatch["chatId"] = chatId;
        return new TurnStart(
            new BridgeEnvelope { Type = firstDispatch.Type, RequestId = firstDispatch.RequestId, Payload = dispatch },
            chatId,
            request,
            attachments,
            userMessagePersisted);
    }

    /// <summary>The dispatch whose first tee point persists the turn's finished user message.</summary>
    internal TurnStart WithItsUserMessagePersisted() =>
        new(Envelope, ChatId, Request, Attachments, userMessagePersisted: true)
        {
            ReadBefore = ReadBefore,
        };

    /// <summary>
    /// The same dispatch carrying the read the design checker just made, so the boundary can
    /// follow a correctly routed message to its result inside this dispatch rather than spending
    /// the marker scan again on text already read (and on inputs already assembled).
    /// </summary>
    internal TurnStart ReadAs(RequestReading reading) => this with { ReadBefore = reading };

    /// <summary>
    /// A redispatch of this turn carrying the user's approval. A turn just assembled still carries
    /// the exact inputs its worker consumed, so the first reviewed drawing source is exactly
    /// recoverable.
    /// </summary>
    internal TurnStart Approved(string requestId) =>
        new(ApprovedEnvelope(requestId, static _ => { }), ChatId, Request, Attachments, UserMessagePersisted)
        {
            // Approved keeps the earlier read. Building drops it because it installs a new
            // routing.
            ReadBefore = ReadBefore,
        };

    /// <summary>
    /// A redispatch of a turn assembled on the design review's gate, carrying the message written
    /// from its real selection and the image attaches it added. The selection is threaded through
    /// the assembled inputs rather than applied with <c>HostSession.ExecuteRequest</c>, which
    /// would mutate the same inputs both dispatches share while the first may still be reading
    /// them. The request's routing is the one passed in; the earlier read is not carried over.
    /// </summary>
    internal TurnStart Building(TurnRequest request, System.Action<JObject> writeTheSelection, IEnumerable<FileAttachment> addedAttachments) =>
        new(ApprovedEnvelope(RequestId, writeTheSelection), ChatId, request,
            Attachments.Concat(addedAttachments).ToList(), UserMessagePersisted);

    private BridgeEnvelope ApprovedEnvelope(string requestId, System.Action<JObject> write)
    {
        // Deep-cloning is required because the caller's write action changes the copy. Mutating
        // Inputs directly would alter the dispatch that is still in flight.
        var dispatch = (JObject)((JToken)Inputs).DeepClone();
        // The approval flag is set before the write runs, so a write action could still overwrite
        // it.
        dispatch[ReviewApprovedKey] = true;
        write(dispatch);
        return new BridgeEnvelope { Type = Envelope.Type, RequestId = requestId, Payload = dispatch };
    }
}
