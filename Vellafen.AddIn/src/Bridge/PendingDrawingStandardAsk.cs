using System.Collections.Concurrent;
using System.Text.Json;
using Vellafen.AddIn.Core.Drawings;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Standard;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Bridge;

/// <param name="Batch">The batch the build belonged to, set only for an ask a batch item parked.</param>
internal sealed record PendingDrawingStandardAsk(
    BridgeEnvelope Envelope,
    DrawingStandardAsk Ask,
    string ModelPath,
    DrawingRequest Request,
    bool PlanOnly,
    BatchInProgress? Batch = null);

/// <summary>One form answer, matched against its ask. Answering releases the build; <see cref="Offered"/> is false when the value named
/// nothing the ask offered, so the build is released with nothing committed.</summary>
internal sealed record AnsweredStandardAsk(PendingDrawingStandardAsk Pending, string? Value, bool Offered);

/// <summary>
/// The asks the drawing-standard interviewer has parked on the panel, keyed by the envelope that carries the ask. Parking one stamps the
/// correlation id, so the panel's answer finds its way back here instead of through the chat stream.
/// </summary>
internal sealed class PendingDrawingStandardAsks
{
    private readonly ConcurrentDictionary<string, PendingDrawingStandardAsk> _asks = new(StringComparer.Ordinal);

    public BridgeEnvelope Park(PendingDrawingStandardAsk pending)
    {
        // A later Park with the same request id replaces the earlier ask, so only the newest one
        // can be answered.
        var requestId = pending.Envelope.RequestId;
        _asks[requestId] = pending;
        // The ask is serialized with System.Text.Json, then re-parsed into a JObject so the panel
        // payload can carry the request id beside the ask's own fields.
        var payload = JObject.Parse(JsonSerializer.Serialize(pending.Ask));
        payload["requestId"] = requestId;
        return new BridgeEnvelope { Type = "drawing-standard-ask", RequestId = requestId, Payload = payload };
    }

    public int ForgetEveryAsk() => HeldGates.ForgetEvery(_asks);

    public AnsweredStandardAsk? Answer(JObject? answer)
    {
        var requestId = answer?["requestId"]?.ToString();
        // TryRemove makes each ask answerable once; a repeated or unknown request id returns null
        // and releases nothing.
        if (string.IsNullOrEmpty(requestId) || !_asks.TryRemove(requestId, out var pending))
            return null;
        var value = answer?["value"]?.ToString();
        // An unoffered value still removes the ask, so the build is released rather than left
        // waiting.
        if (!pending.Ask.Offers(value))
            return new AnsweredStandardAsk(pending, value, Offered: false);

        // The form's answer is stamped onto the parked envelope's payload under the ask's part type.
        var envelope = pending.Envelope;
        // The payload is created here when the parked envelope had none. A value that names
        // neither a family nor a reference id stamps a null answer.
        DrawingStandardAnswerWire.Stamp(envelope.Payload ??= new JObject(), AnswerOf(pending.Ask.PartType, value));
        return new AnsweredStandardAsk(pending, value, Offered: true);
    }

    /// <summary>Which axis a form choice decides: a family's own dialect, or a named standard it falls back on.</summary>
    private static DrawingStandardAnswer? AnswerOf(string partType, string? value)
    {
        // A family match wins, so a value that could read both ways is taken as a family.
        var family = TypeDefaults.FamilyOf(value);
        if (family is not null)
            return new DrawingStandardAnswer(partType, Family: family);
        var referenceId = TypeDefaults.ReferenceIdOf(value);
        return referenceId is null ? null : new DrawingStandardAnswer(partType, Family: null, ReferenceId: referenceId);
    }
}
