using System;
using System.Net;
using System.Text;
using System.Net.Http;
using System.Threading;
using System.Diagnostics;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;
using Vellafen.AddIn.Core.Api;
using Vellafen.AddIn.Utils;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Auth
{
    /// <summary>
    /// Account sign-in and the per-user model/subscription profile.
    /// Renewal retries through transient failure, and keeps a session through
    /// every failure except one the identity provider rejects
    /// (<see cref="SessionRefreshOutcome"/>) — a session is never destroyed
    /// because a moment went wrong.
    /// </summary>
    public sealed class UserAuthService
    {
        /// <summary>
        /// A session with less than this many seconds left counts as due for renewal, both in
        /// GetValidSessionAsync and in GetCachedAccessToken.
        /// </summary>
        private const int RefreshWindowSeconds = 60;
        private const string SessionFileName = "session.dat";
        private const int RefreshAttempts = 3;
        private const int ErrorPayloadLogChars = 300;

        private const string LoopbackRedirect = "http://127.0.0.1:53682/";

        // Sign-in timed out before the account provider answered.
        private const string SignInTimedOut = "Sign-in timed out. Try again.";

        // A browser response arrived, none of it was ours. Distinct from a timeout:
        // the user must be told the sign-in did not happen.
        private const string SignInUnverified = "Sign-in could not be verified — the browser response did not belong to this sign-in. Try again.";

        private const string BrowserSuccessPage = "<!doctype html><meta charset=\"utf-8\"><title>Signed in</title><style>body{font:15px -apple-system,Segoe UI,sans-serif;background:#0b0b0c;color:#fff;display:grid;place-items:center;height:100vh;margin:0}p{opacity:.6;margin-top:8px}</style><div><h2>You're signed in.</h2><p>Return to SOLIDWORKS — you can close this tab.</p></div>";
        private const string BrowserFailurePage = "<!doctype html><meta charset=\"utf-8\"><title>Sign-in failed</title><style>body{font:15px -apple-system,Segoe UI,sans-serif;background:#0b0b0c;color:#fff;display:grid;place-items:center;height:100vh;margin:0}p{opacity:.6;margin-top:8px}</style><div><h2>Sign-in did not complete.</h2><p>Return to SOLIDWORKS and try again.</p></div>";

        /// <summary>
        /// This holds the in-memory copy of the stored session. It is shared by every instance
        /// because all session state is static.
        /// </summary>
        private static CognitoSession _current;
        /// <summary>
        /// This is set once the disk has been consulted, even when there was no file or it could
        /// not be read. After that the disk is not read again in this process; only SaveSession or
        /// ClearSessionFile change the cached state.
        /// </summary>
        private static bool _loaded;

        private static string WebBase()
        {
            // No default — an unset URL fails loudly.
            return VellafenApiBase.RequireWebApiBaseUrl();
        }

        private static string GetSessionFilePath()
        {
            // The path comes from the shared cache directory helper. The directory is created on
            // demand so that a first save does not fail.
            string path = Core.DynamicContext.CacheFileIo.VellafenCacheDir(SessionFileName);
            try
            {
                string dir = System.IO.Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
                    System.IO.Directory.CreateDirectory(dir);
            }
            catch (Exception ex)
            {
                // A failure here is only logged. The path is still returned, and the later read or
                // write handles a missing directory through its own catch.
                Logger.Warn("UserAuthService: could not create session directory: " + ex.Message);
            }
            return path;
        }

        private static CognitoSession LoadSession()
        {
            // The file is read at most once per process. A file that was missing or unreadable
            // stays "signed out" until a save or a clear.
            if (_loaded)
                return _current;
            // This is marked before the read is attempted, so a read that fails is not retried on
            // every property access.
            _loaded = true;

            string path = GetSessionFilePath();
            if (!System.IO.File.Exists(path))
                return null;

            try
            {
                byte[] enc = System.IO.File.ReadAllBytes(path);
                // CurrentUser scope means only the same Windows user can decrypt this file. A file
                // copied from another account fails here and reads as signed out.
                byte[] dec = ProtectedData.Unprotect(enc, null, DataProtectionScope.CurrentUser);
                string json = Encoding.UTF8.GetString(dec);
                var session = JsonConvert.DeserializeObject<CognitoSession>(json);
                // A session without an access token is treated as no session. The file is left on
                // disk.
                if (session == null || string.IsNullOrWhiteSpace(session.AccessToken))
                    return null;
                _current = session;
                return _current;
            }
            catch
            {
                // Any failure to read, decrypt or parse yields "not signed in" rather than an
                // exception. The file itself is not deleted here.
                return null;
            }
        }

        /// <summary>True when the stored session exists but the server has rejected its credentials.</summary>
        public static bool CredentialsWereRejected { get; private set; }

        private static void SaveSession(CognitoSession session)
        {
            // Memory is updated before the disk write. If the write fails, the session still holds
            // for the rest of this run.
            _current = session;
            _loaded = true;
            // Fresh credentials supersede any prior rejection.
            CredentialsWereRejected = false;

            try
            {
                string json = JsonConvert.SerializeObject(session);
                byte[] plain = Encoding.UTF8.GetBytes(json);
                byte[] enc = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
                // The whole file is replaced by the newly encrypted bytes, so no earlier session
                // survives alongside it.
                System.IO.File.WriteAllBytes(GetSessionFilePath(), enc);
            }
            catch (Exception ex)
            {
                Logger.Warn("UserAuthService: failed to save session: " + ex.Message);
            }
        }

        private static void ClearSessionFile()
        {
            // The cache is emptied and marked loaded, so a file that cannot be deleted is still
            // not read back in this run.
            _current = null;
            _loaded = true;
            try
            {
                string path = GetSessionFilePath();
                if (System.IO.File.Exists(path))
                    System.IO.File.Delete(path);
            }
            catch (Exception ex)
            {
                Logger.Debug("UserAuthService: could not delete session file: " + ex.Message);
            }
        }

        /// <summary>
        /// Each of these goes through LoadSession. They return null when nothing is signed in, and
        /// they never refresh.
        /// </summary>
        public static string CurrentSub => LoadSession()?.Sub;
        public static string CurrentEmail => LoadSession()?.Email;

        public static bool IsSignedIn => LoadSession() != null;

        /// <summary>
        /// True for failures where the server was never reached or never
        /// answered — a failed HTTP request, a cancelled task or a timeout.
        /// Walks the inner-exception chain, since transport failures often
        /// surface wrapped.
        /// </summary>
        private static bool IsTransportFailure(Exception ex)
        {
            // Only these three types count as transport failures. Anything else, such as a JSON
            // parse error, is treated as an ordinary failure.
            if (ex is HttpRequestException ||
                ex is TaskCanceledException ||
                ex is TimeoutException)
                return true;
            // The check recurses down the inner exceptions, so a transport failure wrapped at any
            // depth is still recognised.
            return ex.InnerException != null && IsTransportFailure(ex.InnerException);
        }

        /// <summary>
        /// Sign in with email and password.
        /// </summary>
        public async Task<SignInResult> SignInAsync(string email, string password)
        {
            // Blank input is rejected before any request, so the server never sees an empty
            // credential.
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
                return new SignInResult { Success = false, Error = "Email and password are required." };

            try
            {
                var payload = new JObject
                {
                    ["email"] = email.Trim(),
                    ["password"] = password,
                };

                // POST to the account server, which runs the Cognito call.
                using var resp = await VellafenApiClient.SendAsync(
                        () => JsonPost(WebBase() + "/api/auth/signin", payload),
                        timeout: VellafenApiTimeouts.Interactive)
                    .ConfigureAwait(false);

                string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                // An empty body becomes an empty object. Missing fields then fall back to the
                // default messages instead of throwing.
                var jo = string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);

                if (!resp.IsSuccessStatusCode)
                {
                    // The server's own error text is shown when it gives one.
                    string msg = jo["error"]?.ToString() ?? "Incorrect email or password.";
                    return new SignInResult { Success = false, Error = msg };
                }

                // MFA challenge — surface it so the caller can prompt.
                string challenge = jo["challenge"]?.ToString();
                if (!string.IsNullOrEmpty(challenge))
                {
                    // Only these three challenge names are continued in the app. Any other
                    // challenge sends the user to the website.
                    if (challenge != "SOFTWARE_TOKEN_MFA" && challenge != "SMS_MFA" && challenge != "MFA_SETUP")
                    {
                        return new SignInResult
                        {
                            Success = false,
                            Error = "Additional sign-in step required. Please sign in on the VELLAFEN website.",
                        };
                    }

                    // Blank setup values become null, so the caller can test for presence alone.
                    string setupUrl = jo["setupUrl"]?.ToString();
                    string secretCode = jo["secretCode"]?.ToString();
                    return new SignInResult
                    {
                        Success = false,
                        MfaRequired = true,
                        ChallengeName = challenge,
                        MfaSession = jo["session"]?.ToString(),
                        Email = email.Trim(),
                        SetupUrl = string.IsNullOrWhiteSpace(setupUrl) ? null : setupUrl,
                        SetupSecret = string.IsNullOrWhiteSpace(secretCode) ? null : secretCode,
                    };
                }

                // A success without an access token is reported as a failure and nothing is saved.
                var session = SessionFromTokens(jo);
                if (session == null || string.IsNullOrWhiteSpace(session.AccessToken))
                    return new SignInResult { Success = false, Error = "Sign-in failed: no token returned." };

                SaveSession(session);
                Logger.Info("UserAuthService: signed in " + session.Email);
                return new SignInResult
                {
                    Success = true,
                    Email = session.Email,
                    Sub = session.Sub,
                    Name = session.Name,
                };
            }
            catch (Exception ex) when (IsTransportFailure(ex))
            {
                Logger.Error("UserAuthService.SignInAsync could not reach the server", ex);
                // No HTTP status comes back when the request never lands, so
                // this can only be reported as an unreachable server.
                return new SignInResult
                {
                    Success = false,
                    ServerUnreachable = true,
                    Error = "Could not reach the server. Check your connection and try again.",
                };
            }
            catch (Exception ex)
            {
                Logger.Error("UserAuthService.SignInAsync failed", ex);
                return new SignInResult { Success = false, Error = "Sign-in failed. See log for details." };
            }
        }

        /// <summary>
        /// Hosted sign-in (the RFC 8252 loopback pattern): open the system browser at the
        /// account's sign-in start page and block on a one-shot loopback listener until the
        /// browser is redirected back with the session in the query string.
        /// </summary>
        public async Task<SignInResult> SignInWithBrowserAsync(string provider = null, string email = null, CancellationToken ct = default)
        {
            HttpListener listener = null;
            try
            {
                // The listener must be bound before the browser opens. Otherwise the redirect
                // could arrive with nothing listening.
                listener = new HttpListener();
                listener.Prefixes.Add(LoopbackRedirect);
                listener.Start();
            }
            catch (Exception ex)
            {
                // The redirect port is fixed, so a busy port means a sign-in is already in flight.
                listener?.Close();
                Logger.Error("UserAuthService: could not open the loopback listener", ex);
                return new SignInResult
                {
                    Success = false,
                    Error = "Could not start browser sign-in. Another VELLAFEN window may already be signing in.",
                };
            }

            // The gate holds the state marker sent out in the start URL. Only a callback that
            // returns it is accepted.
            var callbackGate = new LoopbackSignInGate();

            try
            {
                // WebBase throws when no URL is configured. That lands in the catch below, and the
                // finally still closes the listener.
                OpenInBrowser(BuildSsoStartUrl(WebBase(), callbackGate.State, provider, email));

                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The caller's token and the five-minute limit both end the wait. Whichever comes
                // first wins.
                timeout.CancelAfter(BrowserSignInTimeout);

                // Accept callbacks until one carries this sign-in's own state marker.
                HttpListenerContext ctx = await AwaitVerifiedCallbackAsync(
                    listener, callbackGate, timeout.Token).ConfigureAwait(false);

                // A null context means the wait ended. If any callbacks were refused along the
                // way, the user is told the response was unverified rather than that the sign-in
                // timed out.
                if (ctx == null)
                    return new SignInResult
                    {
                        Success = false,
                        Error = callbackGate.RefusedCallbacks > 0
                            ? SignInUnverified
                            : SignInTimedOut,
                    };

                // The session arrives in the query string of the loopback request.
                var query = ctx.Request.QueryString;
                string accessToken = query["access_token"];
                string returnError = query["error"];
                // An error parameter fails the sign-in even when a token is also present.
                bool verified = string.IsNullOrWhiteSpace(returnError) && !string.IsNullOrWhiteSpace(accessToken);

                // The browser gets its page before anything else happens. The response is closed
                // here, so it cannot be written again.
                WriteBrowserClosePage(ctx.Response, verified);

                if (!verified || accessToken == null)
                    return new SignInResult
                    {
                        Success = false,
                        Error = string.IsNullOrWhiteSpace(returnError)
                            ? "Sign-in did not complete."
                            : "Sign-in was refused: " + returnError,
                    };

                // A missing, unreadable or non-positive expires_in falls back to 3600 seconds. For
                // example, with 3600 and a current time of T, the session is stored as expiring at
                // T + 3595.
                long expiresIn = NumberTokens.TryReadTally(query["expires_in"], out long parsedExpiresIn) && parsedExpiresIn > 0
                    ? parsedExpiresIn
                    : 3600;

                var session = new CognitoSession
                {
                    AccessToken = accessToken,
                    // Slightly earlier than the server's own expiry.
                    ExpiresAtUnixSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + expiresIn - 5,
                    Sub = query["sub"] ?? "",
                    Email = query["email"] ?? "",
                };
                // A token with no subject is not saved. Renewal through a refresh token needs the
                // subject.
                if (string.IsNullOrWhiteSpace(session.Sub))
                    return new SignInResult { Success = false, Error = "Sign-in failed: no account was returned." };

                // The session is saved before activation because the activate request
                // authenticates with it.
                SaveSession(session);

                // After the session is stored: the activate call carries it as its bearer.
                string gate = await ActivateDeviceAsync().ConfigureAwait(false);
                // A non-null answer is the server's 409 refusal text. Any other outcome lets the
                // sign-in stand.
                if (gate != null)
                {
                    // Not our session to keep. Sign this machine back out.
                    await SignOutAsync().ConfigureAwait(false);
                    return new SignInResult { Success = false, Error = gate };
                }

                Logger.Info("UserAuthService: signed in through the browser");
                return new SignInResult { Success = true, Email = session.Email, Sub = session.Sub, Name = session.Name };
            }
            catch (Exception ex)
            {
                Logger.Error("UserAuthService.SignInWithBrowserAsync failed", ex);
                return new SignInResult { Success = false, Error = "Browser sign-in could not be completed." };
            }
            finally
            {
                // The listener is always non-null here, because a failure to start it returns
                // before this try.
                try { listener.Stop(); } catch { }
                try { listener.Close(); } catch { }
            }
        }

        /// <summary>
        /// Register this machine with the server. Returns the server's answer verbatim
        /// when it answers 409 Conflict, <c>null</c> otherwise.
        ///
        /// Only an explicit refusal blocks. A network or provider failure returns
        /// <c>null</c>.
        /// </summary>
        private async Task<string> ActivateDeviceAsync()
        {
            try
            {
                using var resp = await VellafenApiClient.SendAuthedAsync(
                        () => new HttpRequestMessage(HttpMethod.Post, WebBase() + "/api/me/devices/activate"),
                        timeout: VellafenApiTimeouts.Interactive)
                    .ConfigureAwait(false);

                // A conflict is the only answer that blocks.
                if (resp == null || resp.IsSuccessStatusCode)
                    return null;
                // Only 409 Conflict blocks the sign-in. Every other error status lets it through.
                if (resp.StatusCode != HttpStatusCode.Conflict)
                    return null;

                string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                var result = string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);
                // The server's own message is preferred. A fallback is used when the body has no
                // error field.
                return result["error"]?.ToString() ?? "This account is already active on another machine.";
            }
            catch (Exception ex)
            {
                Logger.Warn("UserAuthService: device activation could not be checked: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Where the sign-in lands: the server's SSO start endpoint, returning to the
        /// loopback listener with this sign-in's state. A chosen provider and an email
        /// hint are passed on when given.
        /// </summary>
        internal static string BuildSsoStartUrl(string webBase, string state, string provider, string email)
        {
            // Every value is escaped, so the loopback address and the state travel as single query
            // parameters.
            var sb = new StringBuilder(webBase)
                .Append("/api/auth/sso/start")
                .Append("?returnTo=")
                .Append(Uri.EscapeDataString(LoopbackRedirect))
                .Append('&')
                .Append("state")
                .Append('=')
                .Append(Uri.EscapeDataString(state));

            if (!string.IsNullOrWhiteSpace(provider))
                sb.Append("&provider=").Append(Uri.EscapeDataString(provider.Trim()));

            // Normalised to lower case.
            if (!string.IsNullOrWhiteSpace(email))
                sb.Append("&email=").Append(Uri.EscapeDataString(email.Trim().ToLowerInvariant()));

            return sb.ToString();
        }

        /// <summary>
        /// Returns the first loopback callback that carries this sign-in's state, or null
        /// on a timeout or user cancel. A callback without the marker is answered with the
        /// failure page and the wait goes on.
        /// </summary>
        private static async Task<HttpListenerContext> AwaitVerifiedCallbackAsync(
            HttpListener listener, LoopbackSignInGate callbackGate, CancellationToken ct)
        {
            // This task never completes on its own. It only ends when the token is cancelled,
            // which is how WhenAny detects a timeout or a user cancel.
            Task expiry = Task.Delay(Timeout.Infinite, ct);
            while (true)
            {
                // A fresh GetContextAsync is started on each pass. One left pending after a
                // timeout ends when the listener is closed in the caller's finally.
                Task<HttpListenerContext> contextTask = listener.GetContextAsync();
                if (await Task.WhenAny(contextTask, expiry).ConfigureAwait(false) != contextTask)
                    return null;

                HttpListenerContext ctx = await contextTask.ConfigureAwait(false);
                // The state in the callback must match the one in the gate before the context is
                // accepted.
                if (callbackGate.TryConsume(ctx.Request.QueryString["state"]))
                    return ctx;

                Logger.Warn("UserAuthService: refused a loopback callback that did not carry this sign-in's state.");
                // A refused callback is answered and closed, so that browser tab is not left
                // hanging. The loop then keeps waiting for the real one.
                WriteBrowserClosePage(ctx.Response, false);
            }
        }

        private static void OpenInBrowser(string url)
        {
            // UseShellExecute opens the system browser at the URL with its casing intact.
            using var _ = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        /// <summary>
        /// Responds and closes the response.
        /// </summary>
        private static void WriteBrowserClosePage(HttpListenerResponse response, bool ok)
        {
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(ok ? BrowserSuccessPage : BrowserFailurePage);
                // A failure page is sent with 400, so the browser sees the outcome in the status
                // code too.
                response.StatusCode = ok ? (int)HttpStatusCode.OK : (int)HttpStatusCode.BadRequest;
                response.ContentType = "text/html; charset=utf-8";
                // The length is set before the body is written, as HttpListener requires for a
                // fixed-length response.
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            catch
            {
                // A failed write is cosmetic.
            }
            finally
            {
                // The response is always closed, even after a failed write, so the browser
                // connection is released.
                try { response.Close(); } catch { }
            }
        }

        /// <summary>
        /// Completes a sign-in that stopped at a second factor, carrying the challenge
        /// session the first step returned.
        /// </summary>
        public async Task<SignInResult> CompleteMfaAsync(string email, string challengeName, string session, string code)
        {
            // Both checks run before any request. A blank session means the first step's challenge
            // cannot be answered.
            if (string.IsNullOrWhiteSpace(code))
                return new SignInResult { Success = false, Error = "Enter the verification code." };
            if (string.IsNullOrWhiteSpace(session))
                return new SignInResult { Success = false, Error = "That sign-in expired. Please try again." };

            try
            {
                var payload = new JObject
                {
                    ["email"] = email?.Trim() ?? "",
                    ["session"] = session,
                    ["code"] = code.Trim(),
                    ["challengeName"] = challengeName ?? "SOFTWARE_TOKEN_MFA",
                };

                using var resp = await VellafenApiClient.SendAsync(
                        () => JsonPost(WebBase() + "/api/auth/mfa/respond", payload),
                        timeout: VellafenApiTimeouts.Interactive)
                    .ConfigureAwait(false);

                string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                var jo = string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);

                if (!resp.IsSuccessStatusCode)
                    return new SignInResult { Success = false, Error = jo["error"]?.ToString() ?? "That code was not accepted." };

                // A further challenge after the code is not handled in the app. The user is sent
                // to the website instead.
                if (jo["challenge"] != null)
                    return new SignInResult
                    {
                        Success = false,
                        Error = "This account needs another sign-in step. Please sign in on the VELLAFEN website.",
                    };

                var stored = SessionFromTokens(jo);
                if (stored == null || string.IsNullOrWhiteSpace(stored.AccessToken))
                    return new SignInResult { Success = false, Error = "Sign-in failed: no token returned." };

                SaveSession(stored);
                Logger.Info("UserAuthService: signed in " + stored.Email + " (MFA)");
                return new SignInResult { Success = true, Email = stored.Email, Sub = stored.Sub, Name = stored.Name };
            }
            catch (Exception ex)
            {
                Logger.Error("UserAuthService.CompleteMfaAsync failed", ex);
                // Every failure here, including a parse error, is reported to the user as an
                // unreachable server.
                return new SignInResult { Success = false, Error = "Could not reach the server. Check your connection and try again." };
            }
        }

        /// <summary>Try to restore a previously saved session; renews it if close to expiry.</summary>
        public async Task<bool> TryRestoreSessionAsync()
        {
            // A missing session returns false without any network call.
            var session = LoadSession();
            if (session == null)
                return false;

            // A usable session is one the identity provider can still vouch for.
            return !string.IsNullOrWhiteSpace(await GetValidAccessTokenAsync().ConfigureAwait(false));
        }

        /// <summary>Signs out — revokes the server-side session and clears the local copy.</summary>
        public async Task SignOutAsync()
        {
            var session = LoadSession();

            // The server is only asked to revoke when there is a token to present.
            if (session != null && !string.IsNullOrWhiteSpace(session.AccessToken))
            {
                try
                {
                    var payload = new JObject { ["accessToken"] = session.AccessToken };

                    using var resp = await VellafenApiClient.SendAsync(
                            () => JsonPost(WebBase() + "/api/auth/signout", payload),
                            timeout: VellafenApiTimeouts.Interactive)
                        .ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // A failed remote revoke is only logged. The local sign-out still goes ahead.
                    Logger.Debug("UserAuthService: remote signout failed: " + ex.Message);
                }
            }

            // The rejection flag is reset and the local copy is cleared whether or not the server
            // was reached.
            CredentialsWereRejected = false;
            ClearSessionFile();
            Logger.Info("UserAuthService: signed out");
        }

        /// <summary>
        /// A bearer for the signed-in account. A stored token inside its window is
        /// returned as is; near or past expiry, a refresh is attempted first.
        /// </summary>
        public static async Task<string> GetValidAccessTokenAsync(bool forceRefresh = false) =>
            (await GetValidSessionAsync(forceRefresh).ConfigureAwait(false))?.AccessToken;

        /// <summary>
        /// Returns a session that is inside its expiry window, refreshing it when needed,
        /// or null when there is none or the refresh could not produce one.
        /// </summary>
        private static async Task<CognitoSession> GetValidSessionAsync(bool forceRefresh)
        {
            CognitoSession session = LoadSession();
            if (session == null)
                return null;

            // For example, a session expiring at 1000, checked at 950, has 50 seconds left. That
            // is under the 60-second window, so it is renewed.
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (!forceRefresh && session.ExpiresAtUnixSeconds - now >= RefreshWindowSeconds)
                return session;

            // Single-flight: concurrent callers wait for one renewal instead of each
            // exchanging the refresh token.
            await RefreshLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // The session is read again under the lock, because a caller ahead in line may
                // have renewed or cleared it.
                session = LoadSession();
                if (session == null)
                    return null;

                now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // Another caller may have renewed while this one waited — its result is what we want.
                if (!forceRefresh && session.ExpiresAtUnixSeconds - now >= RefreshWindowSeconds)
                    return session;

                SessionRefreshOutcome outcome = await RefreshAsync(session).ConfigureAwait(false);

                // Only a refusal from the identity provider deletes the stored session.
                if (outcome.DestroysSession)
                {
                    Logger.Warn("UserAuthService: the identity provider rejected these credentials ("
                                + outcome.Reason + "); clearing session. Sign in again.");
                    // This flag lets the UI tell "credentials rejected" apart from "never signed
                    // in".
                    CredentialsWereRejected = true;
                    ClearSessionFile();
                    return null;
                }

                CognitoSession refreshed = outcome.Session;
                // No renewal, or a renewal that is already expired, returns null. The stored
                // session is left on disk for the next try.
                if (refreshed == null || refreshed.ExpiresAtUnixSeconds - DateTimeOffset.UtcNow.ToUnixTimeSeconds() <= 0)
                {
                    // The warning is logged only when this failure reason differs from the last
                    // one logged.
                    if (RefreshUnavailable.IsNew(outcome.Reason)) Logger.Warn(
                        "UserAuthService: refresh unavailable (" + outcome.Reason + "); "
                        + "session PRESERVED and will retry. A transient failure never signs a "
                        + "user out. The same failure is not logged again until it changes or a "
                        + "refresh succeeds.");

                    return null;
                }

                // The renewed session replaces the stored one, which also clears
                // CredentialsWereRejected.
                SaveSession(refreshed);

                // Named once, on the first success after a run of failures.
                int? healed = RefreshUnavailable.Recovered();
                if (healed is int repeats)
                    Logger.Info($"UserAuthService: session refresh succeeded after {repeats} repeat(s) of the last failure.");

                return refreshed;
            }
            finally
            {
                // The lock is released on every path, including a throw from RefreshAsync.
                RefreshLock.Release();
            }
        }

        /// <summary>
        /// Returns the access token synchronously and, only when it is near expiry,
        /// kicks off a non-blocking refresh so a later call succeeds.
        /// Used by request paths that must never block on a network round-trip.
        /// </summary>
        public static string GetCachedAccessToken()
        {
            var session = LoadSession();
            if (session == null)
                return null;

            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (session.ExpiresAtUnixSeconds - now < RefreshWindowSeconds)
            {
                // The refresh runs in the background and its result is not awaited. The token
                // returned below may already be expired; the next call then sees the renewed one.
                _ = Task.Run(() => GetValidAccessTokenAsync());
            }

            return session.AccessToken;
        }

        /// <summary>
        /// For request paths that must never stamp a request with absent or
        /// invalid credentials. Without a valid session the request is left
        /// untouched and false is returned.
        /// </summary>
        public static async Task<bool> ApplyBearerAsync(HttpRequestMessage req, bool forceRefresh = false)
        {
            CognitoSession session = await GetValidSessionAsync(forceRefresh).ConfigureAwait(false);
            // A session with a blank token also returns false, and the request is left without a
            // header.
            return session != null && Authorized(req, session);
        }

        /// <summary>
        /// The account this running instance is signed into, with the credential taken
        /// from the same session read, so the two always belong together. Null with no
        /// account or no valid session.
        /// </summary>
        internal static async Task<SessionCredential> SignedInCredentialAsync()
        {
            CognitoSession session = await GetValidSessionAsync(false).ConfigureAwait(false);
            return session != null
                ? new SessionCredential(session.Sub, session.AccessToken)
                : null;
        }

        private static bool Authorized(HttpRequestMessage req, CognitoSession session)
        {
            // A bearer is never stamped with a blank token.
            if (string.IsNullOrWhiteSpace(session.AccessToken))
                return false;

            Bearer(req, session.AccessToken);
            return true;
        }

        /// <summary>
        /// Renewal for a session without a refresh token: the current access token is
        /// presented as the bearer to the SSO refresh endpoint.
        /// </summary>
        private static async Task<SessionRefreshOutcome> RefreshSsoAsync(CognitoSession session)
        {
            try
            {
                // This endpoint authenticates with the access token itself, so it only works while
                // the server still accepts that token.
                using var resp = await VellafenApiClient.SendAsync(
                        () => Bearer(new HttpRequestMessage(HttpMethod.Post, WebBase() + "/api/auth/sso/refresh"), session.AccessToken),
                        timeout: VellafenApiTimeouts.Preflight)
                    .ConfigureAwait(false);

                if (!resp.IsSuccessStatusCode)
                {
                    // Only a status that rejects the credentials lets the session go.
                    // Any other refusal touches nothing.
                    if (SessionRefreshOutcome.RejectsCredentials(resp.StatusCode))
                        return SessionRefreshOutcome.Rejected($"SSO refresh returned HTTP {(int)resp.StatusCode}");
                    return SessionRefreshOutcome.Unavailable(session, $"SSO refresh returned HTTP {(int)resp.StatusCode}");
                }

                string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                var jo = string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);

                string accessToken = jo["accessToken"]?.ToString();
                if (string.IsNullOrWhiteSpace(accessToken))
                    return SessionRefreshOutcome.Unavailable(session, "SSO refresh returned no access token");

                // A missing expiresIn falls back to 3600 seconds, minus 5 for the margin below.
                long expiresIn = jo["expiresIn"]?.Value<long>() ?? 3600;
                return SessionRefreshOutcome.Refreshed(new CognitoSession
                {
                    AccessToken = accessToken,
                    RefreshToken = "",
                    ExpiresAtUnixSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + expiresIn - 5,
                    Sub = session.Sub,
                    Email = session.Email,
                    Name = session.Name,
                });
            }
            catch (Exception ex)
            {
                // An exception keeps the session, with the reason kept for the log.
                return SessionRefreshOutcome.Unavailable(session, "SSO refresh could not be attempted: " + ex.Message);
            }
        }

        /// <summary>
        /// A bounded opportunity to renew, never a gate. Transient failures get
        /// <see cref="RefreshAttempts"/> chances with a growing delay. If they all fail,
        /// the session is kept: a transport failure never invalidates a session.
        /// </summary>
        private static async Task<SessionRefreshOutcome> RefreshAsync(CognitoSession session)
        {
            // Without a refresh token, renewal uses the SSO path, which is tried once with no
            // retries.
            if (string.IsNullOrWhiteSpace(session.RefreshToken))
                return await RefreshSsoAsync(session).ConfigureAwait(false);

            // The refresh endpoint needs the subject. A session without one cannot ever be
            // renewed, so it is treated as rejected.
            if (string.IsNullOrWhiteSpace(session.Sub))
                return SessionRefreshOutcome.Rejected("the stored session carries no subject");

            // There are at most three attempts. After an exception the waits are 2 seconds and
            // then 4 seconds, with no wait after the third attempt.
            for (int attempt = 1; attempt <= RefreshAttempts; attempt++)
            {
                try
                {
                    var payload = new JObject
                    {
                        ["refreshToken"] = session.RefreshToken,
                        ["sub"] = session.Sub,
                    };

                    using var resp = await VellafenApiClient.SendAsync(
                            () => JsonPost(WebBase() + "/api/auth/refresh", payload),
                            timeout: VellafenApiTimeouts.Preflight)
                        .ConfigureAwait(false);

                    // Only a proven refusal clears the session. Any other
                    // non-success leaves it intact and tries again.
                    if (!resp.IsSuccessStatusCode)
                    {
                        // A rejection ends the loop at once, with no further attempts.
                        if (SessionRefreshOutcome.RejectsCredentials(resp.StatusCode))
                            return SessionRefreshOutcome.Rejected($"refresh returned HTTP {(int)resp.StatusCode}");

                        Logger.Warn($"UserAuthService: refresh attempt {attempt}/{RefreshAttempts} "
                                    + $"failed with HTTP {(int)resp.StatusCode}.");
                        // This wait uses Retry-After when the server sends one. The continue skips
                        // the fixed delay at the bottom of the loop.
                        await DelayBeforeRetry(attempt, RefreshAttempts, resp).ConfigureAwait(false);
                        continue;
                    }

                    string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // A body that does not parse throws into the generic catch below and is
                    // retried like a transport failure.
                    var jo = JObject.Parse(body);

                    string accessToken = jo["accessToken"]?.ToString();
                    if (string.IsNullOrWhiteSpace(accessToken))
                        return SessionRefreshOutcome.Unavailable(session, "refresh returned no access token");

                    long expiresIn = jo["expiresIn"]?.Value<long>() ?? 3600;
                    return SessionRefreshOutcome.Refreshed(new CognitoSession
                    {
                        AccessToken = accessToken,
                        IdToken = jo["idToken"]?.ToString() ?? session.IdToken,
                        RefreshToken = session.RefreshToken,
                        // Slightly earlier than the server's own expiry.
                        ExpiresAtUnixSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + expiresIn - 5,
                        Sub = session.Sub,
                        Email = session.Email,
                        Name = session.Name,
                    });
                }
                catch (OperationCanceledException)
                {
                    Logger.Warn($"UserAuthService: refresh attempt {attempt}/{RefreshAttempts} timed out "
                                + $"after {VellafenApiTimeouts.Preflight.TotalSeconds:F0}s.");
                }
                catch (Exception ex)
                {
                    Logger.Warn($"UserAuthService: refresh attempt {attempt}/{RefreshAttempts} failed: {ex.Message}");
                }

                if (attempt < RefreshAttempts)
                    await Task.Delay(attempt * RefreshRetryDelay).ConfigureAwait(false);
            }

            // No proof the account is gone, so the session is kept — and the next
            // request tries again.
            return SessionRefreshOutcome.Unavailable(
                session, $"all {RefreshAttempts} refresh attempts failed; will retry on the next request");
        }

        private static Task DelayBeforeRetry(int attempt, int maxAttempts, HttpResponseMessage resp)
        {
            // There is no wait after the final attempt.
            if (attempt >= maxAttempts) return Task.CompletedTask;

            // Retry-After may be given as a delay or as a date. A date is turned into the time
            // remaining from now.
            TimeSpan? retryAfter = resp.Headers.RetryAfter?.Delta
                                   ?? (resp.Headers.RetryAfter?.Date is DateTimeOffset date
                                       ? date - DateTimeOffset.UtcNow
                                       : null);

            // A date in the past or a zero delay falls back to the growing delay. For example,
            // attempt 2 waits 4 seconds.
            var delay = retryAfter is TimeSpan suggested && suggested > TimeSpan.Zero
                ? suggested
                : attempt * RefreshRetryDelay;
            // A longer suggestion is capped. For example, Retry-After: 120 waits 65 seconds.
            if (delay > MaxRefreshRetryDelay) delay = MaxRefreshRetryDelay;
            return Task.Delay(delay);
        }

        private static CognitoSession SessionFromTokens(JObject jo)
        {
            string accessToken = jo["accessToken"]?.ToString();
            if (string.IsNullOrWhiteSpace(accessToken))
                return null;

            // Fields that are absent become empty strings rather than null, so the stored JSON
            // always has every field.
            long expiresIn = jo["expiresIn"]?.Value<long>() ?? 3600;
            return new CognitoSession
            {
                AccessToken = accessToken,
                IdToken = jo["idToken"]?.ToString() ?? "",
                RefreshToken = jo["refreshToken"]?.ToString() ?? "",
                // Slightly earlier than the server's own expiry.
                ExpiresAtUnixSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + expiresIn - 5,
                Sub = jo["sub"]?.ToString() ?? "",
                Email = jo["email"]?.ToString() ?? "",
                Name = jo["name"]?.ToString() ?? "",
            };
        }

        /// <summary>The routing pin always wins over the server's preference on this machine.</summary>
        private static UserAccountSettings AsRoutedOnThisMachine(UserAccountSettings settings) =>
            settings.WithUpdateChannel(ClientEnvironmentPreference.ReadChannel());

        /// <summary>Fetch the signed-in user's model/subscription profile from the server.</summary>
        public async Task<UserProfile> GetProfileAsync()
        {
            try
            {
                // SendAuthedAsync gives null when no bearer could be applied. That is treated like
                // a failed request.
                using var resp = await VellafenApiClient.SendAuthedAsync(
                        () => new HttpRequestMessage(HttpMethod.Get, WebBase() + "/api/me"),
                        timeout: VellafenApiTimeouts.Interactive)
                    .ConfigureAwait(false);

                if (resp == null || !resp.IsSuccessStatusCode)
                    return null;

                string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                var jo = JObject.Parse(body);

                var profile = new UserProfile
                {
                    Sub = jo["sub"]?.ToString() ?? CurrentSub ?? "",
                    Email = jo["email"]?.ToString() ?? CurrentEmail ?? "",
                    Name = jo["name"]?.ToString() ?? "",
                    SubscriptionStatus = jo["subscriptionStatus"]?.ToString() ?? "none",
                    Plan = jo["plan"]?.ToString() ?? "",
                    // Routed to this machine's own update channel before anything uses it.
                    Settings = AsRoutedOnThisMachine(UserAccountSettings.FromJson(jo["settings"], jo["settingsMandatory"])),
                    // The tier the user last chose — empty until they name one.
                    PreferredTier = PreferredTierOf(jo["preferredModel"]?.ToString()),
                };
                // The save reminder choice is also kept on this machine each time the profile is
                // read.
                SaveReminderPreference.Save(profile.Settings.KeepSaveReminder);
                return profile;
            }
            catch (Exception ex)
            {
                Logger.Warn("UserAuthService.GetProfileAsync failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Persist a settings patch (<c>updateChannel</c>, <c>keepSaveReminder</c>) on the
        /// signed-in account.
        /// </summary>
        public async Task<PreferencesUpdate> UpdatePreferencesAsync(JObject patch)
        {
            // The channel asked for, read before the request is sent.
            string requestedChannel = patch["updateChannel"]?.ToString();
            try
            {
                using var resp = await VellafenApiClient.SendAuthedAsync(
                        () => JsonRequest(HttpMethod.Put, WebBase() + "/api/me/preferences", patch),
                        timeout: VellafenApiTimeouts.Interactive)
                    .ConfigureAwait(false);

                // A null response means no valid session was available to send with.
                if (resp == null)
                {
                    // No bearer could be applied: the session is gone.
                    Logger.Warn("UserAuthService.UpdatePreferencesAsync: no bearer available; session is gone.");
                    return PreferencesUpdate.SignedOut();
                }

                string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    Logger.Warn($"UserAuthService.UpdatePreferencesAsync: HTTP {(int)resp.StatusCode} — {TextTruncation.Ellipsize(body, ErrorPayloadLogChars)}");
                    // The server's own error text is shown to the user when it gives one.
                    return PreferencesUpdate.Refused(ServerError(body) ?? "Could not save settings.");
                }

                var jo = JObject.Parse(body);
                // This is only computed when the patch named a channel.
                string routedChannel = requestedChannel == null
                    ? null
                    : ClientEnvironmentPreference.Choose(requestedChannel);

                // Routed here too, so the settings reported back reflect this machine's channel.
                var authoritative = AsRoutedOnThisMachine(
                    UserAccountSettings.FromJson(jo["settings"], jo["settingsMandatory"]));
                // The saved reminder choice is stored locally before the channel outcome is
                // decided, so it applies either way.
                SaveReminderPreference.Save(authoritative.KeepSaveReminder);

                // A channel choice this machine could not record is stated, not swallowed.
                if (routedChannel != null)
                    return PreferencesUpdate.Refused(
                        $"This machine could not record the environment choice, so it is still serving from "
                        + ClientEnvironmentPreference.ReadEnvironment()
                        + ": " + routedChannel);

                return PreferencesUpdate.Saved(authoritative);
            }
            catch (Exception ex)
            {
                Logger.Warn("UserAuthService.UpdatePreferencesAsync failed: " + ex.Message);
                return PreferencesUpdate.Refused("Could not reach the server. Check your connection and try again.");
            }
        }

        /// <summary>The server's own words for a refused save, for showing to the user.</summary>
        private static string ServerError(string payload)
        {
            try
            {
                // A body that is not JSON, or has no error field, gives null so the caller can use
                // its own default message.
                string message = JObject.Parse(payload)["error"]?.ToString();
                return string.IsNullOrWhiteSpace(message) ? null : message;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Store this user's model tier on their account.
        ///
        /// <para>
        /// Returns the tier the server reports as stored, or <c>null</c> when the account
        /// holds the server default or nothing was changed.
        /// </para>
        /// </summary>
        public async Task<string> SetPreferredTierAsync(string tier)
        {
            // Input is parsed first, so only a recognised level is ever sent.
            var wanted = VellafenModelIds.ParseTier(tier);
            if (!wanted.HasValue)
            {
                // Nothing is sent for a value that names no level.
                Logger.Warn($"UserAuthService.SetPreferredTierAsync: '{tier}' names no level; nothing was sent.");
                return null;
            }

            // The canonical token for the level is what the server receives.
            string tierToken = VellafenModelIds.TierToken(wanted.Value);

            try
            {
                var body = new JObject { ["modelId"] = tierToken };

                using var resp = await VellafenApiClient.SendAuthedAsync(
                        () => JsonRequest(HttpMethod.Put, WebBase() + "/api/me/preferences/model", body),
                        timeout: VellafenApiTimeouts.Interactive)
                    .ConfigureAwait(false);

                if (resp == null)
                {
                    Logger.Warn("UserAuthService.SetPreferredTierAsync: no signed-in session to store the level with.");
                    return null;
                }

                if (!resp.IsSuccessStatusCode)
                {
                    string detail = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    Logger.Warn($"UserAuthService.SetPreferredTierAsync: HTTP {(int)resp.StatusCode} — "
                                + $"{TextTruncation.Ellipsize(detail, ErrorPayloadLogChars)}");
                    return null;
                }

                // The server's answer reports the stored value, not this request. A missing
                // or blank modelId means the server default and resolves to null.
                var answered = JObject.Parse(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
                // The body is read here a second time, only on success. The error path above reads
                // it on its own.
                return PreferredTierOf(answered["modelId"]?.ToString());
            }
            catch (Exception ex)
            {
                Logger.Warn("UserAuthService.SetPreferredTierAsync failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The account's stored model name, reduced to the level the menu offers — or null
        /// when the account holds the server default or nothing this client recognises.
        /// </summary>
        internal static string PreferredTierOf(string stored)
        {
            if (string.IsNullOrWhiteSpace(stored))
                return null;

            // A level's own key is the canonical form; a raw model id still reads as a level.
            var tier = VellafenModelIds.ParseTier(stored) ?? VellafenModelIds.TierForModel(stored);
            return tier.HasValue ? VellafenModelIds.TierToken(tier.Value) : null;
        }

        private static HttpRequestMessage JsonPost(string url, JObject payload) =>
            JsonRequest(HttpMethod.Post, url, payload);

        /// <summary>
        /// The JSON is sent compact as UTF-8 with an application/json content type.
        /// </summary>
        private static HttpRequestMessage JsonRequest(HttpMethod method, string url, JObject payload) =>
            new(method, url)
            {
                Content = new StringContent(payload.ToString(Formatting.None), Encoding.UTF8, "application/json"),
            };

        /// <summary>Adds an authenticated account session token to an outgoing request.</summary>
        internal static HttpRequestMessage Bearer(HttpRequestMessage request, string accessToken)
        {
            // This replaces any Authorization header already on the request.
            request.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
            return request;
        }

        private static readonly TimeSpan BrowserSignInTimeout = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan RefreshRetryDelay = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan MaxRefreshRetryDelay = TimeSpan.FromSeconds(65);
        /// <summary>
        /// A single permit, so only one renewal runs at a time across the process.
        /// </summary>
        private static readonly SemaphoreSlim RefreshLock = new(1, 1);

        /// <summary>
        /// What the log has said about refreshes that are not working, so a session
        /// left waiting on the network does not become a line every few seconds.
        /// </summary>
        private static readonly RepeatedFailureLog RefreshUnavailable = new();
    }
}
