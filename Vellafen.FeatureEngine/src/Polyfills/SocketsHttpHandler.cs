// SocketsHttpHandler (newer than net48), which neither the Polyfill package nor a served package gives: on .NET
// Framework the handler is HttpClientHandler, and pooled connections follow ServicePointManager.
namespace System.Net.Http
{
    public class SocketsHttpHandler : HttpClientHandler
    {
        /// <summary>How long a pooled connection lives; DNS answers are refreshed on that period.</summary>
        public TimeSpan PooledConnectionLifetime
        {
            get => TimeSpan.FromMilliseconds(ServicePointManager.DnsRefreshTimeout);
            set => ServicePointManager.DnsRefreshTimeout = (int)value.TotalMilliseconds;
        }
    }
}
