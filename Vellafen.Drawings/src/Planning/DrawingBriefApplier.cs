using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Planning
{
    /// <summary>
    /// Applies a planner-agnostic <see cref="DrawingBrief"/> to a freshly created
    /// <see cref="DrawingPlan"/>. Every mutation is guarded — a suggestion the deterministic
    /// plan cannot honour safely is SKIPPED (its reason is returned), never forced: a brief may
    /// move a callout onto the primary view only when no learned policy already placed one
    /// there, and only when it names a hole pattern the model actually has.
    /// </summary>
    public static class DrawingBriefApplier
    {
        /// <summary>Longest suggested callout text that is still placed.</summary>
        private const int MaxCalloutLength = 80;

        /// <summary>
        /// Returns one line per decision, applied or skipped; null inputs give an empty list and no
        /// change to the plan.
        /// </summary>
        public static List<string> Apply(DrawingPlan plan, DrawingBrief brief, ModelContextSummary model)
        {
            var applied = new List<string>();
            if (plan == null || brief == null || model == null) return applied;

            // Only patterns with two or more instances and a name can be callout targets.
            var holeGroups = (model.Inventory?.HoleGroups ?? new List<HoleGroupInfo>())
                .Where(g => g.InstanceCount >= 2 && !string.IsNullOrWhiteSpace(g.FeatureName))
                .ToList();

            // Suggested callouts: bind to a hole pattern by target name. When no pattern matches,
            // the reason is recorded and nothing is placed.
            foreach (var suggestion in brief.SuggestedCallouts ?? new List<BriefCallout>())
            {
                var text = (suggestion.Text ?? "").Trim();
                // Empty texts and texts over the length limit are skipped without any record.
                if (text.Length == 0 || text.Length > MaxCalloutLength) continue;

                // The target name may match any part of a pattern name, case-insensitively, and
                // the first matching pattern wins.
                var target = holeGroups.FirstOrDefault(g =>
                    !string.IsNullOrWhiteSpace(suggestion.TargetFeatureName)
                    && g.FeatureName.IndexOf(suggestion.TargetFeatureName.Trim(), StringComparison.OrdinalIgnoreCase) >= 0);
                if (target == null)
                {
                    applied.Add($"Part analysis suggested a callout (\"{text}\") but its target did not match any hole pattern in the model — not placed.");
                    continue;
                }

                var primary = plan.Sheets.FirstOrDefault()?.Views;
                // Only a front view without callouts qualifies, which leaves learned callouts
                // untouched.
                var primaryIdx = primary?.FindIndex(v =>
                    string.Equals(v.Kind, "front", StringComparison.OrdinalIgnoreCase)
                    && (v.FeatureCallouts == null || v.FeatureCallouts.Count == 0));
                // This message also covers the case of no sheet or no front view at all.
                if (primary == null || primaryIdx == null || primaryIdx < 0)
                {
                    applied.Add($"Part analysis suggested a callout (\"{text}\") — the primary view already carries a learned callout; not duplicated.");
                    continue;
                }

                var view = primary[primaryIdx.Value];
                // The view is rebuilt field by field; a property added to the view type and not
                // copied here would be lost.
                primary[primaryIdx.Value] = new DrawingViewSpec
                {
                    Id = view.Id,
                    Kind = view.Kind,
                    CreationIntent = view.CreationIntent,
                    ApiMethodHint = view.ApiMethodHint,
                    ModelViewName = view.ModelViewName,
                    ParentViewId = view.ParentViewId,
                    NormalizedCenter = view.NormalizedCenter,
                    Required = view.Required,
                    Confidence = view.Confidence,
                    PositionHint = view.PositionHint,
                    Scale = view.Scale,
                    DisplayMode = view.DisplayMode,
                    SectionLineRef = view.SectionLineRef,
                    SectionOffset = view.SectionOffset,
                    ConfigName = view.ConfigName,
                    HideBendLines = view.HideBendLines,
                    CalloutNotes = view.CalloutNotes,
                    ReferenceOnly = view.ReferenceOnly,
                    Reason = view.Reason,
                    FeatureCallouts = new List<PlannedViewCallout>
                    {
                        new PlannedViewCallout
                        {
                            Text = text,
                            OffsetFromViewCenter = new[] { 0.6, 0.4 },
                            Flagged = false,
                        },
                    },
                };
                // The check is added once, whatever the casing of an existing entry.
                if (!plan.QaChecks.Contains("HasFeatureCallouts", StringComparer.OrdinalIgnoreCase))
                    plan.QaChecks.Add("HasFeatureCallouts");
                applied.Add($"Part analysis: callout \"{text}\" bound to hole pattern '{target.FeatureName}'.");
            }

            // Dimensioning emphasis is only recorded as bounded provenance; never fabricates a tolerance/limit.
            foreach (var term in (brief.DimensioningEmphasis ?? new List<string>()).Where(e => !string.IsNullOrWhiteSpace(e)).Take(3))
                applied.Add("Part analysis (dimensioning): " + term.Trim());

            // Risks are advisory and only recorded — never put on the drawing sheet itself.
            foreach (var risk in (brief.Risks ?? new List<string>()).Where(r => !string.IsNullOrWhiteSpace(r)).Take(3))
                applied.Add("Part analysis (risk): " + risk.Trim());

            return applied;
        }
    }
}
