/*
 * Two checks of the pipeline's AI services. In the first, an in-process CloudServer gets one
 * account, and a sign-in yields an access token. A small PNG is written, and VELLAFEN_API_BASE_URL
 * plus the session factory are pointed at that server before VisionService analyses the image. A
 * finally block restores the variable, the session factory and the cache, and deletes the image.
 * The second feeds EmbeddingService a fake client that rejects blank text, and checks how a batch
 * with one blank entry comes back.
 */
extern alias cp;

using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;
using System.Text;
using cp::Vellafen.ContextPipeline.SolidWorksContextPipelineService.Http;
using cp::Vellafen.ContextPipeline.SolidWorksContextPipelineService.Models;
using cp::Vellafen.ContextPipeline.SolidWorksContextPipelineService.Services.AI;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using VellafenCloud;
using Xunit;

namespace Vellafen.Tests.ContextPipeline;

/// <summary>
/// Tests in one xUnit collection do not run in parallel, which keeps this test's change to the
/// shared environment variable from leaking into others in the collection.
/// </summary>
[Collection("VELLAFEN_API_BASE_URL")]
public class VisionRequestTests
{
    [Fact]
    public async Task A_screenshot_goes_to_the_hosted_converse_endpoint_and_its_reply_comes_back()
    {
        var settings = new CloudSettings();
        settings.Accounts.Add(new CloudAccount { Email = "vision@example.test", Password = "pw", Name = "V" });
        using var server = new CloudServer(settings);
        server.Start();
        string token;
        using (var http = new HttpClient())
        {
            var signIn = await http.PostAsync(server.BaseUrl + "/api/auth/signin", new StringContent(
                new JObject { ["email"] = "vision@example.test", ["password"] = "pw" }.ToString(), Encoding.UTF8, "application/json"));
            // The token is the accessToken field of the sign-in reply; the null-forgiving operator
            // lets a missing field fail the test.
            token = JObject.Parse(await signIn.Content.ReadAsStringAsync())["accessToken"]!.ToString();
        }

        var image = Path.Combine(Path.GetTempPath(), "vellafen-vision-" + Path.GetRandomFileName() + ".png");
        // A 64 by 48 solid-colour bitmap is enough for a real PNG file to send.
        using (var bitmap = new Bitmap(64, 48))
        {
            using (var g = Graphics.FromImage(bitmap)) g.Clear(Color.SteelBlue);
            bitmap.Save(image, ImageFormat.Png);
        }

        // The previous value, possibly null, is kept so the finally block can put it back.
        var previousUrl = Environment.GetEnvironmentVariable("VELLAFEN_API_BASE_URL");
        Environment.SetEnvironmentVariable("VELLAFEN_API_BASE_URL", server.BaseUrl);
        // The cache is cleared both after pointing the variable at the test server and after
        // restoring it, so a value cached under one setting is not used under the other.
        PipelineApiBase.ClearCache();
        // Every request the pipeline makes gets the token signed in above.
        PipelineCloudHttp.SetSessionFactory(() => token);
        try
        {
            var options = Options.Create(new AiOptions());
            var vision = new VisionService(options, BedrockPipelineClientFactory.Create(options, NullLoggerFactory.Instance),
                NullLogger<VisionService>.Instance);

            var reply = await vision.AnalyzeImageAsync(image, "Describe the bracket in this view.");

            Assert.False(string.IsNullOrWhiteSpace(reply));
        }
        finally
        {
            PipelineCloudHttp.SetSessionFactory(null);
            Environment.SetEnvironmentVariable("VELLAFEN_API_BASE_URL", previousUrl);
            PipelineApiBase.ClearCache();
            File.Delete(image);
        }
    }

    [Fact]
    public async Task A_blank_chunk_in_an_embedding_batch_gets_a_zero_vector_and_the_other_chunks_their_own()
    {
        // VectorSize 3 matches the fake's three-element embedding, so the zero vector for a blank
        // chunk has the same length as a real one.
        var embeddings = new EmbeddingService(Options.Create(new AiOptions { VectorSize = 3 }), new RefusesBlankInput(),
            NullLogger<EmbeddingService>.Instance);

        var vectors = await embeddings.EmbedBatchAsync(new[] { "bracket", "", "flange" });

        // "bracket" and "flange" each get [1,1,1] from the fake; the blank middle entry gets
        // [0,0,0], and the order of the batch is kept.
        Assert.Equal(new[] { new[] { 1f, 1f, 1f }, new float[3], new[] { 1f, 1f, 1f } }, vectors);
    }

    /// <summary>Answers an embedding request as the model does: a blank input text is refused.</summary>
    private sealed class RefusesBlankInput : IBedrockRegionFallbackClient
    {
        /// <summary>
        /// The embedding path is not expected to call this; if it does, the test fails with
        /// NotSupportedException.
        /// </summary>
        public Task<Amazon.BedrockRuntime.Model.ConverseResponse> ConverseAsync(Amazon.BedrockRuntime.Model.ConverseRequest request) => throw new NotSupportedException();

        /// <summary>
        /// The request body is parsed as JSON; a null or empty inputText throws an error shaped
        /// like the model's 400 reply, and any other text gets the fixed [1,1,1] embedding.
        /// </summary>
        public Task<string> InvokeModelAsync(string modelId, string contentType, string accept, byte[] body) =>
            string.IsNullOrEmpty((string?)JObject.Parse(Encoding.UTF8.GetString(body))["inputText"])
                ? throw new InvalidOperationException("Bedrock invoke-model API error 400: inputText is empty")
                : Task.FromResult("{\"embedding\":[1,1,1]}");
    }
}
