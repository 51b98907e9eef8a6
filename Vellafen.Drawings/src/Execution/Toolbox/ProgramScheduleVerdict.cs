/*
 * Holds the result of ordering program ops: the ordered ops, plus each op that could not be placed
 * with its code and reason.
 */
using System.Collections.Generic;
using Vellafen.Drawings.Contracts.Program;

namespace Vellafen.Drawings.Execution.Toolbox;

public sealed record ProgramScheduleFault(ProgramOp Op, string Code, string Reason);

public sealed record ProgramScheduleResult(IReadOnlyList<ProgramOp> Ordered, IReadOnlyList<ProgramScheduleFault> Unschedulable);
