/*
 * Five QA statuses; NotApplicable is the default zero value.
 */
namespace Vellafen.Drawings.Qa;

public enum QaStatus
{
    NotApplicable,
    Skipped,
    Fail,
    Pass,
    Unmeasured,
}
