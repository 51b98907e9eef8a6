using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// The single seam that reads a model entity's persistent id over COM and returns its URL-safe
/// base64 encoding -- the form a Vellafen document's <c>"entityPid"</c> property holds
/// (<see cref="EntityWireToken"/>). Returns <see langword="null"/> when no persistent id can be
/// read, so a caller that needs a diagnostic reason can pair a <see langword="null"/> result with
/// a missing-entity code; callers that need a non-null token substitute their own stable
/// placeholder.
/// </summary>
public static class EntityPidReader
{
    /// <summary>
    /// The url-safe base64 persistent id of <paramref name="entity"/>, or <see langword="null"/> when it
    /// cannot be read. A COM exception is swallowed: it means "pid unavailable", which the caller reports
    /// as a missing-entity code, not an exception.
    /// </summary>
    public static string? TryGetEntityPid(IModelDoc2 doc, object? entity)
    {
        // While an unrequested read is running, no id is read over COM, and the entity gets the
        // same null result as an unreadable id.
        if (UnrequestedRead.IsRunning)
        {
            return null;
        }

        // The scope releases the COM objects that Own registers, on success and on failure alike.
        using var scope = ComReleaseScope.Begin();
        try
        {
            var extension = ComReleaseScope.Own<ModelDocExtension>(doc.Extension);
            if (extension is null)
            {
                return null;
            }

            // The raw reference is owned too, so it is released once it has been encoded.
            var pidRaw = ComReleaseScope.Own<object>(extension.GetPersistReference3(entity));
            return Encode(pidRaw);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Turn the raw COM persist reference into Vellafen's entityPid string. A <c>VT_ARRAY | VT_UI1</c>
    /// reference can arrive either as <see cref="byte"/>[] or boxed element by element inside an
    /// <c>object</c>[]; both are accepted. Any empty/unrecognized shape decodes to "no PID".
    /// </summary>
    internal static string? Encode(object? pidRaw)
    {
        // An empty array is treated as no id, so an empty token is never produced.
        if (pidRaw is byte[] { Length: > 0 } pidBytes)
        {
            return PersistentIdCodec.Encode(pidBytes);
        }

        // The same bytes may arrive boxed one by one, and each element is converted back into a
        // byte.
        if (pidRaw is object[] { Length: > 0 } boxedBytes)
        {
            var bytes = new byte[boxedBytes.Length];
            for (var i = 0; i < boxedBytes.Length; i++)
            {
                // An element that does not fit in a byte throws here, because Encode does not
                // catch exceptions itself.
                bytes[i] = Convert.ToByte(boxedBytes[i]);
            }

            return PersistentIdCodec.Encode(bytes);
        }

        return null;
    }
}
