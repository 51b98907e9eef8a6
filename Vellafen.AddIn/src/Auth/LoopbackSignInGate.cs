using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Vellafen.AddIn.Core.Auth
{
    /// <summary>
    /// Admits the browser's sign-in callback only when it is the one this sign-in wrote the
    /// authorize URL for.
    ///
    /// Any local process can send a request to the loopback listener's address. Completing on
    /// such a request alone would let a caller with no token tell the user "Signed in". A gate
    /// that cannot distinguish this sign-in's callback from a stranger's request is not a gate.
    ///
    /// The value is generated per sign-in from a CSPRNG and the authorize URL is the only place it
    /// is written down, so it is known only to the browser this sign-in opened; that browser
    /// carries it back as a query parameter on its session-completion request.
    /// </summary>
    internal sealed class LoopbackSignInGate
    {
        /// <summary>The query key the sign-in page returns unchanged with the token response.</summary>
        internal const string StateQueryKey = "state";

        /// <summary>
        /// 32 random bytes become 64 uppercase hex characters.
        /// </summary>
        private const int StateByteCount = 32;

        private readonly byte[] _expectedState;
        private int _consumed;
        private int _refused;

        internal LoopbackSignInGate()
        {
            var seed = new byte[StateByteCount];
            RandomNumberGenerator.Fill(seed);
            // Hex keeps the state safe to place in a query string without escaping.
            State = Convert.ToHexString(seed);
            // Stored as the UTF-8 bytes of the hex text, the same form the callback presents.
            _expectedState = Encoding.UTF8.GetBytes(State);
        }

        /// <summary>The value that goes in the authorize URL and nowhere else.</summary>
        internal string State { get; }

        /// <summary>Callbacks that failed the gate — surfaced so an attacker cannot starve sign-in silently.</summary>
        internal int RefusedCallbacks => Volatile.Read(ref _refused);

        /// <summary>
        /// True exactly once per sign-in: the first caller presenting this attempt's state wins, and
        /// every later presentation — a replay, or any other value at all — is refused. Each
        /// refusal lands on this gate's own <see cref="RefusedCallbacks"/> counter.
        /// </summary>
        internal bool TryConsume(string presentedState)
        {
            // The state is checked first, so a wrong value never spends the gate. Exchange lets
            // only one matching caller win, even under concurrent callbacks.
            if (CarriesThisSignInsState(presentedState) && Interlocked.Exchange(ref _consumed, 1) == 0)
            {
                return true;
            }

            // Wrong values and replays of the right value both count as refusals.
            Interlocked.Increment(ref _refused);
            return false;
        }

        private bool CarriesThisSignInsState(string presentedState)
        {
            // Null or empty is refused before any encoding or comparison.
            if (string.IsNullOrEmpty(presentedState))
            {
                return false;
            }

            var presented = Encoding.UTF8.GetBytes(presentedState);
            // Compared in fixed time over equal lengths. Case matters, so a lowercase rendering of
            // the same hex is refused.
            return presented.Length == _expectedState.Length
                && CryptographicOperations.FixedTimeEquals(presented, _expectedState);
        }
    }
}
