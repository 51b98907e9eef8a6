using System.Net.Http;
using System.Threading;

namespace Vellafen.AddIn.Core.Auth
{
    /// <summary>
    /// The account a request started under, and whether the client that started it is still willing
    /// to speak for it.
    ///
    /// Sign-out must stop a turn already running against the previous account's credentials. A token
    /// captured at the first check survives a sign-out that lands between two awaits, and every
    /// upload after it then writes one file's content under another account's history. This carries
    /// the liveness check across the whole turn, because the awaits that matter sit far above where
    /// the transport reads its token.
    /// </summary>
    public sealed record AccountLease(string Sub, CancellationToken Ended)
    {
        /// <summary>
        /// Whether the account still holds and sign-out has not forgotten it. A cleared Sub and a
        /// cancelled lifetime are the same verdict — either one means the identity the request
        /// carries is no longer the client's.
        /// </summary>
        public bool IsLive => !Ended.IsCancellationRequested && !string.IsNullOrWhiteSpace(Sub);

        /// <summary>
        /// Whether a request may proceed, given the session that is signed in now. True only while
        /// this lease's account is still the account signed in, and sign-out has not declared the
        /// client past it.
        /// </summary>
        public bool Holds(string signedInSub) => IsLive && System.StringComparer.Ordinal.Equals(Sub, signedInSub);

        /// <summary>
        /// Whether a back end may serve this request — <em>and</em> hands it the token that proves
        /// it. The credential it returns is what the request must carry; a transport that read the
        /// token itself could otherwise end up holding a different account's.
        ///
        /// False when the account that started no longer holds or its lifetime has ended; False
        /// also when there is no signed-in session at all, since the request then reaches nobody.
        /// On True the <paramref name="request"/> already carries
        /// <c>Authorization: Bearer {credential.AccessToken}</c> — the only credential the request
        /// will go out with.
        /// </summary>
        internal bool Admits(HttpRequestMessage request, SessionCredential signedIn)
        {
            // Refused with no session, when the lease no longer holds (other account, ended
            // lifetime, blank Sub), or with a blank token. The header is written only after all
            // three pass.
            if (signedIn is null || !Holds(signedIn.Sub) || string.IsNullOrWhiteSpace(signedIn.AccessToken))
            {
                return false;
            }

            // The token comes from the session signed in now, not from one captured when the lease
            // began.
            UserAuthService.Bearer(request, signedIn.AccessToken);
            return true;
        }
    }

    /// <summary>A credential resolved at the instant a request left the transport.</summary>
    internal sealed class SessionCredential
    {
        /// <summary>
        /// No checks here. Admits rejects a blank Sub through Holds and tests the token itself.
        /// </summary>
        public SessionCredential(string sub, string accessToken)
        {
            Sub = sub;
            AccessToken = accessToken;
        }

        public string Sub { get; }

        public string AccessToken { get; }
    }

    /// <summary>
    /// One client's account lifetime.
    ///
    /// A token proves who a request came from; it does not keep an account alive once sign-out has
    /// asked it to stop. This owns the end of that: the lease a request holds goes dead when
    /// <see cref="End"/> is called, and the account it names is now somebody else's question.
    /// </summary>
    internal sealed class AccountTenure
    {
        /// <summary>
        /// Read on every Lease call, so each lease names whoever is signed in at that moment.
        /// </summary>
        private readonly System.Func<string> _signedInSub;
        private readonly object _gate = new object();
        /// <summary>
        /// Replaced on every End. Leases issued earlier keep the old source's token, which End
        /// cancels.
        /// </summary>
        private CancellationTokenSource _held = new CancellationTokenSource();

        public AccountTenure(System.Func<string> signedInSub)
        {
            _signedInSub = signedInSub ?? throw new System.ArgumentNullException(nameof(signedInSub));
        }

        /// <summary>
        /// The lease for a request that starts now: whoever is signed in at this moment, for as long
        /// as they stay signed in and this client does not sign out.
        /// </summary>
        public AccountLease Lease()
        {
            // Holding the gate End swaps under means a lease gets either the source End cancels or
            // the fresh one, never a half-swapped pair.
            lock (_gate)
            {
                return new AccountLease(_signedInSub(), _held.Token);
            }
        }

        /// <summary>
        /// The client has let go of its account — sign-out. Every lease handed out before this
        /// no longer holds, and a request already in flight under one stops at its next boundary
        /// rather than running on under the previous account's credentials.
        /// </summary>
        public void End()
        {
            CancellationTokenSource lapsed;
            lock (_gate)
            {
                // Swapped before cancelling, so a lease taken after End never receives the
                // cancelled token.
                lapsed = _held;
                _held = new CancellationTokenSource();
            }

            // Cancelled after the lock is released, so callbacks registered on old lease tokens
            // never run while _gate is held.
            lapsed.CancelAsync();
        }
    }

}
