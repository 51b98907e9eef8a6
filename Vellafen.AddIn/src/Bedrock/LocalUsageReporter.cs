/*
 * Records each local-model round in LocalUsageQueue and then drains that queue to the gateway's
 * usage-report endpoint, one report at a time, taking the first one owned by the signed-in user.
 * Only one drain runs at a time, and a caller that finds one already running returns at once. A
 * report leaves the queue when the gateway accepts it or refuses it in a way that will not be
 * retried. A missing base URL, a network fault, a timeout, a null response, a 5xx or a 429 stops
 * the drain and leaves the report queued for a later flush.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using Vellafen.AddIn.Core.Api;
using Vellafen.AddIn.Core.Usage;
using Vellafen.AddIn.Utils;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Bedrock;

public static class LocalUsageReporter
{
    /// <summary>
    /// A count of one makes this a non-reentrant flag for the drain loop.
    /// </summary>
    private static readonly SemaphoreSlim Sending = new(1, 1);

    public static async Task ReportAsync(LocalModelGrant grant, ModelUsage? usage, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(grant);

        // With no request context, the mode defaults to "ask" and a fresh round id is made.
        var context = UsageRequestContext.Current;
        LocalUsageQueue.Enqueue(new JsonObject
        {
            ["grant"] = LocalModelWire.Write(grant),
            ["mode"] = context?.Mode ?? "ask",
            ["chatId"] = context?.ChatId,
            ["roundId"] = context?.RoundId ?? ModelRoundId.New(),
            ["rounds"] = IssuedLocalRows.RoundRan(),
            ["usage"] = LocalModelWire.WriteUsage(Spend(usage)),
        });

        // The report is enqueued and persisted before any send, so a failed or skipped flush
        // leaves it on disk.
        await FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    public static async Task FlushAsync(CancellationToken cancellationToken)
    {
        // A zero timeout only tries the semaphore; if another flush holds it, this call skips the
        // drain.
        if (!await Sending.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        try
        {
            while (LocalUsageQueue.Peek() is { } pending)
            {
                if (!await SendAsync(pending, cancellationToken).ConfigureAwait(false))
                {
                    return;
                }

                // A report is dropped only after SendAsync returns true, so any stop leaves it
                // first in line.
                LocalUsageQueue.Drop(pending);
            }
        }
        finally
        {
            Sending.Release();
        }
    }

    private static async Task<bool> SendAsync(JsonObject report, CancellationToken cancellationToken)
    {
        var baseUrl = VellafenApiBase.TryGetBaseUrl();
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return false;
        }

        // TrimEnd drops trailing slashes so the joined path never has a double slash.
        var url = baseUrl.TrimEnd('/') + "/api/v1/usage/report";
        var body = LocalUsageQueue.WireBody(report);

        HttpResponseMessage? response;
        try
        {
            // A factory is passed because an HttpRequestMessage can be sent only once.
            response = await VellafenApiClient.SendAuthedAsync(
                () => new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = VellafenApiClient.JsonBody(body)(),
                },
                cancellationToken,
                VellafenApiTimeouts.Background).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Logger.Info(
                $"LocalUsageReporter: the gateway is unreachable, so {LocalUsageQueue.Count} local round(s) " +
                $"stay queued until it answers ({ex.Message}).");
            return false;
        }

        if (response is null)
        {
            return false;
        }

        using (response)
        {
            var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                // A success with no readable receipt still settles, passing null.
                IssuedLocalRows.Settled(Receipt(text));
                return true;
            }

            if (!Retryable(response))
            {
                Logger.Warn(
                    $"LocalUsageReporter: the gateway refused a local usage report with " +
                    $"{(int)response.StatusCode} and it will not be retried: {text}");
                // Returning true drops a non-retryable refusal such as a 400, so one bad report
                // cannot block the reports queued behind it.
                return true;
            }

            Logger.Info(
                $"LocalUsageReporter: the gateway answered {(int)response.StatusCode}; " +
                $"{LocalUsageQueue.Count} local round(s) stay queued.");
            return false;
        }
    }

    /// <summary>
    /// For example, 503 and 429 are retried, while 400 and 404 are not.
    /// </summary>
    private static bool Retryable(HttpResponseMessage response) =>
        (int)response.StatusCode >= 500 || response.StatusCode == (HttpStatusCode)429;

    private static string? Receipt(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        try
        {
            // A receipt is found only when the body is a JSON object whose "receipt" is a string;
            // any other shape yields null.
            return (JsonNode.Parse(body) as JsonObject)?["receipt"] is JsonValue value &&
                   value.TryGetValue<string>(out var receipt)
                ? receipt
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The cache token counts are copied over, and the two trailing fields are always zero here.
    /// </summary>
    private static MeteredSpend Spend(ModelUsage? usage) =>
        usage is null
            ? MeteredSpend.None
            : new MeteredSpend(
                usage.InputTokens,
                usage.OutputTokens,
                usage.CachedInputTokens,
                usage.CacheWrite5mTokens,
                usage.CacheWrite1hTokens,
                0L,
                0L);
}
