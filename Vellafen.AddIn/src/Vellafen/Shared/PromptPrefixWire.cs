using System.Security.Cryptography;
using System.Text;

namespace Vellafen.Shared;

/// <summary>
/// Shared projection of the model-facing system text into the prompt-caching wire.
///
/// The cache key is a pure function of (deployment, conversationId): the key names the
/// conversation, not the prompt, so every pass of the run presents the one key and lands on the
/// same cache entry.
/// </summary>
public static class PromptPrefixWire
{
    /// <summary>
    /// Twelve bytes of the SHA-256 digest give 24 hex characters, so every key is "vellafen-" plus 24
    /// lowercase hex digits.
    /// </summary>
    const int KeyBytes = 12;
    const string KeyPrefix = "vellafen-";

    public static string Instructions(IReadOnlyList<ModelPart> system)
    {
        // Null and empty input both yield an empty string, never null.
        if (system == null || system.Count == 0) return "";
        var parts = new List<string>(system.Count);
        foreach (var p in system)
            if (!string.IsNullOrEmpty(p.Text)) parts.Add(p.Text);
        return string.Join("\n", parts);
    }

    /// <summary>Stable cache key for one conversation on one deployment.</summary>
    public static string CacheKey(string deployment, string conversationId)
    {
        // The newline separates the two inputs, so ("ab", "c") and ("a", "bc") hash differently
        // unless an input itself contains a newline.
        var material = deployment + "\n" + conversationId;
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(material));
        return KeyPrefix + Convert.ToHexString(hash, 0, KeyBytes).ToLowerInvariant();
    }
}
