namespace Vellafen.Drawings.Execution;

/// <summary>A linear unit; <see cref="Unknown"/> (also read as <see cref="None"/>) where none is stated or recognised.</summary>
public enum LinearUnitKind
{
    Unknown,
    None = Unknown,
    Millimetres,
    Inches,
    InchesDecimal,
    InchesFractional,
    Centimetres,
    Metres,
    Feet,
    FeetInches,
}
