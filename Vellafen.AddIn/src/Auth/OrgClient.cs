using System.Net;
using System.Net.Http;
using System.Text;
using Vellafen.AddIn.Utils;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Auth;

/// <summary>
/// Calls the org endpoints (<c>/api/org</c> and its sub-routes) with the user's Bearer ID token.
/// One shared <see cref="HttpClient"/>; every call attaches the token via
/// <see cref="UserAuthService.ApplyBearerAsync"/> and retries once with a forced refresh on 401.
/// Methods never throw — network or parse failures come back as a failed <see cref="OrgApiResult"/>.
/// </summary>
public sealed class OrgClient
{
    /// <summary>
    /// Static so every OrgClient shares one connection pool; the 30-second timeout surfaces as an
    /// exception and becomes StatusCode 0.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public Task<OrgApiResult> GetAsync() => SendAsync(HttpMethod.Get, "/api/org", null);

    public Task<OrgApiResult> CreateAsync(string name) =>
        SendAsync(HttpMethod.Post, "/api/org/create", new JObject { ["name"] = name });

    public Task<OrgApiResult> JoinAsync(string joinCode) =>
        SendAsync(HttpMethod.Post, "/api/org/join", new JObject { ["joinCode"] = joinCode });

    public Task<OrgApiResult> RotateJoinCodeAsync() =>
        SendAsync(HttpMethod.Post, "/api/org/join-code/rotate", new JObject());

    private static async Task<OrgApiResult> SendAsync(HttpMethod method, string path, JObject? body)
    {
        try
        {
            // Inside the try so a missing base URL is logged and returned as a failure instead of
            // thrown.
            var url = VellafenApiBase.RequireWebApiBaseUrl() + path;
            var resp = await SendOnceAsync(method, url, body, forceRefresh: false).ConfigureAwait(false);
            // Reports 401 with a local message so callers treat "no session" like a rejected
            // token.
            if (resp == null) // no signed-in session to attach a token from
                return new OrgApiResult { Success = false, StatusCode = 401, Body = new JObject { ["error"] = "You are not signed in." } };

            // Only one retry; a second 401 is returned to the caller as an ordinary failed result.
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                // Retry once with a forced ID-token refresh (cached token rejected).
                resp.Dispose();
                // A fresh request is built because the first message was already sent and
                // disposed.
                resp = await SendOnceAsync(method, url, body, forceRefresh: true).ConfigureAwait(false);
                if (resp == null)
                    return new OrgApiResult { Success = false, StatusCode = 401, Body = new JObject { ["error"] = "You are not signed in." } };
            }

            // Disposes whichever response survived, first attempt or retry.
            using (resp)
            {
                var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                JObject json;
                // Empty or non-JSON bodies, such as proxy HTML pages, become an empty object so
                // Body is never null.
                try { json = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text); }
                catch { json = new JObject(); }
                return new OrgApiResult
                {
                    Success = resp.IsSuccessStatusCode,
                    StatusCode = (int)resp.StatusCode,
                    Body = json
                };
            }
        }
        catch (Exception ex)
        {
            Logger.Warn($"OrgClient {method} {path} failed: {ex.Message}");
            // No Body, so ErrorMessage falls back to the connection text.
            return new OrgApiResult { Success = false, StatusCode = 0 };
        }
    }

    private static async Task<HttpResponseMessage?> SendOnceAsync(
        HttpMethod method, string url, JObject? body, bool forceRefresh)
    {
        // A fresh request per attempt (a request message can't be sent twice).
        using var req = new HttpRequestMessage(method, url);
        if (body != null)
            req.Content = new StringContent(body.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json");
        // False means no signed-in session, signalled to the caller as null rather than an
        // exception.
        if (!await UserAuthService.ApplyBearerAsync(req, forceRefresh).ConfigureAwait(false))
            return null;
        return await Http.SendAsync(req).ConfigureAwait(false);
    }
}
