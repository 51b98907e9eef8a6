using System.Globalization;
using System.Text;

namespace Vellafen.Shared;

/// <summary>
/// One prompt kept as a <c>.md</c> file under a template root. Its text is what the remote source
/// answers for <see cref="RemoteName"/>, with the local file as the default; <c>{{name}}</c>
/// placeholders are filled by <see cref="Render"/>, and <c>## heading</c> sections are read by
/// <see cref="Section"/>.
/// </summary>
public sealed class PromptTemplate
{
    private readonly Func<string, string, string> _remote;
    private readonly Lazy<string> _local;

    public PromptTemplate(string remoteName, string fileName, string root,
        Func<string, string, string> remote, Action<string>? onUnreadable)
    {
        ArgumentNullException.ThrowIfNull(remote);
        RemoteName = remoteName;
        FileName = fileName;
        _remote = remote;
        // The local file is read once; a file that cannot be read is reported once and reads as empty.
        _local = new Lazy<string>(() => PromptTemplates.Load(root, fileName, onUnreadable));
    }

    public string RemoteName { get; }

    public string FileName { get; }

    /// <summary>The whole template, remote text first, the local file otherwise.</summary>
    public string Text => _remote(RemoteName, _local.Value);

    /// <summary>The whole template with its placeholders filled.</summary>
    public string Render(params (string Name, object Value)[] values) => Fill(Text, values);

    /// <summary>The body of one section, filled; a section the template lacks reads as empty.</summary>
    public string Section(string name, params (string Name, object Value)[] values)
    {
        foreach (var section in PromptTemplates.SectionsOf(Text))
        {
            if (section.Name == name)
                return Fill(section.Body, values);
        }

        return string.Empty;
    }

    /// <summary>Every section's body in order, filled, separated by blank lines.</summary>
    public string AllSections(params (string Name, object Value)[] values) =>
        Join(PromptTemplates.SectionsOf(Text), values);

    /// <summary>Every section but <paramref name="left"/>, in order, filled, separated by blank lines.</summary>
    public string SectionsWithout(string left, params (string Name, object Value)[] values) =>
        Join(PromptTemplates.SectionsOf(Text).Where(section => section.Name != left), values);

    public override string ToString() => FileName;

    private static string Join(IEnumerable<(string Name, string Body)> sections, (string Name, object Value)[] values) =>
        string.Join("\n\n", sections.Select(section => Fill(section.Body, values)).Where(body => body.Length > 0));

    private static string Fill(string text, (string Name, object Value)[] values)
    {
        if (values is null || values.Length == 0)
            return text;

        var filled = new StringBuilder(text);
        foreach (var (name, value) in values)
        {
            filled.Replace("{{" + name + "}}", Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty);
        }

        return filled.ToString();
    }
}
