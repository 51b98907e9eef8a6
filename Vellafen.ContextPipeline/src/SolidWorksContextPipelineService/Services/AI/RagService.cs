/*
 * Answers questions about a SolidWorks model by sending retrieved vector search results and the
 * question to a Bedrock chat model. BuildRagPrompt turns the results, sorted by score, into a
 * numbered text prompt with fixed instructions. AnswerWithRagAsync sends that prompt as the system
 * text and the question as the user message through ConverseAsync. With no results, the call is
 * skipped and a fixed reply is returned. Empty model output, or any exception during the call,
 * falls back to SimulateResponse, which builds a keyword-driven listing from the top five results,
 * so callers get a string rather than an error from the model call.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Vellafen.ContextPipeline.SolidWorksContextPipelineService.Models;
using Vellafen.ContextPipeline.SolidWorksContextPipelineService.Extensions;
using System.Text;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using Amazon.BedrockRuntime.Model;

namespace Vellafen.ContextPipeline.SolidWorksContextPipelineService.Services.AI
{
    /// <summary>
    /// RAG (Retrieval-Augmented Generation) service for SolidWorks models via Amazon Bedrock.
    /// Combines vector search results with an LLM to generate informed answers.
    /// </summary>
    public sealed class RagService : IDisposable
    {
        private readonly IBedrockRegionFallbackClient _bedrock;
        private readonly AiOptions _options;
        private readonly ILogger<RagService> _logger;
        /// <summary>
        /// Chat model id, fixed at construction: ChatModel trimmed, or a built-in default id when
        /// ChatModel is null or blank.
        /// </summary>
        private readonly string _model;

        public RagService(
            IOptions<AiOptions> options,
            IBedrockRegionFallbackClient bedrock,
            ILogger<RagService> logger)
        {
            _options = options.Value;
            _bedrock = bedrock ?? throw new ArgumentNullException(nameof(bedrock));
            _logger = logger;
            _model = string.IsNullOrWhiteSpace(_options.ChatModel)
                ? "global.anthropic.claude-sonnet-4-6"
                : _options.ChatModel.Trim();

            _logger.LogInformation("RagService initialized with Bedrock model: {Model}", _model);
        }

        /// <summary>
        /// Builds a well-structured prompt for RAG generation.
        /// </summary>
        public string BuildRagPrompt(string question, List<VectorSearchResult> contexts)
        {
            var sb = new StringBuilder();
            
            // System prompt with instructions
            sb.AppendLine("You are VELLAFEN, an expert AI assistant for SolidWorks CAD models.");
            sb.AppendLine("Your role is to help engineers and designers understand their CAD models by answering questions based on the provided context.");
            sb.AppendLine();
            sb.AppendLine("IMPORTANT GUIDELINES:");
            sb.AppendLine("1. Answer ONLY based on the provided CAD model context below");
            sb.AppendLine("2. If the answer is not in the context, clearly state that you don't have that information");
            sb.AppendLine("3. Use technical CAD terminology appropriately");
            sb.AppendLine("4. When referencing features, use their exact names from the context");
            sb.AppendLine("5. If asked about dimensions, positions, or properties, cite the specific values from context");
            sb.AppendLine();
            
            // Context section
            sb.AppendLine("=== CAD MODEL CONTEXT ===");
            sb.AppendLine();

            // Iterates a copy sorted by descending score and numbers it from 1 in that order, so
            // Context 1 is the highest-scoring result whatever the input order.
            foreach (var (result, i) in contexts
                .OrderByDescending(c => c.Score)
                .Select((p, i) => (p, i)))
            {
                // A missing key becomes null, and AsStringOrEmpty then converts the value for
                // printing; the same pattern is used for each field below.
                var name = (result.Payload.TryGetValue("name", out var nameVal) ? nameVal : null).AsStringOrEmpty();
                var featureType = (result.Payload.TryGetValue("feature_type", out var typeVal) ? typeVal : null).AsStringOrEmpty();
                var chunkType = (result.Payload.TryGetValue("chunk_type", out var chunkVal) ? chunkVal : null).AsStringOrEmpty();
                var featureCategory = (result.Payload.TryGetValue("feature_category", out var catVal) ? catVal : null).AsStringOrEmpty();
                var text = (result.Payload.TryGetValue("text", out var textVal) ? textVal : null).AsStringOrEmpty();
                var path = (result.Payload.TryGetValue("path", out var pathVal) ? pathVal : null).AsStringOrEmpty();
                
                // F2 rounds the score to two decimals, so 0.8734 prints as 0.87.
                sb.AppendLine($"[Context {i + 1}] (Relevance: {result.Score:F2})");
                sb.AppendLine($"Type: {chunkType} | Feature: {featureType ?? "N/A"} | Category: {featureCategory ?? "N/A"}");
                sb.AppendLine($"Name: {name}");

                // Path is printed only when non-empty, while the type, feature, category and name
                // lines are always printed, even if blank.
                if (!string.IsNullOrEmpty(path))
                {
                    sb.AppendLine($"Path: {path}");
                }

                // When the payload has text, it forms the whole body; the extra-field listing
                // below is used only when text is empty.
                if (!string.IsNullOrEmpty(text))
                {
                    sb.AppendLine("Content:");
                    sb.AppendLine(text);
                }
                else
                {
                    // Include any other relevant payload fields
                    foreach (var kvp in result.Payload)
                    {
                        // Skips identifier, hash and flag keys, plus the fields already printed
                        // above, so only the remaining descriptive fields are listed.
                        if (kvp.Key is not ("name" or "path" or "hash" or "text" or "feature_type" 
                            or "chunk_key" or "native_id" or "org_id" or "doc_id" or "project_id" 
                            or "chunk_type" or "is_summary" or "doc_type" or "feature_category"))
                        {
                            var strVal = kvp.Value.AsStringOrEmpty();
                            // Values of 200 characters or more are dropped, so a 199-character
                            // value is kept and a 200-character one is not.
                            if (!string.IsNullOrEmpty(strVal) && strVal.Length < 200)
                            {
                                sb.AppendLine($"  {kvp.Key}: {strVal}");
                            }
                        }
                    }
                }

                sb.AppendLine();
                sb.AppendLine("---");
                sb.AppendLine();
            }

            sb.AppendLine("=== END OF CONTEXT ===");
            sb.AppendLine();
            // The question closes this prompt and is also sent separately as the user message by
            // AnswerWithRagAsync.
            sb.AppendLine($"User Question: {question}");
            sb.AppendLine();
            sb.AppendLine("Please provide a clear, accurate answer based on the context above. If you reference specific features, use their exact names.");

            var prompt = sb.ToString();
            
            _logger.LogDebug("RAG Prompt built with {Count} context items, total length: {Length} chars", 
                contexts.Count, prompt.Length);
            
            return prompt;
        }

        /// <summary>
        /// Generates an answer using RAG - combines retrieved context with LLM generation.
        /// </summary>
        public async Task<string> AnswerWithRagAsync(string question, List<VectorSearchResult> contexts)
        {
            // The prompt is built and logged at debug level even when contexts is empty and no
            // call follows.
            var prompt = BuildRagPrompt(question, contexts);

            _logger.LogInformation("Generating RAG response for question: '{Question}'", question);

            // With no results there is no model call, and this fixed reply is returned instead of
            // the SimulateResponse listing.
            if (contexts.Count == 0)
            {
                return "I couldn't find any relevant information in the model to answer your question. Please try rephrasing or ask about specific features that exist in the model.";
            }

            try
            {
                // The whole RAG prompt goes in as system text, the user turn carries only the raw
                // question, and output is capped at 4096 tokens with temperature 0.3.
                var request = new ConverseRequest
                {
                    ModelId = _model,
                    System = new List<SystemContentBlock>
                    {
                        new SystemContentBlock { Text = prompt }
                    },
                    Messages = new List<Message>
                    {
                        new Message
                        {
                            Role = ConversationRole.User, // 'user'
                            Content = new List<ContentBlock>
                            {
                                new ContentBlock { Text = question }
                            }
                        }
                    },
                    InferenceConfig = new InferenceConfiguration
                    {
                        MaxTokens = 4096,
                        Temperature = 0.3f
                    }
                };

                var response = await _bedrock.ConverseAsync(request);
                
                // A response with no content list falls back to the offline listing instead of
                // returning an empty string.
                if (response.Output?.Message?.Content == null)
                {
                    _logger.LogWarning("Bedrock returned empty response content for RAG.");
                    return SimulateResponse(question, contexts);
                }

                var sb = new System.Text.StringBuilder();
                // Concatenates the text of all content blocks in order and skips blocks whose Text
                // is null.
                foreach (var block in response.Output.Message.Content)
                {
                    if (block.Text != null)
                    {
                        sb.Append(block.Text);
                    }
                }

                // Trimmed so that a reply made only of whitespace counts as empty in the check
                // below.
                var answer = sb.ToString().Trim();
                
                if (string.IsNullOrWhiteSpace(answer))
                {
                    _logger.LogWarning("Bedrock returned empty text content for RAG.");
                    return SimulateResponse(question, contexts);
                }

                _logger.LogInformation("Successfully generated RAG response ({Length} chars)", answer.Length);
                return answer;
            }
            catch (Exception ex)
            {
                // Any exception from building the request or from the call is logged and answered
                // with SimulateResponse, so it does not reach the caller.
                _logger.LogError(ex, "Error calling Bedrock for RAG: {Message}", ex.Message);
                
                return SimulateResponse(question, contexts);
            }
        }

        /// <summary>
        /// Fallback response when Bedrock is not configured.
        /// </summary>
        private string SimulateResponse(string question, List<VectorSearchResult> contexts)
        {
            var sb = new StringBuilder();
            sb.AppendLine("[RAG Response - Bedrock not configured]");
            sb.AppendLine();
            
            // Every branch below looks only at the five highest-scoring results.
            var topResults = contexts
                .OrderByDescending(c => c.Score)
                .Take(5)
                .ToList();

            // Lower-cased once so the keyword checks ignore case; each check is a plain substring
            // test.
            var q = question.ToLowerInvariant();
            
            // Branches are tried in order and the first keyword hit wins, so 'round hole' goes to
            // the hole branch. Substring tests also match inside words, so 'around' selects the
            // fillet branch and 'database' the base branch when no earlier keyword appears.
            if (q.Contains("hole") || q.Contains("drill"))
            {
                // A result counts as a hole when 'hole' appears, in any case, in its
                // feature_category or its feature_type.
                var holes = topResults.Where(c => 
                    c.Payload.GetValueOrDefault("feature_category", null).AsStringOrEmpty().Contains("hole", StringComparison.OrdinalIgnoreCase) ||
                    c.Payload.GetValueOrDefault("feature_type", null).AsStringOrEmpty().Contains("hole", StringComparison.OrdinalIgnoreCase)).ToList();
                
                if (holes.Count > 0)
                {
                    sb.AppendLine($"Found {holes.Count} hole-related feature(s):");
                    foreach (var h in holes)
                    {
                        var name = h.Payload.GetValueOrDefault("name", null).AsStringOrEmpty();
                        var type = h.Payload.GetValueOrDefault("feature_type", null).AsStringOrEmpty();
                        sb.AppendLine($"  - {name} ({type}) [Score: {h.Score:F2}]");
                    }
                }
                else
                {
                    sb.AppendLine("No hole features found in the retrieved context.");
                }
            }
            else if (q.Contains("fillet") || q.Contains("round"))
            {
                var fillets = topResults.Where(c =>
                    c.Payload.GetValueOrDefault("feature_category", null).AsStringOrEmpty().Contains("fillet", StringComparison.OrdinalIgnoreCase) ||
                    c.Payload.GetValueOrDefault("feature_type", null).AsStringOrEmpty().Contains("fillet", StringComparison.OrdinalIgnoreCase)).ToList();
                
                // Unlike the hole branch, this branch writes no line when nothing matches, leaving
                // only the header and the closing note.
                if (fillets.Count > 0)
                {
                    sb.AppendLine($"Found {fillets.Count} fillet feature(s):");
                    foreach (var f in fillets)
                    {
                        var name = f.Payload.GetValueOrDefault("name", null).AsStringOrEmpty();
                        sb.AppendLine($"  - {name} [Score: {f.Score:F2}]");
                    }
                }
            }
            else if (q.Contains("extrude") || q.Contains("extrusion") || q.Contains("boss"))
            {
                // A result matches when its category contains 'extrusion' or its feature_type
                // contains 'extrude'; either one is enough.
                var extrusions = topResults.Where(c =>
                    c.Payload.GetValueOrDefault("feature_category", null).AsStringOrEmpty().Contains("extrusion", StringComparison.OrdinalIgnoreCase) ||
                    c.Payload.GetValueOrDefault("feature_type", null).AsStringOrEmpty().Contains("extrude", StringComparison.OrdinalIgnoreCase)).ToList();
                
                if (extrusions.Count > 0)
                {
                    sb.AppendLine($"Found {extrusions.Count} extrusion feature(s):");
                    foreach (var e in extrusions)
                    {
                        var name = e.Payload.GetValueOrDefault("name", null).AsStringOrEmpty();
                        var type = e.Payload.GetValueOrDefault("feature_type", null).AsStringOrEmpty();
                        sb.AppendLine($"  - {name} ({type}) [Score: {e.Score:F2}]");
                    }
                }
            }
            else if (q.Contains("main") || q.Contains("primary") || q.Contains("base"))
            {
                // Lists each of the top five with its type and category, without any keyword
                // filter.
                sb.AppendLine("Top relevant features from the model:");
                
                foreach (var r in topResults)
                {
                    var name = r.Payload.GetValueOrDefault("name", null).AsStringOrEmpty();
                    var ft = r.Payload.GetValueOrDefault("feature_type", null).AsStringOrEmpty();
                    var cat = r.Payload.GetValueOrDefault("feature_category", null).AsStringOrEmpty();
                    sb.AppendLine($"  - {name} ({ft ?? "unknown"}, category: {cat ?? "unknown"}) [Score: {r.Score:F2}]");
                }
            }
            else
            {
                // Default for questions with no recognised keyword: the top five with chunk type
                // and feature type.
                sb.AppendLine("Based on the retrieved context, here are the most relevant items:");
                
                foreach (var r in topResults)
                {
                    var name = r.Payload.GetValueOrDefault("name", null).AsStringOrEmpty();
                    var chunkType = r.Payload.GetValueOrDefault("chunk_type", null).AsStringOrEmpty();
                    var type = r.Payload.GetValueOrDefault("feature_type", null).AsStringOrEmpty();
                    sb.AppendLine($"  - [{chunkType}] {name} ({type ?? "N/A"}) - Relevance: {r.Score:F2}");
                }
            }
            
            sb.AppendLine();
            // Appended in every branch, including when this listing follows a failed or empty
            // Bedrock call.
            sb.AppendLine("Note: Configure AWS credentials and Bedrock model access for full natural language responses.");
            
            return sb.ToString();
        }

        public void Dispose()
        {
            // No unmanaged resources to dispose currently
        }
    }
}
