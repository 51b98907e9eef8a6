/*
 * Turns a drawing plan, and optionally its QA report, into plain-English provenance lines saying
 * where the layout, sheet format, weight unit, material and notes came from. Build reads the
 * plan's meta, metadata and annotation policy in a fixed order and appends one line for each
 * condition that holds, so the list can be empty. RefCount supplies the learned reference count
 * for a part type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Qa
{
    public static class ProvenanceSummary
    {
        public static List<string> Build(DrawingPlan plan, DrawingQaReport qaReport = null)
        {
            if (plan == null) throw new ArgumentNullException(nameof(plan));
            var lines = new List<string>();
            var cov = plan.Meta.StandardCoverage;

            // Only assembly and sheet-metal drawing types add a coverage line, and any other type
            // goes straight to the template check. An assembly with a count of 0 or no entry still
            // gets the built-in default line, while sheet metal with no references adds nothing.
            if (string.Equals(plan.Meta.DrawingType, "assembly", StringComparison.OrdinalIgnoreCase))
            {
                int n = RefCount(cov, "assembly");
                lines.Add(n > 0
                    ? $"Assembly layout learned from {n} assembly reference(s)."
                    : "Assembly layout uses the built-in VELLAFEN default — no assembly reference has been learned yet.");
            }
            else if (string.Equals(plan.Meta.DrawingType, "sheet_metal_part", StringComparison.OrdinalIgnoreCase))
            {
                int n = RefCount(cov, "sheet_metal");
                if (n > 0) lines.Add($"Sheet-metal conventions (flat pattern, bend notes) from {n} reference(s).");
            }

            if (string.Equals(plan.Meta.TemplateSource, "vellafen_generic_fallback",
                    StringComparison.OrdinalIgnoreCase))
                lines.Add("Generic sheet format in use — the customer's own template was not available for this archetype.");

            string massUnit = plan.Metadata?.MassUnit;
            // A null unit or "kg" in any casing adds nothing; for example, "lb" adds the
            // conversion line.
            if (massUnit != null && !string.Equals(massUnit, "kg", StringComparison.OrdinalIgnoreCase))
                lines.Add("Weight converted from CAD kilograms to the learned display unit (" + massUnit + ").");

            if (plan.Metadata?.MaterialRequired == true)
            {
                if (string.IsNullOrWhiteSpace(plan.TitleBlock?.Material))
                    lines.Add("Material is required by the standard but missing on the model — set the part's material; no value was invented.");
            }

            var suppressed = plan.AnnotationPolicy?.SuppressedNotes;
            if (suppressed != null && suppressed.Count > 0)
                lines.Add($"{suppressed.Count} learned note(s) belong to the sheet format and were not duplicated as free notes.");

            foreach (var note in plan.AnnotationPolicy?.DimensionPlan?.PolicyNotes ?? new List<string>())
                lines.Add(note);

            // With no QA report this stays null and no line is added; skipped check ids are joined
            // in report order.
            var skipped = qaReport?.Results.Where(r => r.Status == QaStatus.Skipped).Select(r => r.CheckId).ToList();
            if (skipped != null && skipped.Count > 0)
                lines.Add("Declared standard check(s) this client cannot evaluate yet: " + string.Join(", ", skipped) + " — review manually.");

            return lines;
        }

        private static int RefCount(StandardCoverage coverage, string partType)
        {
            // A missing coverage, a missing dictionary or an absent part-type key all count as 0.
            if (coverage?.ReferenceCountByPartType == null) return 0;
            return coverage.ReferenceCountByPartType.TryGetValue(partType, out int n) ? n : 0;
        }
    }
}
