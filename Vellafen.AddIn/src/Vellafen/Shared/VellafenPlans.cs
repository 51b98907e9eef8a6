namespace Vellafen.Shared;

/// <summary>
/// The plan ids, the rank order behind "this plan or better", and the monthly credit budget each
/// plan is allotted.
///
/// Plan names only: which features a plan unlocks is declared in PlanCapabilities, where one
/// declaration answers for every client rather than being restated in each.
/// </summary>
public static class VellafenPlans
{
    public const string Free = "free";
    public const string Student = "student";
    public const string Standard = "standard";
    public const string Professional = "professional";
    public const string Enterprise = "enterprise";

    /// <summary>
    /// The operator plan - ranked with enterprise, and the one plan that is not an answer about
    /// what someone paid for.
    /// </summary>
    public const string Dev = "dev";

    /// <summary>
    /// These ranks must stay in the same order as All; Rank maps names onto them.
    /// </summary>
    public const int RankFree = 0;
    public const int RankStudent = 1;
    public const int RankStandard = 2;
    public const int RankPro = 3;
    public const int RankEnterprise = 4;

    /// <summary>
    /// What a plan's allotment is worth, in credits.
    ///
    /// -1 means no budget at all; only the dev plan is unmetered.
    /// </summary>
    public const long UnmeteredBudget = -1;

    /// <summary>
    /// The indexer cannot miss, because Normalize only ever returns a plan in the budget table. An
    /// unknown plan gets the free budget of 700,000 credits.
    /// </summary>
    public static long MonthlyBudgetCreditsFor(string? plan) => MonthlyBudgetCredits[Normalize(plan)];

    public static IEnumerable<KeyValuePair<string, long>> MonthlyBudgets => MonthlyBudgetCredits;

    public static bool IsKnown(string? plan) => Recognize(plan) is not null;

    /// <summary>Unknown or missing plans read as free. Entitlements fail toward the warning paths,
    /// never toward unlimited.</summary>
    public static string Normalize(string? plan) => Recognize(plan) ?? Free;

    /// <summary>The canonical name for each plan, compared without regard to case.</summary>
    private static string? Recognize(string? plan) => (plan ?? "").Trim().ToLowerInvariant() switch
    {
        Free => Free,
        Student => Student,
        Standard => Standard,
        Professional => Professional,
        Enterprise => Enterprise,
        Dev => Dev,
        _ => null,
    };

    /// <summary>Rank 0 is free and unknown plans, 1 student, 2 standard, 3 professional, and 4
    /// enterprise and dev.</summary>
    public static int Rank(string? plan) => Normalize(plan) switch
    {
        Student => RankStudent,
        Standard => RankStandard,
        Professional => RankPro,
        Enterprise or Dev => RankEnterprise,
        _ => RankFree,
    };

    /// <summary>
    /// The dev plan's rank equals enterprise's; only this flag tells the two apart.
    /// </summary>
    public static bool IsDev(string? plan) => plan == Dev;

    /// <summary>Every plan, in rank order - cheapest first.</summary>
    public static readonly IReadOnlyList<string> All =
    [
        Free, Student, Standard, Professional, Enterprise, Dev,
    ];

    /// <summary>
    /// Each plan's monthly credit budget.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, long> MonthlyBudgetCredits =
        new Dictionary<string, long>(StringComparer.Ordinal)
        {
            [Free] = 700_000L,
            [Student] = 3_500_000L,
            [Standard] = 5_000_000L,
            [Professional] = 10_000_000L,
            [Enterprise] = 35_000_000L,
            [Dev] = UnmeteredBudget,
        };
}

/// <summary>
/// The single table of which plan grants which capability, and of which capabilities the client is
/// told about. Both tables are checked for consistency when the type loads.
/// </summary>
public static class PlanCapabilities
{
    /// <summary>
    /// Every capability, ordered by value rather than source position.
    /// </summary>
    public static readonly IReadOnlyList<PlanCapability> All = Enum.GetValues<PlanCapability>()
        .OrderBy(capability => capability)
        .ToArray();

    /// <summary>
    /// What the wire names each capability as, in the resolve response's entitlements object.
    /// A capability with no key here is withheld from the client.
    /// </summary>
    private static readonly IReadOnlyDictionary<PlanCapability, string> WireKeys =
        new Dictionary<PlanCapability, string>
        {
            [PlanCapability.Agent] = "agentAllowed",
            [PlanCapability.Drawings] = "drawingsAllowed",
            [PlanCapability.ContentEncryptionChoice] = "encryptionChoiceAllowed",
        };

    /// <summary>
    /// Capabilities that are deliberately NOT published to clients.
    ///
    /// Listed rather than merely absent from WireKeys because the two outcomes read alike and are
    /// opposite decisions. A forgotten key is refused, loudly, by the catalogue's hard failure
    /// below: adding a capability means saying which of these two groups it is in.
    /// </summary>
    private static readonly IReadOnlySet<PlanCapability> WithheldFromTheClient =
        new HashSet<PlanCapability>
        {
            PlanCapability.DfmReview,
            PlanCapability.CostEstimate,
            PlanCapability.MutationAuditLog,
            PlanCapability.ModelQaAudit,
            PlanCapability.OrgStandards,
            PlanCapability.MultiDocumentPropagation,
            PlanCapability.LocalBatchRunner,
            PlanCapability.MachineToolingFit,
            PlanCapability.ModelPinning,
            PlanCapability.ByoModelEndpoint,
            PlanCapability.CustomerLocalModel,
            PlanCapability.ApprovalGates,
            PlanCapability.PooledCredits,
            PlanCapability.EncryptedContent,
            PlanCapability.SubscriptionManaged,
        }.ToReadOnlySet();

    /// <summary>
    /// The capabilities that travel on the wire, in serialization order - which is enum order.
    /// </summary>
    public static readonly IReadOnlyList<PlanCapability> OnTheWire = EveryCapabilityIsEitherSentOrWithheld();

    /// <summary>
    /// What each plan grants - one table every client reads.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlySet<PlanCapability>> Granted =
        EveryPlanDeclaresItsCapabilities(
            new Dictionary<string, IReadOnlySet<PlanCapability>>(StringComparer.Ordinal)
            {
                [VellafenPlans.Free] = Grant(PlanCapability.Agent),
                [VellafenPlans.Student] =
                    Grant(
                        PlanCapability.Agent,
                        PlanCapability.SubscriptionManaged),
                [VellafenPlans.Standard] =
                    Grant(
                        PlanCapability.Agent,
                        PlanCapability.SubscriptionManaged),
                [VellafenPlans.Professional] =
                    Grant(
                        PlanCapability.Agent,
                        PlanCapability.DfmReview,
                        PlanCapability.CostEstimate,
                        PlanCapability.MultiDocumentPropagation,
                        PlanCapability.ContentEncryptionChoice,
                        PlanCapability.SubscriptionManaged),
                [VellafenPlans.Enterprise] =
                    Grant(
                        PlanCapability.Agent,
                        PlanCapability.Drawings,
                        PlanCapability.DfmReview,
                        PlanCapability.CostEstimate,
                        PlanCapability.MutationAuditLog,
                        PlanCapability.ModelQaAudit,
                        PlanCapability.OrgStandards,
                        PlanCapability.MultiDocumentPropagation,
                        PlanCapability.LocalBatchRunner,
                        PlanCapability.MachineToolingFit,
                        PlanCapability.ModelPinning,
                        PlanCapability.ByoModelEndpoint,
                        PlanCapability.CustomerLocalModel,
                        PlanCapability.ApprovalGates,
                        PlanCapability.PooledCredits,
                        PlanCapability.EncryptedContent,
                        PlanCapability.ContentEncryptionChoice),
                [VellafenPlans.Dev] =
                    Grant(
                        PlanCapability.Agent,
                        PlanCapability.Drawings,
                        PlanCapability.DfmReview,
                        PlanCapability.CostEstimate,
                        PlanCapability.MutationAuditLog,
                        PlanCapability.ModelQaAudit,
                        PlanCapability.MultiDocumentPropagation,
                        PlanCapability.LocalBatchRunner,
                        PlanCapability.MachineToolingFit,
                        PlanCapability.OrgStandards,
                        PlanCapability.ModelPinning,
                        PlanCapability.ByoModelEndpoint,
                        PlanCapability.CustomerLocalModel,
                        PlanCapability.ApprovalGates,
                        PlanCapability.PooledCredits),
            });

    private static IReadOnlySet<PlanCapability> Grant(params PlanCapability[] capabilities) =>
        new HashSet<PlanCapability>(capabilities).ToReadOnlySet();

    /// <summary>
    /// An unknown or null plan is answered as free, never as a missing key.
    /// </summary>
    public static bool Has(string? plan, PlanCapability capability) =>
        Granted[VellafenPlans.Normalize(plan)].Contains(capability);

    public static IReadOnlySet<PlanCapability> For(string? plan) =>
        Granted[VellafenPlans.Normalize(plan)];

    /// <summary>
    /// The cheapest plan that grants a capability - for telling a user what would unlock a feature
    /// the tier table refuses them.
    ///
    /// Throws when nothing grants the capability. That is not a reachable user state - it means a
    /// feature was shipped behind a table that gives it to no plan.
    /// </summary>
    public static string LowestPlanWith(PlanCapability capability)
    {
        // This walks All in rank order, so the first match is the cheapest plan. Dev comes last
        // and is returned only when no paid plan grants the capability.
        foreach (var plan in VellafenPlans.All)
        {
            if (Granted[plan].Contains(capability))
            {
                return plan;
            }
        }

        throw new InvalidOperationException(
            $"No plan grants '{capability}', so nothing could be offered to a user refused for want of it. " +
            "A capability every plan withholds is one the product cannot sell; grant it somewhere or remove it.");
    }

    /// <summary>
    /// The key a capability is carried under on the wire, for a path that writes the projection
    /// by name instead of through WireProjection. Throws for a capability withheld from the client.
    /// </summary>
    public static string WireKey(PlanCapability capability)
    {
        if (!WireKeys.TryGetValue(capability, out var key))
        {
            throw new InvalidOperationException(
                $"Capability '{capability}' is withheld from the client and has no wire key. Asking for one means " +
                "a server-only plan property is about to be published; decide whether it belongs on the wire instead of naming it here.");
        }

        return key;
    }

    /// <summary>
    /// One plan's projection, in wire order, as the resolve response's entitlements object carries it.
    ///
    /// WithheldFromTheClient is skipped rather than written as false: the client treats a key it
    /// was not sent as withheld.
    /// </summary>
    public static IEnumerable<KeyValuePair<string, bool>> WireProjection(string? plan)
    {
        // Unknown plans are normalized to free before the lookup, so this indexer cannot miss for
        // any input string.
        var granted = Granted[VellafenPlans.Normalize(plan)];
        foreach (var capability in OnTheWire)
        {
            // OnTheWire holds only capabilities with a key, so this indexer cannot throw.
            yield return new KeyValuePair<string, bool>(WireKeys[capability], granted.Contains(capability));
        }
    }

    /// <summary>
    /// Every capability, in wire order, or a failure.
    ///
    /// Three ways to be unfit, and all three have silent failure modes:
    /// - neither list: the client treats an unsent key as withheld, so a capability with no wire
    ///   key reads in the field as "your plan does not include this";
    /// - both lists: the outcome depends on declaration order rather than on intent;
    /// - one key claimed twice: two capabilities would share one slot.
    /// </summary>
    private static IReadOnlyList<PlanCapability> EveryCapabilityIsEitherSentOrWithheld()
    {
        foreach (var capability in All)
        {
            var sent = WireKeys.ContainsKey(capability);
            var withheld = WithheldFromTheClient.Contains(capability);
            if (sent == withheld)
            {
                throw new InvalidOperationException(
                    $"Capability '{capability}' is {(sent ? "both named on the wire and marked withheld" : "neither named on the wire nor marked withheld")}. " +
                    "Every capability makes exactly one of those two choices: the client treats a capability it was not handed as withheld, so an undecided one " +
                    "reads in the field as the feature being broken rather than unsold, and a capability that is both is decided by whichever list is read last. " +
                    "Name it in WireKeys, or list it in WithheldFromTheClient.");
            }
        }

        // Two capabilities mapped to the same key string would collide as one JSON property. This
        // catches it even though each capability passed the check above.
        var dividedByKey = WireKeys.GroupBy(pair => pair.Value, StringComparer.Ordinal).Where(group => group.Count() > 1).Select(group => group.Key).ToArray();
        if (dividedByKey.Length > 0)
        {
            throw new InvalidOperationException(
                "Wire key(s) [" + string.Join(", ", dividedByKey) +
                "] name more than one capability. One key carries one answer, so a shared key makes the client's view of two capabilities depend on serialization order. Give each capability its own key.");
        }

        // Filtering All keeps the wire order equal to enum value order, whatever order WireKeys
        // was declared in.
        return All.Where(WireKeys.ContainsKey).ToArray();
    }

    /// <summary>
    /// Every plan offered means every plan declared, and nothing declared that nobody is offered.
    ///
    /// A plan in VellafenPlans.All with no row in Granted would have every feature resolve to
    /// "not granted", silently and only for the customers who hold that plan; an orphan row
    /// answers for no plan that can be held.
    /// </summary>
    private static IReadOnlyDictionary<string, IReadOnlySet<PlanCapability>> EveryPlanDeclaresItsCapabilities(
        IReadOnlyDictionary<string, IReadOnlySet<PlanCapability>> granted)
    {
        foreach (var plan in VellafenPlans.All)
        {
            if (!granted.ContainsKey(plan))
            {
                throw new InvalidOperationException(
                    "Plan '" + plan + "' is offered in VellafenPlans.All but declares no capability set. An undeclared plan would resolve to whatever the lookup defaulted to, which is how a paid plan silently loses a feature it was sold. Declare its capabilities here when you add the plan.");
            }
        }

        foreach (var plan in granted.Keys)
        {
            if (!VellafenPlans.All.Contains(plan))
            {
                throw new InvalidOperationException(
                    "Plan '" + plan + "' declares capabilities but is not offered in VellafenPlans.All. A row for a plan nobody can hold still has to be reasoned about on every change. Remove it, or offer the plan.");
            }
        }

        return granted;
    }
}
