using System;

namespace Vellafen.Shared
{
    // The installer feed's decisions about which host serves a client and whether an
    // update may or must be offered.
    public static class InstallerFeedPolicy
    {
        public const string ClientVersionHeader = "X-Vellafen-Version";
        /// <summary>
        /// A version string that marks the absence of an update.
        /// </summary>
        public const string NoUpdateVersion = "0.0.0.0";

        public static readonly Version MinBlobCapableVersion = new Version(1, 3, 2099, 0);

        // An unparsable version counts as older than the blob-capable minimum.
        public static bool RequiresLegacyHost(string clientVersion, bool legacyFleetRetired)
        {
            // Once the legacy fleet is retired, every client is served by the blob host, whatever
            // its version.
            if (legacyFleetRetired)
                return false;
            // A parse failure yields true, so a missing or malformed version header is sent to the
            // legacy host.
            return !Version.TryParse(clientVersion, out var version) || !(version >= MinBlobCapableVersion);
        }

        public static bool CanOfferUpdate(bool requiresLegacyHost, string legacyUrl)
        {
            // A legacy client can be offered an update only when a legacy URL is configured.
            return !requiresLegacyHost || !string.IsNullOrWhiteSpace(legacyUrl);
        }

        public static bool UpdateIsMandatory(string clientVersion, string minimumSupportedVersion)
        {
            // Either version failing to parse makes the update optional, never mandatory.
            if (!Version.TryParse(minimumSupportedVersion, out var minimum))
                return false;
            if (!Version.TryParse(clientVersion, out var client))
                return false;
            return client < minimum;
        }
    }
}
