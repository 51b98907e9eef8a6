using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution.Toolbox;

namespace Vellafen.Drawings.Execution.Ops;

/// <summary>
/// Checks one tool call of an op program before anything runs: the tool must be one the catalogue
/// knows, and its arguments must read as that tool's request with no field left unreadable.
/// </summary>
public static class ToolCallValidation
{
    /// <summary>Why a call was refused: the fields at fault (none for the call as a whole) and what is wrong.</summary>
    public sealed record Fault(IReadOnlyList<string> Fields, string Message);

    /// <summary>The request a call reads as, or the fault that stops it.</summary>
    public sealed record Verdict(DrawingEditRequest? Request, Fault? Fault)
    {
        public bool Accepted => Request is not null && Fault is null;
    }

    /// <summary>Checks the call of <paramref name="tool"/> in <paramref name="mode"/> with the JSON object <paramref name="args"/>.</summary>
    public static Verdict Check(string tool, string mode, string args)
    {
        if (DrawingOpCatalog.Default.Resolve(tool) is null)
        {
            return Refused(["tool"], $"no drawing tool or op is called '{tool}'");
        }
        var read = DrawingEditRequestReader.Read(args, tool, mode);
        if (!read.Parsed || read.Request is null)
        {
            return Refused([], "the arguments are not a readable object");
        }
        if (read.UnreadableFields.Count > 0)
        {
            return Refused(read.UnreadableFields.ToList(), read.UnreadableFieldsMessage);
        }
        return new Verdict(read.Request, null);
    }

    private static Verdict Refused(IReadOnlyList<string> fields, string message) => new(null, new Fault(fields, message));
}
