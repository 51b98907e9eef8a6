using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// What the parts list made of the rows it was handed: what it wanted on the sheet,
/// what fits underneath, and the sheet size it settled on. Carried in the result and
/// in the record, never written onto the drawing. The field is <c>Drawn</c>, not
/// <c>Granted</c>: results and the record serialise with their names intact
/// (<see cref="DrawingJsonSerializer"/>), and <c>granted</c> on a parts list reads as
/// if the field vouched for a claim the chat made, which it does not.
/// </summary>
/// <remarks>Row origins, which ride back on the explanation, live in
/// <see cref="AppliedComponentSources"/>.</remarks>
public sealed record PartsListFit
{
    /// Rows the parts list wanted on the sheet.
    [JsonPropertyName("wanted")]
    public string Wanted { get; init; } = "";

    /// Rows that fit underneath. Omitted where the view said nothing about how much
    /// would go on the sheet, because silence is not a cut.
    [JsonPropertyName("drawn")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Drawn { get; init; }

    /// <summary>
    /// Required, so a fit cannot be built or read back without a row count, while Wanted and
    /// SheetSize fall back to empty strings.
    /// </summary>
    [JsonPropertyName("rows")]
    public required int Rows { get; init; }

    /// <summary>
    /// Empty when no sheet size was settled on; it is still written, since only Drawn is dropped
    /// when unset.
    /// </summary>
    [JsonPropertyName("sheetSize")]
    public string SheetSize { get; init; } = "";
}
