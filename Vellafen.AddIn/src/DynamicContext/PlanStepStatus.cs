namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>Where a plan step stands.</summary>
public enum PlanStepStatus
{
    Pending,
    InProgress,
    Completed,
    Blocked,
    Skipped,
    RequirementUnmet,
}
