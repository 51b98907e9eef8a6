namespace Vellafen.AddIn.Core.Auth;

    /// <summary>
    /// What one refresh attempt established about the session. The result is this three-way verdict
    /// rather than a bare session or a flag, so a rejection is never confused with an outage.
    /// On plain success <see cref="Session"/> holds the fresh session; when unavailable it holds what
    /// the caller had, so the caller can fall back; on rejection it is null.
    /// </summary>
    internal readonly record struct SessionRefreshOutcome(
        SessionRefreshVerdict Verdict, CognitoSession? Session, string Reason)
    {
        /// <summary>
        /// The only outcome whose session is the fresh one and whose reason is empty.
        /// </summary>
        internal static SessionRefreshOutcome Refreshed(CognitoSession session) =>
            new(SessionRefreshVerdict.Refreshed, session, "");

        /// <summary>
        /// The session is always null here, which is what DestroysSession relies on when the tokens
        /// are purged.
        /// </summary>
        internal static SessionRefreshOutcome Rejected(string reason) =>
            new(SessionRefreshVerdict.CredentialsRejected, null, reason);

        /// <summary>
        /// Whatever the caller passes is handed back untouched, possibly null when there was
        /// nothing to keep, so the caller can carry on with the old tokens.
        /// </summary>
        internal static SessionRefreshOutcome Unavailable(CognitoSession? keep, string reason) =>
            new(SessionRefreshVerdict.Unavailable, keep, reason);

        /// <summary>Only a definitive rejection may destroy a session and purge its tokens. Unavailable
        /// leaves the session intact exactly as Refreshed does: the user is still signed in locally and
        /// the outage is Cognito's or the network's, so erasing their session for it would punish a
        /// failure that was never theirs.</summary>
        internal bool DestroysSession => Verdict == SessionRefreshVerdict.CredentialsRejected;

        /// <summary>A reply is a rejection of the credentials only when the HTTP status carries that
        /// meaning, 401 or 403, and nothing else. Saying this in one place is what stops a 429, a 504
        /// or a Cognito 400 from ever being filed as rejected.</summary>
        internal static bool RejectsCredentials(System.Net.HttpStatusCode status) =>
            status == System.Net.HttpStatusCode.Unauthorized
            || status == System.Net.HttpStatusCode.Forbidden;
    }
