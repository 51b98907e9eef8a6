/*
 * Three read-back outcomes, with NotObserved the default zero value.
 */
namespace Vellafen.Drawings.Execution.Toolbox.Verification;

public enum ReadBackOutcome
{
    NotObserved,
    Proven,
    Unobservable,
}
