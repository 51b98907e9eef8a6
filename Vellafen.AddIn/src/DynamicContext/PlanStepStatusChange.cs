/*
 * Pairs a plan step's integer Id with a new status.
 */
namespace Vellafen.AddIn.Core.DynamicContext;

public readonly record struct PlanStepStatusChange(int Id, PlanStepStatus Status);
