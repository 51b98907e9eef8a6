using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// What a drawer reads off an engineer's own filled-in values table --
/// one per reference.
/// </summary>
public sealed class ReferenceValuesPlan
{
    [JsonPropertyName("reference")]
    public string Reference { get; init; } = "";

    /// <summary>
    /// The reference's model, or unsaid.
    /// </summary>
    [JsonPropertyName("referenceModel")]
    public string ReferenceModel { get; init; } = "";

    [JsonPropertyName("values")]
    public List<ReferenceValue> Values { get; init; } = [];

    /// <summary>
    /// The words the engineer's own table carried.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<string> ItsOwn
        => Values.Select(value => value.Was).ToList();

    /// <summary>
    /// A plan as the drawer read it, with what it judged on top -- and
    /// the plan as written when it judged nothing.
    /// </summary>
    public static ReferenceValuesPlan? Judged(
        ReferenceValuesPlan? written, IReadOnlyList<ReferenceValue> filledIn,
        string? reference) =>
        filledIn.Count == 0 ? written : new()
        {
            Reference = written?.Reference ?? reference ?? "",
            ReferenceModel = written?.ReferenceModel ?? "",
            Values = (written?.Values ?? []).Concat(filledIn).ToList(),
        };
}

/// <summary>
/// One property of an engineer's values table, with what the table put
/// there and what the drawer says belongs there now.
/// </summary>
public sealed class ReferenceValue
{
    [JsonPropertyName("property")]
    public string Property { get; init; } = "";

    /// <summary>
    /// The word as written, for the drawing's own record of what it read.
    /// </summary>
    [JsonPropertyName("was")]
    public string Was { get; init; } = "";

    /// <summary>
    /// What the table should say, or "" when the table cannot say one
    /// thing for this part.
    /// </summary>
    [JsonPropertyName("value")]
    public string Value { get; init; } = "";

    /// <summary>
    /// The cells the value rests on, in their read order.
    /// </summary>
    [JsonPropertyName("cells")]
    public List<string> Cells { get; init; } = [];

    /// <summary>
    /// A blank value means the table cannot say one thing for this part; it is a finding in itself,
    /// not a missing read.
    /// </summary>
    [JsonIgnore]
    public bool LeftBlank => Value.Length == 0;
}
