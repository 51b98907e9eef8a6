namespace Vellafen.Drawings.Execution;

public enum LinearUnitKind
{
    None,
    Unknown,
    Millimetres,
    Inches,
    InchesDecimal,
    InchesFractional,
    Centimetres,
    Metres,
    Feet,
    FeetInches,
}
