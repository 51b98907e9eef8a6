using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Concepts;

/// <summary>
/// One request from the Design Concepts panel to rebuild a card the user already has, naming the gate request the
/// card belongs to and the concept itself.
/// </summary>
public sealed record ConceptRebuild(string GateRequestId, string ConceptId)
{
    /// <summary>The message's payload key.</summary>
    private const string PayloadKey = "rebuildConcept";

    /// <summary>
    /// The panel's field name for the gate request, not the record's property name.
    /// </summary>
    private const string GateRequestIdKey = "requestId";

    private const string ConceptIdKey = "conceptId";

    /// <summary>The request the panel sends: `{ "rebuildConcept": { "requestId": string, "conceptId": string } }`.</summary>
    public static ConceptRebuild? In(JObject? payload)
    {
        // A missing key, a null payload or a non-object value all mean this message is not a
        // rebuild request.
        if (payload?[PayloadKey] is not JObject inner) return null;
        var gate = inner.Value<string>(GateRequestIdKey);
        // Both identities are required; an empty or absent one yields null rather than a
        // half-filled rebuild.
        if (string.IsNullOrEmpty(gate)) return null;
        var concept = inner.Value<string>(ConceptIdKey);
        return string.IsNullOrEmpty(concept) ? null : new ConceptRebuild(gate, concept);
    }
}
