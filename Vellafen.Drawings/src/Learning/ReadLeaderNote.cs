using Vellafen.Drawings.Reference.Ddm;

namespace Vellafen.Drawings.Learning;

/// <summary>
/// One leader-attached note, as the NOTE itself says it: its text, what kind of annotation it is, the view it
/// sits in, what it is attached to, where its text came from, and how that text presents.
/// </summary>
public sealed record ReadLeaderNote(
    /// <summary>The note's text.</summary>
    string Text,
    /// <summary>The kind of annotation the note is.</summary>
    string Kind,
    string ViewName,
    string? ViewRole,
    AttachedTo Target,
    /// <summary>Where the characters came from.</summary>
    LabelTextOrigin Origin,
    /// <summary>How the note's text is cased.</summary>
    string? TextCase,
    /// <summary>The note's process class.</summary>
    string? ProcessClass,
    /// <summary>True when the note is specific to a part.</summary>
    bool PartSpecific,
    bool Leadered,
    /// <summary>The note's offset from its owning text, in millimetres; null when it is unknown.</summary>
    double? TextOffsetMm)
{
    /// <summary>True when the note's target resolves to a component.</summary>
    public bool NamesItsComponent => Target.ResolvesToComponent;
}
