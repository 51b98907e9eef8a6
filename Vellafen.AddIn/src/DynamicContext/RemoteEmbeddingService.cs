using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.Api;
using PipelineEmbeddings = Vellafen.ContextPipeline.SolidWorksContextPipelineService.Services.AI;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Embeddings over the rag service, behind the pipeline's
/// <see cref="PipelineEmbeddings.IEmbeddingService"/> seam: the texts go up as
/// one batch and one vector per text comes back.
///
///   POST /api/v1/embeddings   {input: [ ... ]}            -> {embeddings: [[...]]}
///
/// The call never raises except on cancellation; any other failure yields a
/// failed batch saying why.
/// </summary>
public sealed class RemoteEmbeddingService : PipelineEmbeddings.IEmbeddingService
{
    private const string EmbeddingsCall = "the embeddings call";

    // The call posts as the signed-in account. With no account, the response
    // is null and the batch fails as not sent.

    /// <summary>One text's vector; a failed call throws, as the pipeline's single-text seam expects.</summary>
    public async Task<float[]> EmbedAsync(string text)
    {
        var batch = await EmbedBatchAsync(new[] { text ?? "" }, CancellationToken.None).ConfigureAwait(false);
        return batch.Succeeded && batch.Vectors.Count == 1
            ? batch.Vectors[0]
            : throw new InvalidOperationException(batch.Failure ?? "the embeddings call answered no vector");
    }

    /// <summary>Every text's vector in input order; a failed call throws, as the pipeline's bulk seam expects.</summary>
    public async Task<List<float[]>> EmbedBatchAsync(IEnumerable<string> texts)
    {
        var inputs = texts.ToList();
        var batch = await EmbedBatchAsync(inputs, CancellationToken.None).ConfigureAwait(false);
        return batch.Succeeded && batch.Vectors.Count == inputs.Count
            ? batch.Vectors.ToList()
            : throw new InvalidOperationException(batch.Failure ?? "the embeddings call answered the wrong number of vectors");
    }

    public async Task<PipelineEmbeddings.EmbeddingBatch> EmbedBatchAsync(
        IReadOnlyList<string> texts,
        CancellationToken cancellationToken)
    {
        // Null texts go up as empty strings so the input count, and the expected vector count,
        // stays equal to texts.
        var inputs = texts.Select(t => t ?? "").ToList();
        if (inputs.Count == 0)
        {
            // An empty batch succeeds without a network call and without needing an account.
            return PipelineEmbeddings.EmbeddingBatch.Of(Array.Empty<float[]>());
        }

        try
        {
            // Returns a content factory, so each request built by the send call, including any
            // retry, gets fresh content.
            var body = VellafenApiClient.JsonBody(JsonSerializer.Serialize(new
            {
                input = inputs,
            }));
            using var response = await VellafenApiClient
                .SendAuthedAsync(
                    () => new HttpRequestMessage(HttpMethod.Post, VellafenApiClient.BaseUrl() + "/api/v1/embeddings") { Content = body() },
                    cancellationToken,
                    VellafenApiTimeouts.Background)
                .ConfigureAwait(false);
            // Null stands for no signed-in account; nothing was sent.
            if (response is null)
            {
                return PipelineEmbeddings.EmbeddingBatch.Failed(RagResponses.NotSent(EmbeddingsCall));
            }
            if (!response.IsSuccessStatusCode)
            {
                // Any non-success status fails the batch without reading the body, so error codes
                // and Retry-After are not kept here.
                return PipelineEmbeddings.EmbeddingBatch.Failed($"{EmbeddingsCall} answered {(int)response.StatusCode}");
            }
            var outcome = RagResponses.Embeddings(
                await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false),
                inputs.Count);
            return outcome.Failure is { } problem
                ? PipelineEmbeddings.EmbeddingBatch.Failed(problem)
                : PipelineEmbeddings.EmbeddingBatch.Of(outcome.Value);
        }
        catch (Exception fault) when (!cancellationToken.IsCancellationRequested)
        {
            return PipelineEmbeddings.EmbeddingBatch.Failed(RagResponses.Failed(EmbeddingsCall, fault));
        }
    }
}
