using System;
using System.Threading;
using System.Threading.Tasks;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Reference;
using Vellafen.AddIn.Core.Drawings;
using Vellafen.AddIn.Utils;

namespace Vellafen.AddIn.Core.Bridge;

/// Reads which standard the active drawing may be judged against once per TTL, rather than once per question.
/// Only a believable answer is remembered; any other answer (unreachable, unreadable) is tried fresh on the next question.
/// The TTL bounds how long a change of the active standard can go unnoticed.
internal sealed class ActiveDrawingStandardCache
{
    /// <summary>
    /// Two minutes: a change of the active standard on the host can go unseen for at most this
    /// long.
    /// </summary>
    static readonly TimeSpan Ttl = TimeSpan.FromMinutes(2);
    static readonly System.Text.Json.JsonSerializerOptions StandardJson = new() { PropertyNameCaseInsensitive = true };

    readonly object _gate = new();
    readonly Func<CancellationToken, Task<DrawingStandardClient.ActiveStandardResult>> _fetch;
    readonly Func<CancellationToken, Task<DrawingStandardClient.ActiveStandardRows>> _rows;
    string? _json;
    /// <summary>
    /// MinValue makes the first read, and any read after Invalidate, fall outside the TTL and
    /// fetch.
    /// </summary>
    DateTime _readAtUtc = DateTime.MinValue;
    /// <summary>
    /// Null means not yet learned; false means the host answered believably but no learned standard
    /// came back.
    /// </summary>
    bool? _known;

    internal ActiveDrawingStandardCache(
        Func<CancellationToken, Task<DrawingStandardClient.ActiveStandardResult>> fetch,
        Func<CancellationToken, Task<DrawingStandardClient.ActiveStandardRows>> rows)
    {
        _fetch = fetch ?? throw new ArgumentNullException(nameof(fetch));
        _rows = rows ?? throw new ArgumentNullException(nameof(rows));
    }

    /// <summary>
    /// Forgets the remembered answer so the next read asks the host again.
    /// </summary>
    internal void Invalidate()
    {
        lock (_gate)
        {
            _json = null;
            _known = null;
            _readAtUtc = DateTime.MinValue;
        }
    }

    internal async Task<(bool? Known, string? Json)> ReadAsync(CancellationToken ct)
    {
        // The lock covers only the TTL check, never the fetch, so concurrent readers past the TTL
        // may each fetch; the last Remember wins.
        lock (_gate)
            if (DateTime.UtcNow - _readAtUtc < Ttl)
                return (_known, _json);

        try
        {
            // Cancellation by the caller propagates; any other failure is logged and the previous
            // answer, possibly stale or null, is returned unchanged.
            var fetched = await _fetch(ct).ConfigureAwait(false);
            // Only a believable answer is worth remembering; anything else is asked again on the next read.
            if (Believable(fetched))
                return Remember(HasLearnedStandard(fetched.Json) ? fetched.Json : null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            Logger.Warn($"[Bridge] drawing-chat: standard pre-fetch failed: {ex.Message}");
        }

        // Reached after an unbelievable answer or a failure: the old values are returned and the
        // timestamp stays put, so the next read fetches again.
        lock (_gate) return (_known, _json);
    }

    /// Believable == the host answered AND said a readable standard came back.
    private static bool Believable(DrawingStandardClient.ActiveStandardResult? fetched)
        => fetched is { Reachable: true, Readable: true };

    /// <summary>
    /// A believable answer with no learned standard is still remembered, as Known false with null
    /// Json, so it is not re-asked within the TTL.
    /// </summary>
    private (bool? Known, string? Json) Remember(string? learnedJson)
    {
        lock (_gate)
        {
            _json = learnedJson;
            _known = learnedJson != null;
            _readAtUtc = DateTime.UtcNow;
            return (_known, _json);
        }
    }

    /// <summary>
    /// Goes through the TTL cache, unlike ResolveStandardAsync and ResolveStandardIdAsync, which
    /// always ask afresh.
    /// </summary>
    internal async Task<CompanyDrawingStandard?> ReadObjectAsync(CancellationToken ct)
        => Deserialize((await ReadAsync(ct).ConfigureAwait(false)).Json, "active standard unreadable for QA");

    /// The id of the ACTIVE standard. Returns null when the lookup is unreadable rather than guessing a default id;
    /// the standards list is consulted only to fill an id the row carried no value for.
    internal async Task<string?> ResolveStandardIdAsync(CancellationToken ct = default)
    {
        var answer = await AskAsync(ct).ConfigureAwait(false);
        // Null means the lookup threw; not Readable means the host was unreachable or gave no
        // readable standard. Both yield no id.
        if (answer is null || !answer.Readable)
        {
            Logger.Warn("[Bridge] active standard id lookup UNREADABLE — refusing the default id, because pointing a learn at it and activating it would demote the org's real standard.");
            return null;
        }

        var id = answer.Standard?.StandardId;
        if (!string.IsNullOrEmpty(id)) return id;

        // Only reached when the host row was readable but its standard, or its id, was missing or
        // empty.
        var rows = await ActiveRowsAsync(ct).ConfigureAwait(false);
        var listed = rows.InForceId;
        if (listed is null)
            Logger.Warn("[Bridge] the active standard has nothing learned and the standards list does not say which one it is, so no standard is resolved rather than another one.");
        return listed;
    }

    async Task<DrawingStandardClient.ActiveStandardRows> ActiveRowsAsync(CancellationToken ct)
    {
        try
        {
            return await _rows(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            Logger.Warn($"[Bridge] the standards list read for the active standard failed: {ex.Message}");
            // A failed list read becomes the Unreadable rows value, so the caller gets a null id
            // rather than an exception.
            return DrawingStandardClient.ActiveStandardRows.Unreadable;
        }
    }

    /// The ACTIVE standard as an object, or null when the host gave no readable standard.
    internal async Task<CompanyDrawingStandard?> ResolveStandardAsync(CancellationToken ct = default)
        => await AskAsync(ct).ConfigureAwait(false) is { Readable: true } answer ? answer.Standard : null;

    /// Asks the host afresh; null when the lookup itself failed.
    private async Task<ActiveStandardAnswer?> AskAsync(CancellationToken ct)
    {
        try
        {
            var fetched = await _fetch(ct).ConfigureAwait(false);
            // Fetched cannot be null here because Believable rejects null.
            return Believable(fetched)
                ? new ActiveStandardAnswer(true, Deserialize(fetched!.Json, "active standard lookup unreadable"))
                : new ActiveStandardAnswer(false, null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            Logger.Warn($"[Bridge] active standard lookup failed: {ex.Message}");
            return null;
        }
    }

    internal static CompanyDrawingStandard? Parse(string? json) => Deserialize(json, "learned standard unreadable");

    /// <summary>
    /// False for null, blank or unparseable JSON, since Parse then returns null.
    /// </summary>
    internal static bool HasLearnedStandard(string? json)
        => Parse(json)?.LearnedFromReferences() == true;

    static CompanyDrawingStandard? Deserialize(string? json, string failureContext)
    {
        // Null, empty and whitespace-only JSON count as no standard, not as a parse error.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var stored = System.Text.Json.JsonSerializer.Deserialize<CompanyDrawingStandard>(json, StandardJson);
            return stored is null ? null : AsItsReferencesBuildIt(stored);
        }
        catch (System.Text.Json.JsonException ex)
        {
            Logger.Warn($"[Bridge] {failureContext}: {ex.Message}");
            return null;
        }
    }

    /// THE point where a standard from the host is CONSTRUCTED FROM ITS REFERENCES rather than read at face value.
    static CompanyDrawingStandard AsItsReferencesBuildIt(CompanyDrawingStandard stored)
    {
        var rebuilt = new StandardBuilder().FromWhatItHolds(stored);
        // A different instance means the builder changed something, which the log reports; the
        // rebuilt one is returned either way.
        if (!ReferenceEquals(rebuilt, stored))
            Logger.Info($"[Standards] '{stored.StandardId}' v{ stored.Version} read as its {rebuilt.SourcePatterns.Count} reference(s) build it: "
                + $"its stored rules cite a reference it no longer holds");
        return rebuilt;
    }

    /// What the ACTIVE question answers: whether the host gave a believable, readable row, and the standard read from it.
    private sealed record ActiveStandardAnswer(bool Readable, CompanyDrawingStandard? Standard);
}
