using System.Security.Cryptography;
using System.Text;

namespace Vellafen.Shared;

/// <summary>Where, between two passes over the same request scope, its leading
/// items changed.</summary>
/// <remarks>
/// An item that reorders, reflows, or is edited in place moves no token COUNT,
/// yet it breaks the cached prefix at that point: the model re-reads everything
/// from there on.
/// </remarks>
public readonly record struct WirePrefixDivergence(
    /// <summary>The leading run's length: the first index whose digest moved,
    /// or the length of the shorter prompt when one simply ended.</summary>
    int FirstChangedIndex,
    int PreviousItemCount,
    int CurrentItemCount)
{
    /// <summary>Every item of the previous pass is still in place, which is the
    /// ordinary case: turns are appended, not rewritten.</summary>
    public bool PrefixHeld => FirstChangedIndex >= PreviousItemCount;
}

/// <summary>Remembers, per request scope, the digests of its leading items
/// between passes.</summary>
/// <remarks>
/// Keeping the last pass's digests and comparing whole passes answers what
/// moved between them.
///
/// Scopes are evicted least-recently-used so a request shape seen once does not
/// stay resident forever; a scope that returns after eviction simply has no
/// previous pass.
/// </remarks>
public sealed class WirePrefixWatch
{
    /// <summary>Scopes retained between passes.</summary>
    public const int ScopesKept = 1024;

    private readonly object _gate = new();
    /// <summary>
    /// Scope keys compare ordinally. Each entry holds the digest array exactly as passed in, with
    /// the clock value of its last pass.
    /// </summary>
    private readonly Dictionary<string, (string[] Digests, long Stamp)> _previous = new(StringComparer.Ordinal);
    /// <summary>
    /// Only advanced under the gate, so stamps are unique and rising, and the smallest stamp is the
    /// least recently used.
    /// </summary>
    private long _clock;

    /// <summary>The digest of one serialised item: the first 8 bytes of its
    /// SHA-256, in lower-case hex. Only EQUALITY between two digests is
    /// meaningful.</summary>
    public static string Digest(string item) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(item)), 0, 8).ToLowerInvariant();

    /// <summary>The first index at which two sequences differ, or the length of
    /// the shorter when one ends early: the leading run length.</summary>
    public static int FirstChangedIndex(string[] previous, string[] current)
    {
        // Previous [a,b,c] against current [a,b] gives 2, and PrefixHeld is false because 2 < 3.
        // Against [a,b,c,d] it gives 3 and the prefix held.
        var shared = Math.Min(previous.Length, current.Length);
        for (var index = 0; index < shared; index++)
        {
            if (!string.Equals(previous[index], current[index], StringComparison.Ordinal))
            {
                return index;
            }
        }
        return shared;
    }

    /// <summary>Records this pass's digests and reports where they diverged from
    /// the scope's previous pass, or null when the scope had none. The first
    /// pass of a run is never reported against itself.</summary>
    public WirePrefixDivergence? Observe(string scope, string[] itemDigests)
    {
        lock (_gate)
        {
            var hadPrevious = _previous.TryGetValue(scope, out var previous);
            // The entry is stored before eviction, so the scope just seen has the newest stamp and
            // is never the one evicted.
            _previous[scope] = (itemDigests, ++_clock);

            if (_previous.Count > ScopesKept)
            {
                // A linear scan over at most ScopesKept + 1 entries; at most one entry is removed
                // per pass.
                var oldest = _previous.MinBy(entry => entry.Value.Stamp);
                _previous.Remove(oldest.Key);
            }

            return hadPrevious
                ? new WirePrefixDivergence(
                    FirstChangedIndex(previous.Digests, itemDigests),
                    previous.Digests.Length,
                    itemDigests.Length)
                : null;
        }
    }

    /// <summary>Scopes currently retained, for tests and bounded-state checks.</summary>
    public int Scopes
    {
        get
        {
            lock (_gate)
            {
                return _previous.Count;
            }
        }
    }
}
