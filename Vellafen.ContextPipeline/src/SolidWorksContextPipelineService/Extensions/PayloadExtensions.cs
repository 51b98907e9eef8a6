namespace Vellafen.ContextPipeline.SolidWorksContextPipelineService.Extensions;

/// <summary>
/// Extension methods for converting object payload values to strings
/// </summary>
public static class PayloadExtensions
{
    /// <summary>
    /// Convert payload value to string (or empty string if null)
    /// </summary>
    public static string AsStringOrEmpty(this object? value) => value?.ToString() ?? string.Empty;

    /// <summary>
    /// Convert payload value to long (or default if null/invalid)
    /// </summary>
    public static long AsLongOrDefault(this object? value, long defaultValue = 0)
    {
        // Null and unparsable values both fall back to defaultValue, so "abc" and null give the
        // same result.
        if (value == null) return defaultValue;
        // A boxed long returns directly; other types such as int or a numeric string go through
        // their text form.
        if (value is long l) return l;
        if (long.TryParse(value.ToString(), out var result)) return result;
        return defaultValue;
    }
}
