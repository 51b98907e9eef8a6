namespace Vellafen.AddIn.Core.Drawings;

/// <summary>Why a component of an assembly was left out of its drawings.</summary>
public enum ComponentDisposition
{
    Missing,
    SavedInAssembly,
    Suppressed,
    ExcludedFromBom,
    Envelope,
    NonPart,
}
