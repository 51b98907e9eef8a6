namespace Vellafen.FeatureEngine.Base;

using System.Linq;
using Vellafen.FeatureEngine.Contracts;

/// <summary>
/// The per-item loop of bulk tools - walks an already-validated,
/// already-ordered work list one item at a time, checking
/// RunCancellation.IsStopRequested once per item.
///
/// When a stop is requested, every item not yet reached is handed to
/// BatchAbandonment.StoppedMidRun and each resulting BatchItemResult is
/// passed to the supplied abandon callback; the loop then ends normally.
///
/// The mutation, its verification and the per-item receipt stay in each
/// tool.
/// </summary>
public static class BatchSteps
{
    /// <summary>
    /// Iterates <paramref name="work"/>, checking RunCancellation.IsStopRequested
    /// once per item. On the first stop request it hands the remaining
    /// items' feature names to BatchAbandonment.StoppedMidRun, passes each
    /// result to <paramref name="onAbandoned"/> in order, and STOPS.
    /// </summary>
    /// <typeparam name="T">The tool's own work-item type.</typeparam>
    /// <param name="work">The full work list, in execution order.
    /// Null-guarded at call time, not at enumeration time.</param>
    /// <param name="toolName">The tool name passed to
    /// BatchAbandonment.StoppedMidRun; must not be blank.</param>
    /// <param name="nameOf">Feature name for one item.</param>
    /// <param name="onAbandoned">Receives one BatchItemResult per remaining
    /// item, in work order.</param>
    public static System.Collections.Generic.IEnumerable<T> UntilStopped<T>(
        System.Collections.Generic.IReadOnlyList<T> work,
        string toolName,
        System.Func<T, string> nameOf,
        System.Action<BatchItemResult> onAbandoned)
    {
        if (work is null) throw new System.ArgumentNullException(nameof(work));
        if (string.IsNullOrWhiteSpace(toolName)) throw new System.ArgumentNullException(nameof(toolName));
        if (nameOf is null) throw new System.ArgumentNullException(nameof(nameOf));
        if (onAbandoned is null) throw new System.ArgumentNullException(nameof(onAbandoned));
        // The checks run in a separate method from the iterator so argument errors surface on the
        // call itself, not on the first MoveNext.
        return Iterate(work, toolName, nameOf, onAbandoned);
    }

    private static System.Collections.Generic.IEnumerable<T> Iterate<T>(
        System.Collections.Generic.IReadOnlyList<T> work,
        string toolName,
        System.Func<T, string> nameOf,
        System.Action<BatchItemResult> onAbandoned)
    {
        // Reads Count on every pass, so the list must not change size while the loop is running.
        for (int i = 0; i < work.Count; i++)
        {
            // Checked before each item is yielded, so a stop during the caller's work on item i
            // takes effect before item i+1 and item i is not listed as abandoned.
            if (RunCancellation.IsStopRequested)
            {
                // The abandoned list starts at the current index, so it covers exactly the items
                // never yielded; with 10 items and a stop seen at i = 3, items 3 to 9 go to
                // onAbandoned.
                foreach (BatchItemResult abandoned in BatchAbandonment.StoppedMidRun(
                    work.Skip(i).Select(nameOf), toolName))
                    onAbandoned(abandoned);
                // Ends the sequence normally rather than throwing, so a foreach over this loop
                // just finishes and the caller goes on to its own reporting.
                yield break;
            }

            yield return work[i];
        }
    }
}
