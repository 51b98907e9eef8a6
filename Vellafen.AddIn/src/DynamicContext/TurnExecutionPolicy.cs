using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// The selected mode is what the user named; the effective mode is what the turn runs as, and it
/// drops to Ask whenever mutation is not authorized.
/// </summary>
public sealed record TurnExecutionPolicy(
    SelectedMode SelectedMode,
    EffectiveMode EffectiveMode,
    MutationAuthorization MutationAuthorization,
    TurnPurpose Purpose = TurnPurpose.TheUsersRequest)
{
    // ---- the modes a turn is built under ----

    /// <summary>The Drawings turn, resolved from its mode token.</summary>
    public static TurnExecutionPolicy Drawings { get; } = Resolve("drawings");

    /// <summary>The Agent turn: the authoring loop.</summary>
    public static TurnExecutionPolicy Agent { get; } = Resolve("agent");

    /// <summary>The least-privilege turn: designer advice with no authoring surface.</summary>
    public static TurnExecutionPolicy LeastPrivilege { get; } = Resolve("ask");

    /// <summary>
    /// The read-only planning turn of the approval flow: an Agent-mode turn with its mutating
    /// tools withheld, writing the step list the designer is asked to approve.
    /// </summary>
    public static TurnExecutionPolicy ApprovalPlanPass { get; } = Resolve("agent", hostReadOnly: true) with
    {
        Purpose = TurnPurpose.TheApprovalPlanPass
    };

    /// <summary>
    /// Every mutation check in this type derives from this one property, so authorization is never
    /// read from a mode name.
    /// </summary>
    public bool CanMutate => MutationAuthorization == MutationAuthorization.Authorized;

    /// <summary>True when the turn may not change the model even though its selection names a mode.</summary>
    public bool IsEffectivelyReadOnly => !CanMutate;

    /// <summary>
    /// True when the turn's model-changing tools run through the agent loop: the turn may
    /// mutate and its effective mode is Agent. No surface may divine this from a mode name.
    /// </summary>
    public bool RoutesModelChangingTools =>
        CanMutate && EffectiveMode == EffectiveMode.Agent;

    /// <summary>
    /// The scope of the change a turn may make: Structural where model-changing tools route
    /// through the agent loop, otherwise Incremental.
    /// </summary>
    public VellafenChangeScope ChangeScope =>
        RoutesModelChangingTools ? VellafenChangeScope.Structural : VellafenChangeScope.Incremental;

    /// <summary>
    /// Whether a build the turn produces is held for sign-off before it runs. Delegates to
    /// <see cref="VellafenPermissionTiers"/>, so the per-family table is still the one place a
    /// tier and a scope meet.
    /// </summary>
    public bool RequiresApproval(string permissionTier) =>
        VellafenPermissionTiers.RequiresApproval(permissionTier, ChangeScope);

    /// <summary>True when the turn's effective mode receives a design brief.</summary>
    public bool ReceivesADesignBrief => EffectiveMode is EffectiveMode.Ask or EffectiveMode.Agent;

    /// <summary>
    /// True when this turn offers the exploratory-concept capability. It is an authoring
    /// surface, so a turn that cannot author offers nothing here, and only the Agent mode offers
    /// it at all.
    /// </summary>
    public bool OffersDesignConcepts =>
        CanMutate && SelectedMode == SelectedMode.Agent;

    /// <summary>The lowercase token for the mode the turn runs in.</summary>
    public string EffectiveModeToken => EffectiveMode.ToString().ToLowerInvariant();

    /// <summary>
    /// The lowercase token for the mode the user named for this turn, which is not always the
    /// mode the turn runs in.
    /// </summary>
    public string SelectedModeToken => SelectedMode.ToString().ToLowerInvariant();

    /// <summary>
    /// The mode token the turn is billed under: <see cref="SelectedModeToken"/> on the approval
    /// plan pass or where naming it claims no authority, otherwise <see cref="EffectiveModeToken"/>.
    /// </summary>
    public string BilledModeToken =>
        Purpose == TurnPurpose.TheApprovalPlanPass || NamingTheSelectedModeClaimsNoAuthority
            ? SelectedModeToken
            : EffectiveModeToken;

    /// <summary>
    /// True when the selected and effective modes require the same entitlement and agree on
    /// whether they are read-only.
    /// </summary>
    private bool NamingTheSelectedModeClaimsNoAuthority =>
        ModeEntitlements.RequiredFor(SelectedModeToken) == ModeEntitlements.RequiredFor(EffectiveModeToken)
        && VellafenModes.IsReadOnly(SelectedModeToken)
            == VellafenModes.IsReadOnly(EffectiveModeToken);

    /// <summary>
    /// The same turn with authorization removed -- every mutating tool refused at the
    /// execution boundary. The mode still drives its surface, so a read-only turn in
    /// Agent mode keeps the agent's prompt, persona, and tool ranking while authoring
    /// no-ops into refusals.
    /// </summary>
    public TurnExecutionPolicy WithoutMutation() => Resolve(SelectedModeToken, hostReadOnly: true) with
    {
        Purpose = Purpose
    };

    /// <summary>
    /// True when a RAW mode token names this canonical mode. The token is compared after
    /// canonicalization, so differently-cased tokens classify the same.
    /// </summary>
    public static bool IsMode(string rawMode, string canonicalMode)
    {
        // Ordinal comparison is correct here because TryParse already canonicalized the raw token;
        // canonicalMode must itself be in canonical form.
        return VellafenModes.TryParse(rawMode, out var mode)
            && string.Equals(mode, canonicalMode, StringComparison.Ordinal);
    }

    /// <summary>
    /// A null, unknown or unparseable token resolves to an Ask selection, and it can only gain
    /// authorization if VellafenModes authorizes the raw token.
    /// </summary>
    public static TurnExecutionPolicy Resolve(
        string? selectedMode,
        bool hostReadOnly = false)
    {
        // The raw token, not the parsed selection, is what decides authorization, so an unknown
        // token parsed as Ask still goes to VellafenModes for its verdict.
        var selected = ParseSelectedMode(selectedMode);
        // hostReadOnly wins over any mode: a read-only host always yields Denied and an Ask
        // effective mode.
        var authorized = !hostReadOnly && VellafenModes.AuthorizesMutation(selectedMode);
        // An authorized turn runs as Drawings only when Drawings was selected; any other
        // authorized selection, Imagine included, runs as Agent.
        var effective = authorized
            ? selected == SelectedMode.Drawings ? EffectiveMode.Drawings : EffectiveMode.Agent
            : EffectiveMode.Ask;
        return new TurnExecutionPolicy(selected, effective, authorized
            ? MutationAuthorization.Authorized
            : MutationAuthorization.Denied);
    }

    /// <summary>
    /// Any token VellafenModes cannot parse, or a canonical name without an arm here, falls back to
    /// Ask.
    /// </summary>
    private static SelectedMode ParseSelectedMode(string? mode)
    {
        return VellafenModes.TryParse(mode, out var canonical)
            ? canonical switch
            {
                "ask" => SelectedMode.Ask,
                "agent" => SelectedMode.Agent,
                "drawings" => SelectedMode.Drawings,
                "imagine" => SelectedMode.Imagine,
                _ => SelectedMode.Ask
            }
            : SelectedMode.Ask;
    }
}
