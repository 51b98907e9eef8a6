// Stand-in for the hosted VELLAFEN API: the server itself (listener on 127.0.0.1, routes, sign-in
// tokens). The routes live in the partial files beside this one; every answer comes from what the
// server was sent and keeps in memory.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace VellafenCloud;

public sealed partial class CloudServer : IDisposable
{
    private readonly CloudSettings _settings;
    private readonly List<Route> _routes = new();
    private readonly object _gate = new();
    private readonly Dictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Session> _tokens = new(StringComparer.Ordinal);
    private HttpListener? _listener;
    private Thread? _loop;

    public CloudServer(CloudSettings settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        foreach (var configured in settings.Accounts)
            _accounts[configured.Email] = new Account(configured);
        MapAuth();
        MapChats();
        MapModels();
        MapSearch();
        MapStandards();
        MapAccountData();
    }

    /// <summary>The server's root, e.g. <c>http://127.0.0.1:5080</c>; both API bases point here.</summary>
    public string BaseUrl { get; private set; } = "";

    public void Start()
    {
        int port = _settings.Port > 0 ? _settings.Port : FreePort();
        BaseUrl = "http://127.0.0.1:" + port;
        _listener = new HttpListener();
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _loop = new Thread(Accept) { IsBackground = true, Name = "VellafenCloud" };
        _loop.Start();
    }

    public void Stop()
    {
        var listener = _listener;
        _listener = null;
        if (listener == null) return;
        try { listener.Stop(); } catch (ObjectDisposedException) { }
        listener.Close();
        _loop?.Join(TimeSpan.FromSeconds(5));
    }

    public void Dispose() => Stop();

    /// <summary>
    /// Sets an account's plan. Every account is on the free plan until this is called; only a
    /// test calls it (there is no route for it).
    /// </summary>
    public void SetPlan(string email, string plan)
    {
        lock (_gate)
        {
            if (!_accounts.TryGetValue(email, out var account))
                throw new ArgumentException("No account " + email + " is configured.");
            account.Plan = Plans.Normalize(plan);
        }
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private void Accept()
    {
        while (_listener is { IsListening: true } listener)
        {
            HttpListenerContext context;
            try { context = listener.GetContext(); }
            catch (Exception) { return; }
            ThreadPool.QueueUserWorkItem(_ => Serve(context));
        }
    }

    private void Serve(HttpListenerContext context)
    {
        try
        {
            var call = new Call(this, context);
            var route = Find(call);
            if (route == null)
            {
                call.Error(404, "not_found", "The stand-in serves no " + call.Method + " " + call.Path + ".");
                return;
            }
            if (route.Authed && call.Account == null)
            {
                call.Error(401, "unauthorized", "No valid bearer token.");
                return;
            }
            route.Handler(call);
        }
        catch (Exception ex)
        {
            try
            {
                context.Response.StatusCode = 500;
                var bytes = Encoding.UTF8.GetBytes(new JsonObject { ["error"] = "server_error", ["message"] = ex.Message }.ToJsonString());
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            catch (Exception)
            {
                // The response was already under way; nothing more can be said.
            }
        }
        finally
        {
            try { context.Response.Close(); } catch (Exception) { }
        }
    }

    private Route? Find(Call call)
    {
        foreach (var route in _routes)
        {
            if (!string.Equals(route.Method, call.Method, StringComparison.OrdinalIgnoreCase)) continue;
            var match = route.Pattern.Match(call.Path);
            if (!match.Success) continue;
            foreach (var name in route.Pattern.GetGroupNames())
                if (!int.TryParse(name, out _))
                    call.Args[name] = Uri.UnescapeDataString(match.Groups[name].Value);
            return route;
        }
        return null;
    }

    /// <summary>
    /// Adds a route. <c>{name}</c> matches one path segment, <c>{**name}</c> the rest of the path.
    /// Authenticated routes need a bearer token this server issued.
    /// </summary>
    private void On(string method, string template, Action<Call> handler, bool authed = true)
    {
        var pattern = Regex.Replace(template, @"\{(\*\*)?(\w+)\}",
            m => m.Groups[1].Success ? "(?<" + m.Groups[2].Value + ">.+)" : "(?<" + m.Groups[2].Value + ">[^/]+)");
        _routes.Add(new Route(method, new Regex("^" + pattern + "/?$"), handler, authed));
    }

    private sealed record Route(string Method, Regex Pattern, Action<Call> Handler, bool Authed);

    private sealed class Session
    {
        public string Email = "";
        public DateTime ExpiresUtc;
    }

    private static string NewToken() => Hex(RandomBytes(24));

    private static byte[] RandomBytes(int count)
    {
        var bytes = new byte[count];
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(bytes);
        return bytes;
    }

    private static string Hex(byte[] bytes)
    {
        var sb = new StringBuilder(bytes.Length * 2);
        foreach (var b in bytes) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }

    private static string Sha256Hex(byte[] bytes)
    {
        using var sha = SHA256.Create();
        return Hex(sha.ComputeHash(bytes));
    }

    private static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>The account a bearer token belongs to, or null when the token is unknown or expired.</summary>
    private Account? AccountOf(string? authorization)
    {
        if (authorization == null || !authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return null;
        var token = authorization.Substring("Bearer ".Length).Trim();
        lock (_gate)
        {
            if (!_tokens.TryGetValue(token, out var session)) return null;
            if (session.ExpiresUtc <= DateTime.UtcNow)
            {
                _tokens.Remove(token);
                return null;
            }
            return _accounts.TryGetValue(session.Email, out var account) ? account : null;
        }
    }

    /// <summary>One request and its response.</summary>
    private sealed class Call
    {
        private readonly HttpListenerContext _context;
        private byte[]? _body;

        public Call(CloudServer server, HttpListenerContext context)
        {
            Server = server;
            _context = context;
            Method = context.Request.HttpMethod;
            Path = context.Request.Url.AbsolutePath;
            Account = server.AccountOf(context.Request.Headers["Authorization"]);
        }

        public CloudServer Server { get; }
        public string Method { get; }
        public string Path { get; }
        public Account? Account { get; }
        public Account Me => Account!;
        public Dictionary<string, string> Args { get; } = new(StringComparer.Ordinal);
        public HttpListenerRequest Request => _context.Request;

        public string? Query(string name) => _context.Request.QueryString[name];

        public string? Header(string name) => _context.Request.Headers[name];

        public byte[] Body()
        {
            if (_body != null) return _body;
            using var copy = new MemoryStream();
            _context.Request.InputStream.CopyTo(copy);
            return _body = copy.ToArray();
        }

        public string Text() => Encoding.UTF8.GetString(Body());

        /// <summary>The body as a JSON object; an empty or non-object body reads as an empty object.</summary>
        public JsonObject Json()
        {
            var text = Text();
            if (string.IsNullOrWhiteSpace(text)) return new JsonObject();
            return JsonNode.Parse(text) as JsonObject ?? new JsonObject();
        }

        public void Reply(JsonNode body, int status = 200)
        {
            _context.Response.StatusCode = status;
            _context.Response.ContentType = "application/json; charset=utf-8";
            Write(Encoding.UTF8.GetBytes(body.ToJsonString()));
        }

        public void Error(int status, string code, string? message = null)
        {
            var body = new JsonObject { ["error"] = code };
            if (message != null) body["message"] = message;
            Reply(body, status);
        }

        public void Bytes(byte[] bytes, string contentType, string? fileName = null)
        {
            _context.Response.StatusCode = 200;
            _context.Response.ContentType = contentType;
            if (fileName != null)
                _context.Response.AddHeader("Content-Disposition", "attachment; filename=\"" + fileName.Replace("\"", "") + "\"");
            Write(bytes);
        }

        public void Html(string html, int status = 200)
        {
            _context.Response.StatusCode = status;
            _context.Response.ContentType = "text/html; charset=utf-8";
            Write(Encoding.UTF8.GetBytes(html));
        }

        public void Redirect(string url)
        {
            _context.Response.StatusCode = 302;
            _context.Response.RedirectLocation = url;
        }

        public void Header(string name, string value) => _context.Response.AddHeader(name, value);

        /// <summary>Starts a newline-delimited JSON stream; each line is flushed as it is written.</summary>
        public Action<JsonObject> Lines(string contentType = "application/x-ndjson; charset=utf-8")
        {
            _context.Response.StatusCode = 200;
            _context.Response.ContentType = contentType;
            _context.Response.SendChunked = true;
            var output = _context.Response.OutputStream;
            return line =>
            {
                var bytes = Encoding.UTF8.GetBytes(line.ToJsonString() + "\n");
                output.Write(bytes, 0, bytes.Length);
                output.Flush();
            };
        }

        private void Write(byte[] bytes)
        {
            _context.Response.ContentLength64 = bytes.Length;
            _context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
