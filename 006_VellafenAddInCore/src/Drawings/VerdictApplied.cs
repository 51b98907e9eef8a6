namespace Vellafen.AddIn.Core.Drawings;

/// <summary>What became of a verdict on a reference.</summary>
public enum VerdictApplied
{
    Absent,
    Overruled,
}
