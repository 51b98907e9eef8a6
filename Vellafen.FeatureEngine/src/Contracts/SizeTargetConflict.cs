namespace Vellafen.FeatureEngine.Contracts;

/// <summary>
/// Classifies a conflict between the ways a size tool accepts a target.
/// </summary>
public static class SizeTargetConflict
{
    /// <summary>
    /// <paramref name="hasAbsolute"/> is whether the tool's absolute
    /// target field is set; <paramref name="hasCallout"/> is whether
    /// the callout family is.
    /// </summary>
    /// <param name="bounds">
    /// Ceiling/floor. Folded into the relative test because a bound is a
    /// change relative to the current size, where a single absolute target
    /// is the tool's own job to hit.
    /// </param>
    /// <returns>Null when there is no conflict, otherwise the message to report.</returns>
    public static string? Describe(
        string toolName, bool hasAbsolute, bool hasCallout, RelativeMagnitude relative, SizeBounds bounds)
    {
        // This test runs before the callout check, so a request carrying a relative change, an
        // absolute size and a callout gets only the absolute-versus-relative message.
        if ((relative.IsSpecified || bounds.IsSpecified) && (hasAbsolute || hasCallout))
        {
            return toolName + " received both an absolute size and a relative change. Send one or the other.";
        }

        // Reached only when no relative change or bound is set.
        if (hasAbsolute && hasCallout)
        {
            return toolName + " received both a standard callout and a raw diameter. A callout already "
                 + "determines the bore for each hole family — send one or the other.";
        }

        // Null also covers a request that sets nothing at all; an empty request is not treated as
        // a conflict here.
        return null;
    }
}
