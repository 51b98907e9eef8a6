using System.Collections.Generic;
using System.Linq;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// An adapter's per-call view of the spec roster the agent's surface is built from. 
/// </summary>
/// <param name="RoutedToolNames">Names of routed, supported API tools (tool-name match, case-<b>sensitive</b>). Built only from non-frozen contracts — empty on a structured request, where the no-tools model cannot route to any of them (the caller clears it outright; no contract-side <c>ApiSurfaceRouted</c> flag remains).</param>
/// <param name="ReadOnlyAskMode">An ask-family API turn — frozen-suppressed surface.</param>
/// <param name="ApiTargetYear">SolidWorks skill target year for year-gated API guidance.</param>
internal readonly record struct ProbeToolSpecContext(
    IReadOnlyList<string> RoutedToolNames,
    bool ReadOnlyAskMode,
    int ApiTargetYear)
{
    /// <summary>True iff <paramref name="toolName"/> is routed in this turn. Case-sensitive name match, used to gate only the surface body (as authored). Use <see cref="IsRoutedIgnoringCase"/> when the surface text is rendered with its rule.</summary>
    public bool IsRouted(string toolName)
        => RoutedToolNames.Contains(toolName);

    /// <summary>True iff a route name matches <paramref name="toolName"/> ignoring case — the render of <see cref="ProbeToolContract.RoutedBy"/>. The renderer's call: a case variant between an authored contract and the <c>record_model_build</c> body still shows its rule text next to the body it gates.</summary>
    public bool IsRoutedIgnoringCase(string toolName)
        => RoutedToolNames.Contains(toolName, System.StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// A native tool's prompt-facing surface, assembled at its declaration site.
/// The header emits name/description/schema/routed-rule in that order so the cache-stable
/// byte prefix is identical to the contract-list era.
/// </summary>
/// <param name="Description">The description is a function of the visibility context — it may name the tool's own bootstrap or describe things that just left the surface. This replaces the probe-set identity match: the roster (<see cref="ProbeToolSpecContext.RoutedToolNames"/>) is now exactly the surface the agent is built from.</param>
/// <param name="Schema">Object initializers of the tool's own <c>RecordModelBuildToolSpec</c> schema types in production; non-<see cref="string"/> values (e.g. <c>JsonObject</c>) are materialized once at render. <see cref="string"/> values stay literal for anticipatory schemas.</param>
/// <param name="RoutedBy">The name the <see cref="ProbeToolSpecContext.RoutedToolNames"/> list must contain for this surface to appear; defaults to the tool's own name.</param>
internal sealed record ProbeToolContract(string Name, System.Func<ProbeToolSpecContext, string> Description, object Schema)
{
    /// <summary>
    /// Defaults to the constructor's Name, so an unrouted contract gates on itself. The private
    /// init means only RoutedWith can point it at another tool's name.
    /// </summary>
    public string RoutedBy { get; private init; } = Name;

    /// <summary>
    /// The with copy keeps Name, Description and Schema and changes only the gate. Several surfaces
    /// can be gated by one tool this way while each still renders its own text.
    /// </summary>
    public ProbeToolContract RoutedWith(string gateToolName)
        => this with { RoutedBy = gateToolName };
}
