/*
 * Produces text descriptions of CAD screenshots by sending image files and a prompt to the
 * configured chat model through IBedrockRegionFallbackClient.ConverseAsync. AnalyzeImageAsync
 * handles one file, and AnalyzeImagesAsync packs several files into one user message. Both check
 * the path, model, extension and size before any request is sent. Both report failures by logging
 * a reason and returning null, whether the failure comes from validation, reading, the API or an
 * empty reply. The model id is read once from AiOptions.ChatModel when the service is built, and a
 * reply is formed by joining the text blocks of the model's output message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Amazon.BedrockRuntime.Model;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Vellafen.ContextPipeline.SolidWorksContextPipelineService.Models;
using ConverseResponse = Amazon.BedrockRuntime.Model.ConverseResponse;

namespace Vellafen.ContextPipeline.SolidWorksContextPipelineService.Services.AI;

public sealed class VisionService : IDisposable
{
    /// <summary>
    /// The lookup ignores case, so "VIEW.PNG" passes; only these five extensions ever yield a
    /// format.
    /// </summary>
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".gif", ".webp"
    };

    /// <summary>
    /// This is 20,971,520 bytes. AnalyzeImageAsync applies it to one file, and AnalyzeImagesAsync
    /// applies it to the combined size of all files.
    /// </summary>
    private const int MaxImageSizeBytes = 20 * 1024 * 1024;

    private readonly IBedrockRegionFallbackClient _bedrock;
    private readonly AiOptions _options;
    private readonly ILogger<VisionService> _logger;
    private readonly string _model;

    public VisionService(
        IOptions<AiOptions> options,
        IBedrockRegionFallbackClient bedrock,
        ILogger<VisionService> logger)
    {
        if (options == null) throw new ArgumentNullException(nameof(options));
        _bedrock = bedrock ?? throw new ArgumentNullException(nameof(bedrock));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _options = options.Value;
        // Read once, so later changes to the options are not seen. A null model becomes empty,
        // which IsVisionCapableModel rejects, so every call then returns null.
        _model = _options.ChatModel ?? string.Empty;
        _logger.LogInformation("VisionService initialized with model: {Model}", _model);
    }

    /// <summary>
    /// The checks run in this order: blank path, missing file, model, extension, read, empty, size.
    /// The first failure ends the call before a request is built. An explicit null prompt also
    /// falls back to the default text.
    /// </summary>
    public async Task<string?> AnalyzeImageAsync(string imagePath, string? prompt = "Describe this CAD model in technical detail.")
    {
        if (string.IsNullOrWhiteSpace(imagePath))
        {
            _logger.LogDebug("Vision: image path is null or empty.");
            return null;
        }

        if (!File.Exists(imagePath))
        {
            _logger.LogWarning("Vision: image file does not exist: {Path}", imagePath);
            return null;
        }

        if (!IsVisionCapableModel(_model))
        {
            _logger.LogDebug("Vision: ChatModel is not vision-capable (use a Claude model for vision): {Model}", _model);
            return null;
        }

        var format = GetImageFormatFromPath(imagePath);
        if (string.IsNullOrEmpty(format))
        {
            _logger.LogWarning("Vision: unsupported image format for: {Path}", imagePath);
            return null;
        }

        byte[] imageBytes;
        try
        {
            // The whole file is loaded into memory before the size check runs.
            imageBytes = await File.ReadAllBytesAsync(imagePath).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Vision: failed to read image file: {Path}", imagePath);
            return null;
        }

        if (imageBytes.Length == 0)
        {
            _logger.LogWarning("Vision: image file is empty: {Path}", imagePath);
            return null;
        }

        // A file of exactly 20,971,520 bytes is accepted; one more byte is rejected.
        if (imageBytes.Length > MaxImageSizeBytes)
        {
            _logger.LogWarning("Vision: image too large ({Size} bytes, max {Max}): {Path}", imageBytes.Length, MaxImageSizeBytes, imagePath);
            return null;
        }

        // The image block comes before the prompt text in the same user message.
        var userContent = new List<ContentBlock>
        {
            new ContentBlock
            {
                Image = new ImageBlock
                {
                    Format = format,
                    Source = new ImageSource { Bytes = new MemoryStream(imageBytes) }
                }
            },
            new ContentBlock
            {
                Text = prompt ?? "Describe this CAD model in technical detail."
            }
        };

        try
        {
            var request = new ConverseRequest
            {
                ModelId = _model,
                System = new List<SystemContentBlock>
                {
                    new SystemContentBlock
                    {
                        Text = "You are VELLAFEN, an expert at describing SolidWorks CAD model screenshots. Provide a concise technical description of the geometry, features, and layout shown."
                    }
                },
                Messages = new List<Message>
                {
                    new Message { Role = ConversationRole.User, Content = userContent }
                },
                InferenceConfig = new InferenceConfiguration { MaxTokens = 2048, Temperature = 0.3f }
            };

            // Any exception thrown here, including the HTTP status errors raised by the remote
            // client, is caught below and turned into null.
            var response = await _bedrock.ConverseAsync(request).ConfigureAwait(false);

            // Null content counts as a failure. An empty content list falls through and fails the
            // text check instead.
            if (response.Output?.Message?.Content == null)
            {
                _logger.LogWarning("Vision: Bedrock returned empty response content.");
                return null;
            }

            var sb = new StringBuilder();
            // Non-text blocks are skipped, and text pieces are joined with no separator: "Bracket"
            // and " with holes" become "Bracket with holes".
            foreach (var block in response.Output.Message.Content)
            {
                if (block.Text != null)
                    sb.Append(block.Text);
            }

            var text = sb.ToString().Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                _logger.LogWarning("Vision: Bedrock returned empty text content.");
                return null;
            }

            _logger.LogInformation("Vision analysis complete ({Length} chars)", text.Length);
            return text;
        }
        catch (Exception ex)
        {
            // API failures return null just as invalid input does, so only the log shows which
            // case occurred.
            _logger.LogError(ex, "Vision: Bedrock API error: {Message}", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Sends multiple image files in one Converse request (e.g. neutral + trimetric views).
    /// </summary>
    public async Task<string?> AnalyzeImagesAsync(List<string> imagePaths, string prompt)
    {
        if (imagePaths == null || imagePaths.Count == 0)
        {
            _logger.LogDebug("Vision: no image paths provided.");
            return null;
        }

        // The model is checked before any file is read, so an unsupported model never touches the
        // disk.
        if (!IsVisionCapableModel(_model))
        {
            _logger.LogDebug("Vision: ChatModel is not vision-capable: {Model}", _model);
            return null;
        }

        var userContent = new List<ContentBlock>();
        long totalBytes = 0;
        // One bad file aborts the whole call, so a partial set of images is never sent. Images are
        // added in the order of imagePaths.
        foreach (var imagePath in imagePaths)
        {
            if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
            {
                _logger.LogWarning("Vision: image missing or invalid: {Path}", imagePath);
                return null;
            }

            var format = GetImageFormatFromPath(imagePath);
            if (string.IsNullOrEmpty(format))
            {
                _logger.LogWarning("Vision: unsupported format for: {Path}", imagePath);
                return null;
            }

            byte[] imageBytes;
            try
            {
                imageBytes = await File.ReadAllBytesAsync(imagePath).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Vision: failed to read: {Path}", imagePath);
                return null;
            }

            // The limit is checked against the running total. With three 8 MiB files, the first
            // two bring the total to 16 MiB, and the third would make 24 MiB, which is over 20
            // MiB, so the call returns null.
            if (imageBytes.Length == 0 || totalBytes + imageBytes.Length > MaxImageSizeBytes)
            {
                _logger.LogWarning("Vision: image empty or total size over limit.");
                return null;
            }

            totalBytes += imageBytes.Length;
            userContent.Add(new ContentBlock
            {
                Image = new ImageBlock
                {
                    Format = format,
                    Source = new ImageSource { Bytes = new MemoryStream(imageBytes) }
                }
            });
        }

        // The prompt goes last, after every image block.
        userContent.Add(new ContentBlock { Text = prompt ?? "Describe these CAD model views in technical detail." });

        try
        {
            var request = new ConverseRequest
            {
                ModelId = _model,
                System = new List<SystemContentBlock>
                {
                    new SystemContentBlock
                    {
                        Text = "You are VELLAFEN, an expert at describing SolidWorks CAD model screenshots. Provide a concise technical description of the geometry, features, and layout shown across the views."
                    }
                },
                Messages = new List<Message>
                {
                    new Message { Role = ConversationRole.User, Content = userContent }
                },
                InferenceConfig = new InferenceConfiguration { MaxTokens = 2048, Temperature = 0.3f }
            };

            var response = await _bedrock.ConverseAsync(request).ConfigureAwait(false);

            if (response.Output?.Message?.Content == null)
            {
                _logger.LogWarning("Vision: Bedrock returned empty response content.");
                return null;
            }

            var sb = new StringBuilder();
            foreach (var block in response.Output.Message.Content)
            {
                if (block.Text != null)
                    sb.Append(block.Text);
            }

            var text = sb.ToString().Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                _logger.LogWarning("Vision: Bedrock returned empty text content.");
                return null;
            }

            _logger.LogInformation("Vision analysis complete ({Count} images, {Length} chars)", imagePaths.Count, text.Length);
            return text;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Vision: Bedrock API error: {Message}", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// The "gpt" check runs first, so an id that contains both "gpt" and "claude" is rejected.
    /// "global.anthropic.claude-sonnet-4-6" returns true.
    /// </summary>
    private static bool IsVisionCapableModel(string modelId)
    {
        if (string.IsNullOrWhiteSpace(modelId)) return false;
        // GPT and other non-Claude models don't support image blocks in Converse API
        if (modelId.IndexOf("gpt", StringComparison.OrdinalIgnoreCase) >= 0)
            return false;
        // Claude models support vision (e.g. claude-sonnet-4-20250514, anthropic.claude-3-5-sonnet-*)
        if (modelId.IndexOf("claude", StringComparison.OrdinalIgnoreCase) >= 0)
            return true;
        // Ids that contain neither substring are treated as not vision-capable.
        return false;
    }

    /// <summary>
    /// Returns null when there is no extension or it is not in SupportedExtensions. Otherwise it
    /// returns the extension in lower case without the dot, so ".JPG" becomes "jpg" and then
    /// "jpeg", and ".webp" becomes "webp".
    /// </summary>
    private static string? GetImageFormatFromPath(string path)
    {
        var ext = Path.GetExtension(path);
        if (string.IsNullOrEmpty(ext) || !SupportedExtensions.Contains(ext))
            return null;
        var format = ext.TrimStart('.').ToLowerInvariant();
        return format == "jpg" ? "jpeg" : format;
    }

    /// <summary>
    /// Empty because the service holds no resources of its own.
    /// </summary>
    public void Dispose()
    {
    }
}
