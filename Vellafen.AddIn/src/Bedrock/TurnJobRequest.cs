/*
 * Builds an HTTP request from a method, a job id and content.
 */
namespace Vellafen.AddIn.Core.Bedrock;

internal delegate HttpRequestMessage TurnJobRequest(HttpMethod method, string jobId, HttpContent content);
