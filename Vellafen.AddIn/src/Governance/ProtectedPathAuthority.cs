using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Vellafen.AddIn.Core.Api;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Governance;

/// <summary>
/// The grants obtained this session — the Add-in's side of the approval API.
///
/// A granted note is keyed by the document's canonical path and held with an expiry, so a note
/// granted for one file does not cross into the next to be reused, and a note nobody returns for does
/// not remain usable indefinitely.
/// </summary>
public sealed class ApprovedProtectedPaths
{
    /// <summary>How long a grant stays usable if it is never returned.</summary>
    public static readonly TimeSpan ApprovalLifetime = TimeSpan.FromMinutes(10);

    /// <summary>How many grants are held at once. A grant arrives with the note that was shown, and a
    /// user stepping through several flagged documents in a single session is ordinary; past this,
    /// the grant closest to expiry is the one forgotten.</summary>
    public const int MaxApprovedPaths = 16;

    private readonly Func<DateTime> _clock;
    private readonly object _gate = new();
    /// <summary>
    /// Keys are compared ignoring case after normalisation, so two spellings of a path that differ
    /// only in case share one grant.
    /// </summary>
    private readonly Dictionary<string, DateTime> _grantedUntilUtc = new(StringComparer.OrdinalIgnoreCase);

    public ApprovedProtectedPaths(Func<DateTime>? clock = null)
    {
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    /// <summary>How many grants are currently held.</summary>
    public int Count { get { lock (_gate) { PurgeExpired(); return _grantedUntilUtc.Count; } } }

    /// <summary>Records a grant for the document at the given path, refreshing its expiry if one
    /// already exists. When a new path would exceed the bound, the grant closest to expiry is the
    /// one that is forgotten.</summary>
    public void Grant(string documentPath)
    {
        var key = KeyFor(documentPath);
        // A path that normalises to empty is never granted. This means the empty target used when
        // there is no session can never hold an approval.
        if (key.Length == 0) return;

        lock (_gate)
        {
            // Expired grants are dropped first, so they do not count toward the bound and cannot
            // force out a grant that is still live.
            PurgeExpired();

            // Granting a path that is already held only refreshes its expiry and evicts nothing.
            // Every grant has the same lifetime, so the soonest expiry is the oldest grant. With
            // 16 held, a 17th path forgets the one granted longest ago.
            while (_grantedUntilUtc.Count >= MaxApprovedPaths && !_grantedUntilUtc.ContainsKey(key))
            {
                var soonest = _grantedUntilUtc.OrderBy(entry => entry.Value).First();
                _grantedUntilUtc.Remove(soonest.Key);
            }

            // The expiry is counted from now. A grant made at 12:00 is usable until 12:10, and
            // granting the same path again at 12:05 moves its expiry to 12:15.
            _grantedUntilUtc[key] = _clock() + ApprovalLifetime;
        }
    }

    /// <summary>Withdraws the grant for a document, leaving any other grant held.</summary>
    public void Revoke(string documentPath)
    {
        var key = KeyFor(documentPath);
        if (key.Length == 0) return;

        lock (_gate) _grantedUntilUtc.Remove(key);
    }

    /// <summary>Whether a grant for the document is held and has not expired.</summary>
    public bool Holds(string documentPath)
    {
        var key = KeyFor(documentPath);
        if (key.Length == 0) return false;

        lock (_gate)
        {
            // An entry whose expiry equals the current time counts as expired, so it is no longer
            // held at that instant.
            PurgeExpired();
            return _grantedUntilUtc.ContainsKey(key);
        }
    }

    private void PurgeExpired()
    {
        var now = _clock();
        // The expired keys are copied out first, because removing entries from the dictionary
        // while enumerating it would throw.
        foreach (var key in _grantedUntilUtc.Where(entry => entry.Value <= now).Select(entry => entry.Key).ToList())
            _grantedUntilUtc.Remove(key);
    }

    private static string KeyFor(string documentPath) =>
        ProtectedPathGlob.Normalize(documentPath);
}

/// <summary>
/// Judges changes to saved documents: it matches the organisation's protected-path rules against the
/// document a change targets, and consults the grants obtained this session
/// (<see cref="Approvals"/>). When armed, it installs itself behind
/// <see cref="Vellafen.FeatureEngine.Context.ProtectedPathGuard"/>.
/// </summary>
public sealed class ProtectedPathAuthority : Vellafen.FeatureEngine.Context.IProtectedPathAuthority
{
    private readonly ProtectedPathRuleCache _rules;
    // The source of the document a change targets. Null until SolidWorks is connected, in which case
    // there is no document to guard.
    private Func<SolidWorks.Interop.sldworks.IModelDoc2?>? _activeDocument;

    public ProtectedPathAuthority(
        ProtectedPathRuleCache rules,
        ApprovedProtectedPaths? approvals = null)
    {
        _rules = rules ?? throw new ArgumentNullException(nameof(rules));
        Approvals = approvals ?? new ApprovedProtectedPaths();
    }

    /// <summary>The grants this authority consults before withholding permission.</summary>
    public ApprovedProtectedPaths Approvals { get; }

    /// <summary>An authority that is not installed in the guard, for a composition that does not
    /// wish to guard — tests, and a context built without SolidWorks.</summary>
    public static ProtectedPathAuthority Unarmed() =>
        new(new ProtectedPathRuleCache(new ProtectedPathClient()));

    /// <summary>The authority the shipped client runs with, installed in the guard and kept warm from
    /// the moment it is returned.</summary>
    public static ProtectedPathAuthority Armed()
    {
        var authority = Unarmed();
        FeatureEngine.Context.ProtectedPathGuard.Install(authority);
        ProtectedPathWarmer.KeepRulesWarmFor(authority);
        return authority;
    }

    /// <summary>Supplies the document being read and changed. The source may return a different
    /// document than the one at call time (for example, after a file open), so this is a delegate,
    /// not a value.</summary>
    public void ReadsTheActiveDocumentFrom(Func<SolidWorks.Interop.sldworks.IModelDoc2?> source) =>
        _activeDocument = source ?? throw new ArgumentNullException(nameof(source));

    /// <summary>Reads the server's policy, bounded by <see cref="ProtectedPathRuleCache.RefreshInterval"/>.</summary>
    public System.Threading.Tasks.Task<ProtectedPathPolicy> RefreshAsync(
        System.Threading.CancellationToken ct = default) => _rules.RefreshAsync(ct);

    public ProtectedPathTarget ActiveDocument()
    {
        var source = _activeDocument;
        // With no source supplied, the target is the empty path.
        if (source is null) return NoSolidWorksSession;

        // A source that throws — reading a document while SolidWorks is busy can raise a
        // COMException — yields an unreadable target rather than a document.
        SolidWorks.Interop.sldworks.IModelDoc2? target;
        try { target = source(); }
        catch (Exception) { return ProtectedPathTarget.Unreadable; }

        return FeatureEngine.Context.ProtectedPathGuard.TargetOf(target);
    }

    private static ProtectedPathTarget NoSolidWorksSession => ProtectedPathTarget.At("");

    /// <summary>The judgement both enforcement points ask: deny, ask, or let through.</summary>
    public ProtectedPathVerdict Evaluate(ProtectedPathTarget target)
    {
        var verdict = EvaluateWithoutApprovals(target);

        // Re-check the approval store only for attention-level verdicts — a Block verdict
        // must never be softened by a prior approval, so a server block remains
        // a block even if the user approved an earlier note about the same document.
        if (verdict.Outcome == ProtectedPathOutcome.Attention && Approvals.Holds(target.Path))
            return ProtectedPathVerdict.Allowed;

        return verdict;
    }

    /// <summary>Matches the rules without consulting the approval store — the resolve path, which has
    /// just obtained an approval and must ask the question it obtained one about.</summary>
    public ProtectedPathVerdict EvaluateWithoutApprovals(ProtectedPathTarget target) =>
        _rules.Current.Evaluate(target);
}

/// <summary>
/// Asks the Portal-API what rules apply to the user holding the session.
///
/// The route is <c>GET /api/v1/protected-paths</c>. What the route carries, as a matcher reads it:
/// <code>{ "rules": [{ "pattern": "…", "note": "…" }, …] }</code>
///
/// <para>Reads are bounded by <see cref="ProtectedPathRuleCache"/>, which refreshes at most once per
/// <see cref="ProtectedPathRuleCache.RefreshInterval"/> and answers from memory in between.</para>
/// </summary>
public sealed class ProtectedPathClient
{
    /// <summary>Reads the policy the organisation's rules form for this user.
    ///
    /// <para>Fail-closed: any transport, parsing, or HTTP error produces <see cref="ProtectedPathPolicy.Unavailable"/>,
    /// which causes all edits to saved documents to be refused until the read succeeds. A 403 whose
    /// error code says the user is not subject to rules is read as <see cref="ProtectedPathPolicy.NoRules"/>.</para>
    /// </summary>
    public async System.Threading.Tasks.Task<ProtectedPathPolicy> GetPolicyAsync(
        System.Threading.CancellationToken ct = default)
    {
        // Not being signed in reads as unavailable rather than as no rules, so edits to saved
        // documents are refused.
        if (!Auth.UserAuthService.IsSignedIn)
            return ProtectedPathPolicy.Unavailable(
                "no signed-in account, so the organisation's protected-path rules were never read");

        try
        {
            // A request message can be sent only once, so the request is passed as a factory that
            // builds a new message each time it is called.
            using var response = await VellafenApiClient.SendAuthedAsync(
                () => new System.Net.Http.HttpRequestMessage(
                    System.Net.Http.HttpMethod.Get,
                    VellafenApiClient.BaseUrl() + "/api/v1/protected-paths"),
                ct,
                VellafenApiTimeouts.Preflight).ConfigureAwait(false);

            // A null response is answered exactly as the signed-out case is.
            if (response is null) return ProtectedPathPolicy.Unavailable(
                "no signed-in account, so the organisation's protected-path rules were never read");

            // 403 carries an error code that says whether the user is simply not subject to rules.
            if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                return WhenForbidden(await response.Content.ReadAsStringAsync().ConfigureAwait(false));

            if (!response.IsSuccessStatusCode)
                return ProtectedPathPolicy.Unavailable(
                    $"the organisation's protected-path rules could not be read (HTTP {(int)response.StatusCode})");

            return Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw; // cancellation is the caller's, not a read failure
        }
        catch (Exception ex)
        {
            Utils.Logger.Warn("ProtectedPathClient: rules unreadable, refusing changes to saved documents: " + ex.Message);
            return ProtectedPathPolicy.Unavailable("the organisation's protected-path rules could not be read");
        }
    }

    /// <summary>Turns a 403 into an answer, by the error code of the server's bare
    /// <c>{"error":"…"}</c> body.
    /// <list type="bullet">
    ///   <item><c>no_org_or_not_enterprise</c> — read as no rules.</item>
    ///   <item><c>plan_forbidden</c> — unavailable: the member's organisation has rules its plan no
    ///         longer lets the member read.</item>
    ///   <item>anything else — including an empty or non-JSON body, which is what an edge or a load
    ///         balancer answers a request it refused — is unavailable.</item>
    /// </list></summary>
    internal static ProtectedPathPolicy WhenForbidden(string body)
    {
        // An unrecognised code, or null from an empty or non-JSON body, takes the unavailable
        // branch.
        return ErrorCodeOf(body) switch
        {
            "plan_forbidden" => ProtectedPathPolicy.Unavailable(
                "this account is a member of an organisation but its plan no longer includes "
                + "protected paths, so the rules it is subject to could not be read"),

            "no_org_or_not_enterprise" => ProtectedPathPolicy.NoRules,

            _ => ProtectedPathPolicy.Unavailable(
                "the organisation's protected-path rules could not be read (HTTP 403)"),
        };
    }

    private static string? ErrorCodeOf(string body)
    {
        // An empty or blank body has no error code to read, so it is answered without attempting
        // to parse it.
        if (string.IsNullOrWhiteSpace(body)) return null;

        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            // Only a string-valued "error" member counts. A number or an object under that name
            // reads as no code.
            return doc.RootElement.TryGetProperty("error", out var error)
                && error.ValueKind == System.Text.Json.JsonValueKind.String
                ? error.GetString()
                : null;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>The rules that apply to the signed-in user; a rule missing its pattern or note reads
    /// them as empty.
    ///
    /// <para>A malformed body — one the server's contract forbids, which is
    /// indistinguishable from an attack or a proxy returning an HTML error page — is
    /// <see cref="ProtectedPathPolicy.Unavailable"/>, <b>not</b> <see cref="ProtectedPathPolicy.NoRules"/>.</para></summary>
    internal static ProtectedPathPolicy Parse(string body)
    {
        // An empty body is unavailable, never an empty rule set.
        if (string.IsNullOrWhiteSpace(body)) return ProtectedPathPolicy.Unavailable(
            "the organisation's protected-path rules contain a rule this client cannot read");

        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            // If the "rules" member is missing or is not an array, the whole policy is
            // unavailable. An empty array, by contrast, still builds a policy, one holding zero
            // rules.
            if (!doc.RootElement.TryGetProperty("rules", out var rules)
                || rules.ValueKind != System.Text.Json.JsonValueKind.Array)
            {
                return ProtectedPathPolicy.Unavailable(
                    "the organisation's protected-path rules contain a rule this client cannot read");
            }
            var parsed = new System.Collections.Generic.List<ProtectedPathRule>();
            foreach (var entry in rules.EnumerateArray())
            {
                // A single entry that is not an object fails the whole policy rather than being
                // skipped, so no partial rule set is ever served.
                if (entry.ValueKind != System.Text.Json.JsonValueKind.Object) return ProtectedPathPolicy.Unavailable(
                    "the organisation's protected-path rules contain a rule this client cannot read");
                // A missing or non-string pattern or note becomes an empty string here, and the
                // entry is kept.
                parsed.Add(new ProtectedPathRule(Text(entry, "pattern"), Text(entry, "note")));
            }
            return ProtectedPathPolicy.Of(parsed);
        }
        catch (System.Text.Json.JsonException)
        {
            return ProtectedPathPolicy.Unavailable(
                "the organisation's protected-path rules contain a rule this client cannot read");
        }
    }

    /// <summary>A string member from a rule entry, empty when it is absent or not a string.</summary>
    private static string Text(System.Text.Json.JsonElement entry, string property) =>
        entry.TryGetProperty(property, out var found)
        && found.ValueKind == System.Text.Json.JsonValueKind.String
            ? found.GetString() ?? ""
            : "";
}

/// <summary>
/// Caches the server's rules so that judging a change does not cost a request.
///
/// <para>The cache never asks about a document: it only holds the rules, and asks at most once per
/// <see cref="RefreshInterval"/>. <see cref="Current"/> answers from memory.</para>
///
/// <para><see cref="Current"/> reads exactly what <see cref="RefreshAsync"/> last delivered, and a
/// failed refresh replaces what was held rather than leaving the last good policy in place.</para>
/// </summary>
public sealed class ProtectedPathRuleCache
{
    /// <summary>At most this often, however many edits arrive in the meantime.</summary>
    public static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(2);

    /// <summary>
    /// The oldest the rules may be and still gate an edit. Past this, <see cref="Current"/> reads as
    /// unavailable rather than trusting an old read.
    /// </summary>
    public static readonly TimeSpan FreshnessBound = TimeSpan.FromMinutes(15);

    private readonly Func<CancellationToken, System.Threading.Tasks.Task<ProtectedPathPolicy>> _fetch;
    private readonly Func<DateTime> _clock;

    public ProtectedPathRuleCache(ProtectedPathClient client)
        : this((client ?? throw new ArgumentNullException(nameof(client))).GetPolicyAsync) { }

    private readonly object _gate = new();
    /// <summary>
    /// The cache starts out unavailable, with a read time far in the past. Until the first
    /// successful read, Current refuses edits, and the first RefreshAsync fetches immediately.
    /// </summary>
    private ProtectedPathPolicy _policy = ProtectedPathPolicy.Unavailable(
        "the organisation's protected-path rules could not be read");
    private DateTime _readAtUtc = DateTime.MinValue;

    public ProtectedPathRuleCache(
        Func<CancellationToken, System.Threading.Tasks.Task<ProtectedPathPolicy>> fetch,
        Func<DateTime>? clock = null)
    {
        _fetch = fetch ?? throw new ArgumentNullException(nameof(fetch));
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    /// <summary>The policy as last read, or <see cref="ProtectedPathPolicy.Unavailable"/> until a
    /// fresh read succeeds and for as long as the last one went stale.</summary>
    public ProtectedPathPolicy Current
    {
        get
        {
            lock (_gate)
            {
                // An unavailable policy is returned as it is, keeping its own reason.
                if (!_policy.IsAvailable) return _policy;

                // A policy read at 12:00 is served up to and including 12:15. From just after
                // 12:15 it reads as unavailable, even though it is still held.
                return _clock() - _readAtUtc <= FreshnessBound
                    ? _policy
                    : ProtectedPathPolicy.Unavailable(
                        "the organisation's protected-path rules are older than the freshness bound");
            }
        }
    }

    /// <summary>Marks the last read as stale: every read after this is
    /// <see cref="ProtectedPathPolicy.Unavailable"/> until a fresh read succeeds.</summary>
    public void Invalidate()
    {
        lock (_gate)
        {
            // Resetting the read time makes Current read as stale and also makes the next
            // RefreshAsync fetch, because the minimum value is past both bounds.
            _readAtUtc = DateTime.MinValue;
        }
    }

    /// <summary>Reads the policy if the last read is older than <see cref="RefreshInterval"/>, and
    /// returns what is cached either way — so a single attempt here is safe to ride on every edit.
    ///
    /// <para>A failed read <b>does not</b> leave the previous policy in place: it replaces it with
    /// <see cref="ProtectedPathPolicy.Unavailable"/>, and the next call reads again.</para></summary>
    public async System.Threading.Tasks.Task<ProtectedPathPolicy> RefreshAsync(
        CancellationToken ct = default)
    {
        lock (_gate)
        {
            // Within RefreshInterval the cached policy, available or not, is returned without a
            // fetch. A read at 12:00 covers calls until 12:02. The lock is not held across the
            // fetch, so two concurrent callers can both fetch, and the later result is the one
            // kept.
            if (_clock() - _readAtUtc < RefreshInterval) return _policy;
        }

        ProtectedPathPolicy fresh;
        try
        {
            fresh = await _fetch(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // On cancellation, the held policy and read time are left unchanged.
            throw;
        }
        catch (Exception ex)
        {
            fresh = ProtectedPathPolicy.Unavailable(
                $"the organisation's protected-path rules could not be read ({ex.Message})");
        }

        lock (_gate)
        {
            _policy = fresh;
            // A failed read stores the minimum time. The next call therefore fetches again at once
            // instead of waiting out RefreshInterval, and Current keeps returning the unavailable
            // policy.
            _readAtUtc = fresh.IsAvailable ? _clock() : DateTime.MinValue;
            return _policy;
        }
    }
}

/// <summary>
/// Decides what to do about an edit core that has declared it will change a saved document.
///
/// <para>It refreshes the rules, reads the targeted document, and turns the verdict into a
/// <see cref="Hold"/>: one that asks for approval, one that refuses, or none. A grant recorded this
/// session turns an attention verdict into an allowed one, but never softens a block.</para></summary>
public sealed class ProtectedPathTurnGate
{
    private readonly ProtectedPathAuthority _authority;

    public ProtectedPathTurnGate(ProtectedPathAuthority authority) => _authority = authority;

    /// <summary>A gate over an armed authority, and one over an unarmed one.</summary>
    public static ProtectedPathTurnGate Armed() => new(ProtectedPathAuthority.Armed());
    public static ProtectedPathTurnGate Unarmed() => new(ProtectedPathAuthority.Unarmed());

    /// <summary>Supplies the document being read and judged. Forwards to the authority.</summary>
    public void ReadsTheActiveDocumentFrom(Func<SolidWorks.Interop.sldworks.IModelDoc2?> source) =>
        _authority.ReadsTheActiveDocumentFrom(source);

    /// <summary>Reads the policy afresh, so the resolve below judges against the current ruleset.</summary>
    public System.Threading.Tasks.Task RefreshAsync(
        System.Threading.CancellationToken ct = default) => _authority.RefreshAsync(ct);

    /// <summary>Decides what to do about an edit core that has declared it will change a document.
    ///
    /// <para><paramref name="isReadOnlyMode"/>: a read-only task changes no document, so it is never
    /// held.</para></summary>
    public async System.Threading.Tasks.Task<Hold> ResolveAsync(
        bool isReadOnlyMode, System.Threading.CancellationToken ct = default)
    {
        // A read-only task changes no document, so there is nothing to hold.
        if (isReadOnlyMode) return Hold.None;

        // The refresh comes before the target is read, so the verdict is made against rules no
        // older than RefreshInterval.
        await _authority.RefreshAsync(ct).ConfigureAwait(false);

        var target = _authority.ActiveDocument();
        var verdict = _authority.Evaluate(target);

        switch (verdict.Outcome)
        {
            case ProtectedPathOutcome.Attention:
                // An attention-level verdict asks the user; the caller records the grant if they
                // proceed.
                return new Hold(
                    RequiresApproval: true,
                    Refusal: null,
                    Pattern: verdict.Pattern,
                    DocumentPath: target.Path);
            case ProtectedPathOutcome.Block:
                // A block stops the change outright; no approval releases it.
                return new Hold(
                    RequiresApproval: false,
                    Refusal: ProtectedPathRefusal.Message(verdict, target.Path),
                    Pattern: string.Empty,
                    DocumentPath: target.Path);
            // Every other outcome lets the change through, with no refusal and nothing to approve.
            default:
                return new Hold(
                    RequiresApproval: false,
                    Refusal: null,
                    Pattern: string.Empty,
                    DocumentPath: target.Path);
        }
    }

    /// <summary>Records permission for the <i>next</i> attempt at a path that was just held for
    /// approval.</summary>
    public void GrantFor(string documentPath) => _authority.Approvals.Grant(documentPath);

    /// <summary>Withdraws a recorded grant once a task has used it, so a path approved for one run
    /// does not remain approved into the next.</summary>
    public void RevokeFor(string documentPath) => _authority.Approvals.Revoke(documentPath);

    public readonly record struct Hold(
        bool RequiresApproval,
        string? Refusal,
        string Pattern,
        string DocumentPath)
    {
        /// <summary>
        /// None carries an empty document path, so a caller cannot use it to grant or revoke a
        /// path.
        /// </summary>
        public static Hold None { get; } = new(false, null, string.Empty, string.Empty);
    }
}
