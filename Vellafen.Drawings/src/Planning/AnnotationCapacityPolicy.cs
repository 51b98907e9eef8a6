using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Planning;

/// <summary>
/// Sizes per-view annotation budgets from learned dimension rules and moves crowded sheets to a
/// larger size. Every budget stays within 2..40.
/// </summary>
public static class AnnotationCapacityPolicy
{
    public const int DefaultPerViewBudget = 18;
    public const int MaximumPerViewBudget = 40;
    public const int MinimumViewBudget = 2;
    /// <summary>Candidates above this count, across enough views, earn the next larger sheet.</summary>
    public const int HighCandidateCount = 384;
    public const int HighCandidateViewFloor = 4;
    /// <summary>A rule is trusted only once this many references built the view.</summary>
    public const int MinSourcesToTrustLearnedRule = 3;
    /// <summary>
    /// References often label every non-primary quad view as "projected_view". Keep role evidence
    /// exact elsewhere, but let any orientation-based projected view inherit this bounded rule.
    /// </summary>
    private const string GenericProjectedRole = "projected_view";

    /// <summary>Room for every trusted role on the sheet; null trusts nothing (size from evidence only).</summary>
    public static int? ExpectedTotal(IEnumerable<string?> roles, DimensionPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(roles);
        var any = false;
        double total = 0;
        foreach (var role in roles)
        {
            var rule = TrustedRuleFor(role, policy);
            if (rule is null)
            {
                continue;
            }
            any = true;
            total += rule.AvgCount;
        }

        // No trusted rule for any role returns null rather than 0, so callers size from evidence
        // and never from a zero total.
        if (!any)
        {
            return null;
        }
        // Averages are summed before rounding: roles averaging 4.4 and 5.3 give 9.7, which rounds
        // to 10.
        return (int)Math.Round(total);
    }

    /// <summary>Learned interactive builder ModelDimensions, clamped to the existing safety ceiling.</summary>
    public static int PerViewBudget(int? requestedPerViewMaximum, DimensionPolicy policy,
        double? observedAveragePerView = null)
    {
        int learned = LearnedPerViewBudget(policy, observedAveragePerView);
        // A caller's maximum can lower the learned budget but never raise it; with no maximum the
        // learned value stands.
        int requestedCeiling = requestedPerViewMaximum is null
            ? learned
            : Ceiling(requestedPerViewMaximum.Value);
        return Math.Min(requestedCeiling, learned);
    }

    /// <summary>The learned ceiling alone (learned → observed → 18, clamped to 40) — overrides may raise toward it.</summary>
    public static int LearnedPerViewBudget(DimensionPolicy policy, double? observedAveragePerView = null)
    {
        // Strict learned ceiling: AvgCount max across trusted roles. Observed average only backstops
        // an empty rule set; the 18 default covers the no-evidence case.
        var ruleCeiling = (int)Math.Ceiling(
            TrustedRules(policy).DefaultIfEmpty().Max(rule => rule?.AvgCount ?? 0d));
        // ruleCeiling is 0 only when no rule is trusted; DefaultIfEmpty yields a single null that
        // maps to 0.
        if (ruleCeiling > 0)
        {
            return Ceiling(ruleCeiling);
        }
        if (observedAveragePerView is > 0)
        {
            // An observed average of 6.2 rounds up to 7, then clamps into 2..40.
            return Ceiling((int)Math.Ceiling(observedAveragePerView.Value));
        }
        return DefaultPerViewBudget;
    }

    /// <summary>
    /// One budget per view, ordered by presentation priority (primary first). Each view gets its
    /// learned or observed need, held to what the sheet's drawn render can carry.
    /// </summary>
    public static IReadOnlyDictionary<string, int> Allocate(IReadOnlyList<DrawingViewSpec> views,
        DimensionPolicy? policy, int requestedPerViewMaximum,
        IReadOnlyDictionary<string, int>? drawnCapacityByViewId = null, double? observedAveragePerView = null)
    {
        ArgumentNullException.ThrowIfNull(views);
        var maximum = Ceiling(requestedPerViewMaximum);
        // Views with a blank id are dropped; ids differing only by case would make ToDictionary
        // throw.
        return views
            .Where(view => !string.IsNullOrWhiteSpace(view.Id))
            .Select(view => new Allocation(
                view.Id,
                view.Kind,
                Desired(view.Kind, policy, HeldBySheet(maximum, drawnCapacityByViewId, view.Id), observedAveragePerView)))
            .OrderBy(item => Priority(item.Kind))
            .ThenBy(item => item.Id, StringComparer.Ordinal)
            .ToList()
            .ToDictionary(item => item.Id, item => item.Desired, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>What the sheet's drawn render held; an unmeasured view holds the whole ceiling.</summary>
    private static int HeldBySheet(int maximum, IReadOnlyDictionary<string, int>? drawnCapacityByViewId, string viewId) =>
        drawnCapacityByViewId is not null && drawnCapacityByViewId.TryGetValue(viewId, out var held)
            ? Math.Clamp(held, MinimumViewBudget, maximum)
            : maximum;

    /// <summary>
    /// Unknown or null kinds rank last (2), after front/primary (0) and section/flat pattern (1).
    /// </summary>
    public static int Priority(string? kind) => (kind?.Trim().ToLowerInvariant()) switch
    {
        "front" or "primary_view" => 0,
        "section" or "flat_pattern" => 1,
        _ => 2
    };

    private static int Desired(string? kind, DimensionPolicy? policy, int maximum,
        double? observedAveragePerView)
    {
        var rule = TrustedRuleFor(kind, policy);
        if (rule is not null)
        {
            // Rounds up, so an average of 3.1 asks for 4, held between 2 and what the sheet can
            // carry.
            return Math.Clamp((int)Math.Ceiling(rule.AvgCount), MinimumViewBudget, maximum);
        }

        // With neither rule nor observation, the view gets its full held capacity.
        return observedAveragePerView is > 0
            ? Math.Clamp((int)Math.Ceiling(observedAveragePerView.Value), MinimumViewBudget, maximum)
            : maximum;
    }

    public static int Ceiling(int requestedPerViewMaximum) =>
        Math.Clamp(requestedPerViewMaximum, MinimumViewBudget, MaximumPerViewBudget);

    /// <summary>
    /// The smallest legal sheet for a known measure: crowded sheets earn the next larger size.
    /// <para>
    /// Only four or more views carrying more than <see cref="HighCandidateCount"/> marks are bumped.
    /// Smaller view sets stay crowded by design and must not be bumped.
    /// </para>
    /// </summary>
    public static string ResolveMinimumSheet(string sheetSize, int? markedDimensionCount, int viewCount) =>
        markedDimensionCount is { } count && count > HighCandidateCount
            && viewCount >= HighCandidateViewFloor
            ? SheetFitEstimator.NextLargerSheet(sheetSize)
            : sheetSize;

    /// <summary>Learned rules with evidence behind them; a single build teaches nothing.</summary>
    public static IReadOnlyList<ViewDimensionRule> TrustedRules(DimensionPolicy? policy) =>
        (policy?.ByViewRole ?? [])
            .Where(rule => rule is not null && rule.AvgCount > 0 && rule.SourceCount >= MinSourcesToTrustLearnedRule)
            .ToList();

    /// <summary>The exact learned role, plus the generic projected-view fallback when applicable.</summary>
    public static ViewDimensionRule? TrustedRuleFor(string? role, DimensionPolicy? policy)
    {
        var rules = TrustedRules(policy);
        var exact = rules.FirstOrDefault(rule => string.Equals(rule.Role, role, StringComparison.OrdinalIgnoreCase));
        if (exact is not null)
        {
            return exact;
        }

        return IsProjectedOrientation(role)
            ? rules.FirstOrDefault(rule => string.Equals(rule.Role, GenericProjectedRole, StringComparison.OrdinalIgnoreCase))
            : null;
    }

    /// <summary>
    /// Orientation names and the generic role itself can borrow the "projected_view" rule; other
    /// kinds need an exact role match.
    /// </summary>
    internal static bool IsProjectedOrientation(string? kind) => (kind ?? "").Trim().ToLowerInvariant() switch
    {
        "top" or "bottom" or "left" or "back" or "rear" or "right" or "projected" or GenericProjectedRole => true,
        _ => false
    };

    private sealed record Allocation(string Id, string? Kind, int Desired);
}
