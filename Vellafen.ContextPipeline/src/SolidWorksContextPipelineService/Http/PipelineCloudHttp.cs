/*
 * Stores one process-wide token factory. ApplySessionHeaders calls it for each request and sets a
 * Bearer Authorization header only when it returns non-blank text, so requests carry no token
 * until SetSessionFactory supplies a factory.
 */
using System;
using System.Net.Http.Headers;

namespace Vellafen.ContextPipeline.SolidWorksContextPipelineService.Http;

/// <summary>Shared helpers for pipeline HTTP calls to the hosted VELLAFEN API.</summary>
public static class PipelineCloudHttp
{
    private static Func<string?>? _tokenFactory;

    public static void SetSessionFactory(Func<string?>? tokenFactory)
    {
        _tokenFactory = tokenFactory;
    }

    public static void ApplySessionHeaders(System.Net.Http.HttpRequestMessage request)
    {
        var token = _tokenFactory?.Invoke();
        if (string.IsNullOrWhiteSpace(token))
        {
            return;
        }

        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }
}
