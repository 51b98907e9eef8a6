using Vellafen.Drawings.Execution;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// How an operation's overwrite consent outlives its own envelope.
///
/// A turn that writes three drawings can ask once per drawing, because each
/// asking is its own operation with its own envelope; the grants already given
/// travel on with the envelope.
///
/// What is granted is the drawings the grant was asked about: the same file
/// with different bytes is a drawing the user has not yet seen in the card.
/// </summary>
internal static class DrawingOverwriteGrant
{
    private const string PathKey = "path";
    private const string Sha256Key = "sha256";

    /// <summary>
    /// Remembers what a confirmed operation was asked about, so the next
    /// asking can carry the grants that still cover it.
    /// </summary>
    public static void Record(PendingDrawingConsent.Overwrite pending)
    {
        // The grants already carried are read before anything is appended, so drawings already
        // covered are not recorded a second time.
        ReplaceConsent earlier = For(pending.Envelope);
        // A grant the envelope came with is still in it: only what THIS card
        // adds on top is appended, or the carried set grows by itself across a
        // chain of askings.
        List<JObject> carried = [.. Granted(pending.Envelope)];
        // Each grant is bound to the bytes shown in the card: if the file changes, its new hash is
        // not covered and the user is asked again.
        carried.AddRange(pending.Asked
            .Where(drawing => !earlier.Covers(drawing))
            .Select(drawing => new JObject { [PathKey] = drawing.Path, [Sha256Key] = drawing.Sha256 }));
        // A payload is created when the envelope has none, so the first grant in a chain still has
        // somewhere to travel.
        BridgeEnvelope envelope = pending.Envelope;
        (envelope.Payload ??= new JObject())["overwriteDrawings"] = new JArray(carried);
    }

    /// <summary>What an operation carries into the consent hook.</summary>
    public static ReplaceConsent For(BridgeEnvelope envelope)
        => ReplaceConsent.To(Granted(envelope).SelectMany(Asked));

    private static IEnumerable<(string Path, string Sha256)> Asked(JObject granted)
    {
        string? path = granted[PathKey]?.ToString();
        string? sha256 = granted[Sha256Key]?.ToString();
        // An entry lacking a path or a hash grants nothing, which keeps a half-written grant from
        // covering every version of a file.
        return path is null || path.Length == 0 || sha256 is null || sha256.Length == 0
            ? []
            : [(path, sha256)];
    }

    private static IEnumerable<JObject> Granted(BridgeEnvelope? envelope)
        => envelope?.Payload?["overwriteDrawings"] is not JArray granted
            ? []
            : granted.OfType<JObject>();
}
