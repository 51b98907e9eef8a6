/*
 * Runs one model turn as a job that is submitted to the gateway and then polled until it finishes.
 * CompleteAsync allows up to two submissions, and each one gets a fresh job id and key.
 * SubmitAsync posts the body with the key in a header, and CollectAsync polls with GET until it
 * gets a sealed answer, a plain error answer, or a sign the job was lost. TryAsync wraps every
 * send with its own timeout and turns transport faults into null so the loops retry. ForgetAsync
 * sends a DELETE once a result is read or the deadline ends the wait. A null result tells the
 * caller that polled turns are not offered.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;

using Vellafen.Shared;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Bedrock;

/// <summary>
/// The delay, log sink and clock are injected, and noCredential builds the exception thrown when
/// the exchange gives back no response.
/// </summary>
internal sealed class PolledTurnExchange(IModelGatewayExchange exchange, Func<TimeSpan, CancellationToken, Task> wait, Func<Exception> noCredential, Action<string> note, TimeProvider time)
{
    /// <summary>
    /// This status is reported only after both submissions were lost.
    /// </summary>
    private const int LostTwiceStatus = (int)HttpStatusCode.Gone;
    private const int JobSubmissions = 2;

    private readonly IModelGatewayExchange _exchange = exchange ?? throw new ArgumentNullException(nameof(exchange));
    private readonly Func<TimeSpan, CancellationToken, Task> _wait = wait ?? throw new ArgumentNullException(nameof(wait));
    private readonly Func<Exception> _noCredential = noCredential ?? throw new ArgumentNullException(nameof(noCredential));
    private readonly Action<string> _note = note ?? throw new ArgumentNullException(nameof(note));
    private readonly TimeProvider _time = time ?? throw new ArgumentNullException(nameof(time));

    public async Task<PolledTurn?> CompleteAsync(TurnJobRequest request, Func<HttpContent> body, TimeSpan deadline, CancellationToken ct)
    {
        using CancellationTokenSource overall = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One deadline covers every submission, wait and poll together, not each step.
        overall.CancelAfter(deadline);

        for (int submission = 1; submission <= JobSubmissions; submission++)
        {
            string jobId = TurnJobWire.NewJobId();
            // The key is zeroed in the finally block once this submission ends, whether it
            // returned, threw or was lost.
            byte[] key = Convert.FromBase64String(TurnResultSeal.NewKey());
            try
            {
                Submitted submitted = await SubmitAsync(request, jobId, key, body, overall.Token).ConfigureAwait(false);
                if (submitted.NotOffered)
                    return null;
                // A refusal is an answer the submit step got instead of 202 Accepted, and it is
                // handed back as is.
                if (submitted.Refusal is { } refused)
                    return refused;

                PolledTurn? outcome = await CollectAsync(request, jobId, key, overall.Token).ConfigureAwait(false);
                if (outcome is not null)
                    return outcome;
                // A null outcome means the gateway lost the job, so the loop submits again with a
                // new id and key.
                _note($"[ModelTurn] turn job {jobId} was lost by the gateway (submission {submission} of {JobSubmissions}).");
            }
            catch (OperationCanceledException) when (overall.IsCancellationRequested)
            {
                // The erase uses its own token because overall is already cancelled here. The
                // caller's own cancellation is rethrown as cancellation, and only the deadline
                // becomes a TimeoutException.
                await ForgetAsync(request, jobId).ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();
                throw new TimeoutException($"Turn job {jobId} did not finish within {deadline}.");
            }
            finally
            {
                CryptographicOperations.ZeroMemory(key);
            }
        }

        throw new UpstreamStatusException(
            LostTwiceStatus,
            $"The gateway lost this turn {JobSubmissions} times in a row.",
            "unavailable",
            null,
            null);
    }

    private async Task<Submitted> SubmitAsync(TurnJobRequest request, string jobId, byte[] key, Func<HttpContent> body, CancellationToken ct)
    {
        // The key is encoded once, but the request and its body are rebuilt on every attempt,
        // because an HttpRequestMessage cannot be sent twice.
        string sealKey = Convert.ToBase64String(key);
        while (true)
        {
            HttpResponseMessage? response = await TryAsync(
                () =>
                {
                    HttpRequestMessage http = request(HttpMethod.Post, jobId, body());
                    _ = http.Headers.TryAddWithoutValidation("X-Vellafen-Result-Key", sealKey);
                    return http;
                },
                TurnJobBudget.SubmitTimeout, "submit", jobId, ct).ConfigureAwait(false);
            // Null means a transport fault, so the same job id is posted again after the fixed
            // pause.
            if (response is null)
            {
                await _wait(TurnJobBudget.PollAfter, ct).ConfigureAwait(false);
                continue;
            }

            switch (response.StatusCode)
            {
                case HttpStatusCode.Accepted:
                    response.Dispose();
                    return Submitted.Accepted;
                // These statuses mean the job endpoint is absent, so polling is not offered.
                case HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed:
                    response.Dispose();
                    return Submitted.Unoffered;
                case HttpStatusCode.ServiceUnavailable:
                    // The gateway's Retry-After, if it sent one, goes into the delay before the
                    // next post.
                    TimeSpan delay = TurnJobBudget.NextPoll(UpstreamStatusException.RetryAfterOf(response));
                    response.Dispose();
                    await _wait(delay, ct).ConfigureAwait(false);
                    continue;
                default:
                    PolledTurn answer = await AnswerOf(response, ct).ConfigureAwait(false);
                    // Any other status is read as a final answer. Only the error code
                    // turn_not_pollable turns it into "not offered", and otherwise it returns as a
                    // refusal that owns the response.
                    bool declined = UpstreamStatusException.Read(answer.Answer.Body).Error == "turn_not_pollable";
                    if (!declined)
                        return new Submitted(answer, false);
                    answer.Dispose();
                    return Submitted.Unoffered;
            }
        }
    }

    private async Task<PolledTurn?> CollectAsync(TurnJobRequest request, string jobId, byte[] key, CancellationToken ct)
    {
        // Marks when polling began, for the grace period on 404 below.
        long acceptedAt = _time.GetTimestamp();
        TimeSpan? retryAfter = null;
        while (true)
        {
            // The wait also comes before the first poll, so a job is never polled the moment it is
            // accepted.
            await _wait(TurnJobBudget.NextPoll(retryAfter), ct).ConfigureAwait(false);

            HttpResponseMessage? response = await TryAsync(
                () => request(HttpMethod.Get, jobId, null),
                TurnJobBudget.PollRequestTimeout, "poll", jobId, ct).ConfigureAwait(false);
            if (response is null)
            {
                // After a transport fault there is no server hint, so the next wait falls back to
                // the default.
                retryAfter = null;
                continue;
            }

            // Every response's Retry-After shapes the wait before the next poll, even on a 202.
            retryAfter = UpstreamStatusException.RetryAfterOf(response);
            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    ModelTurnAnswer opened = await OpenAsync(response, jobId, key, ct).ConfigureAwait(false);
                    PolledTurn answered = new(opened, response);
                    // The job is erased only after its sealed result was opened, and the
                    // PolledTurn keeps the response alive.
                    await ForgetAsync(request, jobId).ConfigureAwait(false);
                    return answered;
                case HttpStatusCode.Accepted:
                    response.Dispose();
                    continue;
                // A 404 shortly after acceptance is taken as the job not yet being visible on
                // another replica. Later, a 404 or 410 means the job was lost.
                case HttpStatusCode.NotFound when _time.GetElapsedTime(acceptedAt) < TurnJobBudget.CrossReplicaReadLag:
                    response.Dispose();
                    continue;
                case HttpStatusCode.NotFound:
                case HttpStatusCode.Gone:
                    response.Dispose();
                    return null;
                // Throttling and gateway errors are logged and polling goes on until the deadline.
                case (HttpStatusCode)429
                    or HttpStatusCode.BadGateway
                    or HttpStatusCode.ServiceUnavailable
                    or HttpStatusCode.GatewayTimeout:
                    _note($"[ModelTurn] poll of turn job {jobId} answered {(int)response.StatusCode}; polling on.");
                    response.Dispose();
                    continue;
                default:
                    // Any other status ends polling with the answer as a plain result.
                    return await AnswerOf(response, ct).ConfigureAwait(false);
            }
        }
    }

    private async Task<HttpResponseMessage?> TryAsync(
        Func<HttpRequestMessage> request, TimeSpan timeout, string what, string jobId, CancellationToken ct)
    {
        using CancellationTokenSource attempt = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // An attempt cut off by its own timeout passes the filter below as a transient fault and
        // yields null. A cancelled outer token is not caught and propagates.
        attempt.CancelAfter(timeout);
        try
        {
            return await _exchange.SendAsync(request, attempt.Token).ConfigureAwait(false)
                ?? throw _noCredential();
        }
        catch (Exception fault) when (!ct.IsCancellationRequested && IsTransient(fault))
        {
            _note($"[ModelTurn] {what} of turn job {jobId} failed in transit ({fault.GetType().Name}: {fault.Message}); trying again.");
            return null;
        }
    }

    /// <summary>
    /// OperationCanceledException also covers TaskCanceledException.
    /// </summary>
    private static bool IsTransient(Exception fault) =>
        fault is HttpRequestException or IOException or OperationCanceledException;

    private static async Task<ModelTurnAnswer> OpenAsync(HttpResponseMessage response, string jobId, byte[] key, CancellationToken ct)
    {
        string text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        try
        {
            // The body must be a JSON object whose sealed string opens with this job's key and id.
            // Parse, crypto and format failures become one InvalidOperationException.
            string envelope = JObject.Parse(text).Value<string>("sealed")
                ?? throw new FormatException("The finished job names no 'sealed' field.");
            return ModelTurnAnswer.Read(TurnResultSeal.Open(key, jobId, envelope));
        }
        catch (Exception fault) when (fault is CryptographicException or FormatException or JsonException)
        {
            throw new InvalidOperationException("The sealed answer of turn job " + jobId + " is unreadable.", fault);
        }
    }

    private static async Task<PolledTurn> AnswerOf(HttpResponseMessage response, CancellationToken ct)
    {
        int status = (int)response.StatusCode;
        string content = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // Carries the status, the raw text and Retry-After, and the response stays owned by the
        // PolledTurn.
        return new PolledTurn(new ModelTurnAnswer(status, content, null, UpstreamStatusException.RetryAfterOf(response)), response);
    }

    private async Task ForgetAsync(TurnJobRequest request, string jobId)
    {
        using CancellationTokenSource forgetting = new(TurnJobBudget.PollRequestTimeout);
        try
        {
            using HttpResponseMessage? response = await _exchange
                .SendAsync(() => request(HttpMethod.Delete, jobId, null), forgetting.Token)
                .ConfigureAwait(false);
        }
        catch (Exception fault) when (IsTransient(fault))
        {
            _note($"[ModelTurn] turn job {jobId} could not be erased ({fault.GetType().Name}); it expires on its own.");
        }
    }

    /// <summary>
    /// A refusal that is set is an answer to return. When NotOffered is true it yields null, and
    /// when both are empty the job was accepted.
    /// </summary>
    private sealed record Submitted(PolledTurn? Refusal, bool NotOffered)
    {
        public static readonly Submitted Accepted = new((PolledTurn?)null, false);
        public static readonly Submitted Unoffered = new((PolledTurn?)null, true);
    }
}
