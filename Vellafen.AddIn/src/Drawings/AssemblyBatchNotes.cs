using Newtonsoft.Json.Linq;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.Drawings.Execution;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>The notes an assembly batch's answer is set among: what leads it, and the scope notes after it.</summary>
internal static class AssemblyBatchNotes
{
    /// <summary>The answer, led by <paramref name="lead"/> and followed by the notes on what the batch took in.</summary>
    public static BatchAnswer Around(BatchAnswer answer, IReadOnlyList<BatchBlock> lead, IReadOnlyList<BatchBlock> scopeNotes)
    {
        ArgumentNullException.ThrowIfNull(answer);
        return new BatchAnswer(answer.After(lead ?? []).Blocks.Concat(scopeNotes ?? []).ToList());
    }

    /// <summary>The batch's notices, then its plan notice when it has one.</summary>
    public static IReadOnlyList<BatchBlock> Lead(IReadOnlyList<BatchBlock> notices, string? planNotice) =>
        string.IsNullOrWhiteSpace(planNotice)
            ? notices ?? []
            : (notices ?? []).Append(BatchBlock.Of(new LocalizedText("drawings.batchPlanNotice", planNotice!))).ToList();
}

/// <summary>An assembly note in the words the pane shows: its sentence, with the detail behind it when there is one.</summary>
internal static class AssemblyNoteSaid
{
    public static LocalizedText Of(AssemblyNote note)
    {
        ArgumentNullException.ThrowIfNull(note);
        var args = new JObject { ["kind"] = note.GetType().Name, ["prose"] = note.Prose };
        if (note.TechnicalDetail is { Length: > 0 } detail) args["detail"] = detail;
        return new LocalizedText("drawings.assemblyNote", note.Prose, args);
    }
}
