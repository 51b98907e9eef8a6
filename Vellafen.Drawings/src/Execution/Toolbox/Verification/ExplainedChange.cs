/*
 * Five cases; AnyField is an alias with the same value as Anything.
 */
namespace Vellafen.Drawings.Execution.Toolbox.Verification;

public enum ExplainedChange
{
    Placement,
    NamedFields,
    Disappearance,
    Appearance,
    Anything,
    AnyField = Anything,
}
