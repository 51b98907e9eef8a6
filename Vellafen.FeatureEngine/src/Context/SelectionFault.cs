namespace Vellafen.FeatureEngine.Context;

using System.Text.Json.Nodes;
using Vellafen.FeatureEngine.Audit;

/// <summary>
/// One pick in the engineer's selection that the build could not keep, either because it could
/// not be read or because it could not be put back.
/// </summary>
public sealed record SelectionFault(SelectionStage Stage, string Item, string Detail)
{
    /// <summary>
    /// The event name is shared by both stages; the stage field is what tells them apart.
    /// </summary>
    private const string LogEvent = "selection.notKept";

    /// <summary>
    /// Records the fault onto <see cref="BuildDiagnostics"/>.
    /// </summary>
    public static void Log(SelectionFault fault)
    {
        ArgumentNullException.ThrowIfNull(fault);

        BuildDiagnostics.Log(LogEvent, new JsonObject
        {
            ["stage"] = fault.Stage.ToString(),
            ["item"] = fault.Item,
            ["detail"] = fault.Detail,
        });
    }

    /// <summary>
    /// Any stage other than Read reads as a put-back, which is the only other stage this file ever
    /// creates.
    /// </summary>
    public override string ToString() => Stage == SelectionStage.Read
        ? $"{Item} of the engineer's selection could not be read: {Detail}"
        : $"{Item} of the engineer's selection was not put back: {Detail}";
}
