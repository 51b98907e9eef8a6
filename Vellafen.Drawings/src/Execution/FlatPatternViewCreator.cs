using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// How <c>flat-pattern-view</c> chose its view.
/// </summary>
internal readonly record struct FlatPatternAttempt(
    IView? View,
    string? Configuration,
    string? Refusal,
    bool WorthRetrying)
{
    public bool ShownAsConfiguration { get; init; }

    public bool ShowedTheFoldedPart { get; init; }
}

/// <summary>
/// Creates the view SolidWorks treats as the flat blank, and withdraws it again when
/// SolidWorks drew the folded part instead.
/// </summary>
internal static class FlatPatternViewCreator
{
    // An empty name: the model's active configuration.
    private const string ActiveConfiguration = "";

    // User-preference toggle the drawing reads for its bend-note display.
    private const int ShowBendNotesToggle = 256;

    /// <param name="plannedConfiguration">
    /// The configuration <c>BuildDerived</c> measured the blank on — used to say, after
    /// the fact, when the view comes out on a different one.
    /// </param>
    public static FlatPatternAttempt Create(
        ISldWorks swApp,
        IModelDoc2 drawingModelDoc,
        IDrawingDoc drawing,
        string modelPath,
        FlatPatternSource source,
        string? plannedConfiguration,
        bool hideBendLines,
        bool showBendNotes,
        bool flipped,
        double x,
        double y,
        List<string> warnings)
    {
        // The part is checked before any view is made, so a part with no flat blank never leaves a
        // view behind and is not retried.
        var part = PartFlatPattern.Of(swApp, modelPath);
        if (part.Holds is false)
        {
            return new FlatPatternAttempt(null, null, part.NoBlank, WorthRetrying: false);
        }

        // A source that keeps its own flat configuration is drawn from that configuration; every
        // other source goes through the model-view route, which also sets the bend-note toggle.
        var attempt =
            source is { KeepsItsOwnFlat: true, Flat: { } flat }
                ? FlatConfigurationView.Create(swApp, drawingModelDoc, drawing, modelPath, flat, x, y, warnings)
                : FromModelView(drawingModelDoc, drawing, modelPath, source, plannedConfiguration, hideBendLines, showBendNotes, flipped, x, y, warnings);

        // Both routes are checked against the folded part, so a view either route produced can
        // still be withdrawn here.
        if (attempt.View is { } flatView
            && ShowsTheFoldedPart(drawing, flatView, part) is { } why)
        {
            return Withdrawn(drawingModelDoc, flatView, attempt.Configuration, why, warnings);
        }

        return attempt;
    }

    /// <summary>
    /// Why the view shows the folded part rather than the blank, or null when nothing says so.
    /// </summary>
    public static string? ShowsTheFoldedPart(IDrawingDoc drawing, IView flat, PartFlatPattern part)
        => FlatPatternProof.ShowsTheFoldedPart(FlatPatternSight.Of(drawing, flat, part));

    /// <summary>
    /// Takes the folded view back out.
    /// </summary>
    private static FlatPatternAttempt Withdrawn(
        IModelDoc2 drawingModelDoc, IView view, string? configuration, string why, List<string> warnings)
    {
        // The view is removed before the rejection is returned, so the caller never holds or has
        // to delete a folded view.
        DrawingViewRemoval.Remove(drawingModelDoc, view, warnings);
        return new FlatPatternAttempt(null, configuration, FoldedFlat(why), WorthRetrying: false)
        {
            ShowedTheFoldedPart = true,
        };
    }

    /// <summary>The rejection for a withdrawn finding, whatever its basis said.</summary>
    public static string FoldedFlat(string why)
        => "SolidWorks drew the flat pattern as the folded part: " + why;

    private static FlatPatternAttempt FromModelView(
        IModelDoc2 drawingModelDoc,
        IDrawingDoc drawing,
        string modelPath,
        FlatPatternSource source,
        string? plannedConfiguration,
        bool hideBendLines,
        bool showBendNotes,
        bool flipped,
        double x,
        double y,
        List<string> warnings)
    {
        // Set the drawing's bend-note display before the view is created.
        ShowBendNotes(drawingModelDoc, showBendNotes, warnings);

        // The 0 is passed as is; an unnamed source configuration becomes the empty name, which
        // means the model's active configuration.
        var view = drawing.CreateFlatPatternViewFromModelView3(
            modelPath,
            source.Configuration ?? ActiveConfiguration,
            x,
            y,
            0,
            hideBendLines,
            flipped);

        // Only this outcome is worth retrying, since no view exists to inspect or remove.
        if (view is not IView createdView)
        {
            return new FlatPatternAttempt(null, null,
                "CreateFlatPatternViewFromModelView3 created no view", WorthRetrying: true);
        }

        // A failure here is a reading gap at most, so the view is kept and named as a warning.
        var templateRead = ComRead.Attempt(
            "IView.ReferencedConfiguration",
            () => Supplied.Text(createdView.ReferencedConfiguration));
        var referenced = templateRead.Value;

        // An unreadable name cannot be compared, so the view is kept with no configuration and no
        // refusal rather than removed on a guess.
        if (referenced is null)
        {
            warnings.Add(
                $"flat pattern: the view's referenced configuration is unreadable ({templateRead.Describe()})"
                + " — the view was kept, but confirm it shows the blank and not the folded part before releasing");
            return new FlatPatternAttempt(createdView, null, null, WorthRetrying: false);
        }

        // The view references what SolidWorks says it references, which is not always what
        // the caller named.
        var planned = Vellafen.Drawings.Contracts.Supplied.Text(plannedConfiguration);
        // A mismatch is only warned about here; whether the view is kept is decided below.
        if (planned is not null && !ConfigurationNames.Same(planned, referenced))
        {
            warnings.Add(
                $"flat pattern: the view references '{referenced}' where the plan measured the"
                + $" blank on '{planned}' — SolidWorks chose the configuration, so confirm it is the right blank");
        }

        // Also true when both names are null, which cannot happen here since referenced is
        // non-null; a null plan falls through to the flat-configuration check.
        if (ConfigurationNames.Same(planned, referenced))
        {
            return new FlatPatternAttempt(createdView, referenced, null, WorthRetrying: false);
        }

        // Any other name is admitted only if the part says the view shows its flat configuration.
        var admitted = FlatConfigurations.ShownBy(createdView);
        // admitted is three-valued: true keeps the view, null keeps it with a warning, false
        // removes it.
        if (admitted == true)
        {
            return new FlatPatternAttempt(createdView, referenced, null, WorthRetrying: false);
        }

        if (admitted == null)
        {
            warnings.Add(
                $"flat pattern: whether '{referenced}' is the part's flat configuration could not be read"
                + " — the view was kept, but confirm it shows the blank and not the folded part before releasing");
            return new FlatPatternAttempt(createdView, referenced, null, WorthRetrying: false);
        }

        // Reached only when the part says the referenced configuration is not its flat one.
        DrawingViewRemoval.Remove(drawingModelDoc, createdView, warnings);

        // Removed so the caller need not, and marked ShowedTheFoldedPart so the rejection
        // names what SolidWorks drew.
        return new FlatPatternAttempt(null, referenced,
            $"flat-pattern view fell back to the folded configuration '{referenced}' — the blank could not be derived",
            WorthRetrying: false)
        {
            ShowedTheFoldedPart = true,
        };
    }

    private static void ShowBendNotes(IModelDoc2 drawingModelDoc, bool shown, List<string> warnings)
    {
        try
        {
            // Failure is reported but does not stop view creation; the warning says which way the
            // notes may be wrong.
            drawingModelDoc.SetUserPreferenceToggle(ShowBendNotesToggle, shown);
        }
        catch (Exception ex)
        {
            warnings.Add(
                $"bend-note display toggle failed: {ex.Message} — the flat pattern "
                + (shown
                    ? "may be missing the bend notes its source shows"
                    : "may show bend notes its source does not"));
        }
    }

}
