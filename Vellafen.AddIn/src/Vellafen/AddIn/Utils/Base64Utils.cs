namespace Vellafen.AddIn.Utils;

/// <summary>
/// Decodes the base64 the webview hands the add-in back.
/// </summary>
public static class Base64Utils
{
    /// <summary>
    /// Decodes <paramref name="base64"/>, which may carry a data URI prefix. Empty input
    /// gives an empty array.
    /// </summary>
    public static byte[] FromSafeBase64(string? base64)
    {
        // Null, empty and blank input all give an empty array rather than a format error.
        if (string.IsNullOrWhiteSpace(base64))
        {
            return Array.Empty<byte>();
        }

        var text = base64!;

        // A data URI carries its own prefix, and the payload must be cut out from it.
        // Only a comma within the first 128 characters is taken as the end of that prefix.
        var comma = text.IndexOf(',');
        if (comma is >= 0 and < 128)
        {
            text = text.Substring(comma + 1);
        }

        // Surrounding whitespace is trimmed. Malformed payloads still throw FormatException to the
        // caller.
        return Convert.FromBase64String(text.Trim());
    }
}
