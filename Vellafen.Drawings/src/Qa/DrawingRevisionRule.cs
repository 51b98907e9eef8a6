namespace Vellafen.Drawings.Qa;

/// <summary>
/// A rule of the drawing-review toolchain, named once: the kind of finding it makes, the
/// revision category and action it reports under, and whether it is heuristic or polish.
/// </summary>
public sealed record DrawingRevisionRule(
    RevisionRuleKind Kind,
    string Category,
    string Action,
    bool Heuristic,
    bool Polish)
{
    /// <summary>
    /// Category and action are null for this kind, so code reading them has to check Kind first.
    /// </summary>
    public static readonly DrawingRevisionRule Ignored
        = new(RevisionRuleKind.Ignored, null!, null!, false, false);

    public static readonly DrawingRevisionRule Unchecked
        = new(RevisionRuleKind.Unchecked, null!, null!, false, false);

    /// <summary>
    /// Measured and Suspected differ only in the heuristic flag; neither is polish.
    /// </summary>
    public static DrawingRevisionRule Measured(string category, string action)
        => new(RevisionRuleKind.Revision, category, action, false, false);

    public static DrawingRevisionRule Suspected(string category, string action)
        => new(RevisionRuleKind.Revision, category, action, true, false);

    /// <summary>A revision rule with no action.</summary>
    public static DrawingRevisionRule Told(string category)
        => new(RevisionRuleKind.Revision, category, null!, false, false);

    /// <summary>A heuristic finding that says the page could be better rather than that the
    /// drawing violates its standard.</summary>
    public static DrawingRevisionRule Cosmetic(string category, string action)
        => new(RevisionRuleKind.Revision, category, action, true, true);
}
