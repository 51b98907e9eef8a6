namespace Vellafen.Drawings.Contracts;

/// <summary>How a learned pattern varies across the references; its name is what a rule records.</summary>
public enum PatternVariability
{
    Unknown,
    Fixed,
    Variable,
}
