using System.Collections.Generic;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// What to do with the held references. Add keeps them and puts the
/// chosen standard's reference in beside them; Replace puts it in
/// instead; NewStandard leaves them to the child queue to settle.
/// </summary>
internal static class ReferenceAnswerActions
{
    /// <summary>
    /// These strings are compared with ordinal equality in IsKnown, so an action sent back with
    /// different casing or spacing is not recognised.
    /// </summary>
    public const string Add = "add";
    public const string Replace = "replace";
    /// <summary>
    /// Unlike Add and Replace, this action does not require the answer's OptionId to be among the
    /// question's options.
    /// </summary>
    public const string NewStandard = "newStandard";

    /// <summary>whether the action is one this command recognises</summary>
    public static bool IsKnown(string action) => action == Add || action == Replace || action == NewStandard;
}

/// <summary>
/// One engineer's answer for a part. <c>OptionId</c> need not be among
/// the question's options when the answer creates a new standard, which
/// the caller does first through the standard-reference command.
/// </summary>
internal sealed record ReferenceAnswer(string PartType, string OptionId, string Action);

/// <summary>
/// Held references an engineer chose to put into a drawing at the right
/// place, to settle once the drawing can be opened. Pair ids show what
/// they pair now; when settled, the pair lives on the artifact itself.
/// </summary>
internal sealed record ReplacedReferences(string DrawingPath, IReadOnlyList<HeldReference> Held);

/// <summary>
/// A standard the engineer asked to be made. The caller runs the
/// standard-reference pick. <c>MadeAs</c> is filled once the drawing is
/// made, so the choice carried into the child queue can be matched with
/// the standard made from it.
/// </summary>
internal sealed record NewStandardPick(string Name, StandardReferencePick Pick)
{
    /// <summary>
    /// Null until the drawing is made; an init-only property keeps the record immutable, so filling
    /// it means creating a copy with a with expression.
    /// </summary>
    public string MadeAs { get; init; }
}
