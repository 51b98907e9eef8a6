using System.Net;
using System.Text;
using System.Text.Json;
using Vellafen.AddIn.Core.Api;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// The active standard's own row, the account's list of standards, and the creation of a new
/// named standard.
/// </summary>
public sealed partial class DrawingStandardClient
{
    /// <summary>The lean backend refusal for an account whose plan does not include Drawings.</summary>
    private const string DrawingsNotInPlanErrorCode = "drawings_not_in_plan";

    /// <summary>
    /// A drawing standard as the backend has it. <paramref name="Forbidden"/> is that the backend
    /// refused this account; <paramref name="Reachable"/> is that the backend was reached at all.
    /// Only a reached, readable answer with no JSON means the standard is absent.
    /// </summary>
    public sealed record ActiveStandardResult(string? Json, bool Forbidden, bool Reachable,
                                              bool Readable = true);

    /// <summary>
    /// The active standard ids the account's listing returns, and whether the listing was readable.
    /// </summary>
    public sealed record ActiveStandardRows(
        IReadOnlyList<string> StandardIds, bool Readable)
    {
        /// <summary>The list yielded for a listing that could not be read.</summary>
        public static ActiveStandardRows Unreadable { get; } = new([], false);

        /// <summary>
        /// Whether the listing contains the standard — exact identity (ordinal) only.
        /// </summary>
        public bool Includes(string standardId) =>
            StandardIds.Contains(standardId, StringComparer.Ordinal);

        /// <summary>
        /// The active standard's id. An unreadable listing says nothing; a readable one with no
        /// active row is the default standard; a readable listing with several rows names none.
        /// </summary>
        public string? InForceId => Readable
            ? StandardIds.Count switch { 0 => "std-default", 1 => StandardIds[0], _ => null }
            : null;
    }

    /// <summary>
    /// GET /drawing-standards/active — the JSON body of the active standard. A 404 means
    /// no-standard-is-active, NOT that the backend is unreachable or this user is anonymous.
    /// </summary>
    public async Task<ActiveStandardResult> GetActiveStandardAsync(CancellationToken ct = default)
    {
        // Everything below is caught, so only the caller's own cancellation escapes as an
        // exception.
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, Base() + "/api/v1/drawing-standards/active");
            if (!await AuthorizeAsync(request).ConfigureAwait(false))
            {
                // An inactive lease reports unreachable and unreadable, never absent, so no caller
                // starts a fresh standard.
                return new ActiveStandardResult(null, Forbidden: false, Reachable: false, Readable: false);
            }

            using var response = await SendAsync(request, ct).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return new ActiveStandardResult(await response.Content.ReadAsStringAsync().ConfigureAwait(false), Forbidden: false, Reachable: true);
            }

            // A 403 is Forbidden only when its body names one of the two plan refusals; any other
            // 403 falls through as unreadable.
            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // Ordinal substring matching finds the code whether the body is JSON or plain
                // text.
                if (body.Contains(DrawingsNotInPlanErrorCode, StringComparison.Ordinal))
                {
                    Logger.Warn("[Standards] backend reports drawings_not_in_plan — this account's plan does not include Drawings.");
                    return new ActiveStandardResult(null, Forbidden: true, Reachable: true);
                }

                if (body.Contains("no_org_or_not_enterprise", StringComparison.Ordinal))
                {
                    Logger.Warn("[Standards] backend reports no_org_or_not_enterprise — the account has no org_id or its plan lacks Drawings access.");
                    return new ActiveStandardResult(null, Forbidden: true, Reachable: true);
                }
            }

            // A 404 is the only answer that means no standard is active.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return new ActiveStandardResult(null, Forbidden: false, Reachable: true);
            }

            // Anything else, 403s without a known code included, is reached but unreadable, so
            // learning does not overwrite the stored standard.
            Logger.Warn($"[Standards] active standard read answered {(int)response.StatusCode} — the org's standard " +
                        "is UNREADABLE, not absent. Learning against it now would start a fresh v1 and overwrite whatever is stored.");
            return new ActiveStandardResult(null, Forbidden: false, Reachable: true, Readable: false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Network failures and cancellation by the lease's end land here as unreachable.
            Logger.Warn("[Standards] active standard fetch failed (offline?): " + ex.Message);
            return new ActiveStandardResult(null, Forbidden: false, Reachable: false, Readable: false);
        }
    }

    /// <summary>Convenience: just the backend's standard JSON, or null if absent/forbidden/error.</summary>
    public async Task<string?> GetActiveJsonAsync(CancellationToken ct = default)
        => (await GetActiveStandardAsync(ct).ConfigureAwait(false)).Json;

    /// <summary>
    /// POST /drawing-standards/create — a new named standard. A backend without the create route
    /// (404/405) is answered by saving an empty draft standard under a locally minted id.
    /// </summary>
    public async Task<StandardCreation> CreateNamedStandardAsync(
        string displayName, bool activate, string? idempotencyKey = null, CancellationToken ct = default)
    {
        // A null, empty or whitespace name throws before anything is built or sent.
        ArgumentException.ThrowIfNullOrWhiteSpace(displayName);

        var body = JsonSerializer.Serialize(new { displayName = displayName.Trim(), activate, idempotencyKey });
        using var request = new HttpRequestMessage(HttpMethod.Post, Base() + "/api/v1/drawing-standards/create")
        { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        if (!await AuthorizeAsync(request).ConfigureAwait(false))
        {
            // The authorization check is outside the try, so an inactive lease is refused before
            // any network error handling applies.
            return new StandardCreation.Refused(new StandardRefusal("not_signed_in", null, null));
        }

        try
        {
            using var response = await SendAsync(request, ct).ConfigureAwait(false);
            // The body is read before the status check, so both success and refusal can be
            // interpreted from it.
            var answer = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return CreatedFrom(answer);
            }

            // On 404 or 405 the legacy path mints an id locally and saves a draft; the same
            // idempotency key gives the same id suffix.
            if (IsMissingLifecycleRoute(response.StatusCode))
            {
                return await CreateLegacyStandardAsync(displayName, activate, idempotencyKey, ct).ConfigureAwait(false);
            }

            var refusal = StandardRefusal.OfCreation(answer, (int)response.StatusCode);
            Logger.Warn($"[Standards] creating '{displayName.Trim()}' returned {(int)response.StatusCode} ({refusal.Reason}).");
            return new StandardCreation.Refused(refusal);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Transport failures and timeouts become a "network" refusal; other exceptions still
            // propagate.
            Logger.Warn($"[Standards] creating '{displayName.Trim()}' was not sent: {ex.GetType().Name}: {ex.Message}");
            return new StandardCreation.Refused(new StandardRefusal("network", null, null));
        }
    }

    /// <summary>The created standard's id from the create answer, or a server_error refusal.</summary>
    private static StandardCreation CreatedFrom(string answer)
    {
        try
        {
            using var doc = JsonDocument.Parse(answer);
            // An empty, missing or non-string standardId counts as a server_error refusal, not as
            // success.
            if (doc.RootElement.TryGetProperty("standardId", out var id)
                && id.GetString() is { Length: > 0 } standardId)
            {
                return new StandardCreation.Created(standardId);
            }
        }
        catch (JsonException ex)
        {
            Logger.Warn("[Standards] the created standard's answer was unreadable: " + ex.Message);
        }

        return new StandardCreation.Refused(new StandardRefusal("server_error", null, null));
    }

    /// <summary>
    /// The same name and idempotency key mint the same id, so a repeated legacy create saves over
    /// the first draft.
    /// </summary>
    private async Task<StandardCreation> CreateLegacyStandardAsync(
        string displayName, bool activate, string? idempotencyKey, CancellationToken ct)
    {
        // For example, "Acme Sheet A" with key "ABCDEF1234" gives "std-acme-sheet-a-abcdef12".
        var legacyId = LegacyStandardId(displayName, idempotencyKey);
        var saved = await SaveWithOutcomeAsync(new CompanyDrawingStandard
        {
            StandardId = legacyId,
            Version = 0,
            Status = "Draft",
            IsActive = activate,
        }, ct).ConfigureAwait(false);

        if (!saved.Saved)
        {
            // The save's refusal reason is passed on; a failure with no reason becomes
            // server_error.
            return new StandardCreation.Refused(new StandardRefusal(saved.Reason ?? "server_error", null, null));
        }

        return new StandardCreation.Created(legacyId);
    }

    /// <summary>
    /// A locally minted id: "std-", a slug of the name (at most 32 characters), and eight
    /// characters of the idempotency key or of a fresh GUID.
    /// </summary>
    internal static string LegacyStandardId(string displayName, string? idempotencyKey = null)
    {
        // Runs of non-alphanumeric characters collapse to one hyphen, and a leading run adds
        // nothing.
        var slug = new StringBuilder();
        var name = displayName.Trim().ToLowerInvariant();
        foreach (var ch in name)
        {
            if (char.IsLetterOrDigit(ch))
            {
                slug.Append(ch);
            }
            else if (slug.Length > 0 && slug[^1] != '-')
            {
                slug.Append('-');
            }

            // The slug stops at 32 characters, a trailing hyphen included, which the trim below
            // then drops.
            if (slug.Length == 32)
            {
                break;
            }
        }

        // A name with no letters or digits, such as "--", leaves the stem empty and it falls back
        // to "drawing-standard".
        var stem = slug.ToString().Trim('-');
        if (stem.Length == 0)
        {
            stem = "drawing-standard";
        }

        // A key shorter than eight characters is used whole, so "ab" gives the suffix "ab".
        var suffix = string.IsNullOrWhiteSpace(idempotencyKey)
            ? Guid.NewGuid().ToString("N").Substring(0, 8)
            : idempotencyKey.Trim().ToLowerInvariant().Substring(0, Math.Min(8, idempotencyKey.Trim().Length));
        return "std-" + stem + "-" + suffix;
    }

    /// <summary>
    /// GET <c>/drawing-standards</c> — the account's standards as the lister's top-level
    /// object, or null when the request is not authorized or is refused.
    /// </summary>
    public async Task<string?> ListStandardsJsonAsync(CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(
            HttpMethod.Get, Base() + "/api/v1/drawing-standards");
        // Both an inactive lease and a refusal give null, and callers cannot tell them apart.
        if (!await AuthorizeAsync(request).ConfigureAwait(false)) return null;

        using var response = await SendAsync(request, ct).ConfigureAwait(false);
        return response.IsSuccessStatusCode
            ? await response.Content.ReadAsStringAsync().ConfigureAwait(false)
            : null;
    }

    /// <summary>
    /// <see cref="ListStandardsJsonAsync"/>, read to the ids of its active rows.
    /// </summary>
    public async Task<ActiveStandardRows> GetActiveStandardRowsAsync(CancellationToken ct = default)
    {
        try
        {
            // A null listing is treated as Unreadable, not as an empty list, so InForceId stays
            // null.
            return ActiveRowsIn(await ListStandardsJsonAsync(ct).ConfigureAwait(false));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Only these exceptions are downgraded to an unreadable listing; others propagate.
            Logger.Warn("[Standards] the standards list could not be read: " + ex.GetType().Name + ": " + ex.Message);
            return ActiveStandardRows.Unreadable;
        }
    }

    /// <summary>The active standard ids in a lister body; unreadable when it has no standards array.</summary>
    internal static ActiveStandardRows ActiveRowsIn(string? listJson)
    {
        // A blank or null body is unreadable, never an empty listing.
        if (string.IsNullOrWhiteSpace(listJson))
        {
            return ActiveStandardRows.Unreadable;
        }

        // JSON that does not parse throws JsonException, which GetActiveStandardRowsAsync turns
        // into Unreadable.
        using var document = JsonDocument.Parse(listJson);
        if (document.RootElement.ValueKind != JsonValueKind.Object
            || !document.RootElement.TryGetProperty("standards", out var rows)
            || rows.ValueKind != JsonValueKind.Array)
        {
            return ActiveStandardRows.Unreadable;
        }

        // Rows without isActive true or without a string standardId are dropped, so an empty array
        // reads as no active row.
        return new ActiveStandardRows(rows.EnumerateArray().Select(ActiveIdOf).OfType<string>().ToList(), true);
    }

    /// <summary>
    /// Whether this account may START A NEW standard now. When the list cannot be read, a new
    /// standard stays on offer and the backend's own refusal is the backstop.
    /// </summary>
    public async Task<bool> MayCreateAStandardAsync(string account, CancellationToken ct = default)
    {
        try
        {
            // Any error leaves creation on offer; the backend still enforces its own limit.
            return MayCreateIn(await ListStandardsJsonAsync(ct).ConfigureAwait(false), account);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            Logger.Warn("[Standards] the standards list could not be read, so a new standard stays on offer: " + ex.GetType().Name + ": " + ex.Message);
            return true;
        }
    }

    /// <summary>
    /// The quota's reading on a lister body: fewer than ten rows created by this account.
    /// No list, no account, or a list without a standards array leaves the offer open.
    /// </summary>
    internal static bool MayCreateIn(string? listJson, string? account)
    {
        // Without a listing or an account the quota cannot be judged, so creation stays on offer.
        if (string.IsNullOrWhiteSpace(listJson) || string.IsNullOrWhiteSpace(account))
        {
            return true;
        }

        using var document = JsonDocument.Parse(listJson);
        if (document.RootElement.ValueKind != JsonValueKind.Object
            || !document.RootElement.TryGetProperty("standards", out var rows)
            || rows.ValueKind != JsonValueKind.Array)
        {
            return true;
        }

        // The limit is ten: with rows created by this account numbering 9 it allows one more, and
        // at 10 it refuses.
        return rows.EnumerateArray().Count(row => CreatedBy(row) == account) < 10;
    }

    private static string? CreatedBy(JsonElement row)
    {
        // Rows without a string createdBy never match an account and are not counted.
        if (row.ValueKind != JsonValueKind.Object
            || !row.TryGetProperty("createdBy", out var createdBy)
            || createdBy.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return createdBy.GetString();
    }

    private static string? ActiveIdOf(JsonElement row)
    {
        // Only a literal JSON true counts as active; "true" as a string or 1 does not.
        if (row.ValueKind != JsonValueKind.Object
            || !row.TryGetProperty("isActive", out var isActive)
            || isActive.ValueKind != JsonValueKind.True
            || !row.TryGetProperty("standardId", out var id)
            || id.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return id.GetString();
    }
}
