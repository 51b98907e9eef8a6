using Vellafen.AddIn.Utils;

namespace Vellafen.AddIn.Core.Version;

/// <summary>
/// Which installer URLs the add-in downloads or hands to the browser: an absolute URL on the
/// VELLAFEN API's host, the site's host or a subdomain of the site, over https (plain http only
/// on a loopback host).
/// </summary>
internal static class InstallerUrlPolicy
{
    public static bool IsAllowed(string? url, out string reason)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
        {
            reason = "the installer URL is not an absolute URL";
            return false;
        }

        if (uri.Scheme != Uri.UriSchemeHttps && !(uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback))
        {
            reason = $"the installer URL uses {uri.Scheme}, not https";
            return false;
        }

        var apiHost = HostOf(VellafenApiBase.TryGetBaseUrl());
        var siteHost = HostOf(VellafenApiBase.TryGetSiteBaseUrl());
        if (apiHost is null && siteHost is null)
        {
            reason = "no VELLAFEN API base URL is configured to check the installer host against";
            return false;
        }

        var host = uri.Host;
        if (SameHost(host, apiHost) || SameHost(host, siteHost)
            || (siteHost is not null && host.EndsWith("." + siteHost, StringComparison.OrdinalIgnoreCase)))
        {
            reason = string.Empty;
            return true;
        }

        reason = $"the installer host '{host}' is not a VELLAFEN host";
        return false;
    }

    private static string? HostOf(string? baseUrl) =>
        !string.IsNullOrWhiteSpace(baseUrl) && Uri.TryCreate(baseUrl.Trim(), UriKind.Absolute, out var uri)
            ? uri.Host
            : null;

    private static bool SameHost(string host, string? other) =>
        other is not null && string.Equals(host, other, StringComparison.OrdinalIgnoreCase);
}
