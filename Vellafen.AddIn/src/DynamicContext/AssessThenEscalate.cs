namespace Vellafen.AddIn.Core.DynamicContext;

using Vellafen.Shared;

/// <summary>
/// Switch for the assess-then-escalate arm. On unless the environment variable
/// <c>VELLAFEN_ASSESS_THEN_ESCALATE</c> is set to a falsy value.
/// </summary>
/// <remarks>
/// Falsy strings are shared with every other agent switch via <see cref="EnvFlags.IsFalsy"/>.
/// </remarks>
public static class AssessThenEscalate {
    /// <summary>
    /// The value is read on every access, so changing the variable takes effect without a restart.
    /// An unset variable leaves the arm on.
    /// </summary>
    public static bool IsEnabled => !EnvFlags.IsFalsy(Environment.GetEnvironmentVariable("VELLAFEN_ASSESS_THEN_ESCALATE")?.Trim());

    /// <summary>
    /// Whether the arm runs: enabled, not read-only, and in the planning phase.
    /// </summary>
    public static bool AppliesTo(AgentPhase phase, bool readOnlyMode) => IsEnabled && !readOnlyMode && phase == AgentPhase.Planning;
}
