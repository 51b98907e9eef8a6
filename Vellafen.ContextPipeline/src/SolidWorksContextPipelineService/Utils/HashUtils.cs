using System.Security.Cryptography;
using System.Text;

namespace Vellafen.ContextPipeline.SolidWorksContextPipelineService.Utils;

public static class HashUtils
{
    /// <summary>
    /// The first <paramref name="length"/> lower-case hex characters of the SHA256 of the text's UTF-8 bytes.
    /// </summary>
    public static string ComputeHashPrefix(string text, int length)
    {
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(text ?? string.Empty));
        string hex = Convert.ToHexString(hash).ToLowerInvariant();
        return length >= hex.Length ? hex : hex.Substring(0, length);
    }
}
