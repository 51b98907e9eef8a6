using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Reference
{
    /// <summary>
    /// Step 4 — fuse per-view leaders into policy <c>feature_callouts</c>.
    ///
    /// The callouts are DRAWING facts (leaders sitting near views). This turns each leader
    /// into a view-relative rule. Title-block cell content and template boilerplate are
    /// filtered out so they never enter draft JSON.
    /// </summary>
    public static class FeatureCalloutBuilder
    {
        /// <param name="structure">This reference's extracted sheets (reader already applied)</param>
        /// <param name="modelContext">Optional — a model with a hole group of two or more instances,
        /// or the holeWizard feature flag, makes TargetKind "hole_cluster" (else "unknown")</param>
        /// <returns>Per-reference rules, or null when nothing survived the filters</returns>
        public static List<FeatureCalloutRule> FromStructure(DrawingStructure structure, ModelContextSummary modelContext = null)
        {
            if (structure == null) return null;
            var primary = structure.Sheets?.FirstOrDefault();
            if (primary == null) return null;

            // Views are matched by name case-insensitively, and among duplicate names only the
            // first view is kept.
            var viewsByName = (structure.Views ?? new List<DrawingViewInfo>())
                .Where(v => !string.IsNullOrWhiteSpace(v.Name))
                .GroupBy(v => v.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // The target kind is decided once per reference, so every rule from this structure
            // carries the same kind.
            string targetKind = HasHoleClusters(modelContext) ? "hole_cluster" : "unknown";
            var rules = new List<FeatureCalloutRule>();
            foreach (var ann in structure.NotePlacements ?? new List<AnnotationPlacement>())
            {
                // Only notes whose leader flag is explicitly true count; a null flag is treated as
                // no leader.
                if (ann.HasLeader != true) continue;
                var pos = ann.Position;
                if (pos == null || pos.Length < 2) continue;
                if (string.IsNullOrWhiteSpace(ann.OwnerView) || !viewsByName.TryGetValue(ann.OwnerView, out var view))
                    continue;
                var box = view.Outline;          // [minX,minY,maxX,maxY]
                if (box == null || box.Length < 4) continue;

                string text = ann.Text ?? "";
                // Texts of three characters or fewer are dropped, since bare titles and sizes are
                // that short.
                if (text.Length < 4) continue;                       // filters bare titles/sizes
                if (NoteClassifier.IsTitleBlockCellContent(text)) continue;
                if (NoteClassifier.IsTemplateBoilerplateText(text)) continue;
                double w = box[2] - box[0], h = box[3] - box[1];
                // A zero or negative width or height would divide by zero in the offset below.
                if (w <= 0 || h <= 0) continue;

                // Leader tip relative to the view center as a fraction of the view's own size
                var cx = (box[0] + box[2]) / 2.0;
                var cy = (box[1] + box[3]) / 2.0;
                // The offset is a fraction of the view size, e.g. outline [0,0,100,50] and tip
                // (80,40) give (0.3, 0.3).
                rules.Add(new FeatureCalloutRule
                {
                    ObservedText = text,
                    ViewRole = LayoutPolicyBuilder.LayoutRoleOf(view.Type),
                    TargetKind = targetKind,
                    OffsetFromViewCenter = new[] { Math.Round((pos[0] - cx) / w, 3), Math.Round((pos[1] - cy) / h, 3) },
                    SourceCount = 1,
                    Confidence = 0.8,
                });
            }
            // Null rather than an empty list marks a reference that contributed nothing.
            return rules.Count == 0 ? null : rules;
        }

        /// <summary>
        /// N per-reference rule lists → ONE reviewable policy.draft.json list, one rule per
        /// view role (case-insensitive): first non-empty observed text, "hole_cluster" if any
        /// source has it, averaged offset, count = merged sources, mean confidence capped at 1.
        /// </summary>
        public static List<FeatureCalloutRule> Merge(IEnumerable<List<FeatureCalloutRule>> perReference)
        {
            var all = (perReference ?? Enumerable.Empty<List<FeatureCalloutRule>>())
                .Where(l => l != null).SelectMany(l => l).ToList();
            if (all.Count == 0) return null;

            // Grouping is by view role only, so every callout for one role collapses into a single
            // rule.
            return all.GroupBy(r => r.ViewRole, StringComparer.OrdinalIgnoreCase)
                .Select(g =>
                {
                    var members = g.ToList();
                    return new FeatureCalloutRule
                    {
                        ObservedText = members.Select(m => m.ObservedText).FirstOrDefault(t => !string.IsNullOrWhiteSpace(t)),
                        ViewRole = g.Key,
                        TargetKind = members.Any(m => m.TargetKind == "hole_cluster") ? "hole_cluster" : "unknown",
                        OffsetFromViewCenter = AverageOffset(members),
                        SourceCount = members.Count,
                        Confidence = Math.Round(Math.Min(1.0, members.Average(m => m.Confidence)), 2),
                    };
                })
                .ToList();
        }

        private static double[] AverageOffset(List<FeatureCalloutRule> members)
        {
            var offsets = members
                .Where(m => m.OffsetFromViewCenter != null && m.OffsetFromViewCenter.Length >= 2)
                .Select(m => m.OffsetFromViewCenter)
                .ToList();
            // Null is returned when no member has a usable offset, rather than inventing a zero
            // offset.
            if (offsets.Count == 0) return null;
            return new[]
            {
                Math.Round(offsets.Average(o => o[0]), 3),
                Math.Round(offsets.Average(o => o[1]), 3),
            };
        }

        private static bool HasHoleClusters(ModelContextSummary model)
        {
            var groups = model?.Inventory?.HoleGroups;
            // A single hole instance is not a cluster; at least two instances are needed.
            if (groups != null && groups.Count > 0 && groups.Any(g => g.InstanceCount >= 2))
                return true;
            return model?.FeatureFlags != null && model.FeatureFlags.TryGetValue("holeWizard", out bool h) && h;
        }
    }
}
