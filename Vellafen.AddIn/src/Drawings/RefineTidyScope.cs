namespace Vellafen.AddIn.Core.Drawings
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Vellafen.Drawings.Contracts;
    using Vellafen.Drawings.Execution;

    /// <summary>
    /// Fixed once, from the problems the sheet had before the first ask: the
    /// check the placement work judges its own work against, relative rather
    /// than absolute, so a problem already on the sheet is not put down to
    /// the work.
    /// </summary>
    internal sealed class RefineTidyScope
    {
        /// <summary>
        /// Null means no scope: the request was not the user's, and every method then passes issues
        /// through untouched.
        /// </summary>
        private List<LayoutIssue>? _flaggedBeforeTheEdit;

        /// <summary>
        /// Kept in step with the list above; every change to that list must recompute it, or
        /// Tidyable would compare against stale names.
        /// </summary>
        private HashSet<string>? _flaggedIdentities;

        private RefineTidyScope(List<LayoutIssue>? flaggedBeforeTheEdit)
        {
            _flaggedBeforeTheEdit = flaggedBeforeTheEdit;
            _flaggedIdentities = IdentitiesOf(flaggedBeforeTheEdit);
        }

        /// <summary>
        /// The scope of a request: the problems of the first inspection when
        /// the request was the user's, none at all otherwise.
        /// </summary>
        public static RefineTidyScope For(
            bool userRequested, IEnumerable<LayoutIssue> firstInspection) =>
            new(userRequested ? firstInspection.ToList() : null);

        /// <summary>
        /// Follows the sheet under its new name, so a problem flagged on one
        /// check stays that problem on the next rather than being judged new.
        /// </summary>
        public void Renamed(string from, string to)
        {
            var flagged = _flaggedBeforeTheEdit;
            if (flagged is null)
            {
                return;
            }

            // Issues are rebuilt rather than edited, so the view name and any dimension under the
            // old name follow the rename and their identities match on the next check.
            _flaggedBeforeTheEdit = flagged.Select(issue => UnderTheNewName(issue, from, to)).ToList();
            _flaggedIdentities = IdentitiesOf(_flaggedBeforeTheEdit);
        }

        /// <summary>What goes to the work: the problems found now, less those already on the sheet before the first ask.</summary>
        public IReadOnlyList<LayoutIssue> Tidyable(IEnumerable<LayoutIssue> issues)
        {
            if (_flaggedBeforeTheEdit is null)
            {
                // Without a scope everything found counts, including problems the sheet started
                // with.
                return issues.ToList();
            }

            // Only problems whose identity was absent before the first ask survive, so a problem
            // already there is never handed to the work.
            return issues.Where(issue => !_flaggedIdentities!.Contains(issue.Identity())).ToList();
        }

        /// <summary>
        /// The views the work is to leave where the sheet had them: those with
        /// no placement problem among the tidyable ones. Nothing where there
        /// is no scope.
        /// </summary>
        public IReadOnlyList<string> HeldAsFound(
            IEnumerable<string> views, IReadOnlyList<LayoutIssue> tidyable) =>
            _flaggedBeforeTheEdit is null
                ? (IReadOnlyList<string>)Array.Empty<string>()
                : views.Where(view => !tidyable.Any(issue => IsPlacementIssueOf(issue, view))).ToList();

        /// <summary>
        /// The dimensions mentioned by a lane problem the edit made, which the
        /// work is told are the only ones it may rearrange. Null where there
        /// is no scope, and where a problem named no dimension.
        /// </summary>
        public IReadOnlyList<string>? DimensionsToArrange(
            IReadOnlyCollection<LayoutIssue> newLaneIssuesOnTheView) =>
            _flaggedBeforeTheEdit is null
            || newLaneIssuesOnTheView.Any(issue => string.IsNullOrWhiteSpace(issue.DimensionId))
                ? null
                : newLaneIssuesOnTheView
                    .Select(issue => issue.DimensionId)
                    .OfType<string>()
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

        /// <summary>
        /// A view counts as having a placement problem only for codes the placement repair handles;
        /// view names compare ignoring case.
        /// </summary>
        private static bool IsPlacementIssueOf(LayoutIssue issue, string view) =>
            issue.Code is { } code
                && SnapshotViewPlacement.RepairableCodes.Contains(code)
                && string.Equals(issue.ViewName, view, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A null list gives an empty set, so the identity set is never null, even without a scope.
        /// </summary>
        private static HashSet<string> IdentitiesOf(IEnumerable<LayoutIssue>? issues) =>
            (issues ?? Enumerable.Empty<LayoutIssue>())
                .Select(issue => issue.Identity())
                .ToHashSet(StringComparer.Ordinal);

        /// <summary>
        /// Only the view name and dimension change; code, severity, message and note are copied as
        /// they were.
        /// </summary>
        private static LayoutIssue UnderTheNewName(LayoutIssue issue, string from, string to) => new()
        {
            Code = issue.Code,
            Severity = issue.Severity,
            Message = issue.Message,
            ViewName = string.Equals(issue.ViewName, from, StringComparison.OrdinalIgnoreCase) ? to : issue.ViewName,
            DimensionId = DimensionTargetResolver.Rehomed(issue.DimensionId, from, to),
            NoteId = issue.NoteId,
        };
    }
}
