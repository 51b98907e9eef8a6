using System.IO;
using Vellafen.Drawings.Contracts;
using Vellafen.Shared;

namespace Vellafen.Drawings.Session;

/// <summary>
/// One chat's drawing world: its standard, where its files live, and the names of its
/// references.
/// </summary>
public sealed record DrawingChatScope(
    string StandardId,
    CompanyDrawingStandard Standard,
    string ReplicaRoot,
    string TemplatePath,
    IReadOnlyList<string> ReferenceNames)
{
    /// <summary>
    /// Prefixes every chat-minted standard identity.
    /// </summary>
    public const string StandardIdPrefix = "chat_";

    /// <summary>
    /// Sixteen hex characters keep 64 bits of the hash, so two chats sharing an id is unlikely but
    /// possible.
    /// </summary>
    private const int StandardIdHashChars = 16;

    /// <summary>
    /// Deterministic standard identity for a chat: the prefix followed by the start of
    /// the chat id's SHA-256 hex, so the same chat always gets the same id.
    /// </summary>
    public static string StandardIdFor(string chatId)
        => StandardIdPrefix + Sha256Hex.OfText(chatId)[..StandardIdHashChars];

    /// <summary>
    /// True only when the standard id carries the chat prefix and the replica root's
    /// folder is named after that id.
    /// </summary>
    internal bool FolderIsItsOwn
        => StandardId.StartsWith(StandardIdPrefix, StringComparison.Ordinal)
            && string.Equals(
                Path.GetFileName(Path.TrimEndingDirectorySeparator(ReplicaRoot)),
                StandardId,
                StringComparison.Ordinal);
}
