/*
 * Reads prompt template files from a folder beside the running assembly, splits template text into
 * named sections, and collects the templates a catalogue type exposes as static fields. When a
 * file cannot be read, Load returns an empty string, records the file name in a shared set and
 * passes a detail message to the optional callback; ThisBuildCouldNotRead reports that set sorted.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;

namespace Vellafen.Shared;

public static class PromptTemplates
{
    public const string SectionMarker = "## ";

    /// <summary>
    /// Used as a concurrent set: the byte value is ignored, and names differing only in case count
    /// once.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> Unreadable = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The templates this build could not read, in ordinal order
    /// </summary>
    public static IReadOnlyCollection<string> ThisBuildCouldNotRead
        => Unreadable.Keys.OrderBy(name => name, StringComparer.Ordinal).ToArray();

    /// <summary>
    /// The root is written with '/' separators and rejoined with the platform's, so "prompts/chat"
    /// and "x.md" become the assembly folder, then prompts, chat, x.md.
    /// </summary>
    public static string PathOf(string root, string fileName)
        => Path.Combine(
            Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty,
            Path.Combine(root.Split('/')),
            fileName);

    internal static string Load(string root, string fileName, Action<string>? onUnreadable)
    {
        string path = PathOf(root, fileName);
        string? text = null;
        string detail;

        try
        {
            if (File.Exists(path))
            {
                // Line endings become "\n" and outer whitespace is trimmed.
                text = File.ReadAllText(path).ReplaceLineEndings("\n").Trim();
            }

            // Reported only when text is still null here, that is when the file does not exist.
            detail = $"Prompt template missing: {path}";
        }
        catch (Exception exception)
        {
            detail = $"Failed to load prompt template '{fileName}': {exception.Message}";
        }

        if (text is not null)
        {
            return text;
        }

        // TryAdd keeps one entry however often the same file fails.
        Unreadable.TryAdd(fileName, 0);

        onUnreadable?.Invoke(detail);

        return string.Empty;
    }

    /// <summary>
    /// The sections of text delimited by '## heading', in order. A repeated heading replaces the
    /// body of the earlier section of that name
    /// </summary>
    public static IReadOnlyList<(string Name, string Body)> SectionsOf(string? text)
    {
        var sections = new List<(string Name, string Body)>();
        string? name = null;
        System.Text.StringBuilder body = new();

        void Flush()
        {
            if (name is null)
            {
                return;
            }

            var section = (name, body.ToString().Trim('\n'));
            // A repeated heading keeps its first position but takes the latest body: "## A", "##
            // B", "## A" yields A with the second body, then B.
            int current = sections.FindIndex(section => section.Name == name);

            if (current >= 0)
            {
                sections[current] = section;
            }
            else
            {
                sections.Add(section);
            }
        }

        foreach (string line in (text ?? string.Empty).Replace("\r\n", "\n").Split('\n'))
        {
            // Lines before the first heading are dropped because name is still null.
            if (line.StartsWith(SectionMarker, StringComparison.Ordinal))
            {
                Flush();
                name = line[SectionMarker.Length..].Trim();
                body.Clear();
            }
            else if (name is not null)
            {
                body.Append(line).Append('\n');
            }
        }

        // Stores the last section; empty or null text yields an empty list.
        Flush();

        return sections;
    }

    /// <summary>
    /// The templates a catalogue declares as static fields
    /// </summary>
    public static IReadOnlyList<PromptTemplate> DeclaredBy(Type catalogue)
    {
        ArgumentNullException.ThrowIfNull(catalogue);

        return catalogue
            .GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)
            .Where(field => field.FieldType == typeof(PromptTemplate))
            .Select(field => (PromptTemplate)field.GetValue(null)!)
            .ToArray();
    }
}
