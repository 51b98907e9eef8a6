using System.Globalization;

namespace Vellafen.Drawings.Reference.Ddm;

/// <summary>The phases of a read and the time each took, as the reader records them in its summary.</summary>
public static class DdmReadPhases
{
    public const string Document = "document";
    public const string Sheets = "sheets";
    public const string Views = "views";

    /// <summary>The phases in the order they ran, each with its milliseconds; "no phases timed" where none were.</summary>
    public static string Described(IReadOnlyDictionary<string, long>? phasesMs) =>
        phasesMs is { Count: > 0 }
            ? string.Join(", ", phasesMs.Select(phase => phase.Key + " " + phase.Value.ToString(CultureInfo.InvariantCulture) + " ms"))
            : "no phases timed";
}
