using System.Text.Json;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// What a caller gets back from reading an ops file: the file, and a marker for why the whole
/// file could not be taken - <c>null</c> when it was taken.
/// </summary>
/// <remarks>
/// The failure is carried rather than thrown so a caller can still <em>see</em> it.
/// </remarks>
public sealed record ProgramOpsRead(ProgramOpsFile? File, string? Failure);
