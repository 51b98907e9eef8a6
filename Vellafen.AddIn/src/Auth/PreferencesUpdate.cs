namespace Vellafen.AddIn.Core.Auth
{
    /// <summary>
    /// What the account page asked to save did to the sign-in behind it.
    /// </summary>
    /// <remarks>
    /// Save returns what the gateway stored — never merely what the page
    /// posted back — so the page can redraw from truth instead of pretending a no-op
    /// changed anything.
    /// </remarks>
    public sealed class PreferencesUpdate
    {
        /// <summary>
        /// Private, so every instance comes from one of the three factories below.
        /// </summary>
        private PreferencesUpdate()
        {
        }

        /// <summary>The stored settings when the save was accepted; null otherwise.</summary>
        public UserAccountSettings Settings
        {
            get; private init;
        }

        /// <summary>
        /// True when the session is gone, so the account page must say so rather than report a
        /// generic refusal.
        /// </summary>
        public bool SessionLost
        {
            get; private init;
        }

        /// <summary>The reason a save was refused, or null when it was accepted.</summary>
        public string Error
        {
            get; private init;
        }

        /// <summary>
        /// Error stays null and SessionLost false. Settings is whatever the caller passed.
        /// </summary>
        public static PreferencesUpdate Saved(UserAccountSettings settings) => new PreferencesUpdate { Settings = settings };

        /// <summary>
        /// Sets Error as well as SessionLost, so a caller checking only Error still sees a refusal.
        /// </summary>
        public static PreferencesUpdate SignedOut() => new PreferencesUpdate
        {
            SessionLost = true,
            Error = "You have been signed out. Sign in again to change this."
        };

        /// <summary>
        /// SessionLost stays false and Settings stays null.
        /// </summary>
        public static PreferencesUpdate Refused(string error) => new PreferencesUpdate { Error = error };
    }
}
