/*
 * Lists component dispositions; SavedInAssembly and NonPart alias Virtual and NotADrawablePart.
 */
namespace Vellafen.Drawings.Execution;

public enum ComponentDisposition
{
    Missing,
    Suppressed,
    Virtual,
    ExcludedFromBom,
    Envelope,
    SubAssembly,
    NotADrawablePart,
    Draw,
    SavedInAssembly = Virtual,
    NonPart = NotADrawablePart,
}
