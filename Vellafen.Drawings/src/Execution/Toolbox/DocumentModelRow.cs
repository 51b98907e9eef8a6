namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// One element of a read document model as a row: its kind, its key and its fields; a row whose
/// text follows the clock (a linked date) says so, so a later read's drift is not a change.
/// </summary>
public sealed record DocumentModelRow(string Kind, string Key, IReadOnlyList<DocumentModelField> Fields)
{
    public bool ReadsTheClock { get; init; }
}

/// <summary>One named field of a <see cref="DocumentModelRow"/>.</summary>
public sealed record DocumentModelField(string Name, string Value);
