/*
 * Runs the drawing checker over the scope's document model, keeps the findings that fall in the
 * requested view, and turns each into one line item whose kind is its severity.
 */
using Vellafen.Drawings.Qa.Gates;

namespace Vellafen.Drawings.Execution.Toolbox.Query;

/// <summary>The drawing's checks, failures first, one line each, for the agent's context.</summary>
internal static class FindingsTopic
{
    /// <summary>
    /// Ordering by a bool puts false before true, so failures come first, and the stable sort keeps
    /// every other finding in the checker's order.
    /// </summary>
    public static IEnumerable<QueryItem> Items(QueryScope scope) =>
        DdmChecker.Check(scope.Ddm).Findings
            .Where(finding => scope.InView(finding.View))
            .OrderBy(finding => finding.Status != GateStatus.Fail)
            .Select(finding => Item(scope, finding));

    private static QueryItem Item(QueryScope scope, GateFinding finding)
    {
        // The severity is both a field of the line and the item's kind, so a kind filter such as
        // "fail" selects by it.
        var severity = Severity(finding.Status);
        return scope.OnSheet(new QueryLine("finding"), finding.Sheet)
            .With("rule", QueryText.Token(finding.Code))
            .With("severity", severity)
            .With("view", QueryText.Name(finding.View))
            .With("handles", QueryText.Listed(Handles(scope, finding)))
            .With("message", QueryText.Fenced(finding.Message))
            .As(severity);
    }

    /// <summary>The handles of what the finding addresses, each listed once.</summary>
    private static IReadOnlyList<string> Handles(QueryScope scope, GateFinding finding) =>
        scope.Handles.Addressing(finding)
            .Select(addressed => addressed.Handle.Listed(addressed.Kind))
            .Distinct()
            .ToList();

    /// <summary>
    /// Any status not named here becomes its enum name in lower case.
    /// </summary>
    private static string Severity(GateStatus status) => status switch
    {
        GateStatus.Fail => "fail",
        GateStatus.Unmeasured => "unmeasured",
        _ => status.ToString().ToLowerInvariant(),
    };
}
