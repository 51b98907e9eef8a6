namespace Vellafen.Drawings.Qa;

public enum RevisionRuleKind
{
    Ignored,
    Unchecked,
    Revision,
    Sheet,
}
