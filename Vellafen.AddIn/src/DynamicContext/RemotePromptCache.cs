using System.Collections.Concurrent;
using System.Text.Json;
using Vellafen.AddIn.Core.Api;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Remote, version-pinned prompt cache with stale-while-revalidate tuned for low latency.
/// The embedded constants passed in as local defaults are a FALLBACK, never the primary source.
///
/// Caching policy:
/// - Fresh hit (< <c>RefreshAfter</c>): no I/O, local serve.
/// - Stale (>= RefreshAfter, serving window): local serve AND one background refresh; a
///   bounded change takes effect within one TTL, WITHOUT a second-run flip.
/// - Serving window (< MaxStaleness): keep serving the last good content even if the server
///   is briefly unreachable.
/// - Beyond MaxStaleness OR never fetched: bundled local constant.
/// - 404 (no current version): negative-cached for a long backoff (<c>AbsentBackoff</c>) so an
///   un-seeded prompt does not hammer the server; other failures retry after <c>RefreshAfter</c>.
///
/// Fail-open: any error falls back to the embedded default for that request.
/// </summary>
public static class RemotePromptCache {
    /// <summary>How long a fetched prompt is served before a background refresh is triggered.
    /// A content change is therefore picked up within one of these windows without a second run.</summary>
    private static readonly TimeSpan RefreshAfter = TimeSpan.FromMinutes(10);

    /// <summary>Serve-while-unreachable window: a prior good fetch keeps winning over the
    /// bundled local constant as long as it was fetched within this window.</summary>
    private static readonly TimeSpan MaxStaleness = TimeSpan.FromHours(2);

    /// <summary>Back-off for a confirmed absent prompt (server 404). Long so an un-seeded
    /// prompt does not refetch on every run.</summary>
    private static readonly TimeSpan AbsentBackoff = TimeSpan.FromHours(6);

    /// <summary>
    /// Keyed by prompt name with ordinal comparison, so names differing only in case are separate
    /// entries that are fetched and cached on their own.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Entry> Cache = new(StringComparer.Ordinal);

    /// <summary>
    /// Fields are written by the background refresh and read by callers without a lock; a reader
    /// can see new content paired with an older timestamp for a moment, which at worst shifts one
    /// serve between hit, stale and fallback.
    /// </summary>
    private sealed class Entry {
        public string? Content;
        public int? Version;
        public string Label = "production";
        public string LastSource = "local";
        public string LastCacheStatus = "fallback";

        /// <summary>UTC timestamp of the last completed fetch attempt.
        /// <see cref="DateTime.MinValue"/> until the first fetch completes (a fresh process).</summary>
        public DateTime FetchedAtUtc = DateTime.MinValue;

        /// <summary>UTC timestamp before which the entry stays on the cheap local-serve path with
        /// no refresh enqueued. Pushed past the first attempt's outcome so a 404 or an outage
        /// yields a bounded number of fetches rather than one per request.</summary>
        public DateTime NextAttemptUtc = DateTime.MinValue;

        /// <summary>0/1 in-flight marker; flipped with Interlocked.CompareExchange so at most one
        /// background fetch runs per prompt name at a time.</summary>
        public int RefreshInFlight;
    }

    /// <summary>
    /// One shared client for every prompt name; its fetch never throws for the failures it catches,
    /// but the refresh still guards the whole call.
    /// </summary>
    private static readonly RemotePromptClient Client = new();

    /// <summary>
    /// Make every prompt a run reads come from ONE coherent set of prompt versions.
    ///
    /// Call once, at the top of the run entry point, and keep the result alive for the
    /// whole run. Two calls that have to agree must share one scope.
    ///
    /// Without this, <see cref="Get"/> decides per CALL: a background refresh that lands
    /// between two calls in the same run changes what the later call reads.
    /// </summary>
    public static IDisposable PinForRun() {
        // Remembers the enclosing pin so nested scopes restore it; because the slot is AsyncLocal,
        // the new pin is seen only by this flow and the work it starts afterwards.
        var previous = PinSlot.Value;
        PinSlot.Value = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
        return new PinScope(previous);
    }

    public static string Get(string name, string localDefault) {
        // A pin wins outright: inside a run the first answer per name is the only answer.
        var pin = PinSlot.Value;
        // A name already answered in this scope returns that same text even if a refresh has since
        // replaced the cached content.
        if (pin is not null && pin.TryGetValue(name, out var pinned)) {
            return pinned;
        }

        // Reached on the first read per name in a scope, or on every read when no scope is open.
        var resolved = Resolve(name, localDefault);

        // First answer per name inside the pin.
        pin?.TryAdd(name, resolved);
        return resolved;
    }

    private static string Resolve(string name, string localDefault) {
        // A fresh entry has FetchedAtUtc and NextAttemptUtc at MinValue, so its first read both
        // starts a fetch and serves the local default.
        var entry = Cache.GetOrAdd(name, _ => new Entry());
        // With FetchedAtUtc at MinValue the age is enormous, which keeps a never-fetched entry off
        // the cached path.
        var age = DateTime.UtcNow - entry.FetchedAtUtc;

        // Checked before serving, so the read that notices staleness starts the refresh yet still
        // returns at once without waiting for it.
        if (DateTime.UtcNow >= entry.NextAttemptUtc)
            TriggerRefresh(name, entry);

        // Serve the cached value while the serving window holds (stale-while-revalidate, and
        // keeps serving across a transient outage). Never serve a value older than MaxStaleness
        // even with a refresh in flight.
        if (entry.Content is not null && age <= MaxStaleness) {
            // An entry that fails after one success keeps its old content and its old stamps until
            // MaxStaleness, then falls to the local default; a failure resets FetchedAtUtc, which
            // can briefly let an older Content count as fresh again.
            entry.LastSource = "remote";
            entry.LastCacheStatus = age <= RefreshAfter ? "hit" : "stale_while_revalidate";
            return entry.Content;
        }
        entry.LastSource = "local";
        // Records whether a fetch was already running when this request fell back, for the
        // provenance snapshot only.
        entry.LastCacheStatus = Volatile.Read(ref entry.RefreshInFlight) == 1
            ? "refreshing_fallback"
            : "fallback";
        return localDefault;
    }

    /// <summary>
    /// Wait until no cache entry has a background refresh in flight, or the timeout elapses.
    ///
    /// Exists so a caller that composes prompt content into a sealed unit can seal it after
    /// refreshes have landed, rather than racing them.
    /// </summary>
    public static async Task<bool> SettleAsync(
        TimeSpan timeout,
        CancellationToken cancellationToken = default) {
        // Clock-based deadline; a zero or negative timeout returns false without checking any
        // entry.
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline) {
            var busy = false;
            // Entries added after the scan began may be missed; the scan repeats every 50 ms until
            // all are idle or the deadline passes.
            foreach (var entry in Cache.Values) {
                if (Volatile.Read(ref entry.RefreshInFlight) == 1) {
                    busy = true;
                    break;
                }
            }
            if (!busy) return true;
            try {
                await Task.Delay(50, cancellationToken).ConfigureAwait(false);
            } catch (OperationCanceledException) {
                // Cancellation reports "not settled" rather than throwing to the caller.
                return false;
            }
        }
        return false;
    }

    /// <summary>
    /// How long an entry stays on the cheap local-serve path after a completed attempt.
    ///
    /// An ABSENT prompt is backed off for the long window so it is not fetched on every run.
    /// Every other outcome, including a found prompt, a 5xx or a transport failure, keeps the
    /// short window: an outage must never pin a resolved entry to the fallback for hours.
    /// </summary>
    internal static TimeSpan BackoffFor(PromptFetchOutcome outcome) =>
        outcome == PromptFetchOutcome.Absent ? AbsentBackoff : RefreshAfter;

    /// <summary>
    /// Mark an in-flight refresh and start it WITHOUT blocking the caller.
    ///
    /// The fetch runs inside one try, so a throw anywhere still clears the flag
    /// and refresh is never permanently disabled for a prompt.
    /// </summary>
    private static void TriggerRefresh(string name, Entry entry) {
        // Only the caller that flips 0 to 1 starts a fetch; concurrent readers of a stale entry
        // return here and just serve.
        if (Interlocked.CompareExchange(ref entry.RefreshInFlight, 1, 0) != 0) return;
        _ = Task.Run(async () => {
            // Stays at the short window when the fetch throws, so a failing server is retried
            // about every 10 minutes.
            var backoff = RefreshAfter;
            try {
                var fetch = await Client.GetPromptAsync(name).ConfigureAwait(false);
                if (fetch.Outcome == PromptFetchOutcome.Found && fetch.Result is { } fresh) {
                    entry.Content = fresh.Content;
                    entry.Version = fresh.Version;
                    entry.Label = fresh.Label;
                }
                // Any other outcome never overwrites served content.
                backoff = BackoffFor(fetch.Outcome);
            } catch {
                // Fail open. The cheap window still applies, so a dead server is
                // retried at most once per RefreshAfter, never per request.
            } finally {
                // Written even on failure, so the age and the next attempt both restart from the
                // moment this attempt ended.
                var at = DateTime.UtcNow;
                entry.FetchedAtUtc = at;
                entry.NextAttemptUtc = at + backoff;
                // Cleared last so SettleAsync and the next trigger see the flag drop only after
                // the timestamps are set.
                Volatile.Write(ref entry.RefreshInFlight, 0);
            }
        });
    }

    /// <summary>
    /// Provenance of every prompt this process has resolved, in a stable order, for the
    /// audit ring buffer.
    /// </summary>
    internal static IReadOnlyList<PromptCacheProvenance> SnapshotProvenance() =>
        Cache.ToArray()
            .OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => new PromptCacheProvenance(
                pair.Key, pair.Value.Version, pair.Value.Label, pair.Value.LastSource, pair.Value.LastCacheStatus))
            .ToList();

    /// <summary>
    /// Test-only reset of the process-wide cache.
    /// </summary>
    internal static void ClearForTests() => Cache.Clear();

    /// <summary>The pinned values, only while a scope is open.</summary>
    private static readonly AsyncLocal<ConcurrentDictionary<string, string>?> PinSlot = new();

    /// <summary>Restores the previous pin (none, or an enclosing scope) on dispose.</summary>
    private sealed class PinScope(ConcurrentDictionary<string, string>? previous) : IDisposable {
        /// <summary>
        /// Makes a second Dispose a no-op, so it cannot overwrite a pin opened later in the same
        /// flow.
        /// </summary>
        private bool _disposed;

        public void Dispose() {
            if (_disposed) return;
            _disposed = true;
            // Restores the slot on the current flow; disposing on a different async flow than
            // PinForRun would not undo the pin there.
            PinSlot.Value = previous;
        }
    }
}

/// <summary>Immutable, secret-free record of one served prompt for the audit ring buffer.</summary>
internal sealed record PromptCacheProvenance(
    string Name,
    int? Version,
    string Label,
    string Source,
    string CacheStatus);

/// <summary>
/// Fail-open HTTP client to the server prompt registry. Every response is decoded by
/// PromptResponses.Read; a missing response, malformed JSON, a transport failure, a
/// timeout or a cancellation yields Unavailable rather than a throw.
/// </summary>
public sealed class RemotePromptClient {
    /// <summary>
    /// Read on every request, so a base address change applies to the next fetch.
    /// </summary>
    private static string Base() => VellafenApiClient.BaseUrl();

    internal async Task<PromptFetch> GetPromptAsync(string name, CancellationToken ct = default) {
        try {
            using var resp = await VellafenApiClient.SendAuthedAsync(
                () => new HttpRequestMessage(HttpMethod.Get, Base() + VellafenRoutes.Prompt(name)),
                ct,
                VellafenApiTimeouts.Prompt).ConfigureAwait(false);
            // A null response from the authed sender counts as unavailable, the same as a
            // transport failure.
            if (resp is null) return PromptFetch.Unavailable;

            // Every regular outcome the server documents traverses this one decoder.
            return PromptResponses.Read(resp.StatusCode, await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        } catch (JsonException) {                       // malformed JSON -> fallback, not an unhandled crash
            // Other exception types are not caught here and reach TriggerRefresh's catch instead.
            return PromptFetch.Unavailable;
        } catch (HttpRequestException) {
            return PromptFetch.Unavailable;
        } catch (OperationCanceledException) {          // timeout or cancellation
            return PromptFetch.Unavailable;
        }
    }
}
