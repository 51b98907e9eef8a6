namespace Vellafen.Shared;

/// <summary>
/// Reads one protected-path rule into the normalised form the policy matches with, or says why it
/// cannot be read.
/// </summary>
public static class ProtectedPathRules
{
    /// <summary>
    /// Trims the pattern and note, checks their lengths and that the pattern names at least one path
    /// segment, and normalises the pattern. On failure <paramref name="rule"/> is an empty rule and
    /// <paramref name="error"/> names the reason.
    /// </summary>
    public static bool TryNormalize(string? pattern, string? note, out ProtectedPathRule rule, out string error)
    {
        // The out value is set before any check, so a caller that ignores the result still sees an
        // empty rule rather than a stale one.
        rule = new ProtectedPathRule("", "");
        // A null pattern or note reads as empty, so a null pattern fails the same check as a blank
        // one.
        var trimmedPattern = (pattern ?? "").Trim();
        var trimmedNote    = (note ?? "").Trim();

        if (trimmedPattern.Length == 0)
        {
            error = "a protected-path rule needs a pattern";
            return false;
        }
        // Lengths are measured after trimming, so surrounding whitespace never counts against the
        // 400-character limit.
        if (trimmedPattern.Length > 400)
        {
            error = "a pattern may hold 400 characters";
            return false;
        }
        if (trimmedNote.Length > 200)
        {
            error = "a note may hold 200 characters";
            return false;
        }
        if (!ProtectedPathGlob.IsWellFormed(trimmedPattern))
        {
            error = "a pattern must name at least one path segment";
            return false;
        }

        // The note is kept trimmed but is not otherwise normalised; only the pattern passes
        // through the glob normaliser.
        rule  = new ProtectedPathRule(ProtectedPathGlob.Normalize(trimmedPattern), trimmedNote);
        error = "";
        return true;
    }
}
