using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Amazon.BedrockRuntime.Model;

namespace Vellafen.AddIn.Core.Bedrock;

/// <summary>
/// Disposable because implementations hold service connections.
/// </summary>
public interface IBedrockChatClient : IDisposable
{
    /// <summary>
    /// Lets callers check for a usable credential before sending.
    /// </summary>
    bool HasApiKey { get; }
    /// <summary>
    /// A null modelOverride leaves the model choice to the implementation.
    /// </summary>
    Task<string> SendChatAsync(string prompt, CancellationToken cancellationToken = default, string? modelOverride = null);

    /// <summary>Single non-streaming <c>Converse</c> with tool definitions (Composer v2.3 tool loop).</summary>
    Task<ConverseResponse> ConverseWithToolsAsync(ConverseRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// ConverseStream over the bound credential variant. Throws on any error
    /// (auth/model/region), including a server fault MID-stream.
    /// </summary>
    IAsyncEnumerable<BedrockWireStreamEvent> ConverseStreamWireAsync(
        ConverseStreamRequest request, CancellationToken cancellationToken = default);
}
