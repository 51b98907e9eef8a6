/*
 * Adds build, model lineup and, when a device id exists, device headers to each outgoing request.
 * Empty values are skipped, and failures in the device lookups become empty strings so they cannot
 * stop a request.
 */
using System.Net.Http;
using Vellafen.AddIn.Core.Auth;
using Vellafen.AddIn.Core.Version;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Api;

// The identity stamp the gateway reads.
internal static class VellafenClientHeaders
{
    public static void Stamp(HttpRequestMessage request)
    {
        BuildIdentity build = BuildIdentity.Running;

        Add(request, "X-Vellafen-Version", build.Version.ToString());
        Add(request, "X-Vellafen-Build-Channel", build.Channel);
        Add(request, "X-Vellafen-Build-Commit", build.Commit);
        Add(request, "X-Vellafen-Lineup-Version", ModelRegistry.Current.VersionToken);

        string device = Device();

        // With no device id, neither device header is sent, even when a friendly name could be
        // read.
        if (device.Length == 0)
            return;

        Add(request, "X-Vellafen-Device", device);
        Add(request, "X-Vellafen-Device-Name", FriendlyName());
    }

    private static void Add(HttpRequestMessage request, string name, string value)
    {
        if (value.Length == 0)
            return;

        // Skips header-format validation, so unusual characters in a value do not throw.
        request.Headers.TryAddWithoutValidation(name, value);
    }

    private static string Device()
    {
        try { return DeviceIdentity.Current() ?? ""; } catch { return ""; }
    }

    private static string FriendlyName()
    {
        try { return DeviceIdentity.FriendlyName(); } catch { return ""; }
    }
}
