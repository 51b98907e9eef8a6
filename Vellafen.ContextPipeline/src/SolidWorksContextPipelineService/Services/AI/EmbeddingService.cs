/*
 * Turns text into embedding vectors by calling a Bedrock model through
 * IBedrockRegionFallbackClient, with one model call per text. EmbedAsync and the list overload of
 * EmbedBatchAsync truncate the input, then pass groups of at most ten texts to
 * EmbedWithRetryAsync. That method reruns CallBedrockAsync on failure, waiting longer after each
 * failure. CallBedrockAsync sends each non-blank text as its own JSON request, at most four at a
 * time, and stores each vector at its input index, so output order matches input order. Blank
 * input yields an all-zero vector of the configured VectorSize instead of a call, and the overload
 * taking a CancellationToken returns failures as an EmbeddingBatch value.
 */
using System.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Vellafen.ContextPipeline.SolidWorksContextPipelineService.Models;
using Vellafen.ContextPipeline.SolidWorksContextPipelineService.Extensions;
using System.Text.Json;
using System.Text;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Vellafen.ContextPipeline.SolidWorksContextPipelineService.Services.AI
{
    /// <summary>
    /// Service for generating text embeddings via Amazon Bedrock (Titan).
    /// </summary>
    public sealed class EmbeddingService : IEmbeddingService, IDisposable
    {
        private readonly IBedrockRegionFallbackClient _bedrock;
        private readonly AiOptions _options;
        private readonly ILogger<EmbeddingService> _logger;
        /// <summary>
        /// Total attempts per group, counting the first one, so a group is sent at most three
        /// times.
        /// </summary>
        private const int MaxRetries = 3;
        /// <summary>
        /// Texts per EmbedWithRetryAsync call; if one text fails, the whole group of up to ten is
        /// resent.
        /// </summary>
        private const int BatchSize = 10;
        /// <summary>
        /// Limits concurrent InvokeModelAsync calls within one CallBedrockAsync call; each call
        /// creates its own gate, so separate calls do not share this limit.
        /// </summary>
        private const int MaxConcurrentInvocations = 4;

        public EmbeddingService(
            IOptions<AiOptions> options,
            IBedrockRegionFallbackClient bedrock,
            ILogger<EmbeddingService> logger)
        {
            // Options are read once here, and this instance keeps using that snapshot.
            _options = options.Value;
            _bedrock = bedrock ?? throw new ArgumentNullException(nameof(bedrock));
            _logger = logger;

            _logger.LogInformation(
                "EmbeddingService initialized with Bedrock model: {Model}, Vector size: {VectorSize}",
                _options.EmbeddingModel,
                _options.VectorSize);
        }

        /// <summary>
        /// Generates an embedding for a single text chunk.
        /// </summary>
        public async Task<float[]> EmbedAsync(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                _logger.LogWarning("Empty text provided for embedding, returning zero vector");
                return new float[_options.VectorSize];
            }

            var truncatedText = TruncateText(text, 8000); // Titan max context
            
            var results = await EmbedWithRetryAsync([truncatedText]);
            // One input gives one result, so the zero-vector fallback applies only if the result
            // list comes back empty.
            return results.FirstOrDefault() ?? new float[_options.VectorSize];
        }

        /// <summary>
        /// Generates embeddings for multiple text chunks.
        /// </summary>
        public async Task<List<float[]>> EmbedBatchAsync(IEnumerable<string> texts)
        {
            var textList = texts.ToList();
            // Empty input returns an empty list without any model call.
            if (!textList.Any())
            {
                return [];
            }

            var allResults = new List<float[]>();
            
            // Groups run one after another: 23 texts become groups of 10, 10 and 3, and their
            // results are appended in input order.
            for (var i = 0; i < textList.Count; i += BatchSize)
            {
                var batch = textList
                    .Skip(i)
                    .Take(BatchSize)
                    .Select(t => TruncateText(t, 8000))
                    .ToList();

                var batchResults = await EmbedWithRetryAsync(batch);
                allResults.AddRange(batchResults);
            }

            return allResults;
        }

        /// <summary>
        /// Generates embeddings for multiple text chunks as one outcome; a failure is returned, not thrown.
        /// </summary>
        public async Task<EmbeddingBatch> EmbedBatchAsync(IReadOnlyList<string> texts, CancellationToken cancellationToken)
        {
            try
            {
                // Delegates to the list overload, so the same truncation, grouping and retry
                // apply.
                return EmbeddingBatch.Of(await EmbedBatchAsync((IEnumerable<string>)texts).ConfigureAwait(false));
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                return EmbeddingBatch.Failed(ex.Message);
            }
        }

        private async Task<List<float[]>> EmbedWithRetryAsync(IReadOnlyList<string> texts)
        {
            Exception? lastException = null;

            for (var attempt = 1; attempt <= MaxRetries; attempt++)
            {
                try
                {
                    // Retries the whole group, so texts that succeeded in a failed attempt are
                    // embedded again.
                    return await CallBedrockAsync(texts);
                }
                catch (Exception ex) when (attempt < MaxRetries)
                {
                    lastException = ex;
                    // Waits 2^attempt seconds: 2 s after the first failure and 4 s after the
                    // second.
                    var delay = TimeSpan.FromSeconds(Math.Pow(2, attempt));
                    _logger.LogWarning(
                        ex,
                        "Bedrock embedding request failed (attempt {Attempt}/{MaxRetries}). Retrying in {Delay}s...",
                        attempt,
                        MaxRetries,
                        delay.TotalSeconds);
                    await Task.Delay(delay);
                }
            }

            _logger.LogError(lastException, "Failed to embed texts after {MaxRetries} attempts", MaxRetries);
            throw lastException ?? new System.Exception("Embedding failed for unknown reason");
        }

        private async Task<List<float[]>> CallBedrockAsync(IReadOnlyList<string> texts)
        {
            // An indexed array is used because tasks finish in any order and each one writes only
            // its own slot.
            var results = new float[texts.Count][];
            using var gate = new SemaphoreSlim(MaxConcurrentInvocations);

            await Task.WhenAll(texts.Select(async (text, index) =>
            {
                // Blank text never reaches Bedrock, which refuses it, and yields an all-zero
                // vector of the configured size, as in EmbedAsync.
                if (string.IsNullOrWhiteSpace(text))
                {
                    results[index] = new float[_options.VectorSize];
                    return;
                }

                // The permit is taken after the blank check, so zero-vector slots never hold one
                // of the four permits.
                await gate.WaitAsync().ConfigureAwait(false);
                try
                {
                    // Each text is sent alone as a JSON object with an inputText property, so a
                    // group of ten makes ten separate requests.
                    var payload = JsonSerializer.Serialize(new { inputText = text });
                    var payloadBytes = Encoding.UTF8.GetBytes(payload);

                    var responseString = await _bedrock.InvokeModelAsync(
                        _options.EmbeddingModel,
                        "application/json",
                        "application/json",
                        payloadBytes).ConfigureAwait(false);

                    if (string.IsNullOrWhiteSpace(responseString))
                    {
                        throw new InvalidOperationException("Bedrock returned empty response body.");
                    }

                    // Expects a JSON object with an embedding array of numbers; any other shape
                    // throws, which faults Task.WhenAll and fails the whole attempt.
                    using var doc = JsonDocument.Parse(responseString);
                    if (!doc.RootElement.TryGetProperty("embedding", out var embeddingElement))
                    {
                        throw new InvalidOperationException("Bedrock response missing embedding field.");
                    }

                    var vector = embeddingElement.EnumerateArray().Select(x => x.GetSingle()).ToArray();
                    // A size mismatch only logs a warning, and the vector is stored at its actual
                    // length.
                    if (vector.Length != _options.VectorSize)
                    {
                        _logger.LogWarning(
                            "Vector dimension mismatch: expected {Expected}, got {Actual}. Update VECTOR_SIZE to match the model.",
                            _options.VectorSize,
                            vector.Length);
                    }

                    results[index] = vector;
                }
                finally
                {
                    // Released in finally so a failed call still frees its permit for the
                    // remaining texts.
                    gate.Release();
                }
            })).ConfigureAwait(false);

            return results.ToList();
        }

        private static string TruncateText(string text, int maxChars)
        {
            // Null and empty text pass through unchanged; CallBedrockAsync gives them a zero vector.
            if (string.IsNullOrEmpty(text) || text.Length <= maxChars)
            {
                return text;
            }

            // Longer text is cut by TruncateAtWord at maxChars, and the three-character suffix is
            // added after the cut.
            return text.TruncateAtWord(maxChars) + "...";
        }

        public void Dispose()
        {
            // No unmanaged resources to dispose currently
        }
    }
}
