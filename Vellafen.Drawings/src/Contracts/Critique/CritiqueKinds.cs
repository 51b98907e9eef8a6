namespace Vellafen.Drawings.Contracts.Critique;

/// <summary>
/// The finding kinds the drawing critique emits, each one rule the <c>standard-gate</c> skill states.
///
/// <para>A kind is the rule's own identifier, so a finding reads back to the skill line it was judged
/// by.</para>
/// </summary>
public static class CritiqueKinds
{
    /// <summary>
    /// Each value is the standard-gate skill's own rule identifier, so it must match the skill's
    /// spelling exactly. Renaming a kind here breaks the path from a finding back to the rule it
    /// was judged by.
    /// </summary>
    public const string FrontDescriptive = "front.descriptive";

    public const string ViewRedundant = "view.redundant";

    public const string ViewCluttered = "view.cluttered";

    /// <summary>A section placed where the view it cuts does not lead to it.</summary>
    public const string SectionPlacement = "section.placement";

    public const string DimensionSide = "dimension.side";

    /// <summary>A dimension whose value is hard to read as written.</summary>
    public const string DimensionLegible = "dimension.legible";

    /// <summary>A note that is hard to read as placed.</summary>
    public const string NotesReadable = "notes.readable";

    /// <summary>A sheet whose content is not evenly spread.</summary>
    public const string SheetBalanced = "sheet.balanced";
}

/// <summary>
/// The coordinate spaces a stated critique mark is taken in.
///
/// <para>These travel in the serialised corpus, so a value stays wherever a committed
/// <c>critique_cases.json</c> still carries it.</para>
/// </summary>
public static class CritiqueMarkKinds
{
    /// <summary>A placement position measured against its own view.</summary>
    public const string View = "view";
}
