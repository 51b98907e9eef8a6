namespace Vellafen.Drawings.Execution;

/// <summary>
/// One part a bill-of-materials table lists: its item number and its part number.
/// Measured off the table the drawing carries, never written: SOLIDWORKS numbers the
/// items itself, so the table cannot be filled in from this side and is instead
/// <em>read</em> back.
/// </summary>
public sealed record BomItem(string Number, string? PartNumber)
{
    /// <summary>
    /// The item number, followed by the part number in brackets when there is one.
    /// </summary>
    public string Named => PartNumber is { } number ? $"{Number} ({number})" : Number;
}
