/*
 * Adds the VBA tool names to an agent round's tool list unless the round is read-only, decides
 * when a verification round needs the failed macro's code, and defines two marker strings.
 */
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>Tool inclusion rules for agent rounds.</summary>
internal static class AgentPromptPolicy
{
    public static readonly IReadOnlyList<string> VbaToolNames =
    [
        "get_registry_tool_info",
        "list_registry_tools",
        "get_vba_pattern",
        "emit_solidworks_macro"
    ];

    public static void AppendVbaToolsIfNeeded(ICollection<string> tools, bool readOnlyMode)
    {
        if (readOnlyMode) return;
        // Matching ignores case, so a name already present in any casing is not added again.
        foreach (var name in VbaToolNames.Where(n => !tools.Contains(n, StringComparer.OrdinalIgnoreCase)))
            tools.Add(name);
    }

    /// <summary>
    /// This is true only for a failed macro with non-blank code and attempts left; for example,
    /// attempt 2 of 3 qualifies, but attempt 3 of 3 does not.
    /// </summary>
    public static bool VerificationNeedsVbaContext(VerificationRunInput input) =>
        input is { MacroSucceeded: false } &&
        !string.IsNullOrWhiteSpace(input.LastMacroVbaCode) &&
        input.AttemptNumber < input.MaxAttempts;

    public const string ApprovedPlanMarker = "[APPROVED_PLAN]";
    public const string RetrievedCadContextMarker = "[RETRIEVED_CAD_CONTEXT]";
}
