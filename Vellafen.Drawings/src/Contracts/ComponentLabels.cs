using System.Text.RegularExpressions;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// How a component reads out to a person, derived from its name.
/// </summary>
public static class ComponentLabels
{
    /// <summary>
    /// A component's own label: the shortest run of its last words that ends no sibling's
    /// word list. Siblings whose word list equals this component's are ignored. Returns
    /// null when the name has no words or when no such run exists.
    /// </summary>
    public static string Of(string componentName, IEnumerable<string> siblings)
    {
        // A null componentName is not checked here because Words treats it as empty.
        ArgumentNullException.ThrowIfNull(siblings);

        var words = Words(componentName);
        if (words.Count == 0)
            return null!;

        // Siblings that equal this name, compared by their words, are dropped. Otherwise another
        // instance of the same part, such as "Bolt-2" beside "Bolt-1", would block every suffix
        // and no label would be found.
        var others = siblings.Select(Words).Where(other => other.Count > 0
            && !other.SequenceEqual(words, StringComparer.OrdinalIgnoreCase)).ToList();

        // For example, "Main Shaft" beside "Drive Shaft" finds that "Shaft" ends the other's
        // words, so it goes on to length 2 and returns "Main Shaft".
        for (var length = 1; length <= words.Count; length++)
        {
            var tail = words.Skip(words.Count - length).ToList();
            if (!others.Any(other => EndsWith(other, tail)))
                return string.Join(' ', tail);
        }

        // Every suffix of this component's words also ends another component's words,
        // so no label names this component alone.
        return null!;
    }

    /// <summary>
    /// The trailing instance number (`-1`, `-2`, ...): only the final all-digit group
    /// after a dash.
    /// </summary>
    private static readonly Regex InstanceSuffix = new(@"-\d+$", RegexOptions.Compiled);

    /// <summary>
    /// The component name trimmed and without its trailing instance number, or null when
    /// the name is empty.
    /// </summary>
    public static string WithoutInstance(string componentName)
    {
        // Unlike Words, this keeps the path and the code prefix; only the trailing -digits are
        // removed.
        var bare = (componentName ?? "").Trim();
        return bare.Length == 0 ? null! : InstanceSuffix.Replace(bare, "");
    }

    /// <summary>
    /// The separator between a code prefix and the rest of a name.
    /// </summary>
    private const string CodePrefixSeparator = " - ";

    /// <summary>
    /// The word list of a component's label: the instance number removed, the local name
    /// taken, everything up to the last code prefix separator dropped, and the rest split
    /// at spaces, tabs and underscores.
    /// </summary>
    public static IReadOnlyList<string> Words(string componentName)
    {
        var bare = (componentName ?? "").Trim();
        if (bare.Length == 0)
            return Array.Empty<string>();

        // The instance number is stripped before the local name is taken, so the regex sees the
        // end of the full name. "A - Bolt-3" becomes "Bolt".
        bare = ComponentFiles.LocalNameOf(InstanceSuffix.Replace(bare, ""));

        // The code prefix ends at the last separator.
        var separator = bare.LastIndexOf(CodePrefixSeparator, StringComparison.Ordinal);
        if (separator >= 0)
            bare = bare[(separator + CodePrefixSeparator.Length)..];

        return bare.Split(WordBreaks, StringSplitOptions.RemoveEmptyEntries);
    }

    private static readonly char[] WordBreaks = [' ', '\t', '_'];

    private static bool EndsWith(IReadOnlyList<string> words, IReadOnlyList<string> tail) =>
        words.Count >= tail.Count
        && tail.Select((word, index) => (word, index)).All(entry =>
            string.Equals(words[words.Count - tail.Count + entry.index], entry.word, StringComparison.OrdinalIgnoreCase));
}
