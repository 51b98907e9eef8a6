/*
 * Three outcomes; Failed is the default zero value, then Passed and Unmeasured.
 */
namespace Vellafen.Drawings.Execution.Toolbox;

public enum ExpectationOutcome
{
    Failed,
    Passed,
    Unmeasured,
}
