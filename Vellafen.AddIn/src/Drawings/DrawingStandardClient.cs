using System.Text;
using System.Text.Json;
using Vellafen.AddIn.Core.Api;
using Vellafen.AddIn.Core.Auth;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// Talks to the learned company drawing standard living behind the engineer's account.
///
/// Every request is authorized through the account lease and sent under the lease's end token,
/// so a retired session sends nothing further.
/// </summary>
public sealed partial class DrawingStandardClient : IReferenceLearningClient, IReferenceTypingClient, IReferenceReadingClient
{
    /// <summary>
    /// Case-insensitive names let a body written in camelCase still bind to the PascalCase contract
    /// types on read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    // One shared client for the process; it is never disposed.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    // The transient subfolder the active company template is downloaded into.
    private const string TemplatesFolder = "templates";

    /// <summary>The largest file sent as a reference or artifact upload.</summary>
    public const long MaxReferenceUploadBytes = 25000000L;

    // The session this client speaks for; every request is sent under this lease.
    private readonly AccountLease _lease;

    /// <summary>
    /// The sender, credential source and base URL are injected so tests can stand in for the
    /// network and the sign-in.
    /// </summary>
    private readonly HttpClient _http;
    private readonly Func<Task<SessionCredential>> _signedIn;
    private readonly Func<string> _baseUrl;

    /// <param name="lease">The connection this client speaks for.</param>
    public DrawingStandardClient(AccountLease lease)
        : this(lease, Http, UserAuthService.SignedInCredentialAsync, VellafenApiClient.BaseUrl)
    {
    }

    // With the production collaborators. The lease still decides whether anything is sent.
    internal DrawingStandardClient(
        AccountLease lease, HttpClient http, Func<Task<SessionCredential>> signedIn, Func<string> baseUrl)
    {
        // A null collaborator fails at construction, not at the first request.
        _lease = lease ?? throw new ArgumentNullException(nameof(lease));
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _signedIn = signedIn ?? throw new ArgumentNullException(nameof(signedIn));
        _baseUrl = baseUrl ?? throw new ArgumentNullException(nameof(baseUrl));
    }

    // Read per request, not captured: the environment switcher and tests can change it.
    private string Base() => _baseUrl();

    // Mint the credential only once the lease is proven live — a retired session never puts a
    // Bearer token on the wire.
    private async Task<bool> AuthorizeAsync(HttpRequestMessage request)
    {
        // The lease is checked before the credential is minted, and && short-circuits, so a
        // retired lease never asks for a token.
        return _lease.IsLive && _lease.Admits(request, await _signedIn().ConfigureAwait(false));
    }

    /// <summary>
    /// Every call funnels through here so that the lease's end cancels it, whatever token the
    /// caller passes.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken ct,
        HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead)
    {
        // The caller's token and the lease's end both cancel the send.
        using var held = CancellationTokenSource.CreateLinkedTokenSource(ct, _lease.Ended);
        // The linked source is disposed when this method returns, which is only after the send
        // completes or is cancelled.
        return await _http.SendAsync(request, completion, held.Token).ConfigureAwait(false);
    }

    /// <summary>Upload the learned standard; true when the backend accepted it.</summary>
    public async Task<bool> SaveAsync(
        CompanyDrawingStandard standard,
        CancellationToken ct = default)
        => (await SaveWithOutcomeAsync(standard, ct).ConfigureAwait(false)).Saved;

    /// <summary>
    /// Save, and say WHICH refusal a refused save is.
    /// </summary>
    public async Task<StandardSaveResult> SaveWithOutcomeAsync(
        CompanyDrawingStandard standard,
        CancellationToken ct = default)
    {
        // A null standard would serialize as {"standard":null}; failing here keeps that off the
        // wire.
        if (standard is null) throw new ArgumentNullException(nameof(standard));

        // The standard is wrapped in an envelope object, so the body reads {"standard":{...}}.
        var envelope = JsonSerializer.Serialize(new { standard }, JsonOpts);

        using var request = new HttpRequestMessage(HttpMethod.Post, Base() + "/api/v1/drawing-standards")
        {
            Content = new StringContent(envelope, Encoding.UTF8, "application/json"),
        };
        // Unlike the reads that return null, a save without a live lease throws, so a caller
        // cannot mistake it for a refusal.
        if (!await AuthorizeAsync(request).ConfigureAwait(false))
        {
            throw new InvalidOperationException("Not signed in.");
        }

        using var response = await SendAsync(request, ct).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
        {
            return StandardSaveResult.Ok;
        }

        // The status and the body's length are logged, never the body itself, so the standard's
        // content stays out of the log.
        var status = (int)response.StatusCode;
        var refused = DrawingStandardUploadFailures.ForStatusCode(status);
        Logger.Warn($"[Standards] save refused with HTTP {status} ({refused}); body was {envelope.Length}B.");
        return new StandardSaveResult(false, status, refused);
    }

    /// <summary>Just the named standard's JSON, or null when it is absent or unreadable.</summary>
    public async Task<string?> GetJsonAsync(string standardId, CancellationToken ct = default)
        => (await GetStandardAsync(standardId, ct).ConfigureAwait(false)).Json;

    /// <summary>
    /// GET one standard by id. A 404 is a reached backend with no such standard; any other
    /// refusal is UNREADABLE, not absent.
    /// </summary>
    public async Task<ActiveStandardResult> GetStandardAsync(string standardId, CancellationToken ct = default)
    {
        // Authorization is decided before the send, so an unauthorized read throws and never
        // reports "absent".
        using var request = new HttpRequestMessage(HttpMethod.Get, Base() + VellafenRoutes.DrawingStandard(standardId));
        if (!await AuthorizeAsync(request).ConfigureAwait(false))
        {
            throw new InvalidOperationException("Not signed in.");
        }

        using var response = await SendAsync(request, ct).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
        {
            return new ActiveStandardResult(
                await response.Content.ReadAsStringAsync().ConfigureAwait(false), Forbidden: false, Reachable: true);
        }

        // Only 404 may come back as a reachable, readable answer with no JSON, which callers treat
        // as "no such standard".
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return new ActiveStandardResult(null, Forbidden: false, Reachable: true);
        }

        // Any other refusal is marked Readable: false, so a caller cannot overwrite a stored
        // standard it merely failed to read.
        Logger.Warn($"[Standards] read of '{standardId}' answered {(int)response.StatusCode} — UNREADABLE, not absent.");
        return new ActiveStandardResult(
            null, response.StatusCode == System.Net.HttpStatusCode.Forbidden, Reachable: true, Readable: false);
    }

    /// <summary>The outcome of a save: whether it landed, the HTTP status, and the refusal reason.</summary>
    public sealed record StandardSaveResult(bool Saved, int StatusCode, string? Reason)
    {
        /// <summary>Server errors, throttling and sends that never reached the backend may be retried.</summary>
        public bool IsRetryable => StatusCode >= 500 || StatusCode == 0 || StatusCode == 429;

        /// <summary>
        /// A shared instance is safe to hand out because the record is immutable.
        /// </summary>
        public static StandardSaveResult Ok { get; } = new(true, 200, null);
    }
}
