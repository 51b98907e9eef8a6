using System.Collections.Concurrent;

namespace Vellafen.AddIn.Core.DynamicContext;

// A monotonically increasing edit epoch per model path, in the add-in process that owns the caches
// this token keys. Every write bumps the epoch, so the tokens embedded in earlier handles and
// response metadata stop matching and every downstream cache misses by construction.
// Also the single home of the epoch-qualified revision token.
public static class DocumentModificationEpochs
{
    // OrdinalIgnoreCase: two spellings of one path are one document.
    private static readonly ConcurrentDictionary<string, long> Epochs = new(StringComparer.OrdinalIgnoreCase);

    public static long For(string documentPath)
        => string.IsNullOrWhiteSpace(documentPath) ? 0 : (Epochs.TryGetValue(documentPath, out var epoch) ? epoch : 0);

    public static void Bump(string documentPath)
    {
        if (string.IsNullOrWhiteSpace(documentPath)) return;
        // The first bump stores 1, so the epoch reads 0, 1, 2 and so on across edits. A blank path
        // is never counted.
        Epochs.AddOrUpdate(documentPath, 1, static (_, current) => current + 1);
    }

    // The path, its on-disk revision ("0:0" when none is available) and its edit epoch; null for no path.
    public static string RevisionToken(string documentPath)
    {
        if (string.IsNullOrWhiteSpace(documentPath)) return null;
        // The fallback keeps the token shape fixed when no disk revision can be computed, e.g.
        // "C:\p.sldprt|0:0|3".
        var stat = DocumentBaselineCache.ComputeDocRevision(documentPath) ?? "0:0";
        var epoch = For(documentPath);
        // Both the disk revision and the epoch go into the token, so either a save from outside or
        // an edit in the add-in changes it.
        return $"{documentPath}|{stat}|{epoch}";
    }
}
