using System.Text;
using System.Text.Json;
using Vellafen.AddIn.Core.Api;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// The GET /artifacts read, the active-template pointer, artifact deletion, and the shared
/// authorized-request helpers.
/// </summary>
public sealed partial class DrawingStandardClient
{
    /// <summary>
    /// GET /artifacts — every manifest one standard holds, or null (unauthorized / unreadable).
    /// </summary>
    Task<IReadOnlyList<ListedArtifact>?> IReferenceTypingClient.ListArtifactsAsync(
        string standardId, CancellationToken ct) => ListArtifactsAsync(standardId, ct);

    /// <summary>
    /// The parsed listing, or null when no listing came back. An empty parsed list is real
    /// information: the standard holds nothing.
    /// </summary>
    internal async Task<IReadOnlyList<ListedArtifact>?> ListArtifactsAsync(string standardId, CancellationToken ct = default)
    {
        // An empty or null body gives null, while "[]"-style content parses to an empty list,
        // which means the standard holds nothing.
        var body = await ListArtifactsJsonAsync(standardId, ct).ConfigureAwait(false);
        return body is { Length: > 0 } ? ListedArtifacts.Parse(body) : null;
    }

    /// <summary>The artifact listing's unparsed body, or null.</summary>
    public async Task<string?> ListArtifactsJsonAsync(string standardId, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(
            HttpMethod.Get, Base() + VellafenRoutes.DrawingStandardArtifacts(standardId));
        if (!await AuthorizeAsync(request).ConfigureAwait(false)) return null;

        using var response = await SendAsync(request, ct).ConfigureAwait(false);
        return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync().ConfigureAwait(false) : null;
    }

    /// <summary>
    /// PUT .../active-template — set the standard's company drawing template choice for an artifact.
    /// </summary>
    public Task<bool> SetActiveTemplateAsync(
        string standardId, string artifactId, string choice, CancellationToken ct = default)
    {
        // Serialized anonymous members keep their camelCase names, artifactId and choice, on the
        // wire.
        var body = JsonSerializer.Serialize(
            new { artifactId, choice });
        return SendJsonAsync(HttpMethod.Put, VellafenRoutes.DrawingStandardActiveTemplate(standardId), body, ct);
    }

    /// <summary>
    /// DELETE .../artifacts/{id} — remove a manifest and its stored file.
    /// </summary>
    public Task<bool> DeleteArtifactAsync(string standardId, string artifactId, CancellationToken ct = default)
        => SendJsonAsync(HttpMethod.Delete, VellafenRoutes.DrawingStandardArtifact(standardId, artifactId), null, ct);

    /// <summary>
    /// An authorized request with an optional JSON body, or null (already disposed) when the
    /// lease does not admit it.
    /// </summary>
    private async Task<HttpRequestMessage?> AuthedRequestAsync(
        HttpMethod method, string route, string? json = null)
    {
        // The content is attached before authorization, in case admission looks at the request
        // body.
        var request = new HttpRequestMessage(method, Base() + route);
        if (json is not null)
        {
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        }

        if (await AuthorizeAsync(request).ConfigureAwait(false))
        {
            return request;
        }

        // A refused request is disposed here, so callers only ever dispose admitted ones.
        request.Dispose();
        return null;
    }

    /// <summary>
    /// Any refusal or unadmitted request collapses to false, with no reason kept.
    /// </summary>
    private async Task<bool> SendJsonAsync(
        HttpMethod method, string route, string? json, CancellationToken ct)
    {
        // Both disposals are scoped to this call, so the response is fully read before the request
        // goes away.
        using var request = await AuthedRequestAsync(method, route, json).ConfigureAwait(false);
        if (request is null) return false;

        using var response = await SendAsync(request, ct).ConfigureAwait(false);
        return response.IsSuccessStatusCode;
    }
}
