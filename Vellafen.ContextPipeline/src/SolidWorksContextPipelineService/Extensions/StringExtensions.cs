using System;

namespace Vellafen.ContextPipeline.SolidWorksContextPipelineService.Extensions;

/// <summary>
/// Extension methods for string manipulation
/// </summary>
public static class StringExtensions
{
    /// <summary>
    /// Truncate a string at the last word boundary before maxLength
    /// </summary>
    public static string TruncateAtWord(this string text, int maxLength)
    {
        // Null or empty input comes back unchanged, so a null text returns null and not an empty
        // string.
        if (string.IsNullOrEmpty(text) || text.Length <= maxLength)
            return text;

        // Take substring up to maxLength
        var truncated = text.Substring(0, maxLength);

        // Find the last word boundary
        var lastSpace = truncated.LastIndexOf(' ');
        // A space at index 0 would leave an empty result, so the hard cut is kept then; "hello
        // world" with limit 8 gives "hello".
        if (lastSpace > 0)
        {
            return truncated.Substring(0, lastSpace);
        }

        return truncated;
    }

    /// <summary>
    /// Safely substring with bounds checking
    /// </summary>
    public static string SafeSubstring(this string text, int startIndex, int length = int.MaxValue)
    {
        // An out-of-range start gives an empty string and no exception.
        if (string.IsNullOrEmpty(text) || startIndex < 0 || startIndex >= text.Length)
            return string.Empty;

        // The length is clamped to what remains; "abcdef" from 4 gives "ef".
        var actualLength = Math.Min(length, text.Length - startIndex);
        return text.Substring(startIndex, actualLength);
    }
}
