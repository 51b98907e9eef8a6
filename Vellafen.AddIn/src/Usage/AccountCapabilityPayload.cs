using Newtonsoft.Json.Linq;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Usage
{
    /// <summary>
    /// Builds the payload that reconciles a session's plan capabilities with the backend:
    /// the entitlements plus whether the session is signed in (<see cref="SignedInKey"/>)
    /// and why the capabilities cannot be confirmed (<see cref="WithheldReasonKey"/>).
    /// A frame that is not authoritative must say so rather than look like a verdict.
    /// </summary>
    public static class AccountCapabilityPayload
    {
        public const string SignedInKey = "signedIn";
        public const string WithheldReasonKey = "capabilitiesWithheldBecause";
        public const string SignedOutReason = "signed-out";
        public const string SessionExpiredReason = "session-expired";
        public const string UnreachableReason = "account-unreachable";

        /// <summary>
        /// Why a frame must say the capabilities are withheld. Signed-out and an unreadable
        /// account are different dead ends — only one of them calls for a re-login.
        /// </summary>
        public static CapabilityWithholding Because(bool signedIn, bool credentialsWereRejected)
        {
            // Signed-out wins over rejected credentials only when not signed in; a signed-in
            // session always maps to AccountUnreachable.
            if (!signedIn)
            {
                return credentialsWereRejected
                    ? CapabilityWithholding.SessionExpired
                    : CapabilityWithholding.SignedOut;
            }

            return CapabilityWithholding.AccountUnreachable;
        }

        /// <summary>
        /// Stamps a withheld frame: every capability sent on the wire set to false, the
        /// signed-in marker set only when the account is merely unreachable, and the reason.
        /// </summary>
        public static JObject Withheld(JObject payload, CapabilityWithholding because)
        {
            // Every wire capability is forced false so a withheld frame can never be read as
            // granting anything.
            foreach (var capability in PlanCapabilities.OnTheWire)
            {
                payload[PlanCapabilities.WireKey(capability)] = false;
            }

            // True only for AccountUnreachable: the session is signed in but its capabilities
            // could not be read.
            payload[SignedInKey] = because == CapabilityWithholding.AccountUnreachable;
            payload[WithheldReasonKey] = Wire(because);
            return payload;
        }

        /// <summary>
        /// Throws for any value outside the three known reasons rather than sending an unknown
        /// string.
        /// </summary>
        public static string Wire(CapabilityWithholding because) => because switch
        {
            CapabilityWithholding.AccountUnreachable => UnreachableReason,
            CapabilityWithholding.SessionExpired => SessionExpiredReason,
            CapabilityWithholding.SignedOut => SignedOutReason,
            _ => throw new ArgumentOutOfRangeException(nameof(because), because, null),
        };
    }
}
