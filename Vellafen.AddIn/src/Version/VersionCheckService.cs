using Vellafen.AddIn.Core.Api;
using Vellafen.AddIn.Core.Telemetry;
using Vellafen.AddIn.Core.Usage;
using Vellafen.AddIn.Utils;
using Vellafen.Shared;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Version
{
    /// <summary>
    /// Asks the backend's version endpoint for the latest plugin version, compares it against the
    /// running build and the selected channel, and raises <see cref="UpdateAvailable"/> when an
    /// update should be offered, so the host can decide how to prompt.
    /// </summary>
    public sealed class VersionCheckService
    {
        /// <summary>
        /// Build channel of a dev build, exempt from updates in both directions.
        /// </summary>
        public const string LocalChannel = "local";

        /// <summary>
        /// Raised from <see cref="CheckAsync"/> when an update should be offered.
        /// </summary>
        public event Action<UpdateInfo> UpdateAvailable;

        /// <summary>
        /// The version of the running build.
        /// </summary>
        public static System.Version RunningVersion => BuildIdentity.Running.Version;

        /// <summary>
        /// Channel string baked into the running build; compared case-insensitively against
        /// LocalChannel by IsLocalBuild.
        /// </summary>
        public static string RunningChannel => BuildIdentity.Running.Channel;

        /// <summary>
        /// True for a dev build. The actual decision lives in <see cref="Decide"/> so tests can pin
        /// it; this property just feeds it the real channel.
        /// </summary>
        public static bool IsLocalBuild => string.Equals(RunningChannel, LocalChannel, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Whether the running build's channel, mapped through
        /// <see cref="VellafenEnvironments.ChannelOfBuild"/>, normalizes to the same channel as the
        /// selected one.
        /// </summary>
        internal static bool BuildBelongsToChannel(string runningBuildChannel, string selectedChannel)
        {
            // Both sides normalize with "stable" as the fallback, so a build channel that
            // ChannelOfBuild cannot map is compared by its own name.
            return VellafenEnvironments.NormalizeChannel(
                       VellafenEnvironments.ChannelOfBuild(runningBuildChannel) ?? runningBuildChannel, "stable")
                   == VellafenEnvironments.NormalizeChannel(selectedChannel, "stable");
        }

        /// <summary>Why a check reached its ending, so the log and telemetry can say which one it was.</summary>
        public enum CheckOutcome
        {
            /// <summary>No usable answer from the backend, or the offer is incomplete.</summary>
            Unavailable,

            /// <summary>Running the latest build.</summary>
            UpToDate,

            /// <summary>A dev build; exempt from updates in both directions.</summary>
            LocalBuild,

            /// <summary>A newer build is available and worth telling the user about.</summary>
            UpdatePrompted,

            /// <summary>A newer build exists but this install keeps failing to take it.</summary>
            AttemptsExhausted,

            /// <summary>
            /// This build is newer than the feed it follows. The installer refuses downgrades, so
            /// nothing is offered.
            /// </summary>
            AheadOfChannel,

            /// <summary>
            /// This install was built from a different channel than the selected one, and the
            /// selected channel's build is offered.
            /// </summary>
            ChannelMismatch,

            /// <summary>
            /// Channel mismatch with nothing to offer: the selected channel's build is not newer
            /// than the running one and cannot replace it, so the switch needs an uninstall first.
            /// </summary>
            ChannelBlocked,
        }

        /// <summary>
        /// Compares one check's answers and decides the outcome. <c>gateComplete</c> is whether the
        /// backend named a complete installer offer.
        /// </summary>
        internal static CheckOutcome Decide(System.Version running, System.Version latest, bool isLocalBuild,
            Func<bool> hasGivenUp, bool gateComplete, bool buildBelongsToChannel = true,
            bool canReplaceInstalled = false)
        {
            // Checked first: a dev build never reaches the channel or version comparisons, so it
            // is neither offered an update nor reported as ahead or mismatched.
            if (isLocalBuild) return CheckOutcome.LocalBuild;

            // The channel test runs before the version compare, so a mismatched install can be
            // offered a build that is equal or older when canReplaceInstalled is true.
            if (!buildBelongsToChannel)
            {
                // Nothing newer on the selected channel and no way to replace this install: there
                // is no installer worth offering.
                if (running >= latest && !canReplaceInstalled) return CheckOutcome.ChannelBlocked;

                // The give-up check runs only when an offer could otherwise follow; an incomplete
                // gate then reports Unavailable rather than a mismatch.
                return hasGivenUp()
                    ? CheckOutcome.AttemptsExhausted
                    : gateComplete
                        ? CheckOutcome.ChannelMismatch
                        : CheckOutcome.Unavailable;
            }

            // Equality uses System.Version semantics, so 1.2 and 1.2.0 differ (unset components
            // are -1) and one counts as newer than the other.
            if (running == latest) return CheckOutcome.UpToDate;

            // The installer refuses downgrades, so a build ahead of its feed gets no offer.
            if (running > latest) return CheckOutcome.AheadOfChannel;

            // hasGivenUp is a delegate so the ledger is read only on this path and on the mismatch
            // path, never for up-to-date, ahead or local builds.
            return hasGivenUp()
                ? CheckOutcome.AttemptsExhausted
                : gateComplete
                    ? CheckOutcome.UpdatePrompted
                    : CheckOutcome.Unavailable;
        }

        /// <summary>Payload the host shows when the backend reports a newer add-in.</summary>
        public sealed class UpdateInfo
        {
            /// <summary>
            /// Required so every offer names the build it points at; the other fields fall back to
            /// empty strings and "release".
            /// </summary>
            public required System.Version LatestVersion { get; init; }

            /// <summary>
            /// How this offer should be presented — passed straight through from the
            /// check response.
            /// </summary>
            public UpdateSeverity Severity { get; init; }

            public string InstallerUrl { get; init; } = "";
            public string InstallerSha256 { get; init; } = "";
            public string Channel { get; init; } = "release";
        }

        /// <summary>
        /// Never throws: every failure, including network, JSON and ledger errors, ends in
        /// Unavailable, and UpdateAvailable fires only for UpdatePrompted or ChannelMismatch.
        /// </summary>
        public async Task<CheckOutcome> CheckAsync()
        {
            try
            {
                // A missing base URL is treated as no answer rather than an error, so the check is
                // silent on an unconfigured install.
                var baseUrl = VellafenApiBase.TryGetBaseUrl();
                if (string.IsNullOrWhiteSpace(baseUrl))
                {
                    Logger.Warn("VersionCheckService: API base URL not configured, skipping version check.");
                    return CheckOutcome.Unavailable;
                }

                // TrimEnd avoids a double slash when the configured base already ends with '/'.
                var url = baseUrl.TrimEnd('/') + "/api/v1/version";
                Logger.Info($"VersionCheckService: checking {url} ({VellafenApiBase.SelectedEnvironment} environment)");

                using var resp = await VellafenApiClient.SendAsync(
                    () => new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, url),
                    timeout: VellafenApiTimeouts.Background).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    Logger.Warn($"VersionCheckService: /api/v1/version returned {(int)resp.StatusCode}");
                    return CheckOutcome.Unavailable;
                }

                // JObject.Parse throws on a non-object body; the outer catch turns that into
                // Unavailable.
                var json = JObject.Parse(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
                // A missing or null field becomes "", which then fails TryParse and ends the check
                // as Unavailable.
                var latestStr = json["latestVersion"]?.ToString() ?? "";

                if (!System.Version.TryParse(latestStr, out var latestVersion))
                {
                    Logger.Warn($"VersionCheckService: could not parse {nameof(latestVersion)} '{latestStr}'");
                    return CheckOutcome.Unavailable;
                }

                var running = RunningVersion;
                var runningBuildChannel = RunningChannel;
                // The channel this install follows. `IsLocalBuild` still reads the build's
                // channel, so dev builds stay exempt.
                var selectedChannel = ClientEnvironmentPreference.ReadChannel();
                // The offer carries the selected channel's wire name, not the running build's
                // channel.
                var wireChannel = VellafenEnvironments.BuildChannelOf(selectedChannel);

                Logger.Info($"VersionCheckService: running={running}, latest={latestVersion}, channel={runningBuildChannel}");

                var installerUrl = json["installerUrl"]?.ToString() ?? "";
                var installerSha256 = json["installerSha256"]?.ToString() ?? "";
                // Severity comes from the response itself rather than the JSON body.
                var severity = UpdateAdvisory.SeverityOfOffer(resp);

                // The attempt ledger is version-keyed: giving up only applies to THAT latest build.
                var buildBelongsToChannel = BuildBelongsToChannel(runningBuildChannel, selectedChannel);
                // Read before Decide and passed by value, so the ChannelBlocked test sees one
                // snapshot per check.
                var canReplaceInstalled = InstalledBundleFamily.CanReplaceThisInstall;
                var outcome = Decide(running, latestVersion, IsLocalBuild,
                    hasGivenUp: () => UpdateAttemptLedger.HasGivenUp(running, latestVersion, out _),
                    gateComplete: !string.IsNullOrWhiteSpace(installerUrl) && !string.IsNullOrWhiteSpace(installerSha256),
                    buildBelongsToChannel,
                    canReplaceInstalled);

                switch (outcome)
                {
                    case CheckOutcome.LocalBuild:
                        Logger.Info($"VersionCheckService: local build ({running}) is exempt from updates (latest={latestVersion}).");
                        break;
                    case CheckOutcome.UpToDate:
                        Logger.Info("VersionCheckService: plugin is up to date.");
                        break;
                    case CheckOutcome.AheadOfChannel:
                        Logger.Info($"VersionCheckService: running {running} is ahead of the {VellafenApiBase.SelectedEnvironment} feed's {latestVersion} — "
                            + "no update offered; the installer refuses downgrades. This build rejoins the feed when it "
                            + $"publishes {running} or later.");
                        break;
                    case CheckOutcome.ChannelMismatch:
                        // The offer is what gives this install a way onto the selected channel.
                        Logger.Warn($"VersionCheckService: the installed build is from the '{runningBuildChannel}' channel while "
                            + $"'{selectedChannel}' is selected. Offering {latestVersion} from that channel so "
                            + "the switch actually lands.");
                        this.UpdateAvailable?.Invoke(new UpdateInfo
                        {
                            LatestVersion = latestVersion,
                            InstallerUrl = installerUrl,
                            InstallerSha256 = installerSha256,
                            Channel = wireChannel,
                            Severity = severity,
                        });
                        break;
                    case CheckOutcome.ChannelBlocked:
                        Logger.Warn($"VersionCheckService: the installed build is {running} from the '{runningBuildChannel}' channel "
                            + $"while '{selectedChannel}' is selected, and that channel publishes {latestVersion}. "
                            + "Windows refuses to replace a build with one that is not newer, so no installer is offered — the switch needs an uninstall first.");
                        break;
                    case CheckOutcome.AttemptsExhausted:
                        // Re-queried only to fetch the attempt history for the report; Decide's
                        // delegate discarded it.
                        UpdateAttemptLedger.HasGivenUp(running, latestVersion, out var exhausted);
                        ReportExhaustedAttempts(running, latestVersion, exhausted);
                        break;
                    case CheckOutcome.Unavailable:
                        // Reached both for a real gate gap and, since Decide shares this outcome,
                        // only after versions were already compared as newer or mismatched.
                        Logger.Warn($"VersionCheckService: update available ({running} → {latestVersion}) but the gate is incomplete "
                            + $"({nameof(installerUrl)}={(string.IsNullOrWhiteSpace(installerUrl) ? "missing" : "present")}, "
                            + $"{nameof(installerSha256)}={(string.IsNullOrWhiteSpace(installerSha256) ? "missing" : "present")}) — skipping update notification.");
                        break;
                    case CheckOutcome.UpdatePrompted:
                        // One warning-level line naming the offered update.
                        Logger.Warn($"VersionCheckService: {severity} update ({running} → {latestVersion})");
                        UpdateAvailable?.Invoke(new UpdateInfo
                        {
                            LatestVersion = latestVersion,
                            InstallerUrl = installerUrl,
                            InstallerSha256 = installerSha256,
                            Channel = wireChannel,
                            Severity = severity,
                        });
                        break;
                }

                return outcome;
            }
            catch (Exception ex)
            {
                // Only the message is logged, not the stack, and the failure is reported as
                // Unavailable to callers.
                Logger.Warn("VersionCheckService: version check failed (non-fatal): " + ex.Message);
                return CheckOutcome.Unavailable;
            }
        }

        private static void ReportExhaustedAttempts(System.Version running, System.Version latestVersion,
            UpdateAttemptState history)
        {
            // The ledger already decided; here we make the end of the road visible instead of
            // silently unlocking.
            Logger.Warn($"VersionCheckService: {latestVersion} failed to install {history.Attempts} times "
                + $"(last outcome '{history.LastOutcome}') — releasing the mandatory update wall on {running}.");
            // Emitted at Error level and flushed in the background so the abandonment reaches
            // telemetry even if the host exits soon after.
            VellafenTelemetry.Emit("update_ops", TelemetryLevel.Error,
                $"mandatory update abandoned after {history.Attempts} attempts",
                new
                {
                    runningVersion = running.ToString(),
                    targetVersion = latestVersion.ToString(),
                    attempts = history.Attempts,
                    lastOutcome = history.LastOutcome,
                    channel = RunningChannel,
                });
            VellafenTelemetry.FlushInBackground();
        }
    }
}
