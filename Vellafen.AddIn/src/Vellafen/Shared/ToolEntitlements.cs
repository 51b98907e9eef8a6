namespace Vellafen.Shared;

/// <summary>
/// Which capability a tool is gated behind, named so every client asks one table instead of
/// restating it, and so a tool is judged by the same refusal wherever it is reached.
/// </summary>
public static class ToolEntitlements
{
    /// <summary>
    /// Lookups ignore case, so two entries differing only in case would make ToDictionary throw at
    /// type load.
    /// </summary>
    private static readonly (string Tool, PlanCapability Required)[] Gates =
    [
        ("dfm_review", PlanCapability.DfmReview),
        ("estimate_cost", PlanCapability.CostEstimate),
        ("model_qa_audit", PlanCapability.ModelQaAudit),
        ("list_document_graph", PlanCapability.MultiDocumentPropagation),
        ("propagate_document_property", PlanCapability.MultiDocumentPropagation),
        ("run_local_batch", PlanCapability.LocalBatchRunner),
        ("dfm_shop_fit", PlanCapability.MachineToolingFit),
    ];

    /// <summary>
    /// The gated names, in declared order.
    /// </summary>
    public static IReadOnlyList<string> GatedTools { get; } = Gates.Select(gate => gate.Tool).ToArray();

    /// <summary>
    /// Declared after Gates because static initializers run in order. Built at load time, so a
    /// gated name that no catalogue serves fails the type as a whole.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, PlanCapability> Required =
        EveryGatedToolNamesARealTool(Gates.ToDictionary(gate => gate.Tool, gate => gate.Required, StringComparer.OrdinalIgnoreCase));

    /// <summary>Which capability this tool is gated behind, or null if none.</summary>
    public static PlanCapability? RequiredFor(string? tool) =>
        string.IsNullOrWhiteSpace(tool) || !Required.TryGetValue(tool.Trim(), out var capability)
            ? null
            : capability;

    /// <summary>Ungated tools pass; gated tools need the capability on this plan.</summary>
    public static bool AllowsPlan(string? tool, string? plan) =>
        RequiredFor(tool) is not { } capability || PlanCapabilities.Has(plan, capability);

    /// <summary>
    /// The gate for a batch - the capability of its first gated tool the plan lacks, or null when
    /// every step is allowed.
    ///
    /// Unknown names are not this gate's business to place: they pass through to dispatch.
    /// </summary>
    public static PlanCapability? FirstUnmetBy(IEnumerable<string>? tools, string? plan)
    {
        // A null batch has nothing to refuse, and passes the same way an empty one does.
        if (tools is null)
        {
            return null;
        }

        // Tools are checked in the order given, and the first refusal wins. Later steps are not
        // examined, so only one missing capability is reported.
        foreach (var tool in tools)
        {
            if (RequiredFor(tool) is { } capability && !PlanCapabilities.Has(plan, capability))
            {
                return capability;
            }
        }

        return null;
    }

    public static string LowestPlanWith(PlanCapability capability) => PlanCapabilities.LowestPlanWith(capability);

    /// <summary>Every gated name must be a tool some catalogue serves - so the table cannot quietly
    /// gate a name that has since been retired.</summary>
    private static IReadOnlyDictionary<string, PlanCapability> EveryGatedToolNamesARealTool(
        IReadOnlyDictionary<string, PlanCapability> table)
    {
        // Compared ignoring case, matching the lookup table, so a catalogue name differing only in
        // case still counts as served.
        var unknown = table.Keys.Where(tool => !ProbeToolNames.All.Contains(tool, StringComparer.OrdinalIgnoreCase)).ToArray();
        if (unknown.Length > 0)
        {
            throw new InvalidOperationException(
                "ToolEntitlements gates tools that no catalogue declares: " + string.Join(", ", unknown) +
                ". A gate on a name nothing serves refuses nothing, so the capability reads as enforced while the tool it names is either absent or reachable under another name.");
        }

        return table;
    }
}

/// <summary>
/// What each mode costs to run - asked before dispatch because a mode is selected rather than
/// invoked.
/// </summary>
public static class ModeEntitlements
{
    /// <summary>
    /// null means every plan may use it. A capability means only plans holding it may.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, PlanCapability?> Required =
        EveryOfferedModeDeclaresWhatItCosts(new Dictionary<string, PlanCapability?>(StringComparer.Ordinal)
        {
            ["ask"] = null,
            ["imagine"] = null,
            ["agent"] = PlanCapability.Agent,
            ["drawings"] = PlanCapability.Drawings
        });

    /// <summary>
    /// Mode keys are compared ordinally after lowercasing, so every key in the table must be
    /// written in lowercase.
    /// </summary>
    private static string Normalize(string? mode) => (mode ?? "").Trim().ToLowerInvariant();

    /// <summary>The capability the mode costs; null when every plan may use it or when the mode
    /// is unknown.</summary>
    public static PlanCapability? RequiredFor(string? mode) => Required.TryGetValue(Normalize(mode), out var capability) ? capability : null;

    /// <summary>True when the mode is one that is offered at all.</summary>
    public static bool IsOffered(string? mode) => Required.ContainsKey(Normalize(mode));

    /// <summary>True when the mode carries no paid capability - no plan is refused it.</summary>
    public static bool IsFree(string? mode) => Required.TryGetValue(Normalize(mode), out var capability) && capability is null;

    /// <summary>
    /// The lowest-ranked plan that grants what this mode costs - the one a refused user is sent to.
    /// A mode that costs nothing answers free.
    /// </summary>
    public static string UnlockedBy(string? mode)
    {
        // A paid mode whose capability no plan grants makes LowestPlanWith throw rather than
        // answering free.
        var required = RequiredFor(mode);
        return required is null
            ? VellafenPlans.Free
            : PlanCapabilities.LowestPlanWith(required.Value);
    }

    /// <summary>
    /// Every offered mode must declare what it costs, and nothing may declare a cost for a mode
    /// that is not offered.
    /// </summary>
    private static IReadOnlyDictionary<string, PlanCapability?> EveryOfferedModeDeclaresWhatItCosts(
        IReadOnlyDictionary<string, PlanCapability?> required)
    {
        // Checked when the type loads, in both directions. A mode in only one of the two places
        // keeps the class from loading at all.
        foreach (var mode in VellafenModes.All)
        {
            if (!required.ContainsKey(mode))
            {
                throw new InvalidOperationException(
                    "Mode '" + mode + "' is offered in VellafenModes.All but declares no capability it costs. An undeclared mode is refused for every user on every plan, which reads in the field as the feature being broken rather than unreleased. Name the capability it requires here - or null if every plan may use it - when you add the mode.");
            }
        }

        foreach (var mode in required.Keys)
        {
            if (!VellafenModes.All.Contains(mode))
            {
                throw new InvalidOperationException(
                    "Mode '" + mode + "' declares a capability but is not offered in VellafenModes.All. A gate for a mode nobody can select still has to be reasoned about on every change. Remove it, or offer the mode.");
            }
        }

        return required;
    }

    /// <summary>True when the plan holds what the mode costs - also true for modes every plan may
    /// use, so "may this plan run that mode" is one call instead of three checks at every caller.</summary>
    public static bool AllowsPlan(string? mode, string? plan) =>
        Required.TryGetValue(Normalize(mode), out var capability)
            && (capability is null || PlanCapabilities.Has(plan, capability.Value));
}
