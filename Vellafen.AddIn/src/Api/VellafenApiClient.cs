/*
 * Sends calls to the Vellafen backend through one shared HttpClient whose own timeout is turned
 * off, so each call's time limit comes from a linked token built by Deadline. Buffered sends go
 * through DispatchAsync, which retries methods that HttpRetryPolicy deems repeatable, on retryable
 * statuses, for up to three attempts with a computed backoff. The authed variants stamp identity
 * headers, attach a bearer token, and on a 401 try once more with a forced token refresh.
 * Responses from these helpers pass through SendObservedAsync, which records whether the server
 * accepts gzip request bodies, and JsonBody reads that flag to decide whether to compress.
 */
using System;
using Vellafen.AddIn.Core.Bedrock;
using Vellafen.AddIn.Core.Version;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.Auth;
using Vellafen.AddIn.Utils;

namespace Vellafen.AddIn.Core.Api;

public static class VellafenApiClient
{
    private const string UserAgent = "VellafenSolidWorksAddIn/1.0";
    private const int TransientAttempts = 3;
    /// <summary>
    /// JSON bodies shorter than this many characters stay uncompressed even after the server has
    /// advertised gzip.
    /// </summary>
    private const int RequestCompressionMinChars = 32768;
    private const string JsonMediaType = "application/json";
    private const string Utf8Charset = "utf-8";

    /// <summary>
    /// Starts at 0 and becomes 1 once any response advertises gzip request support; nothing here
    /// resets it. Volatile access lets sends on any thread see the change.
    /// </summary>
    private static int _requestGzipAdvertised;

    /// <summary>
    /// The base delay for HttpRetryPolicy.NextDelay; when the computed wait exceeds the ceiling,
    /// DispatchAsync returns the retryable response instead of waiting.
    /// </summary>
    private static readonly TimeSpan RetryBaseDelay = TimeSpan.FromMilliseconds(150);
    private static readonly TimeSpan RetryDelayCeiling = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Pooled connections are replaced after this lifetime rather than being kept open indefinitely
    /// by the long-lived client.
    /// </summary>
    private static readonly TimeSpan ConnectionLifetime = TimeSpan.FromMinutes(5);

    private static readonly HttpClient Http = CreateClient();

    internal static HttpMessageInvoker Transport => Http;

    internal static HttpClient Shared => Http;

    /// <summary>
    /// Trailing slashes are trimmed so the route constants, which all start with '/', append
    /// without doubling it: "host/" plus "/api/me" gives "host/api/me".
    /// </summary>
    public static string BaseUrl()
        => VellafenApiBase.RequireBaseUrl().TrimEnd('/');

    /// <summary>
    /// The caller owns and disposes the source; it cancels when either the caller's token fires or
    /// the timeout elapses.
    /// </summary>
    public static CancellationTokenSource Deadline(
        TimeSpan timeout,
        CancellationToken ct = default)
    {
        CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);

        deadline.CancelAfter(timeout);

        return deadline;
    }

    /// <summary>
    /// Returns null when no bearer can be applied. Both dispatches share one deadline, so transient
    /// retries and the refresh retry all count against the same timeout.
    /// </summary>
    public static async Task<HttpResponseMessage?> SendAuthedAsync(
        Func<HttpRequestMessage> requestFactory,
        CancellationToken ct = default,
        TimeSpan? timeout = null)
    {
        ArgumentNullException.ThrowIfNull(requestFactory);

        using CancellationTokenSource deadline = Deadline(timeout ?? VellafenApiTimeouts.Interactive, ct);

        try
        {
            HttpResponseMessage first = await DispatchAsync(
                () => AuthorizedAsync(requestFactory, false),
                deadline.Token).ConfigureAwait(false);

            // A first 401 discards that response and runs a whole new dispatch with forceRefresh
            // set, so a stale token gets exactly one refresh; a second 401 is returned to the
            // caller as is.
            if (first.StatusCode != HttpStatusCode.Unauthorized)
                return first;

            first.Dispose();

            return await DispatchAsync(
                () => AuthorizedAsync(requestFactory, true),
                deadline.Token).ConfigureAwait(false);
        }
        catch (UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Stamps identity headers but no bearer token; it still gets the transient retry loop and the
    /// deadline.
    /// </summary>
    public static async Task<HttpResponseMessage> SendAsync(
        Func<HttpRequestMessage> requestFactory,
        CancellationToken ct = default,
        TimeSpan? timeout = null)
    {
        ArgumentNullException.ThrowIfNull(requestFactory);

        using CancellationTokenSource deadline = Deadline(timeout ?? VellafenApiTimeouts.Interactive, ct);

        return await DispatchAsync(
            () => Task.FromResult(Stamped(requestFactory)),
            deadline.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Has no deadline of its own and no transient retries. It returns once headers arrive so the
    /// body can be streamed, and the caller disposes the response.
    /// </summary>
    public static async Task<HttpResponseMessage?> SendAuthedStreamAsync(
        Func<HttpRequestMessage> requestFactory,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(requestFactory);

        try
        {
            HttpRequestMessage first = await AuthorizedAsync(requestFactory, false).ConfigureAwait(false);

            HttpResponseMessage firstResponse = await SendObservedAsync(
                    first, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);

            if (firstResponse.StatusCode != HttpStatusCode.Unauthorized)
                return firstResponse;

            first.Dispose();
            firstResponse.Dispose();

            HttpRequestMessage retry = await AuthorizedAsync(requestFactory, true).ConfigureAwait(false);

            return await SendObservedAsync(
                    retry, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);
        }
        catch (UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// A bare GET on the shared client with no identity headers, no auth and no observers; since
    /// the client timeout is infinite, only ct can stop it.
    /// </summary>
    public static Task<HttpResponseMessage> GetExternalStreamAsync(string url, CancellationToken ct)
        => Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);

    private static async Task<HttpResponseMessage> DispatchAsync(
        Func<Task<HttpRequestMessage>> attemptFactory,
        CancellationToken ct)
    {
        int attempt = 1;

        while (true)
        {
            // The factory builds a fresh request for each attempt because a sent
            // HttpRequestMessage cannot be sent again.
            HttpRequestMessage request = await attemptFactory().ConfigureAwait(false);
            bool repeatable = HttpRetryPolicy.IsSafeToRepeat(request.Method);

            HttpResponseMessage response;

            try
            {
                response = await SendObservedAsync(
                        request, HttpCompletionOption.ResponseContentRead, ct)
                    .ConfigureAwait(false);
            }
            finally
            {
                // The request is disposed after each send whether it succeeds or throws;
                // exceptions from the send propagate with no retry.
                request.Dispose();
            }

            // For example, a repeatable GET answered three times with a retryable status sleeps
            // after attempts 1 and 2, then returns the third response regardless of its status.
            if (!repeatable
                || attempt >= TransientAttempts
                || !HttpRetryPolicy.IsRetryable(response.StatusCode))
            {
                return response;
            }

            TimeSpan delay = HttpRetryPolicy.NextDelay(
                response, attempt, RetryBaseDelay, DateTimeOffset.UtcNow);

            if (delay > RetryDelayCeiling)
                return response;

            response.Dispose();
            // Cancellation during the wait throws out of the method; the response from the
            // previous attempt has already been disposed.
            await Task.Delay(delay, ct).ConfigureAwait(false);
            attempt++;
        }
    }

    /// <summary>
    /// Returns a factory so each attempt gets a new content object. Compression happens once, and
    /// the gzip flag is read only at this call, so a body built before the first advertisement
    /// stays plain.
    /// </summary>
    public static Func<HttpContent> JsonBody(string json)
    {
        if (Volatile.Read(ref _requestGzipAdvertised) == 0
            || json.Length < RequestCompressionMinChars)
        {
            return () => new StringContent(json, Encoding.UTF8, JsonMediaType);
        }

        byte[] compressed = Gzip(json);

        return () =>
        {
            // The compressed array is shared by every content object the factory creates; the
            // headers declare UTF-8 JSON with gzip encoding.
            return new ByteArrayContent(compressed)
            {
                Headers =
                {
                    ContentType = new MediaTypeHeaderValue(JsonMediaType) { CharSet = Utf8Charset },
                    ContentEncoding = { "gzip" },
                },
            };
        };
    }

    private static byte[] Gzip(string json)
    {
        byte[] raw = Encoding.UTF8.GetBytes(json);
        using MemoryStream buffer = new();

        // Disposing the GZipStream writes the gzip trailer, and leaveOpen keeps the buffer usable,
        // so ToArray must run after this using ends.
        using (GZipStream gzip = new(buffer, CompressionLevel.Fastest, leaveOpen: true))
            gzip.Write(raw, 0, raw.Length);

        return buffer.ToArray();
    }

    internal static void ObserveRequestEncodings(HttpResponseMessage response)
    {
        if (Volatile.Read(ref _requestGzipAdvertised) == 1)
            return;

        if (!response.Headers.TryGetValues("X-Vellafen-Request-Encodings", out IEnumerable<string>? values))
            return;

        foreach (string value in values)
        {
            if (value is null)
                continue;

            // The match is a case-insensitive substring test, so a value such as "br, GZIP" sets
            // the flag.
            if (value.IndexOf("gzip", StringComparison.OrdinalIgnoreCase) < 0)
                continue;

            Volatile.Write(ref _requestGzipAdvertised, 1);

            return;
        }
    }

    private static async Task<HttpResponseMessage> SendObservedAsync(
        HttpRequestMessage request,
        HttpCompletionOption completion,
        CancellationToken ct)
    {
        HttpResponseMessage response = await Http
            .SendAsync(request, completion, ct)
            .ConfigureAwait(false);

        // Both observers run only when SendAsync returns; a thrown exception skips them.
        UpdateAvailability.Observe(response);
        ObserveRequestEncodings(response);

        return response;
    }

    private static async Task<HttpRequestMessage> AuthorizedAsync(
        Func<HttpRequestMessage> requestFactory,
        bool forceRefresh)
    {
        HttpRequestMessage request = Stamped(requestFactory);

        if (await UserAuthService.ApplyBearerAsync(request, forceRefresh).ConfigureAwait(false))
            return request;

        // The request is disposed before throwing so the caller's catch of
        // UnauthorizedAccessException leaves nothing open.
        request.Dispose();
        throw new UnauthorizedAccessException("Not signed in. Please sign in to VELLAFEN.");
    }

    private static HttpRequestMessage Stamped(Func<HttpRequestMessage> requestFactory)
    {
        HttpRequestMessage request = requestFactory();
        VellafenClientHeaders.Stamp(request);

        return request;
    }

    private static HttpClient CreateClient()
    {
        var handler = new SocketsHttpHandler
        {
            PooledConnectionLifetime = ConnectionLifetime,
        };

        var client = new HttpClient(handler);
        // The per-call Deadline tokens set every limit, and a finite client timeout would cut off
        // longer budgets such as the thirty-minute Download.
        client.Timeout = Timeout.InfiniteTimeSpan;
        client.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);

        return client;
    }
}
