using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution.Toolbox.Verification;

// One field's value before and after a change to an element.
internal sealed record FieldChange(DdmField Field, DdmValue Before, DdmValue After)
{
    /// <summary>
    /// A drift is a change that only follows the clock, as the before value judges it against the
    /// after value.
    /// </summary>
    public bool Drifted => Before.DriftsOnTheClockTo(After);

    public string Describe() => $"{Field} {Before.ShowBeside(After)} -> {After.ShowBeside(Before)}";
}
