using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Vellafen.AddIn.Core.Chat;
using Vellafen.Shared;
using VellafenCloud;
using Xunit;

namespace Vellafen.Tests.Cloud;

/// <summary>
/// The add-in's own wire contracts and readers against the stand-in for the hosted VELLAFEN API
/// (its HTTP clients do not compile yet; these tests go through the parts of them that do).
/// </summary>
public class CloudApiTests
{
    private const string Email = "ann@example.test";
    private const string Password = "correct horse";

    /// <summary>
    /// The configure callback runs after the default account is added and before the server is
    /// built and started.
    /// </summary>
    private static CloudServer Started(Action<CloudSettings>? configure = null)
    {
        var settings = new CloudSettings();
        settings.Accounts.Add(new CloudAccount { Email = Email, Password = Password, Name = "Ann" });
        configure?.Invoke(settings);
        var server = new CloudServer(settings);
        server.Start();
        return server;
    }

    private static async Task<(HttpStatusCode Status, string Body)> SendAsync(
        CloudServer server, HttpMethod method, string path, JObject? body = null, string? token = null)
    {
        using var http = new HttpClient();
        using var request = new HttpRequestMessage(method, server.BaseUrl + path);
        // The JSON body and the bearer header are added only when given, so one helper sends both
        // anonymous and signed-in calls.
        if (body != null) request.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
        if (token != null) request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        using var response = await http.SendAsync(request);
        return (response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    private static async Task<string> SignInAsync(CloudServer server)
    {
        var (status, body) = await SendAsync(server, HttpMethod.Post, "/api/auth/signin",
            new JObject { ["email"] = Email, ["password"] = Password });
        Assert.Equal(HttpStatusCode.OK, status);
        // Sign-in must answer 200 with an accessToken field; the null-forgiving index throws if
        // that field is absent.
        return JObject.Parse(body)["accessToken"]!.ToString();
    }

    [Fact]
    public async Task Company_rules_are_saved_and_loaded_and_text_over_the_wires_cap_is_refused_with_its_code()
    {
        using var server = Started();
        var token = await SignInAsync(server);
        var wire = TextSettingWire.CompanyRules;

        await SendAsync(server, HttpMethod.Put, wire.Route, new JObject { [wire.TextField] = "Use M6 screws." }, token);
        var loaded = JObject.Parse((await SendAsync(server, HttpMethod.Get, wire.Route, token: token)).Body);
        // One character past MaxChars is the shortest text that must be refused with 400 and the
        // wire's TooLongError under the shared error-code key.
        var refused = await SendAsync(server, HttpMethod.Put, wire.Route, new JObject { [wire.TextField] = new string('x', wire.MaxChars + 1) }, token);

        Assert.Equal("Use M6 screws.", loaded[wire.TextField]!.ToString());
        Assert.Equal(HttpStatusCode.BadRequest, refused.Status);
        Assert.Equal(wire.TooLongError, JObject.Parse(refused.Body)[ErrorCodes.Key]!.ToString());
    }

}
