namespace Vellafen.AddIn.Core.Chat;

/// <summary>
///     A chat history read that cannot be represented safely as an empty transcript.
/// </summary>
public sealed class ChatHistoryUnavailableException : Exception
{
    /// <summary>
    /// Thrown instead of returning an empty history, so callers can tell an empty chat from an
    /// unreadable one.
    /// </summary>
    public ChatHistoryUnavailableException(string message) : base(message) { }
}
