// Replacement for HttpRequestException.HttpRequestError of newer .NET, which net48 lacks: the kind of failure,
// read from the exception's inner WebException or SocketException.
using System.Net.Sockets;

namespace System.Net.Http;

/// <summary>What kind of failure ended an HTTP request.</summary>
internal enum HttpRequestError
{
    Unknown,
    NameResolutionError,
    ConnectionError,
}

internal static class HttpRequestErrorOf
{
    extension(HttpRequestException exception)
    {
        /// <summary>The kind of failure: the name did not resolve, or no connection was made; else unknown.</summary>
        public HttpRequestError HttpRequestError => Of(exception.InnerException);
    }

    private static HttpRequestError Of(Exception? inner) => inner switch
    {
        WebException { Status: WebExceptionStatus.NameResolutionFailure or WebExceptionStatus.ProxyNameResolutionFailure } =>
            HttpRequestError.NameResolutionError,
        WebException { Status: WebExceptionStatus.ConnectFailure } => HttpRequestError.ConnectionError,
        SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.NoData or SocketError.TryAgain } =>
            HttpRequestError.NameResolutionError,
        SocketException => HttpRequestError.ConnectionError,
        WebException { InnerException: { } deeper } => Of(deeper),
        _ => HttpRequestError.Unknown,
    };
}
