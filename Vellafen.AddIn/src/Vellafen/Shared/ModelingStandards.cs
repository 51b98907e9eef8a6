using System;

namespace Vellafen.Shared
{
    // A fixed ceiling in characters, not a configurable setting. The modeling-standards
    // body appends to the system prompt, and a rules file big enough to swamp that prompt
    // trades accuracy for nothing.
    public static class ModelingStandardsLimits
    {
        public const int MaxChars = 60000;

        public static bool Exceeds(string text)
        {
            return (text?.Length ?? 0) > MaxChars;
        }

        // Cutting at the last line break before the cap keeps whole rules; a text with
        // no earlier line break is cut at the cap itself.
        public static string TrimToWholeRules(string text)
        {
            // Null comes back as an empty string; text within the cap comes back unchanged.
            if (string.IsNullOrEmpty(text) || text.Length <= MaxChars)
            {
                return text ?? string.Empty;
            }

            // The search starts at index MaxChars - 1, so the cut is at most MaxChars characters
            // long.
            var cut = text.LastIndexOf('\n', MaxChars - 1);
            // A line break at index 0 counts as no break, so the text is cut at the cap instead of
            // returning an empty string. TrimEnd can make the result shorter still.
            return (cut > 0 ? text.Substring(0, cut) : text.Substring(0, MaxChars)).TrimEnd();
        }
    }

    public static class DrawingInstructionsLimits
    {
        public const int MaxChars = 4000;

        public static bool Exceeds(string text)
        {
            return (text?.Length ?? 0) > MaxChars;
        }
    }

}
