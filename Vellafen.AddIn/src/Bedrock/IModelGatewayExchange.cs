/*
 * Sends gateway requests built by a factory, so each send can create a fresh message.
 */
namespace Vellafen.AddIn.Core.Bedrock;

internal interface IModelGatewayExchange
{
    Task<HttpResponseMessage> SendAsync(Func<HttpRequestMessage> request, CancellationToken ct);

    Task<HttpResponseMessage> SendStreamAsync(Func<HttpRequestMessage> request, CancellationToken ct);
}
