using Vellafen.Drawings.Reference;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// What an admitted drawing attachment is, in the request envelope: which
/// files are references and which of those could not be read.
///
/// The set is decided once, in preparation, and replay reads it back from the
/// request instead of deciding it again.
/// </summary>
internal static class DrawingAttachmentReplay
{
    private const string File = "file";
    private const string Fingerprint = "fingerprint";
    private const string Refused = "refused";

    /// <summary>
    /// Marks a prepared request as carrying attachment files this turn: names
    /// the automation standard they choose and records what they are.
    /// </summary>
    public static void MarkPrepared(JObject payload, string standardId, IReadOnlyList<AttachedReference> attached)
    {
        // A null list is a caller error, but a null payload simply means there is no request to
        // mark.
        ArgumentNullException.ThrowIfNull(attached);
        if (payload is null) return;
        if (!string.IsNullOrWhiteSpace(standardId))
            payload["standardId"] = standardId;
        payload["attachedReferences"] = new JArray(attached.Select(Written));
        // The marked request must not carry the file bytes again: replay looks
        // at nothing but the references.
        payload.Remove("attachments");
        // Stale reference ids would let replay decide the set again, so they go together with the
        // bytes.
        payload.Remove("referenceIds");
    }

    /// <summary>
    /// Entries missing a file or a fingerprint are dropped, so a damaged request yields fewer
    /// references, never an exception.
    /// </summary>
    public static IReadOnlyList<AttachedReference> AttachedReferences(JObject? payload)
        => payload?["attachedReferences"] is not JArray written ? []
           : [.. written.OfType<JObject>().Select(Read).OfType<AttachedReference>()];

    private static JObject Written(AttachedReference reference)
    {
        JObject written = new()
        {
            [File] = reference.File,
            [Fingerprint] = reference.Fingerprint
        };
        // The refused key is written only when there is a reason, and Read turns its absence back
        // into null.
        if (reference.Refused is string refused) written[Refused] = refused;
        return written;
    }

    private static AttachedReference? Read(JObject written)
    {
        string? file = written.Value<string>(File);
        string? fingerprint = written.Value<string>(Fingerprint);
        return string.IsNullOrEmpty(file) || string.IsNullOrEmpty(fingerprint) ? null
            : new AttachedReference(file, fingerprint, written.Value<string>(Refused));
    }
}
