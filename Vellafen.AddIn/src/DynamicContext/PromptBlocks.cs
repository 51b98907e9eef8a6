using System;
using System.Collections.Generic;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>Assembly-time facets of the active run: everything a section renders from that is not already on the request.</summary>
/// <param name="CompanyRules">Operator part of the always-on rules block; <c>null</c> means the canonical company-rules entry.</param>
public sealed record PromptRun(string? CompanyRules);

/// <summary>The assembly inputs of one prompt.</summary>
/// <param name="Phase"><b>Required.</b> Selects the phase scaffolding header; no default, since the choice is semantic.</param>
/// <param name="ReadOnly"><b>Required.</b> Same reasoning. It drives the question contract and the tooling's read-only suppression.</param>
/// <param name="Mode">The execution mode the turn runs under; stored raw.</param>
/// <param name="Purpose">The turn purpose, for diagnostics only — it drives no section.</param>
/// <param name="DocType">The census document type (<c>part</c>/<c>assembly</c>/<c>drawing</c>), consumed by the census section.</param>
/// <param name="Capabilities">The document's supported-feature set, consumed by the census section.</param>
/// <param name="SuppressBuildGuidance">Whether declaration-site build sections vanish this assembly. <em>Derived</em> from the mode by the <c>For</c> factory but carried verbatim — substitute it with <c>with</c> to render both branches of one request without rebuilding it.</param>
/// <param name="ApiTargetYear">The cached SolidWorks skill target year an overload variant resolves against; defaults to the supported-year floor (2020).</param>
/// <param name="RoutedToolNames">The routed tool names the census composes from.</param>
/// <param name="Run">Assembly-time facets the request does not carry.</param>
public sealed record PromptAssemblyRequest
{
    /// <summary>
    /// Required, so an object initializer that omits it does not compile; there is no implicit
    /// phase.
    /// </summary>
    public required AgentPhase Phase { get; init; }

    public required bool ReadOnly { get; init; }

    public string? Mode { get; init; }

    public TurnPurpose Purpose { get; init; }

    public string? DocType { get; init; }

    public ModelCapabilities? Capabilities { get; init; }

    /// <summary>
    /// Not recomputed from Mode anywhere on the request, so a with that changes Mode alone leaves
    /// this flag on the old mode's value.
    /// </summary>
    public bool SuppressBuildGuidance { get; init; }

    /// <summary>
    /// Applies only when the initializer omits it; any year set explicitly is carried as given.
    /// </summary>
    public int ApiTargetYear { get; init; } = 2020;

    /// <summary>
    /// May be null; it is handed to the census composer unchanged, without being replaced by an
    /// empty list.
    /// </summary>
    public IReadOnlyCollection<string>? RoutedToolNames { get; init; }

    public PromptRun? Run { get; init; }

    /// <summary>The derivation point for the two fields every request must agree on, so neither can drift: <see cref="SuppressBuildGuidance"/> and <see cref="ReadOnly"/>, both from the execution policy resolved for the mode.</summary>
    public static PromptAssemblyRequest For(string? mode, AgentPhase phase, string? docType, ModelCapabilities? capabilities)
    {
        // Read-only is passed as false so the mode alone decides the policy; the resulting
        // IsEffectivelyReadOnly then becomes the request's ReadOnly rather than being an input to
        // it.
        var policy = TurnExecutionPolicy.Resolve(mode, false);
        // RoutedToolNames, Run and ApiTargetYear are left unset, so a request built here has null
        // routing and the 2020 year floor until a caller adds them with with.
        return new PromptAssemblyRequest
        {
            Phase = phase,
            Mode = mode,
            DocType = docType,
            Capabilities = capabilities,
            ReadOnly = policy.IsEffectivelyReadOnly,
            SuppressBuildGuidance = PromptAssembly.SuppressesBuildGuidance(policy),
        };
    }
}

/// <summary>The one per-assembly computation a native-surface section would otherwise repeat: census and routing both key off the same tool set → catalog → routed-guidance triple, and the contract body switches on the same suppression flag the census triple selects on.</summary>
internal sealed class PromptComposition
{
    /// <summary>
    /// Null until Census is first read; afterwards every section in this assembly gets the same
    /// tuple.
    /// </summary>
    private (string Text, DocumentGuidance Guidance)? _census;
    /// <summary>
    /// Cached so the policy is resolved at most once per composition, however many sections read
    /// it.
    /// </summary>
    private TurnExecutionPolicy? _turnPolicy;

    internal PromptComposition(PromptAssemblyRequest request) => Request = request;

    /// <summary>The request this assembly renders from — sections read the assembly inputs through this, so no facet lives in two representations.</summary>
    internal PromptAssemblyRequest Request { get; }

    /// <summary>True iff declaration-site build guidance vanishes this assembly; a request carrying a substituted flag renders under the substituted value.</summary>
    internal bool Suppressed => Request.SuppressBuildGuidance;

    /// <summary>
    /// Unlike For, this passes the request's ReadOnly into the resolve. A request whose ReadOnly
    /// was substituted with with therefore renders under that value, not the mode's default.
    /// </summary>
    internal TurnExecutionPolicy TurnPolicy => _turnPolicy ??= TurnExecutionPolicy.Resolve(Request.Mode, Request.ReadOnly);

    /// <summary>
    /// Lazily composed from the request's routing, policy, capabilities, doc type and year. Because
    /// the request is fixed for this composition, the cached result cannot go stale within it.
    /// </summary>
    internal (string Text, DocumentGuidance Guidance) Census
        => _census ??= NativeToolPromptComposer.ComposeGuidedParts(
            Request.RoutedToolNames, TurnPolicy, Request.Capabilities, Request.DocType, Request.ApiTargetYear);
}

/// <summary>The shape of a prompt section: a name, the slot its text lands in, and a render over the per-assembly computation and the request's facets.</summary>
/// <param name="Render">Produces the section's text; <c>null</c> means the section contributes nothing this assembly.</param>
internal readonly record struct PromptSection(string Name, PromptSlot Slot, Func<PromptComposition, string?> Render);
