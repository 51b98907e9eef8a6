using System;

namespace Vellafen.AddIn.Core.Auth
{
    /// <summary>
    /// Still an InvalidOperationException for existing catch blocks. Each factory pairs one
    /// HostCode with its transcript.
    /// </summary>
    public sealed class CredentialUnavailableException : InvalidOperationException
    {
        public const string NotSignedInTranscript = "Not signed in. Please sign in to VELLAFEN.";
        public const string SessionExpiredTranscript = "Your session expired. Sign in again, then retry.";
        public const string RenewalUnavailableTranscript =
            "VELLAFEN could not reach the sign-in service to renew your session. You are still signed in — try again in a moment.";

        public string HostCode { get; }

        /// <summary>
        /// Private, so only the three factory code and transcript pairs can exist.
        /// </summary>
        private CredentialUnavailableException(string hostCode, string transcript) : base(transcript)
        {
            HostCode = hostCode;
        }

        /// <summary>The session was over — names that fact only after sign-out actually cleared it.</summary>
        public static CredentialUnavailableException SessionExpired() =>
            new("chat.sessionExpired", SessionExpiredTranscript);

        /// <summary>
        /// No token was forward-able at the moment chat needed one. "Not signed in" is only said when
        /// the session is actually gone; while the user is still signed in this is an outage.
        /// </summary>
        public static CredentialUnavailableException ForMissingToken() =>
            ForSessionState(UserAuthService.IsSignedIn);

        /// <summary>
        /// true means still signed in, so the renewal-outage wording is used. false means the
        /// session is gone, so the not-signed-in wording is used.
        /// </summary>
        internal static CredentialUnavailableException ForSessionState(bool sessionPreserved) => sessionPreserved
            ? new CredentialUnavailableException("chat.sessionRenewalUnavailable", RenewalUnavailableTranscript)
            : new CredentialUnavailableException("chat.notSignedIn", NotSignedInTranscript);
    }
}
