using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.Api;
using Vellafen.AddIn.Utils;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Bedrock;

public static class VellafenBedrockClientFactory
{
    public static IModelTurnClient Create()
    {
        // Every turn goes through the router, which chooses between the gateway client and the
        // local transport.
        return new TurnClientRouter(new RemoteModelTurnClient(), new LocalTurnTransport());
    }
}

/// <summary>
/// How <see cref="RemoteModelTurnClient"/> reaches the Vellafen gateway: requests go out under
/// the signed-in user's session through <see cref="VellafenApiClient.SendAuthedAsync"/>.
/// There is deliberately no retry of its own.
/// </summary>
internal sealed class VellafenGatewayExchange : IModelGatewayExchange
{
    /// <summary>
    /// Stateless, so a single shared instance serves every caller.
    /// </summary>
    public static readonly VellafenGatewayExchange Instance = new();

    private VellafenGatewayExchange()
    {
    }

    public Task<HttpResponseMessage> SendAsync(Func<HttpRequestMessage> request, CancellationToken ct)
    {
        // A model round can run longer than an ordinary API call, so it gets the inference timeout.
        return VellafenApiClient.SendAuthedAsync(request, ct, VellafenApiTimeouts.Inference);
    }

    public Task<HttpResponseMessage> SendStreamAsync(Func<HttpRequestMessage> request, CancellationToken ct)
    {
        // Streams under the handler that has no response timeout at all; the budget that ends a
        // stalled attempt comes from GatewayLimits.
        return VellafenApiClient.SendAuthedStreamAsync(request, ct);
    }
}

/// <summary>
/// A substitution the gateway disclosed: the level asked for, and the level that answered.
/// </summary>
/// <remarks>
/// Both values are catalog tier tokens rather than raw model ids, so the substitution is named in
/// the levels the user picks from.
/// </remarks>
internal readonly struct ModelSubstitution
{
    public ModelSubstitution(string requested, string served)
    {
        Requested = requested;
        Served = served;
    }

    public string Requested { get; }
    public string Served { get; }

    /// <summary>One substitution is one announcement, however many turns carry it.</summary>
    public string Key => Requested + ">" + Served;
}

/// <summary>
/// The <see cref="ModelSubstitution"/> lookups of one gateway response, plus the announcer that
/// keeps the same substitution from being announced twice in a row.
/// </summary>
/// <remarks>
/// Every turn on one conversation carries the same pair, which is why the announcer is keyed: one
/// thread would otherwise say the same thing once per message.
/// </remarks>
internal static class EffectiveModelAdvisory
{
    private static readonly object Gate = new();

    /// <summary>
    /// Null until Attach runs; substitutions observed before then are not announced.
    /// </summary>
    private static Action<ModelSubstitution> _announce;

    /// <summary>
    /// The key of the last announced substitution, or null when none is current; guarded by Gate.
    /// </summary>
    private static string _announced;

    /// <summary>
    /// Hooks the handling of a disclosed substitution onto this seat.
    /// </summary>
    public static void Attach(Action<ModelSubstitution> announce)
    {
        lock (Gate)
        {
            _announce = announce;
        }
    }

    /// <summary>What this response says actually answered, falling back to what was asked for.</summary>
    internal static string ServedModel(HttpResponseMessage response, string requestedModelId)
    {
        return EffectiveModelIn(response) ?? requestedModelId;
    }

    /// <summary>The answering model a response names on its headers, or null when it names none.</summary>
    internal static string EffectiveModelIn(HttpResponseMessage response)
    {
        return response is not null
               && response.Headers.TryGetValues("X-Vellafen-Effective-Model", out var values)
               && values.FirstOrDefault() is { Length: > 0 } value
            ? value
            : null;
    }

    /// <summary>The tier-change label a response names on its header, or null when it names none.</summary>
    internal static string TierChangeIn(HttpResponseMessage response)
    {
        return response is not null
               && response.Headers.TryGetValues("X-Vellafen-Tier-Change", out var values)
               && values.FirstOrDefault() is { Length: > 0 } value
            ? value
            : null;
    }

    /// <summary>
    /// Whether the gateway labelled the change a floor raise, which is not announced as a substitution.
    /// </summary>
    private static bool RaisedToTheFloor(string tierChange)
    {
        // Case-insensitive, so "Floor" and "FLOOR" also suppress the announcement.
        return string.Equals(tierChange, "floor", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The substitution a response discloses on its headers, or null when it discloses none.</summary>
    internal static ModelSubstitution? SubstitutionIn(HttpResponseMessage response, string requestedModelId)
    {
        return SubstitutionIn(EffectiveModelIn(response), TierChangeIn(response), requestedModelId);
    }

    /// <summary>The substitution a response names on any of its forms, or null when it names none.</summary>
    internal static ModelSubstitution? SubstitutionIn(
        string effectiveModelId,
        string tierChange,
        string requestedModelId)
    {
        // No answering model, or a floor raise, is no substitution to announce.
        if (effectiveModelId is not { Length: > 0 } || RaisedToTheFloor(tierChange))
        {
            return null;
        }

        // Judged by catalog level, not by the bare id string: two ids can name the same level.
        var requested = ModelCatalog.TierTokenFor(requestedModelId);
        var served = ModelCatalog.TierTokenFor(effectiveModelId);

        return !string.Equals(requested, served, StringComparison.OrdinalIgnoreCase)
            ? new ModelSubstitution(requested, served)
            : null;
    }

    /// <summary>
    /// Announces a disclosed substitution at most once per distinct problem, so one persistent
    /// condition does not nag on every message.
    /// </summary>
    /// <remarks>
    /// A response with no substitution clears the latch, so a substitution that ends and later
    /// returns is announced again.
    /// </remarks>
    public static void Observe(HttpResponseMessage response, string requestedModelId)
    {
        Observe(EffectiveModelIn(response), TierChangeIn(response), requestedModelId);
    }

    public static void Observe(ModelTurnAnswer answer, string requestedModelId)
    {
        Observe(answer.EffectiveModel, answer.TierChange, requestedModelId);
    }

    private static void Observe(string effectiveModelId, string tierChange,
        string requestedModelId)
    {
        var substitution = SubstitutionIn(effectiveModelId, tierChange, requestedModelId);

        Action<ModelSubstitution> announce;

        lock (Gate)
        {
            // Any response without a substitution clears the latch, including one that names a
            // floor raise.
            if (substitution is not { } disclosed)
            {
                // Cleared, so a condition that ends and later returns is raised afresh rather than
                // taken for the announcement it already had.
                _announced = null;
                return;
            }

            if (_announce is null)
            {
                // With no announcer attached the latch is left unchanged, so the first
                // announcement after Attach still fires.
                return;
            }

            if (string.Equals(_announced, disclosed.Key, StringComparison.Ordinal))
            {
                return;
            }

            _announced = disclosed.Key;
            // The announcer is copied under the lock and invoked outside it, so a slow or
            // re-entrant handler cannot block other observers.
            announce = _announce;
        }

        Logger.Info($"EffectiveModelAdvisory: asked for level '{substitution.Value.Requested}', " +
                    $"served '{substitution.Value.Served}'.");
        announce(substitution.Value);
    }
}

/// <summary>
/// The local model grant the gateway issued, held per signed-in account together with the rounds
/// spent against it and the gateway's last receipt, and persisted across restarts.
/// </summary>
public static class IssuedLocalRows
{
    private static readonly object Gate = new();

    private static LocalModelGrant _grant;

    private static long _rounds;

    // The gateway's last receipt for this grant; null until the gateway has settled a round.
    private static string _receipt;

    // The signed-in account the grant and count above belong to, named by the identity token's
    // subject claim. Null is a signed-out process.
    private static string _owner;

    private static bool _hydrated;

    /// <summary>Gets the machine's own row this turn, or null for the hosted path.</summary>
    public static LocalModelGrant Current
    {
        get
        {
            lock (Gate)
            {
                Hydrate();
                ClaimForTheSignedInUser();
                // An expired grant stays held and persisted; it is only hidden from readers, so
                // Current returns null once it lapses.
                return _grant is { } held && !held.ExpiredAt(NowMs()) ? held : null;
            }
        }
    }

    /// <summary>Rounds spent against the grant.</summary>
    public static long Rounds
    {
        get
        {
            lock (Gate)
            {
                Hydrate();
                ClaimForTheSignedInUser();
                return _rounds;
            }
        }
    }

    /// <summary>The gateway's last settlement of this grant, or null when it has settled nothing.</summary>
    public static string Receipt
    {
        get
        {
            lock (Gate)
            {
                Hydrate();
                ClaimForTheSignedInUser();
                return _receipt;
            }
        }
    }

    /// <summary>Gets the held row for <paramref name="modelId"/> while it is still in force.</summary>
    public static LocalModelGrant Serving(string modelId)
    {
        var held = Current;
        // A null model id is treated as empty, and surrounding whitespace is trimmed before the
        // case-insensitive match.
        return held is not null
               && string.Equals(held.ModelId, (modelId ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
            ? held
            : null;
    }

    /// <summary>
    /// Accepts the gateway's local row, or refuses it and says why in the log.
    /// </summary>
    /// <remarks>
    /// A row that points at a model the platform hosts, or at a machine other than this one, is
    /// rejected before it is held.
    /// </remarks>
    public static LocalModelGrant Accept(LocalModelGrant grant, LineupSnapshot platform)
    {
        if (grant is null)
        {
            // A null grant from the gateway clears any held grant, its rounds and its receipt.
            Forget();
            return null;
        }

        var refused = RefusalOf(grant, platform);
        if (refused is not null)
        {
            Logger.Warn($"IssuedLocalRows: the gateway's local row was refused — {refused}");
            // A refused grant also drops whatever was held before, rather than keeping the
            // previous one.
            Forget();
            return null;
        }

        lock (Gate)
        {
            Hydrate();
            ClaimForTheSignedInUser();

            // A grant for a different model starts its own count.
            if (_grant is { } held && !string.Equals(held.ModelId, grant.ModelId, StringComparison.Ordinal))
            {
                _rounds = 0;
                _receipt = null;
            }

            _grant = grant;
            Persist();
        }

        return grant;
    }

    /// <summary>Drops the held grant. The rounds it counted go with it.</summary>
    public static void Forget()
    {
        lock (Gate)
        {
            // Marked hydrated first so the cleared state is not overwritten by a later load from
            // disk.
            _hydrated = true;
            _grant = null;
            _rounds = 0;
            _receipt = null;
            Persist();
        }
    }

    /// <summary>Records that a round ran against the grant, whatever it produced.</summary>
    public static long RoundRan()
    {
        lock (Gate)
        {
            Hydrate();
            ClaimForTheSignedInUser();
            // Counted whatever the round produced, so failed rounds are counted as well.
            _rounds += 1;
            Persist();
            return _rounds;
        }
    }

    /// <summary>
    /// Records the last answer that was known to carry a receipt.
    /// </summary>
    /// <remarks>
    /// A blank receipt leaves the last known one in place.
    /// </remarks>
    public static void Settled(string receipt)
    {
        if (string.IsNullOrWhiteSpace(receipt))
        {
            return;
        }

        lock (Gate)
        {
            Hydrate();
            ClaimForTheSignedInUser();
            _receipt = receipt;
            Persist();
        }
    }

    /// <summary>Makes the next read restore the held state from disk again.</summary>
    internal static void Rehydrate()
    {
        lock (Gate)
        {
            _hydrated = false;
        }
    }

    /// <summary>
    /// Restores the persisted grant and count on first use.
    /// </summary>
    /// <remarks>
    /// A restarted process would otherwise start its round count from zero.
    /// </remarks>
    private static void Hydrate()
    {
        // Callers hold Gate, so the load runs at most once until Rehydrate clears the flag.
        if (_hydrated)
        {
            return;
        }

        _hydrated = true;

        var cached = LocalRowStore.Load();
        _grant = cached.Grant;
        _rounds = cached.Rounds;
        _receipt = cached.Receipt;
        _owner = cached.Owner;

        // An expired cached grant is still loaded; Current hides it, so only the log reports the
        // fallback.
        if (_grant is { } held && held.ExpiredAt(NowMs()))
        {
            Logger.Info(
                $"IssuedLocalRows: the cached local row for '{held.ModelId}' expired while the gateway was unreachable, so the level falls back to the model the lineup serves.");
        }
    }

    /// <summary>
    /// Writes the held grant state through to disk, after any in-memory mutation.
    /// </summary>
    /// <remarks>
    /// Goes through <see cref="LocalRowStore.Update"/>, so only these fields of the stored row change.
    /// </remarks>
    private static void Persist()
    {
        // Values are copied into locals so the update callback sees a consistent snapshot rather
        // than reading the fields later.
        var grant = _grant;
        var rounds = _rounds;
        var receipt = _receipt;
        var owner = _owner;

        LocalRowStore.Update(cached => cached with
        {
            Grant = grant,
            Rounds = rounds,
            Receipt = receipt,
            Owner = owner
        });
    }

    /// <summary>
    /// Re-key the grant and its round count to whoever the signed-in identity names.
    /// </summary>
    /// <remarks>
    /// Called under the Gate, which every path above already holds. When the account changes, the
    /// held grant, its rounds and its receipt are dropped, because they belong to the previous account.
    /// </remarks>
    private static void ClaimForTheSignedInUser()
    {
        var subject = Vellafen.AddIn.Core.Auth.UserAuthService.CurrentSub;

        // A sign-out makes the subject null and so also drops the grant; the drop reaches disk
        // only on the next Persist.
        if (string.Equals(_owner, subject, StringComparison.Ordinal))
        {
            return;
        }

        _owner = subject;
        _grant = null;
        _rounds = 0;
        _receipt = null;
    }

    /// <summary>Gets why a grant must not be held, or null when it is sound.</summary>
    private static string RefusalOf(LocalModelGrant grant, LineupSnapshot platform)
    {
        // Unverifiable is refused: without a signature the grant is just a shape the client was handed.
        if (string.IsNullOrWhiteSpace(grant.Signature))
        {
            return "it carries no signature, so nothing ties it to an entitlement this account was granted";
        }

        if (grant.ExpiredAt(NowMs()))
        {
            return "it expired before it arrived";
        }

        // The grant must name an endpoint on this machine.
        if (!LocalModelPolicy.BindsToThisMachine(grant.BaseUrl))
        {
            return LocalModelPolicy.WhyNotBound(grant.BaseUrl);
        }

        // A model the platform serves from the cloud is never a local row, whatever arrived with it.
        if (ModelRegistry.Find(grant.ModelId, platform.Rows) is { } hosted)
        {
            return $"'{hosted.ModelId}' is a model the platform serves from {hosted.Endpoint}, and a hosted row is never served from this machine";
        }

        // A grant with no modes could not be used for anything.
        if (grant.Modes.Count == 0)
        {
            return "it names no mode this plan may run, so nothing could be sent to it";
        }
        return null;
    }

    private static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}
