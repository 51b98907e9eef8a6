using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// One turn of an op program: its author, the sheet mode, the number of views on the sheet, the
/// sheet extent in millimetres, and the ops the turn offered.
/// </summary>
public sealed record OpTurn(
    OpAuthor Author,
    string Mode,
    int SheetViews,
    double[] SheetExtentMm)
{
    /// <summary>
    /// Defaults to an empty set so a turn that offered nothing never holds null.
    /// </summary>
    public IReadOnlySet<string> Offered { get; init; } = new HashSet<string>().ToReadOnlySet();
}
