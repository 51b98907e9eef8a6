namespace Vellafen.AddIn.Core.Bridge
{
    /// <summary>The chat vocabulary every consumer shares. Writers outside this file spell `User` and `Assistant` —
    /// the strings that arrive from React and the ones this store writes back must agree, and an independent copy of
    /// either string is the divergence the vocabulary exists to make impossible.</summary>
    internal static class ChatRoles
    {
        public const string User = "user";
        public const string Assistant = "assistant";
    }
}

namespace Vellafen.AddIn.Core.Chat
{
    /// <summary>How a write that threw reads back: whether the title already went out on the line, and whether the
    /// message turns out to have reached the store after all — because some writes save before they commit, and the
    /// throw can land on the far side of the commit. The two are not the same fact, so they are not one bit.</summary>
    public enum ChatWriteOutcome
    {
        /// <summary>The write committed. The chat said what it said and nothing more is owed.</summary>
        Delivered,

        /// <summary>The write committed, and then the save the whole record goes through threw. The message
        /// reached the chat; it will not reach disk again by waiting. The title is not sent in this case either:
        /// the same save that refused the exchange can refuse its headline, and a headline for an unwritten
        /// exchange is a chat the user can find and walk away from.</summary>
        NotRetained,

        /// <summary>Nothing committed. The title, which saves on its own, did — and the exists-check reports a
        /// chat while the message is absent up to when the retry commits.</summary>
        Retry,

        Rejected,
    }

    /// <summary>Whether the writes that are behind an exchange the user has sent are all behind it yet.</summary>
    public enum ChatWriteState
    {
        /// <summary>Nothing is owed: the last write that was asked for, was reached.</summary>
        Settled,

        /// <summary>A write has not been asked for yet, but the chat's gate is held by a task that has promised to ask
        /// for one. Waiting is right: the chat is about to grow. This is the window between a model's turn ending and
        /// the bridge recording what it said — seconds, and then <see cref="Settled"/> with somewhere to look.</summary>
        Pending,

        /// <summary>A write was asked for and is dead, and nothing is behind it that will ask again. The caller
        /// stands on the dead write's own failure rather than waiting for a write that is not coming.</summary>
        Failed,
    }

    /// <summary>
    /// When a chat title is written: after an exchange that succeeded, after one that failed, or
    /// later to fill in a title that was never written.
    /// </summary>
    internal enum TitleMoment
    {
        AfterASuccessfulExchange,
        AfterAFailure,
        Backfill,
    }
}
