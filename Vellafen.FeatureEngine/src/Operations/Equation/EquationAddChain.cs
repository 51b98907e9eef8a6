namespace Vellafen.FeatureEngine.Operations.Equation;

/// <summary>
/// Pure decision logic behind the equation add chain: running the attempts in order, and
/// deciding when a negative return is actually a success.
///
/// Kept free of any SolidWorks COM type so the chain is unit-testable without a running
/// SOLIDWORKS instance.
/// </summary>
internal static class EquationAddChain
{
    /// <summary>
    /// Runs the attempt chain: each step is invoked until one returns non-negative.
    ///
    /// A negative return is inconclusive on its own, so a negative return with the equation
    /// count grown is treated as success too, with index <c>countAfter - 1</c>. An attempt that
    /// throws is recorded in the trail and the next one is tried; when every attempt threw, the
    /// result is flagged as discouraged.
    /// </summary>
    /// <param name="attempts">Named attempt bodies, in order. Each returns the call's return value.</param>
    /// <param name="equationCount">Reads the current equation count; -1 if unavailable.</param>
    internal static (int Index, string Trail, bool Discouraged) Run(
        IReadOnlyList<(string Label, Func<int> Call)> attempts,
        Func<int> equationCount)
    {
        // Every attempt adds exactly one entry to the trail, so the trail reads in the order the
        // attempts ran.
        var trail = new List<string>(attempts.Count);
        int discouraged = 0;
        // The count is read once before any attempt runs. If it is -1, meaning unavailable, a
        // grown count can never be detected, and only a non-negative return counts as success.
        int countBefore = equationCount();

        foreach (var (label, call) in attempts)
        {
            int result;
            try
            {
                result = call();
            }
            catch (Exception ex)
            {
                trail.Add($"{label} threw {ex.GetType().Name}: {ex.Message}");
                discouraged++;
                continue;
            }

            int countAfter = equationCount();
            // The count is compared with the starting value, not with the previous attempt. Growth
            // left behind by an earlier attempt that failed therefore also counts when a later
            // attempt returns a negative value.
            bool countGrew = countBefore >= 0 && countAfter > countBefore;
            trail.Add(countGrew && result < 0
                ? $"{label} returned {result} but the equation count grew to {countAfter}"
                : $"{label} returned {result}");

            // A non-negative return wins even if the count did not grow, and the return value
            // itself is used as the index.
            if (result >= 0)
                return (result, string.Join("; ", trail), false);

            // The new equation is taken to be the last one, so with 4 equations before and 5
            // after, the index is 4.
            if (countGrew)
                return (countAfter - 1, string.Join("; ", trail), false);
        }

        // Discouraged only when every attempt threw. If even one attempt returned a negative
        // value, the result is -1 but not discouraged, and an empty attempt list is never
        // discouraged.
        return (-1, string.Join("; ", trail), discouraged == attempts.Count && attempts.Count > 0);
    }
}
