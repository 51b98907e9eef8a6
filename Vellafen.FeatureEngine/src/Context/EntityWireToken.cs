using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.Shared;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Reads a wire <c>"entityPid"</c> token for whatever its holder needs from it.
/// </summary>
public static class EntityWireToken
{
    /// <summary>
    /// Whether <paramref name="token"/> is a well-formed wire token -- either a topology handle or one
    /// <see cref="PersistentIdCodec"/> can decode to raw bytes -- so its holder can be set to it even
    /// when no live canonical selection is available to stamp.
    /// </summary>
    /// <param name="token">The candidate wire token.</param>
    /// <param name="malformedReason">
    /// On a <see langword="false"/> result, <see cref="PersistentIdCodec"/>'s own decoder reason;
    /// otherwise <see langword="null"/>.
    /// </param>
    public static bool IsWellFormed(string token, out string? malformedReason)
    {
        // The selector is removed first, so a handle or id that carries a selector is judged only
        // on its id part.
        var pidToken = FaceTargetToken.StripSelector(token);
        // A handle counts as well-formed just for its shape, whether or not it can later be
        // expanded.
        if (TopologyHandles.IsHandle(pidToken))
        {
            malformedReason = null;
            return true;
        }

        // Only the decode result is used; the decoded bytes are thrown away.
        return PersistentIdCodec.TryDecode(pidToken, out _, out malformedReason);
    }

    /// <summary>
    /// A wire token's raw PID form: the selector is stripped and a known topology handle is expanded;
    /// anything else is returned as it stands, or <c>""</c> when there is nothing.
    /// </summary>
    public static string RawPid(string? token)
    {
        var pidToken = FaceTargetToken.StripSelector(token);
        // If expansion fails, the stripped token is returned unchanged, and a null token becomes
        // "".
        return TopologyHandles.TryExpand(pidToken, out var expanded) ? expanded : pidToken ?? "";
    }

    /// <summary>
    /// Decode a wire token's raw persistent-id bytes.
    ///
    /// <para>
    /// A topology handle is expanded first; a handle that cannot be expanded is unreadable.
    /// </para>
    /// </summary>
    /// <param name="token">The wire token (a topology handle or a base64url persistent id).</param>
    /// <param name="persistentId">The decoded bytes, or empty when not readable.</param>
    /// <param name="unreadableReason">The decoder's own reason when not readable, else <see langword="null"/>.</param>
    public static bool TryReadPersistentId(string? token, out byte[] persistentId, out string? unreadableReason)
    {
        // The output is set to an empty array first, so every false return leaves it non-null.
        persistentId = Array.Empty<byte>();
        var pidToken = FaceTargetToken.StripSelector(token);
        if (TopologyHandles.IsHandle(pidToken))
        {
            // A string that is a handle but has no expansion fails here with the handle's own
            // reason, without reaching the decoder.
            if (!TopologyHandles.TryExpand(pidToken, out var expanded))
            {
                unreadableReason = TopologyHandles.UnknownHandleReason(pidToken);
                return false;
            }
            pidToken = expanded;
        }
        return PersistentIdCodec.TryDecode(pidToken, out persistentId, out unreadableReason);
    }
}
