using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;

namespace Vellafen.Drawings.Planning;

/// <summary>
/// The requests the user typed that VELLAFEN will draw nothing for. They are found before a plan
/// is written. This covers a typed name that is no feature of the model, a display mode the
/// drawing kit does not own, and a control characteristic SolidWorks does not draw. It also
/// covers a weight note for a model that has no measured mass. None of these then becomes a
/// drawing that silently lost the asked detail.
/// </summary>
public static class DrawingRequestAudit
{
    /// <summary>
    /// The plain-language reasons the typed request will not be drawn as typed. The list is
    /// empty when every asked view, tolerance, annotation and sheet stands up on this model.
    /// Duplicate reasons are listed once, ignoring case.
    /// </summary>
    public static IReadOnlyList<string> Unresolved(DrawingRequest request, ModelContextSummary? model)
    {
        // A missing or empty request has nothing to check, so it yields no reasons.
        if (request == null || request.IsEmpty)
            return Array.Empty<string>();

        var lines = new List<string>();
        // With no model or no geometry, the known list is empty, so every named target feature is
        // reported as missing.
        var known = model?.Geometry?.Features.Select(f => f.Name).ToList() ?? new List<string>();

        foreach (RequestedView view in request.Views ?? new List<RequestedView>())
        {
            if (!DrawingViewKinds.All.Any(k => DrawingViewKinds.Is(view.Kind, k)))
                lines.Add($"\"{view.Kind}\" is not a view kind VELLAFEN can build.");

            string? requestedDisplay = view.DisplayMode;
            // An empty or missing display mode means no mode was asked for, so it is not reported.
            if (!string.IsNullOrEmpty(requestedDisplay)
                && !ViewDisplayModes.TryResolve(requestedDisplay!, out _, out _))
                lines.Add($"display mode \"{requestedDisplay}\" is not one SolidWorks draws — wireframe, hlv (hidden lines visible), hlr (hidden lines removed), shaded, shaded_edges.");

            AddMissingFeature(lines, known, view.Section?.ThroughFeature, "the section cut");
            AddMissingFeature(lines, known, view.Detail?.TargetFeature, "the detail view");

            foreach (RequestedCallout callout in view.Callouts ?? new List<RequestedCallout>())
            {
                AddMissingFeature(lines, known, callout.TargetFeature, $"the callout \"{callout.Text}\"");
                // Text longer than 80 characters is reported with only its first 40 shown, so the
                // reason stays short.
                if (callout.Text != null && callout.Text.Length > 80)
                    lines.Add($"the callout \"{Head(callout.Text)}\" is longer than {80} characters, so it was not placed.");
            }
        }

        string? requestedSize = request.Sheet?.Size;
        if (!string.IsNullOrEmpty(requestedSize) && !SheetGeometry.IsKnownToken(requestedSize))
            lines.Add($"sheet size \"{requestedSize}\" is not a format VELLAFEN can set — {string.Join(", ", SheetGeometry.SizeClasses)}.");

        string? requestedProjection = request.Sheet?.Projection;
        if (!string.IsNullOrEmpty(requestedProjection) && !DrawingProjections.IsKnown(requestedProjection))
            lines.Add($"projection \"{requestedProjection}\" is not one of {string.Join(", ", DrawingProjections.All)}.");

        foreach (RequestedGeometricTolerance frame in request.Tolerances?.Geometric ?? new List<RequestedGeometricTolerance>())
        {
            if (!GeometricCharacteristics.IsKnown(frame.Characteristic))
                lines.Add($"\"{frame.Characteristic}\" is not a control characteristic SolidWorks draws — {string.Join(", ", GeometricCharacteristics.All)}.");
            else if (frame.ToleranceMm <= 0)
                lines.Add($"the {frame.Characteristic} frame carries no tolerance zone, so it was not drawn.");
            // The target is checked whatever the characteristic, so a bad frame can add a second
            // reason for its feature.
            AddMissingFeature(lines, known, frame.TargetFeature, $"the {frame.Characteristic} frame");
        }
        foreach (RequestedDatum datum in request.Tolerances?.Datums ?? new List<RequestedDatum>())
            AddMissingFeature(lines, known, datum.TargetFeature, $"datum {datum.Label}");
        foreach (RequestedSurfaceFinish finish in request.Annotations?.SurfaceFinishes ?? new List<RequestedSurfaceFinish>())
            AddMissingFeature(lines, known, finish.TargetFeature, "the surface finish symbol");

        // The weight reason is added only when a note was asked for and no measured mass came
        // back; a mass of zero still counts as measured.
        if (request.Annotations?.MassNote == true
            && PlannedNotesBuilder.MeasuredMassKg(model) == null)
            lines.Add("the weight: SolidWorks returned no mass for this model, so no weight note was placed.");

        // Two targets that both lack the same feature produce one reason here, even when they
        // differ only in letter case.
        return lines.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static void AddMissingFeature(List<string> lines, IReadOnlyList<string> known, string? featureName, string what)
    {
        string name = Supplied.Text(featureName);
        if (name == null) return;
        // Feature names are compared ignoring case and surrounding spaces, so "hole1 " matches a
        // feature named "Hole1".
        if (known.Any(k => string.Equals(k, name.Trim(), StringComparison.OrdinalIgnoreCase))) return;
        lines.Add($"\"{name!.Trim()}\" is not a feature of this model, so {what} fell back to the measured default.");
    }

    /// <summary>
    /// Keeps the first 40 characters and adds an ellipsis; a 95-character callout shows as 40
    /// characters plus "…".
    /// </summary>
    private static string Head(string text) =>
        text.Length <= 40 ? text : text.Substring(0, 40) + "…";
}
