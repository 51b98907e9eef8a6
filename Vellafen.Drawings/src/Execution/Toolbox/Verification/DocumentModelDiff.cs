namespace Vellafen.Drawings.Execution.Toolbox.Verification;

/// <summary>
/// How a difference between two reads of a drawing's document model is written into a message:
/// a text value quoted, and a list of changes bounded so a long one stays readable.
/// </summary>
internal static class DocumentModelDiff
{
    /// <summary>How many changes a message lists before it counts the rest.</summary>
    internal const int MostListed = 8;

    private const string Absent = "(none)";

    /// <summary>A text value as a message prints it: quoted, or "(none)" when there is none.</summary>
    internal static string Show(string? text) => text is null ? Absent : "'" + text + "'";

    /// <summary>
    /// The first <see cref="MostListed"/> items as "kind: text", joined with "; ", then how many
    /// more there are, counted in <paramref name="noun"/> (e.g. "and 3 more change(s)").
    /// </summary>
    internal static string Bounded(IReadOnlyList<(string Kind, string Text)> items, string noun)
    {
        var listed = string.Join("; ", items.Take(MostListed).Select(item => item.Kind + ": " + item.Text));
        var rest = items.Count - MostListed;
        return rest > 0 ? $"{listed}; and {rest} more {noun}" : listed;
    }
}
