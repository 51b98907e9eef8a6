using System.Text;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Planning;

/// <summary>
/// Renders a <see cref="DrawingPlan"/> + its validation report as a Markdown preview, so a
/// human can review what would be created BEFORE any SolidWorks automation runs.
/// </summary>
public static class DrawingPlanMarkdownRenderer
{
    public static string Render(DrawingPlan plan, DrawingPlanValidationReport report)
    {
        if (plan == null) throw new ArgumentNullException(nameof(plan));
        if (report == null) throw new ArgumentNullException(nameof(report));
        var sb = new StringBuilder();
        var meta = plan.Meta;
        // A missing drawing type is shown as "part".
        sb.AppendLine($"## Drawing plan — {meta.DrawingType ?? "part"}");
        if (!string.IsNullOrWhiteSpace(meta.Purpose)) sb.AppendLine($"_{meta.Purpose}_");
        sb.AppendLine();
        sb.AppendLine($"- **Standard:** {meta.Standard} ({meta.Projection}), units {meta.Units}"
            + (meta.StandardId != null ? $" — from `{meta.StandardId}` v{meta.StandardVersion}" : ""));
        // The sheet FORMAT's size (e.g. A2) — `meta.TargetSize` is a paper-name
        // preference and routinely differs from the format actually used.
        sb.AppendLine($"- **Sheet:** {plan.Sheets.FirstOrDefault()?.Size ?? "?"} at {DrawingPlanner.ScaleDisplay(meta.DefaultScale)}");
        sb.AppendLine("- **Template:** " + (meta.TemplateSource ?? "unresolved") + (meta.TemplatePath != null ? $" (`{meta.TemplatePath}`)" : ""));
        if (meta.RequiresHumanReview) sb.AppendLine("- **Requires human review** before execution");
        sb.AppendLine();

        foreach (var sheet in plan.Sheets)
        {
            sb.AppendLine($"### Views ({sheet.Name})");
            sb.AppendLine();
            sb.AppendLine("| View | Intent | Placement | Parent | Required | Why |");
            sb.AppendLine("| --- | --- | --- | --- | --- | --- |");
            foreach (var view in sheet.Views)
            {
                string placement;
                // Normalized coordinates take precedence over the position hint, and a center with
                // fewer than two values falls back to the hint. Invariant culture keeps the
                // decimal separator a dot under every locale, so 0.5 prints as "0.5" and never
                // "0,5".
                if (view.NormalizedCenter is { Length: >= 2 })
                    placement = $"({view.NormalizedCenter[0].ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}, {view.NormalizedCenter[1].ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)})";
                else
                    placement = view.PositionHint.Text() ?? "—";   // an empty hint is not a location
                var modelView = view.ModelViewName.Text();
                sb.AppendLine($"| {view.Kind}{(modelView != null ? " (" + modelView + ")" : "")} "
                    + $"| {view.CreationIntent ?? "unresolved"} | {placement} | {view.ParentViewId ?? "—"} "
                    + $"| {(view.Required ? "yes" : "conditional")} | {view.Reason ?? "—"} |");
            }
            sb.AppendLine();
        }

        if (plan.AnnotationPolicy is { } policy)
        {
            sb.AppendLine("### Notes & annotations");
            sb.AppendLine();
            sb.AppendLine($"- Import marked model dimensions: {(policy.ImportModelDimensions ? "yes" : "no")} (max {policy.MaxDimsPerView}/view)");
            sb.AppendLine($"- Overall envelope dimensions: {(policy.PlacesDimensions ? "yes" : "no")}");
            if (policy.NotesZone.Text() is { } zone)
                sb.AppendLine($"- Notes block zone: {zone}");
            if (policy.NoteFontName.Text() is { } font)
            {
                // The font height is printed only if Magnitude yields a value. Without one, the
                // font name appears with no size.
                var size = policy.NoteFontHeightMm.Magnitude() is { } h ? $" @ {h.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} mm" : "";
                sb.AppendLine($"- Note font: {font}{size}");
            }
            foreach (var note in policy.CustomNotes)
                sb.AppendLine($"- \"{note.Text}\"{DescribeNotePlacement(note)}");
            foreach (var note in policy.DimensionPlan?.PolicyNotes ?? new List<string>())
                sb.AppendLine($"- {note}");
            var suppressed = policy.SuppressedNotes;
            // Suppressed notes are counted here rather than listed, because they stay on the sheet
            // format.
            if (suppressed is { Count: > 0 })
                sb.AppendLine($"- {suppressed.Count} learned note(s) belong to the sheet format and will not be duplicated as free notes");
            sb.AppendLine();
        }

        if (plan.TitleBlock is { } tb)
        {
            sb.AppendLine("### Title block");
            sb.AppendLine();
            sb.AppendLine($"- Part number: {tb.PartNumber ?? "(missing)"}");
            sb.AppendLine($"- Description: {tb.Description ?? "(missing)"}");
            sb.AppendLine($"- Material: {tb.Material ?? "(missing)"}");
            sb.AppendLine($"- Weight: {tb.Weight ?? "(missing)"}");
            sb.AppendLine($"- Revision: {tb.Revision ?? "(missing)"} · Scale: {tb.Scale ?? "?"} · Sheet: {tb.SheetSize ?? "?"}");
            sb.AppendLine();
        }

        sb.AppendLine("### Validation");
        sb.AppendLine();
        // An empty report prints a single line instead of two empty lists. Blocking issues are
        // always listed before warnings.
        if (report.BlockingIssues.Count == 0 && report.Warnings.Count == 0)
        {
            sb.AppendLine("No issues found.");
        }
        else
        {
            foreach (var issue in report.BlockingIssues)
                sb.AppendLine($"- **BLOCKING** `{issue.Code}` — {issue.Message}");
            foreach (var issue in report.Warnings)
                sb.AppendLine($"- WARNING `{issue.Code}` — {issue.Message}");
        }
        sb.AppendLine();
        // The closing verdict comes from report.IsExecutable and is not derived from the issue
        // counts shown above.
        sb.AppendLine(report.IsExecutable
            ? "_Plan is structurally executable. Drawing generation itself is a later phase — review the plan above._"
            : "_Plan is NOT executable until the blocking issues are resolved._");
        return sb.ToString();
    }

    /// <summary>
    /// A second Markdown section for the NOTES-based delivery path: what the engineer
    /// asked for, the source model's provenance, and the drawing plan. A stable,
    /// diff-able document used to populate the drawing's Notes.
    /// </summary>
    /// <param name="plan">The intended drawing plan (its orthographic item set).</param>
    /// <param name="request">What the engineer asked for (overrides and/or prose).</param>
    /// <param name="model">The model the drawing is of (provenance).</param>
    /// <param name="notApplied">Requested items the engine could not place.</param>
    public static string RequestNotes(
        DrawingPlan plan, DrawingRequest? request, ModelContextSummary model,
        IEnumerable<string> notApplied)
    {
        // Only plan is checked here. A null request is passed on to the honouring step as it is,
        // and notApplied is enumerated without any check.
        if (plan == null) throw new ArgumentNullException(nameof(plan));
        // The rationale and the "not applied" list describe what was done TO THE FILE.
        // An assembly plan that DEMOTED the user's explicit items must not come back
        // claiming it materialised in the saved drawing.
        var fileRequest = DefaultViews.Honoured(
            request, plan.Meta.ArrangedByDefaults,
            AssemblyDrawingPolicy.Applies(plan.Meta.DrawingType));
        var sb = new StringBuilder();

        // Each section in this method starts with a newline and appears only when it has content,
        // so a request with no rationale and nothing unresolved produces an empty string.
        var rationale = (fileRequest?.Rationale).Text();
        if (rationale != null)
            sb.Append($"\n### Why this drawing\n\n{rationale}\n");

        // The caller's notApplied items come first, followed by the audit's unresolved entries for
        // the honoured request. Both lists are kept as they are, so an item can appear twice.
        var unresolved = notApplied.Concat(DrawingRequestAudit.Unresolved(fileRequest, model)).ToList();
        if (unresolved.Count > 0)
        {
            sb.Append("\n### Not applied\n\n");
            foreach (var n in unresolved)
                sb.Append($"- {n}\n");
        }

        return sb.ToString();
    }

    private static string DescribeNotePlacement(PlannedNote note)
    {
        var pos = note.NormalizedPosition;
        // A missing position, or one with fewer than two values, adds nothing, so the note line
        // ends after its quoted text.
        if (pos == null || pos.Length < 2) return "";
        var coords = $"({pos[0].ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}, {pos[1].ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)})";
        // Only the exact value "learned_anchor" counts as a precise location. Any other source,
        // including null, is described as an approximate block fallback.
        return note.PlacementSource == "learned_anchor" ? $" — at {coords}" : $" — near {coords} (block fallback)";
    }
}
