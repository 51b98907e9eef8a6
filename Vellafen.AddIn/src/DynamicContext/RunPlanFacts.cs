/*
 * Holds a fixed snapshot of a run plan's progress: step counts, completeness, blockers and the
 * working step. StepsAreTracked defaults to true.
 */
using Vellafen.FeatureEngine;

namespace Vellafen.AddIn.Core.DynamicContext;

public sealed record RunPlanFacts(RunPlanKind Kind, int StepCount, bool IsComplete, IReadOnlyList<string> IncompleteSteps, string PrimaryBlocker, bool HasBlockedStep, bool AllStepsResolved, int ResolvedStepCount, PlanStepCompletionEvaluator.ActiveBuildStep WorkingStep, bool StepsAreTracked = true);
