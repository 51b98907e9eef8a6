using Vellafen.AddIn.Core.Api;
using Vellafen.FeatureEngine.Audit;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// The signed-in team's shared document retrieval (backend /api/v1/rag/*). Index and Search go through the
/// authenticated API client like every other call.
/// </summary>
public class RagClient
{
    private static string Base() => VellafenApiClient.BaseUrl();

    /// <summary>
    /// Indexes document chunks for the signed-in team. The doc id is hashed before leaving the machine, so no
    /// raw file path reaches the backend. Returns what the backend reports as indexed.
    /// </summary>
    public virtual async Task<RagOutcome<RagIndexed>> IndexAsync(string docId, IReadOnlyList<string> chunks, CancellationToken ct)
    {
        // An empty chunk list or a blank doc id returns the empty result without any network call.
        if (string.IsNullOrWhiteSpace(docId) || chunks.Count == 0)
        {
            return new RagOutcome<RagIndexed>(RagIndexed.Nothing);
        }

        string json = System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["docId"] = PathHasher.Hash(docId),
            ["chunks"] = chunks,
        });

        // The body is built through a factory so a retried send can create fresh content each
        // time.
        return await CallAsync<RagIndexed>("/api/v1/rag/index", VellafenApiClient.JsonBody(json), RagResponses.Indexed, RagIndexed.Nothing, ct).ConfigureAwait(false);
    }

    /// <summary>Retrieves the chunks most relevant to <paramref name="query"/> within the team's indexed documents (topK bounds the count).</summary>
    public virtual async Task<RagOutcome<IReadOnlyList<string>>> SearchAsync(
        string query, string docId, int topK, CancellationToken ct)
    {
        // A blank query returns no hits without a call; docId is hashed even when blank.
        if (string.IsNullOrWhiteSpace(query))
        {
            return new RagOutcome<IReadOnlyList<string>>(Array.Empty<string>());
        }

        string json = System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["query"] = query,
            ["docId"] = PathHasher.Hash(docId),
            ["topK"] = topK,
        });

        return await CallAsync<IReadOnlyList<string>>("/api/v1/rag/search", VellafenApiClient.JsonBody(json), RagResponses.SearchHits, Array.Empty<string>(), ct).ConfigureAwait(false);
    }

    private static async Task<RagOutcome<T>> CallAsync<T>(string route, Func<HttpContent> body, Func<string, T> read, T nothing, CancellationToken ct)
    {
        try
        {
            using HttpResponseMessage? resp = await VellafenApiClient.SendAuthedAsync(
                () => new HttpRequestMessage(HttpMethod.Post, Base() + route) { Content = body() },
                ct,
                VellafenApiTimeouts.Background).ConfigureAwait(false);
            // A null response means the request was not sent; the caller gets the empty value plus
            // a not-sent note.
            if (resp is null)
            {
                return new RagOutcome<T>(nothing, RagResponses.NotSent(route));
            }

            // The body is read before the status check so an unsuccessful reply can carry its
            // error text.
            string respJson = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                return RagResponses.Unsuccessful(nothing, route, resp, respJson);
            }

            return new RagOutcome<T>(read(respJson));
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            return new RagOutcome<T>(nothing, RagResponses.Failed(route, ex));
        }
    }
}
