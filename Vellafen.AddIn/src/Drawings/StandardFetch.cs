using System.Text.Json;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Reference;

namespace Vellafen.AddIn.Core.Drawings
{
    /// <summary>
    /// The standard the learning targets, together with the voice the service reports it under.
    ///
    /// <para>
    /// <paramref name="Failure"/> is the difference that matters: a standard the service could not
    /// be reached to answer, and one that simply does not exist yet, must not look the same. The
    /// first one mistaken for the second would open the console as version 1 and overwrite every
    /// pattern the organisation has already learned.
    /// </para>
    ///
    /// <para>
    /// <paramref name="Active"/> is set only when the reading succeeded. The voice is not a
    /// fixed attribute of a standard — switching on a second standard switches off the one that was
    /// in use — so an unreadable answer must not rewrite what the account has deliberately set.
    /// </para>
    /// </summary>
    internal sealed record StandardFetch(
        CompanyDrawingStandard? Standard,
        string? Failure,
        bool? Active = null);

    /// <summary>
    /// What the console knows about the standards already on file, and how it writes one back without
    /// losing what the rest of the standard carries.
    /// </summary>
    internal sealed class StoredStandards
    {
        private const string ServiceUnreachable = "the drawing-standards service could not be reached";
        private const string DrawingsNotInPlan = "this account's plan does not include Drawings";
        private const string StandardUnreadable =
            "the service answered, but not with the standard. A throttled or failing read is NOT the same as " +
            "having no standard: treating it as absent would start a fresh version 1 and overwrite every " +
            "pattern already learned";

        private const string StandardsListUnreadable =
            "the list of standards could not be read, so which standard is active is unknown. Saving " +
            "without it could switch off the standard in use";

        private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

        private readonly IReferenceLearningClient _client;

        public StoredStandards(IReferenceLearningClient client)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
        }

        /// <summary>
        /// The standard the learning keeps building on. With no <paramref name="standardId"/> it is
        /// whichever the account marked active; for a draft the console named itself it is that
        /// draft, without switching anything else off.
        /// </summary>
        public async Task<StandardFetch> FetchAsync(string? standardId, CancellationToken ct)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(standardId))
                    return FromActive(await _client.GetActiveStandardAsync(ct).ConfigureAwait(false));

                DrawingStandardClient.ActiveStandardResult result =
                    await _client.GetStandardAsync(standardId!, ct).ConfigureAwait(false);

                // An empty body is examined for its cause only here. A non-empty body is taken as
                // the standard, whatever the reachability flags say.
                if (string.IsNullOrWhiteSpace(result.Json))
                {
                    // An unreachable, forbidden or unreadable answer stops here, before the list
                    // is read. Only a clean empty answer goes on to read which standards are on.
                    string? unavailable = Unavailable(result);
                    if (unavailable != null)
                        return new StandardFetch(null, unavailable);
                }

                // The list is the only reading of which standard the account has switched on;
                // saving without that reading could switch the current standard off.
                DrawingStandardClient.ActiveStandardRows rows =
                    await _client.GetActiveStandardRowsAsync(ct).ConfigureAwait(false);
                // This answer carries no standard even when the standard read succeeded, because
                // saving it without knowing its voice could switch the active one off.
                if (!rows.Readable)
                    return new StandardFetch(null, StandardsListUnreadable);

                bool active = rows.Includes(standardId!);
                string? json = result.Json;
                // A draft that is not there yet comes back with no standard and no failure, but
                // its voice is still set, so a first save keeps what the account switched on.
                return string.IsNullOrWhiteSpace(json)
                    ? new StandardFetch(null, null, active)
                    : Fetched(json!) with { Active = active };
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only a cancellation this call asked for is rethrown; a cancellation from
                // anywhere else is reported as a failure, like any other fault.
                throw;
            }
            catch (Exception ex)
            {
                // A fetch that does not get past its own transport is not the same thing as the
                // service answering "the standard was not found", and must not start the standard
                // from version 1.
                Utils.Logger.Error("[RefLearn] fetch target standard FAILED", ex);
                // The exception's type and message become the failure, so a transport fault is
                // never mistaken for an absent standard.
                return new StandardFetch(null, $"{ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Whether <paramref name="standardId"/> is among the account's active standards now, read
        /// afresh. Throws when the list of standards cannot be read.
        /// </summary>
        public async Task<bool> IsActiveNowAsync(string standardId, CancellationToken ct)
        {
            DrawingStandardClient.ActiveStandardRows rows =
                await _client.GetActiveStandardRowsAsync(ct).ConfigureAwait(false);
            if (!rows.Readable)
                throw new InvalidOperationException(StandardsListUnreadable);

            return rows.Includes(standardId);
        }

        /// <summary>
        /// Rebuilds a learned standard from the references still on its account, by fetching it from
        /// the service rather than receiving it from the client.
        ///
        /// <para>
        /// Reusing what the last fetch returned would settle the rebuild against a copy that is
        /// already old, and a second learning running in between would then be overwritten rather
        /// than kept. Reading the standard back immediately before the rebuild leaves only the
        /// instant between that read and the save unprotected.
        /// </para>
        ///
        /// <para>
        /// What is saved back is the standard's own voice, read at the same moment, not a preference
        /// of the console's: the withdrawal is about a reference and says nothing about which
        /// standard should be active.
        /// </para>
        /// </summary>
        public async Task RebuildWithoutAsync(
            string standardId,
            IReadOnlyCollection<string> removed,
            CancellationToken ct)
        {
            StandardFetch fetched = await FetchAsync(standardId, ct).ConfigureAwait(false);
            // Any failure leaves the stored standard untouched; the removed references' rules stay
            // in it until a later rebuild succeeds.
            if (fetched.Failure != null)
            {
                Utils.Logger.Warn(
                    $"[Standards] '{standardId}' keeps rules its removed references taught: it could not be read — {fetched.Failure}");
                return;
            }

            CompanyDrawingStandard? stored = fetched.Standard;
            // A standard that is missing, or that was not learned from references, has nothing to
            // withdraw and is left as it is.
            if (stored == null || !stored.LearnedFromReferences())
                return;

            CompanyDrawingStandard rebuilt = new StandardBuilder().Without(stored, removed);
            // Active is always set by the earlier read once it gets this far; the false only
            // covers a null that the fetch does not produce.
            rebuilt.IsActive = fetched.Active ?? false;
            DrawingStandardClient.StandardSaveResult outcome =
                await _client.SaveWithOutcomeAsync(rebuilt, ct).ConfigureAwait(false);
            if (outcome.Saved)
            {
                Utils.Logger.Info(
                    $"[Standards] '{standardId}' v{rebuilt.Version} rebuilt from its {rebuilt.SourcePatterns.Count} remaining reference(s)");
            }
            else
            {
                Utils.Logger.Warn(
                    $"[Standards] '{standardId}' keeps rules its removed references taught: the rebuild was " +
                    $"refused with HTTP {outcome.StatusCode} ({outcome.Reason})");
            }
        }

        /// <summary>
        /// When no id is given, the active standard is read directly, so a standard it returns is
        /// active by definition and no list read is needed.
        /// </summary>
        private static StandardFetch FromActive(DrawingStandardClient.ActiveStandardResult result)
        {
            string? unavailable = Unavailable(result);
            if (unavailable != null)
                return new StandardFetch(null, unavailable);

            return string.IsNullOrWhiteSpace(result.Json)
                ? new StandardFetch(null, null)
                : Fetched(result.Json!) with { Active = true };
        }

        /// <summary>
        /// Why the answer cannot be taken as the account's standard — unreachable, not allowed to read
        /// it, or simply unreadable — or null when it genuinely stands for one.
        ///
        /// <para>
        /// A plan that does not include the module is kept distinct so the console can name it:
        /// it is the plan, not a fault to retry.
        /// </para>
        /// </summary>
        private static string? Unavailable(DrawingStandardClient.ActiveStandardResult result)
        {
            // The order decides which reason is named: an unreachable service hides a forbidden
            // read, and a forbidden read hides an unreadable one.
            if (!result.Reachable) return ServiceUnreachable;
            if (result.Forbidden) return DrawingsNotInPlan;
            if (!result.Readable) return StandardUnreadable;
            return null;
        }

        private static StandardFetch Fetched(string json)
        {
            // Deserialising can return null, which gives a fetch with no standard and no failure;
            // the log then reports zero prior patterns.
            var standard = JsonSerializer.Deserialize<CompanyDrawingStandard>(json, JsonOpts);
            Utils.Logger.Info(
                $"[RefLearn] target standard fetched id={standard?.StandardId} v{standard?.Version} " +
                $"priorPatterns={standard?.SourcePatterns.Count ?? 0}");
            return new StandardFetch(standard, null);
        }
    }
}
