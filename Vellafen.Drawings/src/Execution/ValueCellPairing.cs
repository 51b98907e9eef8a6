namespace Vellafen.Drawings.Execution;

/// <summary>What a title-block caption's value cell holds.</summary>
public enum ValueCellKind
{
    /// <summary>The caption has no value cell of its own: the value goes after the caption.</summary>
    LabelOnly,

    /// <summary>A note already fills the value cell.</summary>
    Occupied,

    /// <summary>The value is kept as the format prints it.</summary>
    Kept,

    /// <summary>The cell could not be read.</summary>
    Unreadable,
}

/// <summary>How a caption pairs with its value cell: the kind, the index of the note filling it, and why it could not be read.</summary>
public sealed record ValueCellPairing(ValueCellKind Kind, int? ValueNote, string? Why);
