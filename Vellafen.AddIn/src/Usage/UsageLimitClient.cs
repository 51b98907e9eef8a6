/*
 * Reads the account's usage limit from the service, retrying within the limits of a
 * UsageReadBudget. GetAsync loops over AttemptAsync, which runs the injected single-read delegate
 * (ReadOnceAsync by default) under a per-attempt deadline linked to an overall one, and turns
 * every outcome into a UsageReadAttempt. Transient failures are retried after BackedOffAsync
 * waits. An answer or a non-transient failure ends the loop. Recovered and GaveUp consult the
 * shared _unread log to decide what to log on success and on giving up, and every give-up returns
 * null.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using Vellafen.AddIn.Core.Api;
using Vellafen.AddIn.Utils;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Usage
{
    public sealed class UsageLimitClient : IUsageLimitSource
    {
        /// <summary>
        /// Performs one read. It is injected through the internal constructor, so the retry loop
        /// runs the same way over any delegate.
        /// </summary>
        private readonly Func<CancellationToken, Task<UsageReadAttempt>> _readOnce;

        public UsageLimitClient()
            : this(ReadOnceAsync)
        {
        }

        private readonly RepeatedFailureLog _unread = new();


        internal UsageLimitClient(Func<CancellationToken, Task<UsageReadAttempt>> readOnce)
        {
            _readOnce = readOnce;
        }


        public async Task<UsageLimitInfo?> GetAsync(UsageReadBudget budget, CancellationToken cancellationToken = default)
        {
            using CancellationTokenSource total = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Caps the whole call, backoff waits included. Each per-attempt deadline is linked to
            // this token, so no attempt outlives it.
            total.CancelAfter(budget.Total);
            Stopwatch clock = Stopwatch.StartNew();

            int attempts = 0;
            UsageReadAttempt.Failed failure = null;

            while (attempts < budget.MaxAttempts && !total.IsCancellationRequested)
            {
                // There is no wait before the first attempt, since failure is still null. Here
                // attempts counts the attempts made so far, all of which failed, so it is 1 before
                // the second try. A false result means the wait would overrun the budget or was
                // cancelled.
                if (failure != null && !await BackedOffAsync(budget, attempts, failure, clock.Elapsed, total.Token).ConfigureAwait(false))
                {
                    break;
                }

                attempts++;
                UsageReadAttempt attempt = await AttemptAsync(budget, total.Token).ConfigureAwait(false);

                if (attempt is UsageReadAttempt.Answered answered)
                {
                    Recovered(attempts, clock.Elapsed, failure);
                    return answered.Account;
                }

                // Anything that is not Answered must be Failed, because the record's private
                // constructor admits only these two cases.
                failure = (UsageReadAttempt.Failed)attempt;
                if (!failure.Transient)
                {
                    // Retrying cannot help here, for example when there is no base URL or no
                    // session, so the remaining attempts are skipped.
                    return GaveUp(attempts, clock.Elapsed, failure, cancellationToken);
                }
            }

            // Reached when MaxAttempts is used up, the total deadline has passed or the backoff
            // was refused. Failure is still null if no attempt ran.
            return GaveUp(attempts, clock.Elapsed, failure, cancellationToken);
        }

        private async Task<UsageReadAttempt> AttemptAsync(UsageReadBudget budget, CancellationToken total)
        {
            using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(total);
            deadline.CancelAfter(budget.PerAttempt);

            try
            {
                Task<UsageReadAttempt> read = _readOnce(deadline.Token);
                // WaitAsync abandons a read that ignores its token once the deadline passes.
                return await read.WaitAsync(deadline.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (deadline.IsCancellationRequested)
            {
                // The filter also matches when the overall token or the caller's token was
                // cancelled, since deadline is linked to both. GetAsync then sees total cancelled
                // and stops.
                return new UsageReadAttempt.Failed("no answer before the attempt's deadline", Transient: true);
            }
            catch (Exception ex)
            {
                // Network and I/O errors, and cancellations not caused by this deadline, count as
                // transient. Anything else, such as a JSON parse error from an unreadable body,
                // ends the read without a retry.
                return new UsageReadAttempt.Failed(ex.GetType().Name + ": " + ex.Message, ex is HttpRequestException or IOException or OperationCanceledException);
            }
        }

        private static async Task<bool> BackedOffAsync(UsageReadBudget budget, int failedAttempts, UsageReadAttempt.Failed failure, TimeSpan elapsed, CancellationToken total)
        {
            TimeSpan wait = budget.BackoffAfter(failedAttempts, failure.RetryAfter);
            // Skips a wait after which no attempt could start in time: with 4 s elapsed, a 2 s
            // wait and a 5 s total, 6 ≥ 5 returns false without sleeping.
            if (elapsed + wait >= budget.Total)
            {
                return false;
            }
            try
            {
                await Task.Delay(wait, total).ConfigureAwait(false);
                return true;
            }
            catch (OperationCanceledException)
            {
                // Cancelled during the wait, so no further attempt is made.
                return false;
            }
        }

        private void Recovered(int attempts, TimeSpan elapsed, UsageReadAttempt.Failed failure)
        {
            // Called on every success, so _unread hears of the recovery even when this call logs
            // it itself.
            int? repeats = _unread.Recovered();

            // Failure holds the reason of the attempt just before the successful one in this same
            // call.
            if (failure != null)
            {
                Logger.Info($"[Usage] the account's plan was read on attempt {attempts} after {elapsed.TotalSeconds:F1} s; " + $"the attempt before failed: {failure.Why}");
                return;
            }

            if (repeats is int count)
            {
                Logger.Info($"[Usage] the account's plan was read again after {count} repeat(s) of the last failure.");
            }
        }

        private UsageLimitInfo GaveUp(int attempts, TimeSpan elapsed, UsageReadAttempt.Failed failure, CancellationToken cancellationToken)
        {
            string why = failure?.Why ?? "the budget ran out before an attempt";

            // Checks the caller's token rather than the budget's, so a budget timeout still warns
            // but a cancelled caller does not. The warning is written only when _unread.IsNew(why)
            // is true.
            if (!cancellationToken.IsCancellationRequested && _unread.IsNew(why))
            {
                Logger.Warn($"[Usage] the account's plan could not be read after {attempts} attempt(s) in {elapsed.TotalSeconds:F1} s: {why}. " + "The same failure is not logged again until it changes or a read succeeds.");
            }

            return null;
        }

        private static async Task<UsageReadAttempt> ReadOnceAsync(CancellationToken cancellationToken)
        {
            string baseUrl = VellafenApiBase.TryGetBaseUrl();
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                return new UsageReadAttempt.Failed("no VELLAFEN API base URL is configured", Transient: false);
            }

            // TrimEnd prevents a doubled slash: a base URL ending in "/" still yields a single "/"
            // before api.
            string url = baseUrl.TrimEnd('/') + "/api/v1/usage/limit";

            using (HttpResponseMessage resp = await VellafenApiClient.SendAuthedAsync(() => new HttpRequestMessage(HttpMethod.Get, url), cancellationToken, VellafenApiTimeouts.AccountReadAttempt).ConfigureAwait(false))
            {
                if (resp == null)
                {
                    // A null response is treated as having no signed-in session, which is not
                    // retried.
                    return new UsageReadAttempt.Failed("no signed-in session to read it with", Transient: false);
                }

                if (!resp.IsSuccessStatusCode)
                {
                    // The server-requested delay travels in RetryAfter and reaches
                    // budget.BackoffAfter before the next try.
                    return new UsageReadAttempt.Failed($"/api/v1/usage/limit answered HTTP {(int)resp.StatusCode}", IsTransient(resp.StatusCode), HttpRetryPolicy.RequestedDelay(resp, DateTimeOffset.UtcNow));
                }

                string body = await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                return new UsageReadAttempt.Answered(UsageLimitInfo.FromJson(JObject.Parse(body)));
            }
        }

        private static bool IsTransient(HttpStatusCode status)
        {
            // 401 counts as transient, alongside 408 and whatever HttpRetryPolicy.IsRetryable
            // accepts, so it is retried within the budget.
            return status == HttpStatusCode.Unauthorized || status == HttpStatusCode.RequestTimeout || HttpRetryPolicy.IsRetryable(status);
        }
    }
}
