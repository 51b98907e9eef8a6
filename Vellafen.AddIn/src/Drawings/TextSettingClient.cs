using System;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.Api;
using Vellafen.Shared;
using Vellafen.AddIn.Utils;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// Read and save one org's one shared text setting, on the route and under the field its wire
/// names. Signed-in only. A failed read is null rather than an unset setting, so the caller can
/// keep the last value it read and run without a failed optional setting.
/// </summary>
public sealed class TextSettingClient
{
    private const string JsonMediaType = "application/json";

    private readonly string _route;
    private readonly string _textField;
    private readonly Transport _send;

    public TextSettingClient(TextSettingWire wire)
        : this(wire, SendAuthedAsync)
    {
    }

    internal TextSettingClient(TextSettingWire wire, Transport send)
    {
        ArgumentNullException.ThrowIfNull(wire);
        _route = wire.Route;
        _textField = wire.TextField;
        _send = send ?? throw new ArgumentNullException(nameof(send));
    }

    /// <summary>
    /// The current value, or null when the read fails (signed out, network, non-success status, or
    /// a body that cannot be read). A forbidden or unauthorized answer gives the unavailable setting.
    /// </summary>
    public async Task<TextSetting> GetAsync(CancellationToken ct = default)
    {
        try
        {
            using HttpResponseMessage resp = await _send(HttpMethod.Get, _route, null, ct)
                .ConfigureAwait(false);
            // A null response means the transport had no signed-in session, so the read fails
            // rather than reporting an unset setting.
            if (resp == null) return null;
            // Checked before the success test so a refusal of access becomes a known unavailable
            // setting instead of a failed read the caller would retry.
            if (resp.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.Unauthorized)
                return TextSetting.Unavailable;
            if (!resp.IsSuccessStatusCode) return null;
            string body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return Parse(body);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            Logger.Warn($"[TextSetting] reading {_route} failed (non-fatal): {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Save the value. Throws when signed out; a non-success status returns null.
    /// </summary>
    public async Task<TextSetting> SaveAsync(string text, CancellationToken ct = default)
    {
        string json;
        // A null text is sent as an empty string, so the saved field is always present in the
        // body.
        json = new JsonObject { [_textField] = text ?? string.Empty }.ToJsonString();
        using HttpResponseMessage resp = await _send(HttpMethod.Put, _route, json, ct)
            .ConfigureAwait(false);
        // Unlike a read, a save while signed out throws, so a lost write is never mistaken for a
        // rejected one.
        if (resp == null) throw new InvalidOperationException("Not signed in.");
        if (!resp.IsSuccessStatusCode) return null;
        string body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        return Parse(body);
    }

    /// <summary>
    /// The body keyed by the setting's own field, with whether the setting is shared with the org.
    /// </summary>
    private TextSetting Parse(string body)
    {
        JsonObject root = JsonNode.Parse(body) as JsonObject;
        // A missing field or a non-string value reads as empty text rather than failing the parse.
        string text = root?[_textField] is JsonValue value && value.TryGetValue(out string s)
            ? s
            : null;
        // Only a literal true counts as shared; a missing, non-boolean or false flag reads as not
        // shared.
        bool shared = root?["sharedWithOrg"] is JsonValue flag && flag.TryGetValue(out bool b) && b;
        // The text is trimmed, so "  note " is read back as "note".
        return new TextSetting(text?.Trim() ?? string.Empty, shared, Available: true);
    }

    private static Task<HttpResponseMessage> SendAuthedAsync(
        HttpMethod method, string route, string jsonBody, CancellationToken ct)
    {
        // The preflight timeout on both paths, so a hang shows instead of stalling the UI.
        TimeSpan timeout = VellafenApiTimeouts.Preflight;
        return VellafenApiClient.SendAuthedAsync(
            () => new HttpRequestMessage(method, VellafenApiClient.BaseUrl() + route)
            {
                Content = jsonBody == null
                    ? null
                    : new StringContent(jsonBody, System.Text.Encoding.UTF8, JsonMediaType),
            },
            ct, timeout);
    }

    /// <summary>
    /// The seam the internal constructor takes, so the HTTP path can be replaced without signing
    /// in.
    /// </summary>
    internal delegate Task<HttpResponseMessage> Transport(
        HttpMethod method, string route, string jsonBody, CancellationToken ct);
}
