using System.Globalization;
using System.Net.Http;
using System.Threading;

using Vellafen.AddIn.Core.Api;
using Vellafen.AddIn.Utils;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Bedrock;

/// <summary>Keeps this process's <see cref="ModelRegistry"/> equal to the lineup the gateway serves.</summary>
public static class RemoteLineupClient
{
    private static readonly object Gate = new();
    private static readonly RepeatedFailureLog RefreshFailures = new();
    /// <summary>
    /// Read and written only under Gate, so Announce sees a whole assignment.
    /// </summary>
    private static Action? _announce;
    /// <summary>
    /// 1 while a fetch runs, otherwise 0; it is swapped atomically to keep fetches from
    /// overlapping.
    /// </summary>
    private static int _inFlight;

    /// <summary>The shell asks to be told when the lineup changes.
    /// Passing null answers nobody.</summary>
    public static void Attach(Action? announce)
    {
        lock (Gate)
            _announce = announce;
    }

    private const string Origin = "the lineup the gateway serves";

    /// <summary>Apply the lineup carried by an answer this process got back from the gateway, when the gateway's
    /// own token of it differs from the registry's.</summary>
    public static void Observe(HttpResponseMessage? response)
    {
        string? token = ServedVersion(response);
        // An answer with no lineup header, or an empty one, never triggers a refresh.
        if (token is not { Length: > 0 })
            return;
        // Tokens are compared without regard to case, matching the check in FetchAndApplyAsync.
        if (string.Equals(token, ModelRegistry.Serving.VersionToken, StringComparison.OrdinalIgnoreCase))
            return;
        // Fire-and-forget: the task is not awaited, and RefreshInBackgroundAsync logs every fault
        // itself.
        RefreshInBackgroundAsync();
    }

    private static async Task RefreshInBackgroundAsync()
    {
        try
        {
            await RefreshAsync().ConfigureAwait(false);
        }
        catch (Exception fault)
        {
            Logger.Error("RemoteLineupClient: a background lineup refresh threw, so the client keeps serving "
                + ModelRegistry.Serving.VersionToken, fault);
        }
    }

    /// <summary>Fetch the served lineup and apply it; answer null when it cannot.</summary>
    /// <remarks>Reentrant-safe: a second caller while one fetch is in flight backs off and answers null.</remarks>
    public static async Task<LineupSnapshot?> RefreshAsync(CancellationToken ct = default)
    {
        // A second caller gets null at once instead of waiting; null is also what a failure
        // returns.
        if (Interlocked.CompareExchange(ref _inFlight, 1, 0) != 0)
            return null;
        try
        {
            return await FetchAndApplyAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _ = Interlocked.Exchange(ref _inFlight, 0);
        }
    }

    private static async Task<LineupSnapshot?> FetchAndApplyAsync(CancellationToken ct)
    {
        string? baseUrl = VellafenApiBase.TryGetBaseUrl();
        if (string.IsNullOrWhiteSpace(baseUrl))
            return null;

        string url = baseUrl.TrimEnd('/') + "/api/v1/models";

        // Usage is flushed before asking, so the round count and receipt in the request headers
        // are current.
        await LocalUsageReporter.FlushAsync(ct).ConfigureAwait(false);

        string body;
        try
        {
            using HttpResponseMessage? response = await VellafenApiClient
                .SendAuthedAsync(Asking(url), ct, VellafenApiTimeouts.Background)
                .ConfigureAwait(false);
            if (response is null)
                return RefreshFailed("no signed-in session to ask with");
            if (!response.IsSuccessStatusCode)
                return RefreshFailed($"HTTP {(int)response.StatusCode}");

            body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch (Exception fault) when (fault is HttpRequestException or TaskCanceledException)
        {
            return RefreshFailed(fault.GetType().Name + ": " + fault.Message);
        }
        // Limits are read from the raw body before it is parsed as a lineup, so they apply even
        // when the lineup turns out unreadable.
        GatewayLimits.Observe(body);

        LineupSnapshot served;
        try
        {
            served = ModelLineupWire.ReadSnapshot(body, Origin);
        }
        catch (InvalidOperationException fault)
        {
            // An unreadable lineup is logged but does not fall back to Offline, unlike transport
            // failures.
            ReportRefreshFailure("unreadable lineup: " + fault.Message);
            return null;
        }
        // Reached only once a lineup has parsed, so a recovery is logged only after a readable
        // answer.
        if (RefreshFailures.Recovered() is { } repeats)
            Logger.Info($"RemoteLineupClient: the lineup refresh answers again after {repeats} repeat(s) of the last failure.");

        // The substitution comes before the comparison, so a change in the local row alone also
        // causes a swap.
        LineupSnapshot snapshot = WithTheIssuedLocalRow(served, body);

        // The served lineup is swapped in when its token or its rows differ from the registry's.
        if (string.Equals(snapshot.VersionToken, ModelRegistry.Serving.VersionToken, StringComparison.OrdinalIgnoreCase)
            && SameRows(snapshot, ModelRegistry.Serving))
        {
            // Nothing is swapped or announced, so an unchanged lineup never notifies the shell.
            return snapshot;
        }

        string before = ModelRegistry.Serving.VersionToken;
        ModelRegistry.Swap(snapshot);
        Logger.Info($"RemoteLineupClient: lineup {before} -> {snapshot.VersionToken}: "
            + string.Join(", ", snapshot.Rows.Select(row => VellafenModelIds.TierToken(row.Tier) + "=" + row.ModelId)));
        Announce();
        return snapshot;
    }

    /// <summary>The lineup to fall back on when the gateway cannot be reached.</summary>
    public static LineupSnapshot? Offline()
    {
        if (IssuedLocalRows.Current is not { } local)
            return null;

        LineupSnapshot current = ModelRegistry.Serving;
        // When the local row is already in the registry, the current lineup is kept and no
        // announcement is made.
        if (ModelRegistry.Find(local.ModelId, current.Rows) is not null)
            return current;

        LineupSnapshot degraded = local.SubstitutedInto(current);
        ModelRegistry.Swap(degraded);

        Logger.Info($"RemoteLineupClient: the gateway is unreachable, so the {VellafenModelIds.TierToken(local.Tier)} "
            + $"level is served by the cached local row '{local.ModelId}' until it expires. Every other "
            + "level is a hosted row and cannot be served from this machine.");
        Announce();
        return degraded;
    }

    /// <summary>The lineup to hand the client: the gateway's, with this machine's own local row read from
    /// the body the gateway just sent.</summary>
    private static LineupSnapshot WithTheIssuedLocalRow(LineupSnapshot served, string body)
    {
        LocalModelGrant? wired = null;
        try
        {
            // A body that does not parse, or is not a JSON object, yields no local grant, and the
            // served lineup is used as is.
            wired = LocalModelWire.Read(System.Text.Json.Nodes.JsonNode.Parse(body) is System.Text.Json.Nodes.JsonObject doc
                ? doc["localModel"] : null);
        }
        catch (System.Text.Json.JsonException)
        {
            wired = null;
        }
        LocalModelGrant? issued = IssuedLocalRows.Accept(wired, served);
        return issued is null ? served : issued.SubstitutedInto(served);
    }

    private static bool SameRows(LineupSnapshot left, LineupSnapshot right)
    {
        // Rows are compared in order, using the rows' own equality.
        return left.Rows.Count == right.Rows.Count
            && left.Rows.Zip(right.Rows).All(pair => pair.First == pair.Second);
    }

    /// <summary>The lineup token an answer carries, if any.</summary>
    private static string? ServedVersion(HttpResponseMessage? response)
    {
        return response is not null && response.Headers.TryGetValues("X-Vellafen-Lineup-Version", out IEnumerable<string>? values)
            ? values.FirstOrDefault()
            : null;
    }

    /// <returns>A builder of the lineup request; it carries the count of local rounds, and the last receipt,
    /// when any rounds are counted.</returns>
    private static Func<HttpRequestMessage> Asking(string url)
    {
        return () =>
        {
            HttpRequestMessage request = new(HttpMethod.Get, url);
            long rounds = IssuedLocalRows.Rounds;
            // With no rounds counted, the receipt header is left off too.
            if (rounds <= 0)
                return request;
            request.Headers.TryAddWithoutValidation("X-Vellafen-Local-Rounds",
                rounds.ToString(CultureInfo.InvariantCulture));

            if (IssuedLocalRows.Receipt is { Length: > 0 } receipt)
                request.Headers.TryAddWithoutValidation("X-Vellafen-Local-Receipt", receipt);
            return request;
        };
    }

    /// <summary>Tell the attached shell that the lineup changed.</summary>
    private static void Announce()
    {
        Action? handler;
        lock (Gate)
            handler = _announce;
        // The handler is invoked outside the lock, so it may call Attach without deadlocking.
        handler?.Invoke();
    }

    /// <summary>Log a failure of the lineup refresh once, and again only after it changes or a refresh
    /// answers.</summary>
    private static void ReportRefreshFailure(string failure)
    {
        if (!RefreshFailures.IsNew(failure))
            return;
        Logger.Warn($"RemoteLineupClient: the lineup refresh failed ({failure}), so the client keeps serving "
            + $"{ModelRegistry.Serving.VersionToken}. The same failure is not logged again until it changes or "
            + "a refresh answers.");
    }

    private static LineupSnapshot? RefreshFailed(string failure)
    {
        ReportRefreshFailure(failure);
        // Every transport failure serves the offline lineup, which is null when no local row is
        // cached.
        return Offline();
    }
}
