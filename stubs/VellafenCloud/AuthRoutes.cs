// Stand-in for the hosted VELLAFEN API: sign-in (password, second step, browser sign-in through the
// add-in's loopback listener), token refresh and sign-out, the account profile and preferences,
// device activation and organisations. Only the configured accounts sign in; every token is issued
// here and checked on each authenticated call.
using System.Net;
using System.Text.Json.Nodes;

namespace VellafenCloud;

public sealed partial class CloudServer
{
    private static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(1);
    private readonly Dictionary<string, string> _refreshTokens = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _mfaSessions = new(StringComparer.Ordinal);
    private readonly Dictionary<string, JsonObject> _orgs = new(StringComparer.Ordinal);

    private void MapAuth()
    {
        On("POST", "/api/auth/signin", SignIn, authed: false);
        On("POST", "/api/auth/mfa/respond", MfaRespond, authed: false);
        On("POST", "/api/auth/refresh", Refresh, authed: false);
        On("POST", "/api/auth/signout", SignOut, authed: false);
        On("GET", "/api/auth/sso/start", SsoPage, authed: false);
        On("POST", "/api/auth/sso/start", SsoSubmit, authed: false);
        On("POST", "/api/auth/sso/refresh", call => call.Reply(Tokens(call.Me, withRefresh: false)));
        On("GET", "/api/me", call => call.Reply(Profile(call.Me)));
        On("PUT", "/api/me/preferences", UpdatePreferences);
        On("PUT", "/api/me/preferences/model", call =>
        {
            lock (_gate) call.Me.PreferredModel = (string?)call.Json()["modelId"];
            call.Reply(new JsonObject { ["modelId"] = call.Me.PreferredModel });
        });
        On("POST", "/api/me/devices/activate", call =>
        {
            lock (_gate) call.Me.Devices.Add(call.Header("User-Agent") ?? "device");
            call.Reply(new JsonObject { ["activated"] = true });
        });
        On("GET", "/api/org", call =>
        {
            var org = OrgOf(call.Me);
            if (org == null) call.Error(404, "no_org", "This account belongs to no organisation.");
            else call.Reply(org.DeepClone());
        });
        On("POST", "/api/org/create", CreateOrg);
        On("POST", "/api/org/join", JoinOrg);
        On("POST", "/api/org/join-code/rotate", call =>
        {
            var org = OrgOf(call.Me);
            if (org == null) { call.Error(404, "no_org", "This account belongs to no organisation."); return; }
            lock (_gate) org["joinCode"] = NewToken().Substring(0, 8).ToUpperInvariant();
            call.Reply(org.DeepClone());
        });
    }

    private Account? Password(string? email, string? password)
    {
        if (email == null) return null;
        lock (_gate)
            return _accounts.TryGetValue(email.Trim(), out var account) && account.Configured.Password == password
                ? account
                : null;
    }

    private void SignIn(Call call)
    {
        var body = call.Json();
        var account = Password((string?)body["email"], (string?)body["password"]);
        if (account == null)
        {
            call.Reply(new JsonObject { ["error"] = "Incorrect email or password." }, 401);
            return;
        }
        if (!string.IsNullOrEmpty(account.Configured.MfaCode))
        {
            var session = NewToken();
            lock (_gate) _mfaSessions[session] = account.Email;
            call.Reply(new JsonObject { ["challenge"] = "SOFTWARE_TOKEN_MFA", ["session"] = session });
            return;
        }
        call.Reply(Tokens(account, withRefresh: true));
    }

    private void MfaRespond(Call call)
    {
        var body = call.Json();
        var session = (string?)body["session"] ?? "";
        Account? account = null;
        lock (_gate)
        {
            if (_mfaSessions.TryGetValue(session, out var email) && _accounts.TryGetValue(email, out var found)
                && found.Configured.MfaCode == ((string?)body["code"])?.Trim())
            {
                _mfaSessions.Remove(session);
                account = found;
            }
        }
        if (account == null) call.Reply(new JsonObject { ["error"] = "That code was not accepted." }, 401);
        else call.Reply(Tokens(account, withRefresh: true));
    }

    private void Refresh(Call call)
    {
        var body = call.Json();
        Account? account = null;
        lock (_gate)
        {
            if (_refreshTokens.TryGetValue((string?)body["refreshToken"] ?? "", out var email)
                && _accounts.TryGetValue(email, out var found) && found.Sub == (string?)body["sub"])
                account = found;
        }
        if (account == null) call.Reply(new JsonObject { ["error"] = "The refresh token is not valid." }, 401);
        else call.Reply(Tokens(account, withRefresh: false));
    }

    private void SignOut(Call call)
    {
        var token = (string?)call.Json()["accessToken"] ?? "";
        lock (_gate) _tokens.Remove(token);
        call.Reply(new JsonObject { ["success"] = true });
    }

    /// <summary>The browser sign-in page: a plain form that posts back to this route.</summary>
    private void SsoPage(Call call)
    {
        var returnTo = call.Query("returnTo") ?? "";
        if (!IsLoopback(returnTo))
        {
            call.Html("<p>returnTo must be a loopback address.</p>", 400);
            return;
        }
        string Field(string name, string? value) =>
            "<input type=\"hidden\" name=\"" + name + "\" value=\"" + WebUtility.HtmlEncode(value ?? "") + "\">";
        call.Html("<!doctype html><meta charset=\"utf-8\"><title>VELLAFEN sign-in (stand-in)</title>"
                  + "<form method=\"post\">" + Field("returnTo", returnTo) + Field("state", call.Query("state"))
                  + "<input name=\"email\" value=\"" + WebUtility.HtmlEncode(call.Query("email") ?? "") + "\">"
                  + "<input name=\"password\" type=\"password\"><button>Sign in</button></form>");
    }

    /// <summary>Checks the form and sends the browser back to the add-in's loopback listener with the session.</summary>
    private void SsoSubmit(Call call)
    {
        var form = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in call.Text().Split('&'))
        {
            var parts = pair.Split(new[] { '=' }, 2);
            if (parts.Length == 2) form[Uri.UnescapeDataString(parts[0])] = Uri.UnescapeDataString(parts[1].Replace('+', ' '));
        }
        string? Form(string name) => form.TryGetValue(name, out var value) ? value : null;
        var returnTo = Form("returnTo") ?? "";
        if (!IsLoopback(returnTo))
        {
            call.Html("<p>returnTo must be a loopback address.</p>", 400);
            return;
        }
        var query = new List<string> { "state=" + Uri.EscapeDataString(Form("state") ?? "") };
        var account = Password(Form("email"), Form("password"));
        if (account == null)
            query.Add("error=" + Uri.EscapeDataString("Incorrect email or password."));
        else
        {
            var tokens = Tokens(account, withRefresh: false);
            query.Add("access_token=" + Uri.EscapeDataString((string)tokens["accessToken"]!));
            query.Add("expires_in=" + (long)TokenLifetime.TotalSeconds);
            query.Add("sub=" + Uri.EscapeDataString(account.Sub));
            query.Add("email=" + Uri.EscapeDataString(account.Email));
        }
        call.Redirect(returnTo + (returnTo.Contains("?") ? "&" : "?") + string.Join("&", query));
    }

    private static bool IsLoopback(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == "http" && uri.IsLoopback;

    private JsonObject Tokens(Account account, bool withRefresh)
    {
        var access = NewToken();
        var answer = new JsonObject
        {
            ["accessToken"] = access,
            ["idToken"] = NewToken(),
            ["expiresIn"] = (long)TokenLifetime.TotalSeconds,
            ["sub"] = account.Sub,
            ["email"] = account.Email,
            ["name"] = account.Configured.Name,
        };
        lock (_gate)
        {
            _tokens[access] = new Session { Email = account.Email, ExpiresUtc = DateTime.UtcNow + TokenLifetime };
            if (withRefresh)
            {
                var refresh = NewToken();
                _refreshTokens[refresh] = account.Email;
                answer["refreshToken"] = refresh;
            }
        }
        return answer;
    }

    private JsonObject Profile(Account account)
    {
        lock (_gate)
            return new JsonObject
            {
                ["sub"] = account.Sub,
                ["email"] = account.Email,
                ["name"] = account.Configured.Name,
                ["subscriptionStatus"] = account.Plan == Plans.Free ? "none" : "active",
                ["plan"] = account.Plan,
                ["settings"] = account.Settings.DeepClone(),
                ["settingsMandatory"] = new JsonArray(),
                ["preferredModel"] = account.PreferredModel,
                ["orgId"] = account.OrgId,
            };
    }

    private void UpdatePreferences(Call call)
    {
        var patch = call.Json();
        lock (_gate)
        {
            foreach (var pair in patch)
                call.Me.Settings[pair.Key] = pair.Value?.DeepClone();
        }
        call.Reply(Profile(call.Me));
    }

    private JsonObject? OrgOf(Account account)
    {
        lock (_gate)
            return account.OrgId != null && _orgs.TryGetValue(account.OrgId, out var org) ? org : null;
    }

    private void CreateOrg(Call call)
    {
        var name = ((string?)call.Json()["name"])?.Trim();
        if (string.IsNullOrEmpty(name)) { call.Error(400, "name_required", "An organisation needs a name."); return; }
        if (OrgOf(call.Me) != null) { call.Error(409, "already_in_org", "This account already belongs to an organisation."); return; }
        var org = new JsonObject
        {
            ["orgId"] = "org-" + NewToken().Substring(0, 12),
            ["name"] = name,
            ["joinCode"] = NewToken().Substring(0, 8).ToUpperInvariant(),
            ["members"] = new JsonArray(new JsonObject { ["email"] = call.Me.Email, ["role"] = "owner" }),
        };
        lock (_gate)
        {
            _orgs[(string)org["orgId"]!] = org;
            call.Me.OrgId = (string)org["orgId"]!;
        }
        call.Reply(org.DeepClone());
    }

    private void JoinOrg(Call call)
    {
        var code = ((string?)call.Json()["joinCode"])?.Trim() ?? "";
        JsonObject? joined = null;
        lock (_gate)
        {
            foreach (var org in _orgs.Values)
            {
                if (!string.Equals((string?)org["joinCode"], code, StringComparison.OrdinalIgnoreCase)) continue;
                ((JsonArray)org["members"]!).Add(new JsonObject { ["email"] = call.Me.Email, ["role"] = "member" });
                call.Me.OrgId = (string)org["orgId"]!;
                joined = (JsonObject)org.DeepClone();
            }
        }
        if (joined == null)
            call.Reply(new JsonObject { ["error"] = "That join code is not valid.", ["code"] = "invite_code_invalid" }, 404);
        else
            call.Reply(joined);
    }
}
