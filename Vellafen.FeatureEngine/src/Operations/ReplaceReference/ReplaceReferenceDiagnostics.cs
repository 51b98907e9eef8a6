using System.Text.Json.Nodes;
using Vellafen.FeatureEngine.Audit;

namespace Vellafen.FeatureEngine.Operations.ReplaceReference;

/// <summary>
/// Build-diagnostics emitters for the replace-one-reference operation.
/// One named method per audit event — call sites never construct the
/// <see cref="JsonObject"/> payload by hand.
/// </summary>
internal static class ReplaceReferenceDiagnostics
{
    /// <summary>
    /// One event name for every skipped read; the member field in the payload tells the two reads
    /// apart.
    /// </summary>
    private const string UnreadEvent = "replace_reference.unread";

    /// <summary>
    /// The two member reads that survey feature and face OWNERSHIP — <c>IFace2.GetFeature()</c>
    /// and <c>IEdge.GetTwoAdjacentFaces2()</c> — can fault per entity, and the guard that
    /// rejects a replacement inside the feature's own products
    /// (<c>ReferenceOwnership</c>) skips an edge or face whose answer it
    /// could not read. A skipped read is recorded HERE, by member, exception type and message but never
    /// the entity's id: a survey that skipped one edge can still refuse the call, and the record
    /// is what makes that refusal explainable instead of looking like the guard misfired.
    /// The note is diagnostic noise for callers, so it goes to the build-diagnostics log and never
    /// the tool result.
    /// </summary>
    internal static void Unread(string member, System.Exception fault)
    {
        // Only the exception type and message are logged, never the entity, so the record explains
        // a refusal without identifying the edge or face.
        BuildDiagnostics.Log(UnreadEvent, new JsonObject
        {
            ["member"] = member,
            ["fault"] = fault.GetType().Name,
            ["message"] = fault.Message,
        });
    }
}
