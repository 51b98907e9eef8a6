using System.Text.Json;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// The authorization law for tool execution: a model-changing tool runs only when the turn's
/// <see cref="TurnExecutionPolicy.CanMutate"/> is true. Both the host refusal and the tool-budget
/// exemption key off <see cref="ChangesTheModel"/>, so a model-changing tool cannot pass one gate
/// but not the other.
/// </summary>
public static class TurnMutationGate
{
    /// <summary>
    /// The refusal's error type, and the single comparison callers use to ask whether a failure
    /// envelope is this refusal. <see cref="RefusalJson"/> emits it.
    /// </summary>
    public const string UnauthorizedMutationErrorType = "MUTATION_NOT_AUTHORIZED";

    /// <summary>
    /// A tool's result envelope when the mode's authorization is absent: refusal text plus a
    /// structured body the execution summary can classify.
    /// </summary>
    public static string RefusalJson(string toolName, string reason) =>
        JsonSerializer.Serialize(new
        {
            success = false,
            errorType = UnauthorizedMutationErrorType,
            error = reason,
            data = new
            {
                errorType = UnauthorizedMutationErrorType,
                tool = toolName,
                reason,
                // The protected path names the active document.
                protectedPath = ProtectedPathGuard.ActiveDocumentPath()
            }
        });

    /// <summary>True when the tool changes the model — either its catalog mode or a host macro.</summary>
    public static bool ChangesTheModel(string toolName) =>
        AgentToolRegistry.IsModelMutating(toolName)
        || string.Equals(toolName, "emit_solidworks_macro", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Turn-level, name-only twin of <see cref="TryGetBlockReason"/>: the ranking predicates
    /// use it to retract a mutating tool from a request the gate would refuse before execution.
    /// </summary>
    public static bool RefusesThisTurn(TurnExecutionPolicy policy, string toolName) =>
        TryGetBlockReason(policy, toolName) is not null;

    /// <summary>Why the turn would not run this tool, or null when it would.</summary>
    public static string? TryGetBlockReason(
        TurnExecutionPolicy policy,
        string toolName,
        string? protectedPathRefusal = null,
        CapabilityBoundaries.UnbuildableForm? declinedCapability = null)
    {
        // A blank tool name returns null instead of a refusal; callers must not read null there as
        // a granted mutation.
        ArgumentNullException.ThrowIfNull(policy);
        if (string.IsNullOrWhiteSpace(toolName))
            return null;

        // `update_plan` authors a build plan rather than mutating the model, so it is available
        // exactly when the turn may mutate.
        if (string.Equals(toolName, "update_plan", StringComparison.OrdinalIgnoreCase))
            return policy.CanMutate
                ? null
                : $"{UnauthorizedMutationErrorType} — update_plan is unavailable because this turn "
                    + "does not author a build plan.";

        // Tools that need no authorization pass before any mode check, so read tools run in every
        // mode.
        if (!AgentToolRegistry.RequiresMutationAuthorization(toolName))
            return null;

        // The checks run from broadest to narrowest: lack of authorization first, then mode
        // routing, then a declined capability, then the protected path.
        if (!policy.CanMutate)
            return $"{UnauthorizedMutationErrorType} — {toolName} was not executed. "
                + $"Selected mode '{policy.SelectedMode}' does not authorize SolidWorks changes.";

        // An authorized Drawings turn still refuses model-changing tools, because only the Agent
        // effective mode routes them.
        if (ChangesTheModel(toolName) && !policy.RoutesModelChangingTools)
            return $"{UnauthorizedMutationErrorType} — {toolName} was not executed. Mode "
                + $"'{policy.SelectedMode}' is served by its own pipeline, so the agent loop routes "
                + "no model-changing tool in it.";

        // A declined capability refuses the tools that would author it.
        if (declinedCapability is { } form && form.IsAuthoredBy(toolName))
            return $"{UnauthorizedMutationErrorType} — {toolName} was not executed. {form.Refusal}";

        // The protected-path refusal applies only to model-changing tools; other authorized tools
        // ignore it.
        return ChangesTheModel(toolName) && !string.IsNullOrWhiteSpace(protectedPathRefusal)
            ? protectedPathRefusal
            : null;
    }
}
