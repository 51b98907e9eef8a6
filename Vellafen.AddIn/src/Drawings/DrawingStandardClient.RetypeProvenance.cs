using Vellafen.AddIn.Utils;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// The single-shot writes (rename, retype) and their outcome.
/// </summary>
public sealed partial class DrawingStandardClient
{
    /// <summary>
    /// Send one authorized write; a refusal is translated by <paramref name="refused"/> from the
    /// answer body and status.
    /// </summary>
    private async Task<StandardWrite> WriteAsync(
        HttpMethod method, string route, string? json, string what,
        Func<string, int, StandardWrite> refused, CancellationToken ct)
    {
        // Null from the helper means nothing was sent, reported as not_signed_in.
        using var request = await AuthedRequestAsync(method, route, json).ConfigureAwait(false);
        if (request is null)
        {
            return new StandardWrite("not_signed_in");
        }

        try
        {
            using var response = await SendAsync(request, ct).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return StandardWrite.Recorded;
            }

            // The refusal translator sees the raw body and status; each write decides its own
            // mapping.
            var write = refused(await response.Content.ReadAsStringAsync().ConfigureAwait(false), (int)response.StatusCode);
            Logger.Warn($"[Standards] {what} returned {(int)response.StatusCode} ({write.FailureReason}).");
            return write;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Transport failures and cancellation by the lease's end land here as "network"; the
            // caller's own cancellation is rethrown.
            Logger.Warn($"[Standards] {what} was not sent: {ex.GetType().Name}: {ex.Message}");
            return new StandardWrite("network");
        }
    }

    /// <summary>The outcome of a write: null reason when it was recorded.</summary>
    public sealed record StandardWrite(string? FailureReason)
    {
        /// <summary>The backend has no route for this write.</summary>
        public const string Unavailable = "unavailable";

        /// <summary>
        /// The null is cast so the record's single-parameter constructor is chosen unambiguously.
        /// </summary>
        public static readonly StandardWrite Recorded = new((string?)null);

        public bool Saved => FailureReason is null;

        public static StandardWrite RefusedRename(string body, int statusCode) =>
            new(StandardRefusal.OfRename(body, statusCode).Reason);

        /// <summary>
        /// Retype maps 400 to action_failed and 404 to the backend lacking the route; anything else
        /// goes through the shared refusal reading.
        /// </summary>
        public static StandardWrite RefusedRetype(string body, int statusCode) =>
            new(statusCode switch
            {
                400 => "action_failed",
                404 => Unavailable,
                _ => StandardRefusal.Of(body, statusCode).Reason,
            });
    }
}
