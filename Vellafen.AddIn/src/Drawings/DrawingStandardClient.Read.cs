using System.Globalization;
using System.Net;
using System.Text.Json;
using Vellafen.AddIn.Core.Api;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Standard;
using Vellafen.Drawings.Learning;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// The standard's surfaces back — its rules, re-extraction, rename, activation, retirement and
/// deletion. All of it rides the same lease and the same sender.
/// </summary>
public sealed partial class DrawingStandardClient
{
    /// <summary>
    /// Asks the backend to read each drawing's sheets afresh. Returns the answer's <c>state</c>,
    /// else its error code, else the HTTP status; null when no request could be made.
    /// </summary>
    async Task<string?> IReferenceReadingClient.RequestReextractionAsync(
        string standardId, ReextractionRequest reextraction, CancellationToken ct)
    {
        // Null here means the lease did not admit the request, and nothing was sent.
        using var request = await AuthedRequestAsync(
            HttpMethod.Post, VellafenRoutes.DrawingStandardReextractions(standardId),
            JsonSerializer.Serialize(reextraction)).ConfigureAwait(false);
        if (request is null) return null;

        using var response = await SendAsync(request, ct).ConfigureAwait(false);
        // The body is read whatever the status, because a refusal can still carry a state or error
        // member.
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // Fallback order: the state member, then the error code, then the bare status, e.g. "502".
        return StateOf(body) ?? ErrorCodeOf(body) ?? ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture);
    }

    private static string? StateOf(string body) => MemberOf(body, ReadingStateMember);

    private static string? ErrorCodeOf(string body) => MemberOf(body, "error");

    /// <summary>A top-level string member of an answer body — null when the body is unreadable.</summary>
    private static string? MemberOf(string body, string member)
    {
        // An answer that is not JSON, such as an HTML error page, yields null instead of throwing.
        try
        {
            using var doc = JsonDocument.Parse(body);
            // A root that is not an object, or a member that is not a string, also gives null, so
            // GetString never throws here.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                   && doc.RootElement.TryGetProperty(member, out var answer)
                   && answer.ValueKind == JsonValueKind.String
                    ? answer.GetString()
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The rule engine's current RuleSet for one standard. The backend's 404 means no rules were
    /// ever mined, which stays a DISTINCT answer from "I could not tell you"
    /// (<see cref="RuleSetResult.NeverMined"/> vs <see cref="RuleSetResult.Unreachable"/>).
    /// </summary>
    public async Task<RuleSetResult> GetRuleSetAsync(
        string standardId,
        CancellationToken ct = default)
    {
        // A blank id is answered locally as 400, which is neither NeverMined nor sent to the
        // backend.
        if (string.IsNullOrWhiteSpace(standardId)) return new RuleSetResult(null, 400);

        using var request = new HttpRequestMessage(HttpMethod.Get, Base() + VellafenRoutes.DrawingStandardRules(standardId));
        if (!await AuthorizeAsync(request).ConfigureAwait(false))
        {
            // An inactive lease reports 401 without sending anything; Unreachable is true for it.
            return new RuleSetResult(null, 401);
        }

        using var response = await SendAsync(request, ct).ConfigureAwait(false);
        var status = (int)response.StatusCode;
        if (!response.IsSuccessStatusCode)
        {
            // A refusal keeps its status, so 404 stays readable as NeverMined.
            return new RuleSetResult(null, status);
        }

        return new RuleSetResult(await response.Content.ReadAsStringAsync().ConfigureAwait(false), status);
    }

    /// <summary>Just the RuleSet body, for a caller that only wants the ruleset.</summary>
    public async Task<string?> GetRuleSetJsonAsync(string standardId, CancellationToken ct = default)
        => (await GetRuleSetAsync(standardId, ct).ConfigureAwait(false)).Json;

    /// <summary>
    /// The standard's RuleSet, in the shared domain type, so no caller re-parses the wire envelope itself.
    /// </summary>
    public async Task<StandardRuleSet?> ReadRuleSetAsync(string standardId, CancellationToken ct = default)
    {
        var json = await GetRuleSetJsonAsync(standardId, ct).ConfigureAwait(false);
        // A 200 with a blank body reads as no ruleset, not as a parse failure; malformed JSON
        // still throws.
        return json is not null && !string.IsNullOrWhiteSpace(json)
            ? JsonSerializer.Deserialize<StandardRuleSet>(json)
            : null;
    }

    /// <summary>
    /// POST .../rules/mine — re-mine the standard's rules from everything its corpus holds, as the
    /// signed-in account.
    /// </summary>
    public async Task<RuleMiningResult> MineRulesAsync(
        string standardId,
        CancellationToken ct = default)
    {
        using var request = await AuthedRequestAsync(
            HttpMethod.Post,
            VellafenRoutes.DrawingStandardRulesMine(standardId),
            "{}").ConfigureAwait(false);
        // Without a live lease the result says 401 "not_signed_in" and nothing was sent.
        if (request is null)
        {
            return new RuleMiningResult(false, 401, 0, 0, 0, "not_signed_in");
        }

        using var response = await SendAsync(request, ct).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // Counts missing from a success body read as 0; a present but non-numeric member
            // throws InvalidOperationException, not JsonException.
            return response.IsSuccessStatusCode
                ? new RuleMiningResult(true, (int)response.StatusCode,
                    root.TryGetProperty("version", out var v) ? v.GetInt32() : 0,
                    root.TryGetProperty("rules", out var r) ? r.GetInt32() : 0,
                    root.TryGetProperty("asks", out var a) ? a.GetInt32() : 0,
                    null)
                : new RuleMiningResult(false, (int)response.StatusCode, 0, 0, 0,
                    root.TryGetProperty("error", out var e) ? e.GetString() : response.StatusCode.ToString());
        }
        catch (JsonException ex)
        {
            // A body that is not JSON keeps the real status and carries the parser's message as
            // the error.
            return new RuleMiningResult(false, (int)response.StatusCode, 0, 0, 0, "unreadable response: " + ex.Message);
        }
    }

    /// <summary>
    /// Retire the active standard: <c>PUT drawing-standards/deactivate</c>. The record is kept
    /// whole — deactivate, never delete. A backend without the route (404/405) is answered by
    /// re-saving the active standard with <c>IsActive</c> forced false.
    /// </summary>
    public async Task<bool> DeactivateStandardAsync(CancellationToken ct = default)
    {
        // The route takes no id: it retires whichever standard the backend holds active.
        using var request = new HttpRequestMessage(
            HttpMethod.Put, Base() + "/api/v1/drawing-standards/deactivate")
        { Content = new StringContent("{}", System.Text.Encoding.UTF8, "application/json") };
        if (!await AuthorizeAsync(request).ConfigureAwait(false))
        {
            return false;
        }

        using var response = await SendAsync(request, ct).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
        {
            return true;
        }

        // Only 404 and 405 mean the route is missing; any other refusal is final and no fallback
        // runs.
        if (!IsMissingLifecycleRoute(response.StatusCode))
        {
            return false;
        }

        // Fallback: read the active standard and re-save it with IsActive false.
        var listed = await GetActiveStandardAsync(ct).ConfigureAwait(false);
        // The desk cannot see that it is gone, so it cannot clear it.
        if (!listed.Reachable || listed.Forbidden) return false;
        // A reachable answer with no JSON means nothing is active, so there is nothing to retire
        // and it counts as done.
        if (string.IsNullOrWhiteSpace(listed.Json)) return true;

        var inactive = ParseInactiveStandard(listed.Json);
        // SaveAsync throws if the lease ends between the read and the save.
        return inactive is not null && await SaveAsync(inactive, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Decode the standard the backend holds, with <c>IsActive</c> forced false.
    /// </summary>
    internal static CompanyDrawingStandard? ParseInactiveStandard(string? json)
    {
        // Blank JSON gives null, so callers read "nothing stored" as a failed fallback.
        if (string.IsNullOrWhiteSpace(json)) return null;

        // JSON that does not parse throws here; only a literal null comes back as null.
        var standard = JsonSerializer.Deserialize<CompanyDrawingStandard>(json, JsonOpts);
        if (standard is not null) standard.IsActive = false;
        return standard;
    }

    /// <summary>A backend that predates the lifecycle routes answers 404 or 405.</summary>
    private static bool IsMissingLifecycleRoute(HttpStatusCode statusCode)
        => statusCode is HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed;

    /// <summary>
    /// Rename the standard — metadata only; the document is untouched.
    /// </summary>
    public Task<StandardWrite> RenameStandardAsync(
        string standardId, string displayName, CancellationToken ct = default)
    {
        // The name is trimmed before sending; a null displayName throws NullReferenceException
        // here.
        var body = JsonSerializer.Serialize(new { displayName = displayName.Trim() });
        return WriteAsync(
            new HttpMethod("PATCH"), VellafenRoutes.DrawingStandard(standardId), body,
            "renaming '" + standardId + "'", StandardWrite.RefusedRename, ct);
    }

    /// <summary>
    /// Delete a standard. A backend without the DELETE route (404/405) is answered by deleting
    /// the standard's artifacts one by one and re-saving it inactive with status "Deleted".
    /// </summary>
    public async Task<bool> DeleteStandardAsync(string standardId, CancellationToken ct = default)
    {
        // Null means the lease did not admit the request; nothing was sent.
        using var request = await AuthedRequestAsync(
            HttpMethod.Delete, VellafenRoutes.DrawingStandard(standardId)).ConfigureAwait(false);
        if (request is null) return false;

        using var response = await SendAsync(request, ct).ConfigureAwait(false);
        if (response.IsSuccessStatusCode) return true;
        if (!IsMissingLifecycleRoute(response.StatusCode)) return false;

        // Fallback: remove every artifact first, then save a tombstone. A null listing skips the
        // loop and still tries the tombstone.
        var inventory = await ListArtifactsAsync(standardId, ct).ConfigureAwait(false);
        foreach (var artifact in inventory ?? [])
        {
            // Each deletion's result is ignored, so one failed artifact does not stop the others
            // or the tombstone.
            await DeleteArtifactAsync(standardId, artifact.ArtifactId, ct).ConfigureAwait(false);
        }

        // The stored record is kept, now inactive and marked Deleted, not removed.
        var tombstone = ParseInactiveStandard(await GetJsonAsync(standardId, ct).ConfigureAwait(false));
        if (tombstone is null) return false;
        // The status string must match what the backend and the listings treat as deleted.
        tombstone.Status = "Deleted";
        return await SaveAsync(tombstone, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Make this standard the active one. A backend without the activate route (404/405) is
    /// answered by re-saving the stored standard with <c>IsActive</c> forced true.
    /// </summary>
    public async Task<bool> ActivateStandardAsync(string standardId, CancellationToken ct = default)
    {
        // A live lease is required; otherwise false comes back and nothing is sent.
        using var request = await AuthedRequestAsync(
            HttpMethod.Put, VellafenRoutes.DrawingStandardActivate(standardId), "{}").ConfigureAwait(false);
        if (request is null) return false;

        using var response = await SendAsync(request, ct).ConfigureAwait(false);
        if (response.IsSuccessStatusCode) return true;
        if (!IsMissingLifecycleRoute(response.StatusCode)) return false;

        // Fallback: re-save the stored standard with IsActive true. A missing or unreadable
        // standard gives false.
        var stored = await GetJsonAsync(standardId, ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(stored)) return false;

        // The case-insensitive options match ParseInactiveStandard, so a stored body binds the
        // same way on both paths.
        var standard = JsonSerializer.Deserialize<CompanyDrawingStandard>(stored, JsonOpts);
        if (standard is null) return false;
        standard.IsActive = true;
        return await SaveAsync(standard, ct).ConfigureAwait(false);
    }

    /// <summary>A RuleSet read: the body when one was served, and the HTTP status.</summary>
    public sealed record RuleSetResult(string? Json, int StatusCode)
    {
        /// <summary>The backend holds no mined rules for this standard.</summary>
        public bool NeverMined => StatusCode == 404;

        /// <summary>No ruleset came back for a reason other than "never mined".</summary>
        public bool Unreachable => Json is null && !(StatusCode == 404);
    }

    /// <summary>The outcome of a rule mining request.</summary>
    public sealed record RuleMiningResult(bool Mined, int StatusCode, int Version, int Rules, int Asks, string? Error);
}
