/*
 * Lists the reasons a macro was discarded as plain enum values, numbered by default from
 * NativeToolSucceeded at 0.
 */
namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>Why a macro was discarded.</summary>
public enum MacroDiscardReason
{
    NativeToolSucceeded,
    ComConnectionLost,
    RunnerBlockHardStop,
    PreconditionRetry,
    PlanningBlockedOnUserPrecondition,
    CreateRevertChurn,
    UndoChurn,
    MultiStepContinuation,
    SingleStepCompletion,
    ExecutedInline,
    BlankMacroContinuation,
    ProseMacroRedirect,
}
