namespace Vellafen.Drawings.Qa;

public enum RevisionRuleKind
{
    Ignored,
    Unchecked,
    Revision,
    /// <summary>The revision sheet's name for <see cref="Revision"/>: a rule whose markers become the sheet's revisions.</summary>
    Sheet = Revision,
}
