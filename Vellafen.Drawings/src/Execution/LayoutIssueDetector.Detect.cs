using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution;

public static partial class LayoutIssueDetector
{
    /// <summary>Severity of a finding that holds the drawing back from release.</summary>
    private const string Error = "error";

    /// <summary>Severity of a finding to look at.</summary>
    private const string Warning = "warning";

    /// <summary>Severity of a finding that is only worth knowing.</summary>
    private const string Info = "info";

    /// <summary>Owning-feature prefixes of the dimensions a drawing adds itself rather than imports from the model.</summary>
    private static readonly string[] DrawingOwners = ["Drawing View", "Section View", "Detail View", "Projected View", "Auxiliary View", "Sheet"];

    /// <summary>The findings that say a table prints over something.</summary>
    private static readonly string[] TablePrintsOver =
        [LayoutIssueCodes.ViewOverlapsTable, LayoutIssueCodes.TableOffSheet, LayoutIssueCodes.BalloonOverlapsTable];

    /// <summary>
    /// The layout findings a read sheet shows: views off the sheet or over one another or over a
    /// table, tables off the sheet, notes over views or notes, dimension texts over one another,
    /// balloons over tables or one another, section lines that no longer sit on their parent view,
    /// and planned views the sheet does not carry.
    /// </summary>
    public static List<LayoutIssue> Detect(DrawingLayoutSnapshot snapshot, DrawingPlan? plan)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var issues = new List<LayoutIssue>();
        double[] sheet = [0, 0, snapshot.Sheet.WidthMetres, snapshot.Sheet.HeightMetres];
        bool sheetKnown = snapshot.Sheet.WidthMetres > 0 && snapshot.Sheet.HeightMetres > 0;
        var views = snapshot.Views.Where(view => view.Outline is { Length: >= 4 }).ToList();
        var tables = snapshot.Tables.Where(table => table.Extent is { Length: >= 4 }).ToList();
        var notes = snapshot.Notes.Where(note => note.Extent is { Length: >= 4 } && note.IsSheetFormatNote != true).ToList();
        var texts = notes.Where(note => !note.IsBalloon).ToList();
        var balloons = notes.Where(note => note.IsBalloon).ToList();

        foreach (var view in views)
        {
            if (sheetKnown && !RectGeometry.Contains(sheet, view.Outline!))
                issues.Add(Issue(Error, LayoutIssueCodes.ViewOffSheet, $"view '{view.Name}' reaches off the sheet", view: view.Name));
            foreach (var table in tables.Where(table => RectGeometry.Intersect(view.Outline!, table.Extent!)))
                issues.Add(Issue(Error, LayoutIssueCodes.ViewOverlapsTable, $"view '{view.Name}' prints under the {table.Type} table",
                    view: view.Name, table: table.Type));
        }
        foreach (var (one, other) in Pairs(views))
        {
            if (RectGeometry.Intersect(one.Outline!, other.Outline!))
                issues.Add(Issue(Error, LayoutIssueCodes.ViewOverlapsView, $"views '{one.Name}' and '{other.Name}' overlap", view: one.Name));
        }
        foreach (var table in tables)
        {
            if (sheetKnown && !RectGeometry.Contains(sheet, table.Extent!))
                issues.Add(Issue(Error, LayoutIssueCodes.TableOffSheet, $"the {table.Type} table reaches off the sheet", table: table.Type));
            foreach (var balloon in balloons.Where(balloon => RectGeometry.Intersect(balloon.Extent!, table.Extent!)))
                issues.Add(Issue(Warning, LayoutIssueCodes.BalloonOverlapsTable, $"balloon '{balloon.Text}' prints over the {table.Type} table",
                    view: balloon.OwnerView, note: balloon.NoteId, table: table.Type));
        }
        foreach (var note in texts)
        {
            foreach (var view in views.Where(view => !string.Equals(view.Name, note.OwnerView, StringComparison.OrdinalIgnoreCase)
                                                     && RectGeometry.Intersect(note.Extent!, view.Outline!)))
                issues.Add(Issue(Warning, LayoutIssueCodes.NoteOverlapsView, $"note '{note.Text}' prints over view '{view.Name}'",
                    view: view.Name, note: note.NoteId));
        }
        foreach (var (one, other) in Pairs(texts))
        {
            if (RectGeometry.Intersect(one.Extent!, other.Extent!))
                issues.Add(Issue(Warning, LayoutIssueCodes.NoteOverlapsNote, $"notes '{one.Text}' and '{other.Text}' print over each other",
                    view: one.OwnerView, note: one.NoteId));
        }
        foreach (var (one, other) in Pairs(balloons))
        {
            if (RectGeometry.Intersect(one.Extent!, other.Extent!))
                issues.Add(Issue(Warning, LayoutIssueCodes.BalloonOverlapsBalloon, $"balloons '{one.Text}' and '{other.Text}' print over each other",
                    view: one.OwnerView, note: one.NoteId));
        }
        var dimensions = snapshot.Dimensions.Where(dimension => dimension.TextBox is { Length: >= 4 }).ToList();
        foreach (var (one, other) in Pairs(dimensions))
        {
            if (RectGeometry.Intersect(one.TextBox!, other.TextBox!))
                issues.Add(Issue(Warning, LayoutIssueCodes.DimensionOverlapsDimension,
                    $"dimensions '{one.Text}' and '{other.Text}' print over each other", view: one.OwnerView, dimension: one.DimensionId));
        }
        issues.AddRange(DetachedSections(snapshot.Views));
        issues.AddRange(MissingPlannedViews(snapshot, plan));
        return issues;
    }

    /// <summary>Whether a table on the finished sheet prints over what the sheet carries, or off it.</summary>
    public static bool ATablePrintsOverWhatTheSheetCarries(DrawingLayoutSnapshot finished, DrawingPlan? plan) =>
        Detect(finished, plan).Any(issue => TablePrintsOver.Contains(issue.Code));

    /// <summary>Whether a dimension's owning feature is a drawing view or sheet, so the drawing added it rather than the model.</summary>
    public static bool IsDrawingOwnedDimension(string? owningFeature) =>
        owningFeature is { } owner
        && DrawingOwners.Any(prefix => owner.Trim().StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The model dimension a dimension shows — its name and the feature that owns it, without the
    /// document ("D2@Sketch17@Part1" shows "D2@Sketch17"); its text where it has no full name.
    /// </summary>
    public static string WhatItDimensions(DimensionLayoutInfo dimension)
    {
        if (string.IsNullOrWhiteSpace(dimension.FullName)) return dimension.Text ?? "";
        var parts = dimension.FullName!.Split('@');
        return parts.Length >= 2 ? parts[0] + "@" + parts[1] : parts[0];
    }

    /// <summary>A section line whose middle lies off the view that carries it: the section view it cuts has come loose.</summary>
    private static IEnumerable<LayoutIssue> DetachedSections(IReadOnlyList<ViewLayoutInfo> views)
    {
        foreach (var parent in views.Where(view => view.Outline is { Length: >= 4 } && view.SectionLines is { Count: > 0 }))
        {
            foreach (var line in parent.SectionLines!.Where(line => line.Line is { Length: >= 4 }))
            {
                double[] middle = [(line.Line![0] + line.Line[2]) / 2, (line.Line[1] + line.Line[3]) / 2];
                if (RectGeometry.ContainsPoint(parent.Outline!, middle)) continue;
                string? letter = NormalizeSectionLabel(line.Label);
                var section = views.FirstOrDefault(view => letter is not null
                    && !ReferenceEquals(view, parent)
                    && (NormalizeSectionLabel(view.DependentLabel) == letter || NormalizeSectionLabel(view.Name) == letter));
                string name = section?.Name ?? line.Label ?? parent.Name;
                yield return Issue(Warning, LayoutIssueCodes.SectionArtifactsDetached,
                    $"the section line for {name} no longer sits on its parent view '{parent.Name}'", view: name);
            }
        }
    }

    /// <summary>The required views the plan put on this sheet that the sheet does not carry.</summary>
    private static IEnumerable<LayoutIssue> MissingPlannedViews(DrawingLayoutSnapshot snapshot, DrawingPlan? plan)
    {
        if (plan is null || plan.Sheets.Count == 0) yield break;
        var scope = PlanSheetScoping.ForSnapshot(plan, snapshot);
        if (!scope.Identified)
        {
            yield return Issue(Info, LayoutIssueCodes.PlannedSheetUnidentified,
                "the sheet could not be matched to a sheet of the plan, so its planned views were not checked");
            yield break;
        }
        var drawn = snapshot.Views.Select(view => view.PlannedId).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var spec in plan.Sheets[scope.SheetIndex].Views.Where(spec => spec.Required && spec.Id is not null && !drawn.Contains(spec.Id)))
        {
            yield return Issue(Error, LayoutIssueCodes.PlannedViewMissing, $"the planned {spec.Kind} view '{spec.Id}' is not on the sheet", view: spec.Id);
        }
    }

    private static IEnumerable<(T One, T Other)> Pairs<T>(IReadOnlyList<T> items)
    {
        for (int one = 0; one < items.Count; one++)
            for (int other = one + 1; other < items.Count; other++)
                yield return (items[one], items[other]);
    }

    private static LayoutIssue Issue(string severity, string code, string message,
        string? view = null, string? note = null, string? dimension = null, string? table = null) =>
        new() { Severity = severity, Code = code, Message = message, ViewName = view, NoteId = note, DimensionId = dimension, TableType = table };
}
