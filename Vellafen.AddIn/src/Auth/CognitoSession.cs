using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Auth;

    /// <summary>
    /// Account-level preferences that follow the user rather than this machine. Lives on
    /// <see cref="UserProfile"/>.
    /// </summary>
    public sealed class UserAccountSettings
    {
        /// <summary>
        /// Wire values for <see cref="AgentReview"/>. A string rather than an enum because the
        /// backend stores whatever it is sent and the plugin resolves it by hand, so what comes back
        /// can be a value this build has never heard of.
        /// </summary>
        public const string AgentReviewAsk = "ask";
        public const string AgentReviewAuto = "auto";

        /// <summary>
        /// Wire values for <see cref="UpdateChannel"/>, named for the channel a plugin update belongs
        /// to, with the same reason as the agent review values above: the backend stores whatever it
        /// is sent, so what reaches here can be something this build has never heard of.
        /// </summary>
        public const string UpdateChannelStable = "stable";
        public const string UpdateChannelEarly = "early";

        /// <summary>
        /// Read from and written to the wire under KeyZeroRetention; it falls back to false when
        /// the value is absent or not a JSON boolean.
        /// </summary>
        public bool ZeroRetention { get; init; }

        /// <summary>Every setting's wire key.</summary>
        public static readonly string[] Keys =
            [KeyAgentReview, KeyUpdateChannel, KeyZeroRetention, KeyDataProtection, KeyKeepSaveReminder];

        /// <summary>
        /// The keys a user can be granted permission to edit, which is all of <see cref="Keys"/>
        /// except <see cref="UpdateChannel"/>: the update channel is personal rather than a business
        /// rule, so there is nothing for an admin to lock down by granting or withholding it.
        /// </summary>
        public static readonly string[] LockableKeys = Keys.Where(key => key != KeyUpdateChannel).ToArray();

        /// <summary>The wire keys, single-sourced for the same reason the review-mode values are.</summary>
        public const string KeyAgentReview = "agentReview";
        public const string KeyUpdateChannel = "updateChannel";
        public const string KeyZeroRetention = "zeroRetention";
        public const string KeyDataProtection = "dataProtection";
        public const string KeyKeepSaveReminder = "keepSaveReminder";

        /// <summary>The setting's own mandatory flag's wire key. Not a member of <see cref="Keys"/>:
        /// it is a flag ABOUT a setting rather than one of the settings, carried alongside them in
        /// the JSON rather than as one of them, and constraining a flag with the flag would only
        /// make lockability recursive.</summary>
        public const string KeyMandatory = "settingsMandatory";

        /// <summary>
        /// Wire values for <see cref="DataProtection"/>. A string on the wire rather than a bool, so a
        /// later added protection scheme is one new value here and no change to the envelope that
        /// carries it; a value this build has never heard of is read as <see cref="DataProtectionStandard"/>.
        /// </summary>
        public const string DataProtectionStandard = "standard";
        public const string DataProtectionEncrypted = "encrypted";

        /// <summary>
        /// Whether the user wants their saved files encrypted before they reach the server.
        /// Defaults to <see cref="DataProtectionStandard"/>.
        /// </summary>
        public string DataProtection { get; init; } = DataProtectionStandard;

        /// <summary>
        /// Whether the agent asks before acting or acts on its own. A string rather than a bool to
        /// leave room for later modes; a value this build has never heard of (say, one reached
        /// through a different backend) is read as <see cref="AgentReviewAsk"/>, the conservative reading.
        /// </summary>
        public string AgentReview { get; init; } = AgentReviewAsk;

        /// <summary>
        /// Which channel of plugin updates this machine follows. A string rather than a bool to leave
        /// room for later granularity without changing callers; a value this build has never heard of
        /// is read as <see cref="UpdateChannelStable"/>, the conservative reading.
        /// </summary>
        public string UpdateChannel { get; init; } = UpdateChannelStable;

        /// <summary>
        /// Whether switching a part to Iterate prompts to save that part's unsaved Design revisions
        /// first. Defaults off.
        /// </summary>
        public bool KeepSaveReminder { get; init; }

        /// <summary>
        /// Which of the <see cref="LockableKeys"/> an admin has locked down for this user.
        /// </summary>
        public IReadOnlyList<string> Mandatory { get; init; } = [];

        /// <summary>
        /// Compares with ordinal rules, so a key differing only in case is not treated as locked.
        /// </summary>
        public bool IsMandatory(string key) => Mandatory.Contains(key, System.StringComparer.Ordinal);

        /// <summary>
        /// Copies every other property across, so changing the channel never drops an admin lock or
        /// another preference; add any new property here as well.
        /// </summary>
        public UserAccountSettings WithUpdateChannel(string channel) => new()
        {
            Mandatory = Mandatory, AgentReview = AgentReview, UpdateChannel = channel,
            ZeroRetention = ZeroRetention, DataProtection = DataProtection,
            KeepSaveReminder = KeepSaveReminder,
        };

        public static UserAccountSettings FromJson(JToken? token, JToken? mandatoryToken = null)
        {
            // Entries that are not lockable keys are dropped, so a key this build does not know, a
            // null entry (read as the empty string) or the update channel can never be reported as
            // locked; the list keeps duplicates and the order they arrived in.
            string[] mandatory = mandatoryToken is JArray arr
                ? arr.Select(static t => t?.ToString() ?? "")
                    .Where(static key => LockableKeys.Contains(key, System.StringComparer.Ordinal)).ToArray()
                : [];
            // A missing or non-object settings token still keeps the mandatory list, because the
            // flag is carried apart from the settings themselves and is read even when they are
            // absent.
            if (token is not JObject obj) return new UserAccountSettings { Mandatory = mandatory };

            // Each property falls back to a fresh instance's default, so the defaults are stated
            // once, on the property initializers.
            var defaults = new UserAccountSettings();
            // An empty string falls back to the default just as a missing key does, but an unknown
            // non-empty value is kept as it arrived and only read conservatively where it is used;
            // booleans count only when the JSON type is a real boolean, so the string "true" is
            // ignored.
            return new UserAccountSettings
            {
                Mandatory = mandatory,
                AgentReview = obj[KeyAgentReview]?.ToString() is { Length: > 0 } review ? review : defaults.AgentReview,
                UpdateChannel = obj[KeyUpdateChannel]?.ToString() is { Length: > 0 } channel ? channel : defaults.UpdateChannel,
                ZeroRetention = obj[KeyZeroRetention]?.Type == JTokenType.Boolean
                    ? obj[KeyZeroRetention]!.Value<bool>() : defaults.ZeroRetention,
                DataProtection = obj[KeyDataProtection]?.ToString() is { Length: > 0 } dp ? dp : defaults.DataProtection,
                KeepSaveReminder = obj[KeyKeepSaveReminder]?.Type == JTokenType.Boolean
                    ? obj[KeyKeepSaveReminder]!.Value<bool>() : defaults.KeepSaveReminder,
            };
        }

        /// <summary>
        /// The mandatory list is written under its own key next to the settings, so feeding the
        /// result back through FromJson as both tokens restores the same object.
        /// </summary>
        public JObject ToJson() => new()
        {
            [KeyAgentReview] = AgentReview,
            [KeyUpdateChannel] = UpdateChannel,
            [KeyZeroRetention] = ZeroRetention,
            [KeyDataProtection] = DataProtection,
            [KeyKeepSaveReminder] = KeepSaveReminder,
            [KeyMandatory] = new JArray((object)Mandatory),
        };
    }

    /// <summary>
    /// Holds the tokens and identity claims of one signed-in session; ExpiresAtUnixSeconds is in
    /// seconds since the Unix epoch, not milliseconds.
    /// </summary>
    internal sealed class CognitoSession
    {
        public string AccessToken { get; set; } = "";
        public string IdToken { get; set; } = "";
        public string RefreshToken { get; set; } = "";
        public long ExpiresAtUnixSeconds { get; set; }
        public string Sub { get; set; } = "";
        public string Email { get; set; } = "";
        public string Name { get; set; } = "";
    }

    public sealed class UserProfile
    {
        public string Sub { get; init; } = "";
        public string Email { get; init; } = "";
        public string Name { get; init; } = "";
        public string SubscriptionStatus { get; init; } = "none";
        public string Plan { get; init; } = "";
        public UserAccountSettings Settings { get; init; } = new();

        /// <summary>
        /// Where the next check-out lands, or null when there is no decided preference. Display only,
        /// and never the pricing truth.
        /// </summary>
        public string? PreferredTier { get; init; }
        /// <summary>
        /// Past-due still counts as active, so a failed payment does not lock the user out before
        /// the subscription actually ends; "none" and any other status do not.
        /// </summary>
        public bool HasActiveSubscription => SubscriptionStatus is "active" or "trialing" or "past_due";
    }

    public sealed class SignInResult
    {
        public bool Success { get; init; }
        public bool ServerUnreachable { get; init; }
        public string Email { get; init; } = "";
        public string Sub { get; init; } = "";
        public string Name { get; init; } = "";
        /// <summary>
        /// Left without an initializer, so it is null when not set, unlike the identity strings
        /// above, which start empty.
        /// </summary>
        public string Error { get; init; }

        // Set when Cognito answers the credentials with an MFA challenge instead of tokens; the pane
        // answers it with the code, the session, and the challenge name.
        public bool MfaRequired { get; init; }
        public string ChallengeName { get; init; }
        public string MfaSession { get; init; }

        /// <summary>
        /// Set only when Cognito also demanded enrollment. Still no tokens: the pane enrolls from
        /// this material between the prompt and the answer.
        /// </summary>
        public string SetupUrl { get; init; }
        public string SetupSecret { get; init; }
    }
