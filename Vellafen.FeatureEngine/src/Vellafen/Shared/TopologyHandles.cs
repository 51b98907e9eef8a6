using System.Collections.Concurrent;
using System.Globalization;

namespace Vellafen.Shared;

/// <summary>Short-lived names for topology, so a prompt carries a face rather than a long id</summary>
/// <remarks>
/// A face's or an edge's SolidWorks persistent id is a long line of base64. A handle is what the
/// add-in hands out once and keeps resolving for the lifetime of the session, so an agent names a
/// selection by a few characters instead of reading the whole id back.
/// </remarks>
public static class TopologyHandles
{
    // One letter per kind of topology, so f2, e13 and v1 read as a face, an edge and a vertex
    public const char Face = 'f';
    public const char Edge = 'e';
    public const char Vertex = 'v';

    // The number of handles live at once is what a prompt can hold, not how many a long
    // session has touched.
    private const int MaxLiveHandles = 4000;

    /// <summary>
    /// Lookup is ordinal, so only the lowercase kind letters ever start a handle and "F2" never
    /// finds "f2".
    /// </summary>
    private static readonly ConcurrentDictionary<string, IssuedHandle> ByHandle = new(StringComparer.Ordinal);

    private static readonly ConcurrentDictionary<string, string> ByScopedPid = new(StringComparer.Ordinal);

    /// <summary>
    /// Oldest first, so eviction always forgets the earliest handle still queued.
    /// </summary>
    private static readonly ConcurrentQueue<string> IssueOrder = new();

    /// <summary>
    /// The last count handed out, shared by all three kinds. It is 0 until the first issue, and
    /// WasMintedByThisSession checks a count against it.
    /// </summary>
    private static int _next;

    // Which document the next handle is written against. The host sets this at the start of
    // every request, so a handle is always tagged with the document it was actually resolved on.
    private static string _document = "";

    /// <summary>
    /// A null identity is kept as "", and a handle tagged "" expands only while the scope is ""
    /// again.
    /// </summary>
    public static void ScopeTo(string documentIdentity) =>
        Volatile.Write(ref _document, documentIdentity ?? "");

    /// <summary>What an issued handle stands for: the persistent id, and the document it was resolved on</summary>
    /// <remarks>
    /// A persistent id is a property of one document and means something else - or nothing - on
    /// any other, so a handle keeps the document that minted it and expands only there.
    /// </remarks>
    private readonly record struct IssuedHandle(string Pid, string Document);

    // Anything shorter than this is an ordinary word that happens to be written in the alphabet
    // a persistent id uses, never an id and not worth treating as one.
    private const int ShortestPersistentId = 120;

    // A handle is its letter and a count, so no issued handle is longer than this bound, and a
    // longer token is refused by its length alone.
    private const int LongestHandle = 1 + 10;

    private const string ResolveTopologyRemedy =
        "Re-read the entity with locate_face / locate_edge / locate_vertex and use the handle that comes back.";

    /// <summary>Every selection whose description carries a persistent id becomes a handle instead</summary>
    public static string Issue(char kind, string pid)
    {
        // No id, no handle: nothing is recorded and the count does not advance.
        if (string.IsNullOrEmpty(pid)) return "";

        // Already a handle: issuing is asked lazily from every line that reads one back, and
        // handing the same face a second name would defeat the handle
        if (IsHandle(pid)) return pid;

        // Keyed by document and id rather than id alone. A persistent id means something only
        // inside its own document, so the same id met on two documents gets two handles.
        var scope = Volatile.Read(ref _document);
        var scoped = ScopedPid(scope, pid);
        if (ByScopedPid.TryGetValue(scoped, out var existing)) return existing;

        // One count serves every kind, so the 13th issue overall gives "e13" to an edge and no
        // face can also get 13. The count has at most 10 digits, hence LongestHandle.
        string handle;
        { var letter = kind; handle = letter + Interlocked.Increment(ref _next).ToString(CultureInfo.InvariantCulture); }
        // Written before the reverse entry, so a caller that finds this handle through ByScopedPid
        // can already expand it.
        ByHandle[handle] = new IssuedHandle(pid, scope);
        ByScopedPid[scoped] = handle;

        // With 4000 live, issuing the 4001st forgets the handle issued first. The loop keeps
        // draining while concurrent callers leave the queue over the bound.
        IssueOrder.Enqueue(handle);
        while (IssueOrder.Count > MaxLiveHandles && IssueOrder.TryDequeue(out var forgotten))
        {
            // A forgotten handle takes its reverse entry with it, so the same id met again is
            // issued a fresh handle rather than one that no longer expands
            if (ByHandle.TryRemove(forgotten, out var issued))
                ByScopedPid.TryRemove(ScopedPid(issued.Document, issued.Pid), out _);
        }

        return handle;
    }

    /// <summary>Whether a token is long enough, and in all the right characters, to be a persistent id</summary>
    /// <remarks>
    /// A strictness check, not resolution: no SolidWorks document, no COM, no
    /// identity-scoped table - the *resolution* stays on the add-in.
    /// </remarks>
    public static bool LooksLikeAPersistentId(string token) =>
        token != null
        && token.Length >= ShortestPersistentId
        // Every character has to be one a persistent id is written in
        && token.All(IsPersistentIdChar);

    /// <summary>Whether a line carries a stretch long enough to be one - found without matching</summary>
    /// <remarks>
    /// Counting the run of persistent-id characters decides this alone, without a regular
    /// expression having to match the stretch on every line of every result and of most errors.
    /// </remarks>
    public static bool CarriesAPersistentIdRun(string text)
    {
        // The run resets on any other character, and the scan stops at the 120th in a row. Empty
        // text is false, and null text throws in the foreach.
        var run = 0;
        foreach (var c in text)
        {
            run = IsPersistentIdChar(c) ? run + 1 : 0;
            if (run >= ShortestPersistentId) return true;
        }
        return false;
    }

    /// <summary>Every character a persistent id is written in - the run CarriesAPersistentIdRun counts</summary>
    /// <remarks>
    /// A range scan rather than set membership: it runs once per character of every result and
    /// of most errors.
    /// </remarks>
    private static bool IsPersistentIdChar(char c) =>
        c is (>= '0' and <= '9') or (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or '_' or '-' or '+' or '/' or '=';

    /// <summary>The kind a field's name implies: an edge or a vertex when it says so, a face otherwise</summary>
    public static char KindNamedBy(string field) =>
        field == null ? Face
            : field.Contains("edge", StringComparison.OrdinalIgnoreCase) ? Edge
            : field.Contains("vertex", StringComparison.OrdinalIgnoreCase) ? Vertex
            : Face;

    /// <summary>Whether a token looks like one this session would have issued</summary>
    /// <remarks>
    /// A kind letter followed by nothing but digits, no longer than any handle can be.
    /// </remarks>
    public static bool IsHandle(string token) =>
        token is { Length: >= 2 and <= LongestHandle }
        && token[0] is Face or Edge or Vertex
        && IsAllDigits(token, from: 1);

    /// <summary>
    /// Fails, leaving pid as "", for a token not shaped like a handle, one never issued or already
    /// forgotten, and one issued on another document.
    /// </summary>
    public static bool TryExpand(string token, out string pid)
    {
        pid = "";
        if (!IsHandle(token)) return false;
        if (!ByHandle.TryGetValue(token, out var issued)) return false;

        // Expanding it onto a different document would hand back an id that this document
        // either does not carry at all, or carries as some entirely different face: a valid
        // id, edited confidently.
        if (!IssuedForTheActiveDocument(issued)) return false;
        pid = issued.Pid;
        return true;
    }

    /// <summary>What an unexpandable handle is called back as, told apart by why it is none</summary>
    /// <remarks>
    /// One message per reason: the handle was issued against another document, was never issued
    /// by this session, or has since been forgotten.
    /// </remarks>
    public static string UnknownHandleReason(string token)
    {
        // Checked first because only a handle still held knows its document. A forgotten one falls
        // through to the count checks below.
        if (ByHandle.TryGetValue(token, out var issued) && !IssuedForTheActiveDocument(issued))
            return $"'{token}' was issued while '{issued.Document}' was the active document, and the active " +
                $"document is now '{Volatile.Read(ref _document)}'. A persistent reference means nothing " +
                $"outside the document that minted it, so expanding it here would point at whatever " +
                $"entity those bytes happen to name in this one. " +
                ResolveTopologyRemedy;
        // Covers a count of 0, a count above the last one issued, or a token not shaped like a
        // handle at all.
        if (!WasMintedByThisSession(token))
            return $"'{token}' is not a handle this session issued. Handles live only as long as the add-in that " +
                $"produced them. " + ResolveTopologyRemedy;
        // Once TryExpand has refused the token, what remains is a count this session reached whose
        // entry has since been evicted.
        return $"'{token}' was issued by this session and is no longer live: only the most recent {MaxLiveHandles} handles are kept. " +
            ResolveTopologyRemedy;
    }

    /// <summary>
    /// Document identities compare without regard to case, as in the issue-side key.
    /// </summary>
    private static bool IssuedForTheActiveDocument(IssuedHandle issued) =>
        string.Equals(issued.Document, Volatile.Read(ref _document), StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether a token is a handle this session issued, as opposed to one it never could</summary>
    /// <remarks>
    /// A handle counts 1 upward, so any token carrying a count this session has not reached
    /// is not one of its handles at all.
    /// </remarks>
    public static bool WasMintedByThisSession(string token) =>
        IsHandle(token)
        && int.TryParse(token.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out var number)
        && number >= 1
        && number <= Volatile.Read(ref _next);

    /// <summary>Scopes the cache by document, for the same reason the handle itself is</summary>
    private static string ScopedPid(string document, string pid) => document.ToUpperInvariant() + pid;

    private static bool IsAllDigits(string token, int from)
    {
        for (var i = from; i < token.Length; i++)
        {
            if (token[i] is < '0' or > '9') return false;
        }
        // Requires at least one character after from, so a bare "f" is never all digits.
        return token.Length > from;
    }
}
